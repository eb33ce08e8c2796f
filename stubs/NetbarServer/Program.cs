// Stand-in for the netbar server: a small replacement of its file download only ('V' packets).
// Usage: NetbarServer.exe PORT FOLDER; listens on 127.0.0.1 and serves the files of FOLDER.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ipfilter;

namespace NetbarServer
{
    class Program
    {
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint);
            while (true)
            {
                using (Socket client = listener.AcceptSocket())
                {
                    // 请求包：[ushort 1][类型][ushort 包长]['V'][int 文件名长度][文件名]，共100字节
                    byte[] data = new byte[100];
                    int got = 0, read;
                    while (got < data.Length && (read = client.Receive(data, got, data.Length - got, 0)) > 0)
                        got += read;
                    HPacketDecode request = new HPacketDecode(data, got);
                    request.m_ibuf = 5;
                    char type = request.GetCharNext();
                    string name = request.GetStringNext();
                    Console.WriteLine("request " + type + " " + name);

                    // 应答包同样100字节：'V'，有文件时1和文件长度，随后是文件内容；没有时0
                    string path = Path.Combine(args[1], name);
                    byte[] file = File.Exists(path) ? File.ReadAllBytes(path) : null;
                    HPacketEncode answer = new HPacketEncode();
                    answer.Push('V');
                    if (file != null)
                    {
                        answer.Push((byte)1);
                        answer.Push((long)file.Length);
                    }
                    else
                        answer.Push((byte)0);
                    answer.setPackageLen();
                    client.Send(answer.m_buf, 0, 100, 0);
                    if (file != null)
                        client.Send(file);
                }
            }
        }
    }
}
