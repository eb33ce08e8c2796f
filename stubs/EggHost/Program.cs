// Stand-in for the host program (the driver) that loads eggs: the shortest host of the ipfilter egg.
// Usage: EggHost.exe NetbarServerTcp [NetbarServerUdp], each HOST:PORT.
using System;
using System.Net;
using System.Xml;
using Sdp.InterfaceFramework.Common;

namespace EggHost
{
    /// <summary>
    /// 驱动类的basket：网吧服务端地址来自命令行，日志写到控制台
    /// </summary>
    public class Basket : IBasket
    {
        public Basket(string tcp, string udp)
        {
            NetbarServerTcp = ParseEndPoint(tcp);
            NetbarServerUdp = ParseEndPoint(udp);
        }
        public IPEndPoint NetbarServerTcp { get; private set; }
        public IPEndPoint NetbarServerUdp { get; private set; }
        public void writelog(string log)
        {
            Console.WriteLine(log);
        }
        private static IPEndPoint ParseEndPoint(string s)
        {
            if (s == null)
                return null;
            string[] parts = s.Split(':');
            return new IPEndPoint(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<egg name=\"ipfilter\" />");
            IEgg egg = new ipfilter.ipfilter(doc.DocumentElement);
            egg.Basket = new Basket(args[0], args.Length > 1 ? args[1] : null);
            egg.EggDataEvent += (sender, e) => Console.WriteLine(e.Args + " " + e.MethodName);
            egg._Start(doc.DocumentElement);
            Console.WriteLine("Status " + egg.Status);
            egg._Stop();
            Console.WriteLine("Status " + egg.Status);
        }
    }
}
