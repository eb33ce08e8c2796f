using System; 
using System.Text;
using System.Xml;
using Sdp.InterfaceFramework.Common;
using System.Threading;

using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.CompilerServices;




using System.IO;

using System.Security.AccessControl;
using System.Security.Principal;

using Microsoft.Win32;

namespace ipfilter
{
    #region Entry point
    /// <summary>
    /// 与服务端通讯的数据收集类
    /// </summary>
    public class StateObject
    {
        /// <summary>
        /// One Receive fills at most buffer (1024 bytes). push appends those bytes to recBuffer,
        /// which holds up to 32768 bytes, and recBufLen counts them.
        /// </summary>
        public static readonly int BufferSize = 1024;
        /// <summary>
        /// Receive buffer.
        /// 接受缓存，临时
        /// </summary>
        public byte[] buffer;
        /// <summary>
        /// 全局接受缓存，积累
        /// </summary>
        public static readonly int recBufferSize = 32768;
        public byte[] recBuffer;

        /// <summary>
        /// 已经接受的数据长度
        /// </summary>
        public int recBufLen = 0;
      
        /// <summary>
        /// Client socket.
        /// 与服务端通讯socket
        /// </summary>
        public Socket workSocket = null; // Client socket.

        /// <summary>
        /// 新建通讯数据收集类
        /// </summary>
        public StateObject()
        {
            buffer = new byte[BufferSize];
            recBuffer = new byte[recBufferSize];
        }

        /// <summary>
        /// 积累接受到的数据，同时记录数据长度
        /// </summary>
        /// <param name="len">接受长度</param>
        public void push(int len)
        {
            try
            {
                System.Array.Copy(buffer, 0, recBuffer, recBufLen, len);
            }
            catch (System.Exception)
            {

            }
            recBufLen += len;
        }
    };
    /// <summary>
    /// ipfilter监控
    /// </summary>
    public class ipfilter : MarshalByRefObject, IEgg
    {
        #region define Variable
        private XmlNode _EggConfigNode;
        /// <summary>
        /// This field is static, so one basket is shared by every ipfilter in the process. Setting
        /// Basket on any instance replaces it for all, and the static WriteLog uses it too.
        /// </summary>
        private static IBasket _Basket = null;
        private EggStatus _Status;
        static public Socket client= null;

        #endregion

        #region define event
        /// <summary>
        /// 数据事件处理
        /// </summary>
        event EggDataEventHandler EggDataEventhandler;
        public event EggDataEventHandler EggDataEvent
        {
            // Synchronized locks on this instance, so handlers added and removed from several
            // threads are not lost.
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add { EggDataEventhandler += value; }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove { EggDataEventhandler -= value; }
        }

        /// <summary>
        /// 消息通知
        /// </summary>
        event EggMessageEventHandler EggMessageEventhandler;
        public event EggMessageEventHandler EggMessageEvent
        {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add { EggMessageEventhandler += value; }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove { EggMessageEventhandler -= value; }
        }
        #endregion

