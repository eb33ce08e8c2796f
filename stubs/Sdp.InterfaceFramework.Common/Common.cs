// Stand-in for Sdp.InterfaceFramework.Common, the interface assembly of the host program (the driver)
// that loads eggs: only what the ipfilter egg and the host example use.
using System;
using System.Net;
using System.Xml;

namespace Sdp.InterfaceFramework.Common
{
    /// <summary>
    /// 蛋的运行状态
    /// </summary>
    public enum EggStatus
    {
        Sleeping,
        Running,
        Stop
    }

    public delegate void EggDataEventHandler(object sender, EggDataEventArgs e);
    public delegate void EggMessageEventHandler(object sender, EggMessageEventArgs e);

    /// <summary>
    /// 蛋返回给驱动层的数据
    /// </summary>
    public class EggDataEventArgs : EventArgs
    {
        public EggDataEventArgs(string args, string methodName)
        {
            Args = args;
            MethodName = methodName;
        }
        public string Args { get; private set; }
        public string MethodName { get; private set; }
    }

    /// <summary>
    /// 蛋发给驱动层的消息
    /// </summary>
    public class EggMessageEventArgs : EventArgs
    {
    }

    /// <summary>
    /// 驱动类传给蛋的basket
    /// </summary>
    public interface IBasket
    {
        IPEndPoint NetbarServerTcp { get; }
        IPEndPoint NetbarServerUdp { get; }
        void writelog(string log);
    }

    /// <summary>
    /// 驱动类接口
    /// </summary>
    public interface IEgg
    {
        EggStatus Status { get; }
        IBasket Basket { get; set; }
        event EggDataEventHandler EggDataEvent;
        event EggMessageEventHandler EggMessageEvent;
        void _Start(XmlNode root);
        void _Stop();
        void _ProcessMessage(string s);
    }
}
