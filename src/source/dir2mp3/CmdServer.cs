/*
 * Provides a local command channel over UDP bound to the loopback address. A single shared
 * instance binds one UdpClient, and after start a BackgroundWorker loops on it, decoding each
 * datagram as UTF-8 text and handing it to OnCmdEvent. SendCmdToRemote wraps a command type and
 * text in a JSON object and sends it from the same socket to another loopback port. Callers pick
 * the port with CreateInstance or take the default through Instance, then call start; stop closes
 * the socket, and a later start binds a new one.
 */
using loggers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
namespace TransCmd
{
    /// <summary>
    /// 命令服务
    /// </summary>
    public class CmdServer
    {
        //cmd server object
        private static CmdServer instance = null;
        private CmdServer(int port)
        {
            m_port = port;
            Init();
        }
        /// <summary>
        /// one port only one work instance
        /// </summary>
        public static CmdServer Instance
        { 
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both passed the outer test from each
                // binding a socket.
                if (instance == null)
                {
                    lock (m_singletonHelper)
                    {
                        if (instance == null)
                        {
                            instance = new CmdServer(12345);//default port
                        }
                    }
                }
                return instance;
            }
        }
        /// <summary>
        /// 初始化接口服务
        /// </summary>
        /// <param name="port"></param>
       public static void CreateInstance(int port)
        {
           // Replaces the shared instance, so later Instance calls return this one; calling it
           // before Instance is the only way to use a port other than the default.
           instance =new CmdServer(port);
        }
        //server port for cmd
        private int m_port { get; set; }

        //ip addr port
        private IPEndPoint m_serveripport { get; set; }

        //udpclient
        private UdpClient m_cmdserver { get; set; }
        //cmd receive work
        private BackgroundWorker m_serverworker { get; set; }
        /// <summary>
        /// start cmd
        /// </summary>
        public void start()
        {
            try
            {
                // After stop sets the client to null this binds a new one to the same endpoint; on
                // the first start the client made in Init is reused.
                m_cmdserver = m_cmdserver ?? new UdpClient(m_serveripport);//stop closed it
                // Starting a worker that is still busy throws, which the catch below only logs.
                m_serverworker.RunWorkerAsync();
                loger.Instance.Info("cmd server start!");
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }
        /// <summary>
        /// stop cmd
        /// </summary>
        public void stop()
        {
            try
            {
                // CancelAsync only sets CancellationPending; the worker is usually blocked in
                // Receive, and closing the socket next is what makes that call fail so the loop
                // can see the flag.
                m_serverworker.CancelAsync();
                m_cmdserver.Close();
                m_cmdserver = null;
                loger.Instance.Info("cmd server stop!");
            }
            catch (Exception ex)
            {           
                loger.Instance.Error(ex.Message);
            }
        }
        /// <summary>
        /// init cmd service
        /// </summary>
        private void Init()
        {
            try
            {
                // Binding to loopback means only processes on the same machine can reach this
                // port.
                m_serveripport = new IPEndPoint(IPAddress.Loopback, m_port);
                m_cmdserver = new UdpClient(m_serveripport);
                m_serverworker = new BackgroundWorker();
                m_serverworker.WorkerSupportsCancellation = true;
                m_serverworker.DoWork += m_serverworker_DoWork;
                loger.Instance.Info(string.Format("cmd work init done, port: {0}", m_port));
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
    
        }
        /// <summary>
        /// recv cmd work func
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_serverworker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Receive overwrites this endpoint with the sender's address on each datagram; it
                // is not used afterwards.
                IPEndPoint receiver = m_serveripport; //ip and port
                while (!m_serverworker.CancellationPending)
                {  
                    try
                    {
                        byte[] receiveData = m_cmdserver.Receive(ref receiver);
                        string strReceive = Encoding.UTF8.GetString(receiveData);//from UTF8
                        loger.Instance.Debug(string.Format("cmd recv : {0}", strReceive));
                        // The handler runs on the worker's thread-pool thread, not on a UI thread.
                        if (OnCmdEvent != null)
                        {
                            OnCmdEvent(strReceive);
                        }
                    }
                    catch (SocketException sockerr)
                    {
                        string strporterr = String.Format("{0} - {1} - {2}", sockerr.ErrorCode,
                            sockerr.SocketErrorCode, sockerr.Message);
                        // A reset, which a UDP socket can report after an earlier send reached a
                        // port with nothing listening, is not logged; any socket error leaves the
                        // loop running.
                        if (sockerr.SocketErrorCode != SocketError.ConnectionReset)
                        {
                            loger.Instance.Error(strporterr);
                        }

                    }
                    catch (Exception ex)
                    { 
                           loger.Instance.Error(ex.Message);
                    }
                      
                }	
            }
            catch(Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }


        /// <summary>
        /// 发送指令到目的端口
        /// </summary>
        /// <param name="strSendBuf"></param>
        private void cmdsend(int remoteport, string strsendbuff)
        {
            try
            {
                Byte[] data = Encoding.UTF8.GetBytes(strsendbuff);
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Loopback, remoteport);
                // Sending from the bound server socket makes replies arrive at this instance's own
                // port.
                m_cmdserver.Send(data, data.Length, endPoint);
                loger.Instance.Info(string.Format("cmd send to {0} : {1}", remoteport, strsendbuff));
            }
            catch(Exception ex)
            {
                loger.Instance.Warn(ex.Message);
            }
        }

        /// <summary>
        /// 单例锁
        /// </summary>
        private static readonly object m_singletonHelper = new object();

        /// <summary>
        /// 发送指令到端口
        /// </summary>
        public void SendCmdToRemote(int port, TransCmdType type, string info)
        {
            try
            {//build a jobject
                JObject objsend = new JObject();
                // The enum is sent as its integer, so SendCmdToRemote(5000, TransCmdType.location,
                // "10,20") sends {"type": 1, "data": "10,20"} to loopback port 5000.
                objsend["type"] = (int)type;//command
                objsend["data"] = info;

                cmdsend(port, objsend.ToString());

            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }

        /// <summary>
        /// CmdEvent delegate
        /// </summary>
        /// <param name="e"></param>
        public delegate void CmdEvent(string e);

        /// <summary>
        /// Assigning this property replaces any handler already set; several handlers need += on
        /// the delegate.
        /// </summary>
        public CmdEvent OnCmdEvent { get; set; }
    }

    public enum TransCmdType
    { 
        /// <summary>
        /// Members take the values 0 through 4 in this order and those numbers go on the wire, so
        /// reordering or inserting members changes what receivers read.
        /// </summary>
        changelang,
        location,
        forceclose,
        sizechange,
        topmost
    }
}