        #region define Property
        /// <summary>
        /// 运行状态。
        /// 驱动类获取蛋的运行状态值
        /// </summary>
        public EggStatus Status
        {
            get { return _Status; }
            private set { _Status = value; }
        }
        /// <summary>
        /// 获取或设置运行的basket。
        /// 由驱动类传入Basket类
        /// </summary>
        public IBasket Basket
        {
            set { _Basket = value; }
            get { return _Basket; }
        }
        #endregion
        /// <summary>
        /// Returning null gives this remoting object no lease. It is then not disconnected after an
        /// idle time while the host still holds it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #region Public Method
        //---------------------------Public Method
        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="node">XML节点，来自于配置文件</param>
        public ipfilter(XmlNode node)
        {
            this.Status = EggStatus.Sleeping;
            _EggConfigNode = node;
        }
        public ipfilter()
        {
            this.Status = EggStatus.Sleeping;
        }
        /// <summary>
        /// 写调试日志
        /// </summary>
        /// <param name="strtxt"></param>
        private void writelogtxt(string strtxt)
        {
        }
        /// <summary>
        /// Removes every Everyone deny rule from the folder and grants Everyone read and execute.
        /// Any failure, such as a missing folder, is ignored.
        /// </summary>
        public static void SetRule(string filePath)
        {
            try
            {
                DirectoryInfo DI = new DirectoryInfo(filePath);
                System.Security.AccessControl.DirectorySecurity acl = DI.GetAccessControl();
                acl.RemoveAccessRuleAll(new FileSystemAccessRule("Everyone",FileSystemRights.FullControl, AccessControlType.Deny));
                acl.AddAccessRule(new FileSystemAccessRule("Everyone",FileSystemRights.ReadAndExecute, AccessControlType.Allow));
                DI.SetAccessControl(acl);
            }
            catch { }
        }
        /// <summary>
        /// 驱动类启动接口方法。
        /// </summary>
        /// <param name="root">XML对象</param>
        public void _Start(XmlNode root)
        {
            this.Status = EggStatus.Running;
            FireEggDataEvent("taskupdate", "TaskRecord");

            flagPage = "0";

            try
            {
                // The update check starts 30 seconds after _Start. The calling thread is blocked
                // for that time.
                Thread.Sleep(30000);

                string barPath = Path.Combine(Application.StartupPath, "FileLib");
                // 添加控制权限
                SetRule(barPath);
                // The first SetRule fails quietly while FileLib does not exist yet. The call after
                // creating it sets the rights on the new folder.
                if (!Directory.Exists(barPath))
                {
                    Directory.CreateDirectory(barPath);
                }
                // 添加控制权限
                SetRule(barPath);
                //创建日期标识
                string txtTime = System.IO.Path.Combine(Application.StartupPath, "FileLib\\4.txt");
                try
                {
                    // FileLib\4.txt holds the date of the last check as a current-culture short
                    // date string. A match with today ends the method, so the check runs at most
                    // once a day.
                    if (System.IO.File.Exists(txtTime))
                    {
                        string dateTime = System.IO.File.ReadAllText(txtTime);
                        if (dateTime == DateTime.Now.Date.ToShortDateString())
                            return;
                    }
                    try
                    {
                        // The date is written before downloading, so a failed download is not
                        // retried until the date changes. If this write fails, nothing is
                        // downloaded.
                        System.IO.File.WriteAllText(txtTime, DateTime.Now.Date.ToShortDateString());
                    }
                    catch { return;}

                    string fileName = Path.Combine(Application.StartupPath, "FileLib\\barclient.exe");
                    try
                    {
                        // An old copy is removed first, so no earlier file is left under this
                        // name. If the delete fails, no download is tried.
                        if (System.IO.File.Exists(fileName))
                            System.IO.File.Delete(fileName);
                    }
                    catch { return;}
                    // The file is requested from the server under this name and saved as
                    // FileLib\barclient.exe.
                    string updateName = "BarClient.exe";
                    if (DownLoad(updateName, fileName))
                    {
                        string versionName = Path.Combine(Application.StartupPath,"barclient.exe");
                        // Compares the download with barclient.exe in the startup folder, and
                        // equal versions end the update. If neither version can be read, both give
                        // "" and the update also stops here.
                        if (ipfilter.GetFileVersion(fileName) == ipfilter.GetFileVersion(versionName))
                        {
                            return;
                        }

                        Process pros = new Process();
                        try
                        {
                            // Stops both processes by name, starts bcupdate.exe from the startup
                            // folder, then ends this process. If Start throws, this process keeps
                            // running and 4.txt already holds today's date.
                            ipfilter.KillProcess("BCIpFilter.exe");
                            ipfilter.KillProcess("FormDock.exe");
                            string fileStr = Application.StartupPath;
                            pros.StartInfo.FileName = fileStr + "\\bcupdate.exe";
                            pros.Start();
                            KillSelf();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch { }
            }
            catch (Exception e)
            {
                writelogtxt("_Start:" + e.Message);

            }
        }
        /// <summary>
        /// 得到版本
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string GetFileVersion(string s)
        {
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(s);
                string version = info.FileVersion;
                if (version.Length != 0)
                {
                    if (version[0].ToString() != "v")
                        version = "v" + version;
                }
                else version = "v";
                return version;
            }
            catch (Exception)
            {
            }
            return "";
        }
        /// <summary>
        /// 杀掉进程
        /// </summary>
        /// <param name="exe"></param>
        public static void KillProcess(string exe)
        {
            try
            {
                // GetProcessesByName takes the name without extension, so "FormDock.exe" matches
                // processes named FormDock.
                Process[] mPros = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
                foreach (Process item in mPros)
                {
                    item.Kill();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 杀掉自身进程
        /// </summary>
        private void KillSelf()
        {
            try
            {
                // Application.Exit only asks message loops to close; Kill then ends the process at
                // once.
                System.Windows.Forms.Application.Exit();
                Process CurrentProcess = System.Diagnostics.Process.GetCurrentProcess();
                CurrentProcess.Kill();
            }
            catch (Exception)
            {
            }
        }
        public bool DownLoad(string fileName, string localPath)
        {
            Socket socketDL = null;
            bool flag = false;
            // Builds the request frame in a 100-byte array. Bytes 0-1 hold ushort 1, byte 2 copies
            // the type byte at 5, and bytes 3-4 hold a ushort length equal to the frame size minus
            // 3. Then come 'V', an int name length and the name in Encoding.Default. For
            // "BarClient.exe" (13 bytes) the frame ends at 23 and the length field is 20. All 100
            // bytes are sent, so the name must encode to at most 90 bytes.
            int index = 5;
            byte[] data = new byte[100];
            data[index] = Convert.ToByte('V');//下载文件消息类型
            index++;
            byte[] by = System.Text.Encoding.Default.GetBytes(fileName);
            int len = by.Length;
            byte[] lenBy = BitConverter.GetBytes(len);
            Array.Copy(lenBy, 0, data, index, 4);
            index = index + lenBy.Length;
            Array.Copy(by, 0, data, index, len);
            index = index + len;
            ushort number = 1;
            Array.Copy(BitConverter.GetBytes(number), 0, data, 0, 2);
            data[2] = data[5];
            ushort lenth = (ushort)(index - 3);
            Array.Copy(BitConverter.GetBytes(lenth), 0, data, 3, 2);

            try
            {
                // The TCP endpoint counts as missing when it is null, has no address or has port
                // 0. Then the UDP endpoint's address is used with port 9051. A null basket or
                // endpoint throws inside the try, and the method returns false.
                IPEndPoint tcpNetbar = _Basket.NetbarServerTcp;
                int port;
                if (tcpNetbar == null || tcpNetbar.Address == null || tcpNetbar.Port == 0)
                {
                    tcpNetbar = _Basket.NetbarServerUdp;
                    port = 9051;
                }
                else
                    port = tcpNetbar.Port;

                socketDL = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socketDL.Connect(tcpNetbar.Address, port);
                socketDL.Send(data);
                long lenrev = 0;
                index = 5;
                // The reply uses the same framing: ushort 1 at 0, byte 2 equal to byte 5, and 'V'
                // at 5. A status byte sits at 6, and when it is 1 the file length follows as Int64
                // at 7. Any other reply returns false.
                socketDL.Receive(data);
                byte type = data[index];
                index++;
                if (data.Length > 5)
                {
                    number = BitConverter.ToUInt16(data, 0);
                    if (number == 1 && data[2] == data[5] && type == Convert.ToByte('V'))
                    {
                        type = data[index];
                        index++;
                        if (type == 1)
                        {
                            lenrev = BitConverter.ToInt64(data, index);
                            flag = DownLoad(lenrev, fileName, socketDL, localPath);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The socket is closed on every path, including after a failed transfer.
                if (socketDL != null)
                {
                    socketDL.Close();
                }
            }
            return flag;
        }
        /// <summary>
        /// 下载升级文件
        /// </summary>
        /// <param name="len"></param>
        /// <param name="name"></param>
        /// <param name="socketDL"></param>
        /// <param name="localPath"></param>
        /// <returns></returns>
        public bool DownLoad(long len, string name, Socket socketDL,string localPath)
        {
            // Writes the next len bytes from the socket to localPath in chunks of at most 102400
            // bytes. Once fewer bytes remain, the buffer shrinks to the remainder, so nothing past
            // the file is read. For len 250000, two full reads leave 45200, and the buffer becomes
            // 45200 bytes.
            long getlen = 0;

            long sizeEveryPackage = 1024 * 100;
            long rev = 0;
            FileStream fs = new FileStream(localPath,FileMode.Create, FileAccess.Write);
            byte[] buffer = new byte[sizeEveryPackage];
            while (true)
            {
                if (len - getlen < sizeEveryPackage)
                {
                    buffer = new byte[len - getlen];
                }

                try
                {
                    rev = socketDL.Receive(buffer);
                    getlen = getlen + rev;
                    fs.Write(buffer, 0, (int)rev);

                    // A receive of zero bytes means the peer closed the connection.
                    if (getlen >= len || rev <= 0)
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    break;
                }
            }
            fs.Close();
            // Any shortfall, from a closed connection or a receive error, deletes the partial file
            // and returns false.
            if (getlen != len)
            {
                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// 驱动类停止接口方法。
        /// </summary>
        public void _Stop()
        {
            this.Status = EggStatus.Stop;
        }

        /// <summary>
        /// 驱动类消息处理接口方法
        /// </summary>
        /// <param name="s">消息参数</param>
        public void _ProcessMessage(string s)
        {

        }
        #endregion

        #region Private Method
        //----------------------------Private Method
        private void LoadXML(XmlNode root)
        {

        }
        /// <summary>
        /// 引发OnEggDataEvent事件。
        /// 蛋将处理的数据返回给驱动层，以数据通知的方式直接传给应用程序。
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnEggDataEvent(EggDataEventArgs e)
        {

            if (EggDataEventhandler != null)
                EggDataEventhandler(this, e);

        }

        private void FireEggDataEvent(string agrs, string methodName)
        {
            EggDataEventArgs eggeda = new EggDataEventArgs(agrs, methodName);
            OnEggDataEvent(eggeda);
        }

        /// <summary>
        /// 引发EggMessageEvent事件。
        /// 蛋将需要与平台通讯的消息发送给驱动层，以消息通知的方式直接传给应用程序。
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnEggMessageEvent(EggMessageEventArgs e)
        {
            if (EggMessageEventhandler != null)
                EggMessageEventhandler(this, e);

        }

        /// <summary>
        /// 写Log入文本
        /// </summary>
        /// <param name="log">符合文本格式的</param>
        internal static void WriteLog(string log)
        {
            // Nothing is logged while no basket has been set.
            if (_Basket != null)
            {
                _Basket.writelog("IETask:" + log);
            }
        }
        /// <summary>
        /// process recieved remote package.
        /// </summary>
        private void ProcessRemotePackage()
        {
            try
            {
                StateObject state = new StateObject();
                state.workSocket = client;
                int read = 0;
                if ((read = client.Receive(state.buffer, 0, StateObject.BufferSize, 0)) > 0)
                {
                    state.push(read);
                    ushort len = 0;
                    int datalen = state.recBufLen;//之前剩余的长度，总长度。
                    // 读取长度不少于包头长度
                    if (datalen > 5)
                    {
                        // 包长
                        if (((len = BitConverter.ToUInt16(state.recBuffer, 3)) + 3) <= datalen)
                        {
                            if (len < 3 || len > 40000)
                            {
                                return;
                            }
                            if (len + 3 <= datalen)
                            {
                                byte[] package = new byte[len - 2];
                                System.Array.Copy(state.recBuffer, 5, package, 0, len - 2);
                                UInt16 num = BitConverter.ToUInt16(state.recBuffer, 0);
                                if (num == 1 && state.recBuffer[2] == state.recBuffer[5])
                                {
                                    TcpDoProcess(package, len - 2);
                                }
                                System.Array.Copy(state.recBuffer, len + 3, state.recBuffer, 0, datalen - len - 3);
                                datalen = datalen - len - 3;
                            }
                        }
                    }
                    state.recBufLen = datalen;
                }
            }
            catch
            { }
        }
        /// <summary>
        /// 处理服务端的包内容
        /// </summary>
        /// <param name="br">数据流</param>
        /// <param name="len">包长度</param>
        private void TcpDoProcess(byte[] br, int len)
        {
            try
            {
                HPacketDecode packet = new HPacketDecode(br, len);
                byte type = packet.GetByteNext();
                switch (type)
                {
                    case 124: //主页访问标识设置
                        string strPage = packet.GetStringNext();
                        string value1 = packet.GetStringNext();
                        flagPage = strPage.Trim();
                        this.writelogtxt("接受服务端主页设置标识:" + flagPage);
                        client.Close();
                        break;
                }
            }
            catch
            { }
        }

        #endregion
        private string flagPage;		// 主页状态

    }
    #endregion

    #region help classes
    /// <summary>
    /// 发送包处理。
    /// </summary>
    /// <remarks>
    /// 需要传送的数据，注入send。
    /// </remarks>
    public class HPacketEncode
    {
        public byte[] m_buf;
        public int m_nbuf;
        public int m_ibuf;
        public HPacketEncode()
        {
            // The buffer is fixed at 8192 bytes, and pushing past its end throws. Writing starts
            // at 5, leaving room for the header that setPackageLen fills.
            m_nbuf = 8192;
            m_ibuf = 5;
            m_buf = new byte[m_nbuf];
        }
        /// <summary>
        /// 设置包长
        /// </summary>
        public void setPackageLen()
        {
            // Call this after the last push. Byte 2 copies the first body byte, and bytes 3-4 hold
            // m_ibuf - 3. With a 1-byte body, m_ibuf is 6 and the field is 3.
            UInt16 number = 1;
            System.Array.Copy(BitConverter.GetBytes(number), 0, m_buf, 0, 2);
            m_buf[2] = m_buf[5];
            UInt16 di = (UInt16)(m_ibuf - 3);
            System.Array.Copy(BitConverter.GetBytes(di), 0, m_buf, 3, 2);
        }
        /// <summary>
        /// 清空数据
        /// </summary>
        public void RemoveData()
        {
            m_ibuf = 0;
        }
        /// <summary>
        /// 放入一个byte
        /// </summary>
        /// <param name="b"></param>
        public void Push(byte b)
        {
            m_buf[m_ibuf] = b;
            m_ibuf++;
        }
        /// <summary>
        /// 放入一个char
        /// </summary>
        /// <param name="c"></param>
        public void Push(Char c)
        {
            // Only the low byte of the char is kept, so characters above U+00FF lose their high
            // byte.
            m_buf[m_ibuf] = (byte)c;
            m_ibuf++;
        }
        /// <summary>
        /// 放入一个string
        /// </summary>
        /// <param name="s"></param>
        public void PushString(string s)
        {
            // The prefix is the 4-byte encoded byte count in machine byte order, not the char
            // count. The reader must decode with the same Encoding.Default.
            byte[] b = System.Text.Encoding.Default.GetBytes(s);
            int len = b.Length;
            byte[] blen = BitConverter.GetBytes(len);
            System.Array.Copy(blen, 0, m_buf, m_ibuf, blen.Length);
            m_ibuf = m_ibuf + blen.Length;
            System.Array.Copy(b, 0, m_buf, m_ibuf, b.Length);
            m_ibuf += b.Length;
        }
        /// <summary>
        ///  放入一个值
        /// </summary>
        /// <param name="k"></param>
        public void Push(int k)
        {
            byte[] b = BitConverter.GetBytes(k);
            System.Array.Copy(b, 0, m_buf, m_ibuf, 4);
            m_ibuf += 4;
        }
        /// <summary>
        /// 放入一个unit值
        /// </summary>
        /// <param name="u"></param>
        public void Push(uint u)
        {

            byte[] b = BitConverter.GetBytes(u);
            System.Array.Copy(b, 0, m_buf, m_ibuf, 4);
            m_ibuf += 4;
        }
        /// <summary>
        /// 放入long
        /// </summary>
        /// <param name="l"></param>
        public void Push(long l)
        {
            byte[] b = BitConverter.GetBytes(l);
            System.Array.Copy(b, 0, m_buf, m_ibuf, 8);
            m_ibuf += 8;
        }
        /// <summary>
        /// 追加内数组
        /// </summary>
        /// <param name="b"></param>
        /// <param name="startindex"></param>
        /// <param name="length"></param>
        public void Push(byte[] b, int startindex, int length)
        {
            System.Array.Copy(b, startindex, m_buf, m_ibuf, length);
            m_ibuf += length;
        }
    }

    /// <summary>
    /// 接受数据处理包.
    /// </summary>
    /// <remarks>
    /// 对接受的数据进行包处理，变成相应的类型。
    /// </remarks>
    public class HPacketDecode
    {
        private byte[] m_buf;
        public int m_nbuf;
        public int m_ibuf;
        /// <summary>
        /// Reads a body without the 5-byte header, starting at 0. n is stored but never checked, so
        /// reads are bounded only by the array, where BitConverter or GetString throws.
        /// </summary>
        public HPacketDecode(byte[] p, int n)
        {
            m_nbuf = n;
            m_ibuf = 0;
            m_buf = p;
        }
        /// <summary>
        /// 获取包长
        /// </summary>
        /// <returns></returns>
        public UInt16 getPackageLen()
        {
            // Reads bytes 0-1 whatever the position is, and still moves the position on by 2.
            UInt16 di = BitConverter.ToUInt16(m_buf, 0);
            m_ibuf += 2;
            return di;
        }
        /// <summary>
        /// 获取一个byte
        /// </summary>
        /// <returns></returns>
        public byte GetByteNext()
        {
            byte b = m_buf[m_ibuf];
            m_ibuf++;
            return b;
        }
        /// <summary>
        /// 返回一个char
        /// </summary>
        /// <returns></returns>
        public Char GetCharNext()
        {
            Char c = (Char)m_buf[m_ibuf];
            m_ibuf++;
            return c;
        }
        /// <summary>
        /// 获取下一个int值
        /// </summary>
        /// <returns></returns>
        public int GetIntNext()
        {
            int s = BitConverter.ToInt32(m_buf, m_ibuf);
            m_ibuf += 4;
            return s;
        }
        /// <summary>
        /// 获取下一个unit值
        /// </summary>
        /// <returns></returns>
        public uint GetUIntNext()
        {
            uint s = BitConverter.ToUInt32(m_buf, m_ibuf);
            m_ibuf += 4;
            return s;
        }
        /// <summary>
        /// 获取下一个字符串
        /// </summary>
        /// <returns></returns>
        public string GetStringNext()
        {
            // A negative length, or one running past the array, makes GetString throw.
            int len = GetIntNext();
            string str = System.Text.Encoding.Default.GetString(m_buf, m_ibuf, len);
            m_ibuf += len;
            return str;
        }
        /// <summary>
        /// 获取下一个long值
        /// </summary>
        /// <returns></returns>
        public long GetLongNext()
        {
            long l = BitConverter.ToInt64(m_buf, m_ibuf);
            m_ibuf += 8;
            return l;
        }
    }
    #endregion

}
