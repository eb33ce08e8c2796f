using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ipfilter.Tests
{
    /// <summary>
    /// 以mono子进程运行stubs/下的程序，它们的构建输出在测试目录里
    /// </summary>
    static class Stubs
    {
        public static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// 一个带文件版本的exe，当作服务端的BarClient.exe
        /// </summary>
        public static readonly string BarClient = Path.Combine(BuildDir, "bcupdate.exe");

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// 新建服务目录，放入BarClient.exe
        /// </summary>
        public static string ServedFolder()
        {
            string dir = NewFolder();
            File.Copy(BarClient, Path.Combine(dir, "BarClient.exe"));
            return dir;
        }

        public static Process StartMono(string exe, string args, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", exe + " " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = dir;
            // MONO_IOMAP=all lets Mono resolve the egg's backslash paths and mixed-case names,
            // such as FileLib\4.txt and barclient.exe against BarClient.exe.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>
        /// 在dir里放一份驱动类示例的构建输出，对着服务served目录的网吧服务端运行它；
        /// 返回它的输出，requests为服务端收到的请求
        /// </summary>
        public static string RunHost(string dir, string served, out string requests)
        {
            // The egg works in its host's startup folder, so FileLib and bcupdate.exe end up
            // beside EggHost.exe in dir.
            foreach (string file in new[] { "EggHost.exe", "ipfilter.dll", "Sdp.InterfaceFramework.Common.dll", "bcupdate.exe" })
                File.Copy(Path.Combine(BuildDir, file), Path.Combine(dir, file), true);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (NetbarServerProcess server = new NetbarServerProcess(port, served))
            {
                Process host = StartMono("EggHost.exe", "127.0.0.1:" + port, dir);
                // The host waits 30 seconds before connecting, and this limit leaves room for
                // that.
                if (!host.WaitForExit(120000))
                    host.Kill();
                requests = server.Requests();
                return host.StandardOutput.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// 网吧服务端存根进程，Dispose时结束
    /// </summary>
    sealed class NetbarServerProcess : IDisposable
    {
        private readonly Process server;

        public NetbarServerProcess(int port, string folder)
        {
            server = Stubs.StartMono("NetbarServer.exe", port + " " + folder, Stubs.BuildDir);
            // Reading the first line makes sure the server listens before the host connects.
            server.StandardOutput.ReadLine(); // listening on ...
        }

        /// <summary>
        /// 结束服务端，返回它收到的请求
        /// </summary>
        public string Requests()
        {
            // The server never exits by itself. Killing it ends its output, so ReadToEnd returns
            // the printed request lines.
            Dispose();
            return server.StandardOutput.ReadToEnd();
        }

        public void Dispose()
        {
            if (!server.HasExited)
            {
                server.Kill();
                server.WaitForExit();
            }
        }
    }
}
