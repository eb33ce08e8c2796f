/*
 * Runs the host end to end through Stubs. In a fresh folder the egg downloads BarClient.exe,
 * records the date and starts bcupdate; a second run the same day asks the server for nothing, and
 * a folder already holding the served client is not updated. DownLoad is also called directly with
 * a missing file and with basket endpoints that do not name port 9051.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ipfilter.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void HostUpdatesTheBarClientOnceADay()
        {
            string served = Stubs.ServedFolder();
            string dir = Stubs.NewFolder();
            string clientProgram = Path.Combine(dir, "BCIpFilter");
            // A copy of sleep named BCIpFilter stands in for a running client; with 300 seconds it
            // outlasts the 5-second wait below unless the host run ends it.
            File.Copy("/bin/sleep", clientProgram);
            Process client = Process.Start(clientProgram, "300");
            string requests;
            string output = Stubs.RunHost(dir, served, out requests);
            Assert.True(client.WaitForExit(5000));
            Assert.Contains("taskupdate TaskRecord", output);
            Assert.Contains("bcupdate started", output);
            // Main prints Status right after _Start, so its absence means this run never got back
            // to that line.
            Assert.DoesNotContain("Status", output);
            Assert.Equal(File.ReadAllBytes(Stubs.BarClient), File.ReadAllBytes(Path.Combine(dir, "FileLib", "barclient.exe")));
            // 4.txt holds today's short date, and the second run on the same date makes no
            // request.
            Assert.Equal(DateTime.Now.Date.ToShortDateString(), File.ReadAllText(Path.Combine(dir, "FileLib", "4.txt")));
            Assert.Contains("request V BarClient.exe", requests);

            output = Stubs.RunHost(dir, served, out requests);
            Assert.Contains("Status Stop", output);
            Assert.DoesNotContain("request", requests);
        }
    }

    public class InstalledVersionTests
    {
        [Fact]
        public void HostKeepsABarClientOfTheServedVersion()
        {
            string dir = Stubs.NewFolder();
            File.Copy(Stubs.BarClient, Path.Combine(dir, "barclient.exe"));
            string requests;
            string output = Stubs.RunHost(dir, Stubs.ServedFolder(), out requests);
            Assert.Contains("Status Stop", output);
            Assert.DoesNotContain("bcupdate started", output);
            Assert.Contains("request V BarClient.exe", requests);
        }
    }

    public class DownLoadTests
    {
        [Fact]
        public void DownLoadFailsForAMissingFileAndFallsBackToPort9051()
        {
            string dir = Stubs.NewFolder();
            using (new NetbarServerProcess(9051, Stubs.ServedFolder()))
            {
                ipfilter egg = new ipfilter();
                egg.Basket = new EggHost.Basket("127.0.0.1:9051", null);
                string missing = Path.Combine(dir, "missing.exe");
                Assert.False(egg.DownLoad("missing.exe", missing));
                Assert.False(File.Exists(missing));

                // Neither TCP port 0 nor UDP port 7 is 9051, so this success shows DownLoad
                // reaching the server on 9051 anyway.
                egg.Basket = new EggHost.Basket("127.0.0.1:0", "127.0.0.1:7");
                string local = Path.Combine(dir, "barclient.exe");
                Assert.True(egg.DownLoad("BarClient.exe", local));
                Assert.Equal(File.ReadAllBytes(Stubs.BarClient), File.ReadAllBytes(local));
            }
        }
    }
}
