/*
 * An asynchronous TCP or UDP server built on SocketAsyncEventArgs. In TCP mode Start binds
 * Host:Port and keeps four accepts pending. Each accepted or outgoing connection gets a token,
 * registered under a new key in m_tokenList, and runs a receive loop that reposts after each
 * OnReceive. Every completion arrives at onIOCompletedEvent, which dispatches on LastOperation. In
 * UDP mode one ReceiveFrom loop on the listen token reports each datagram through OnReceiveFrom.
 * Removing a token from the table gates closing, and the Closed flag, checked under the token's
 * lock, stops reposts on a closed socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;

namespace BelnoRel.Sockets
{
    public class RSSocketServer
    {  //反应服务器事件的委托类型，供事件响应函数使用  
        public delegate void RSSocketServer_EventHandler(object sender, RSUserToken token);
        public delegate void RSSocketServer_ExceptionHandler(object sender, string errorMsg);


        public string Host { get; set; }
        public int Port { get; set; }
        public ProtocolType ProtocolType { get; set; }
        public int BufferSize { get; set; }

        public event RSSocketServer_EventHandler OnAccept;
        public event RSSocketServer_EventHandler OnReceive;
        public event RSSocketServer_EventHandler OnReceiveFrom;
        public event RSSocketServer_EventHandler OnClose;
        public event RSSocketServer_EventHandler OnConnect;
        public event RSSocketServer_ExceptionHandler OnException;
        /// <summary>
        /// Maps each connection's TID to its token; every access in this class locks it.
        /// </summary>
        private Dictionary<int, RSAsyncUserToken> m_tokenList = null;
        /// <summary>
        /// The next TID. It only grows and is not reset by Stop, so TIDs are not reused.
        /// </summary>
        private int m_key = 0;

        public int TokenCount
        {
            get { return m_tokenList.Count; }
        }
        private RSAsyncUserToken m_listenToken;

        public RSSocketServer()
        {
            // The default Host is the last address DNS returns for the machine name.
            IPAddress[] addressList = Dns.GetHostEntry(Environment.MachineName).AddressList;
            Host = addressList[addressList.Length - 1].ToString();
            Port = 2020;
            m_tokenList = new Dictionary<int, RSAsyncUserToken>(100);
            m_key = 1;
            ProtocolType = ProtocolType.Tcp;
            BufferSize = 2048;
        }

        #region  事件响应函数
        //注册一个完成操作的事件
        private void onIOCompletedEvent(object sender, SocketAsyncEventArgs e)
        {
            // Any other operation type throws ArgumentException on the completing thread.
            switch (e.LastOperation)
            {
                case SocketAsyncOperation.Accept:
                    processAccept(e);
                    break;
                case SocketAsyncOperation.Receive:
                    processReceive(e);
                    break;
                case SocketAsyncOperation.Send:
                    processSend(e);
                    break;
                case SocketAsyncOperation.ReceiveFrom:
                    processReceiveFrom(e);
                    break;
                case SocketAsyncOperation.Connect:
                    processConnect(e);
                    break;
                default:
                    throw new ArgumentException("The last operation completed on the socket was not a receive or send");
            }
        }

        //发送操作要做的工作
        private bool processSend(SocketAsyncEventArgs e)
        {
            RSAsyncUserToken token = (RSAsyncUserToken)e.UserToken;
            // Cleared first so that PostSend accepts the next buffer for this connection. A failed
            // send closes the connection and raises OnClose.
            token.OutSend = false;
            try
            {
                if (e.SocketError == SocketError.Success)
                {
                    return true;
                }
                else closeClientSocket(token);
            }
            catch (Exception ex)
            {
                
                if (OnException != null) OnException(this,"processSend: "+ex.Message+"\r\n"+ex.StackTrace);
            }
            return false;
        }

        //接收操作要做的工作
        private void processReceive(SocketAsyncEventArgs e)
        {
            RSAsyncUserToken token = (RSAsyncUserToken)e.UserToken;
            try
            {
                
                // Zero bytes means the peer closed the connection. That case, or an error, closes
                // the token.
                if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
                {
                    // RecvLen is set before OnReceive, so handlers read RecvBuffer from 0 to
                    // RecvLen. The next receive is posted only after the handler returns, so the
                    // buffer is not overwritten while the handler runs.
                    token.RecvLen = e.BytesTransferred;

                    if (OnReceive != null) OnReceive(this, token);
                    lock (token)
                    {
                        // A synchronous completion is handed to the thread pool, so a burst of
                        // already-buffered data does not nest calls.
                        if (!token.Closed)
                            if (!token.Socket.ReceiveAsync(e)) System.Threading.ThreadPool.QueueUserWorkItem(o => processReceive(e));
                    }
                }
                else
                { closeClientSocket(token); }
            }
            catch (Exception ex)
            {                               
                if (OnException != null) OnException(this, "processReceive: " + ex.Message + "\r\n" + ex.StackTrace);
            }

        }

        //接收操作要做的工作
        private void processReceiveFrom(SocketAsyncEventArgs e)
        {
            RSAsyncUserToken token = (RSAsyncUserToken)e.UserToken;
            try
            {
                if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
                {
                    token.RecvLen = e.BytesTransferred;
                    // The shared listen token holds this sender and length only until the next
                    // datagram completes. Handlers must copy any data they need before returning.
                    token.IP = ((IPEndPoint)(e.RemoteEndPoint)).Address.ToString();
                    token.Port = ((IPEndPoint)(e.RemoteEndPoint)).Port;
                    if(OnReceiveFrom!=null) OnReceiveFrom(this, token);
                }
                // An empty datagram or a receive error is not reported, but the next receive is
                // still posted.
                if (!token.Closed)
                    if (!token.Socket.ReceiveFromAsync(e)) System.Threading.ThreadPool.QueueUserWorkItem(o => processReceiveFrom(e));

            }
            catch (Exception ex)
            {
                if (OnException != null) OnException(this, "processReceive: " + ex.Message + "\r\n" + ex.StackTrace);
            }

        }
        //连接操作要做的工作
        private bool processConnect(SocketAsyncEventArgs e)
        {
            RSAsyncUserToken token = (RSAsyncUserToken)e.UserToken;
            try
            {
                if (e.SocketError == SocketError.Success)
                {
                    token.Connected = true;
                    // PostConnect shrank the receive window to zero for the connect. This restores
                    // the full buffer before the first receive.
                    token.RecvEventArg.SetBuffer(0, BufferSize);
                     // OnConnect is raised on both success and failure; Connected tells the
                     // handler which one happened.
                     if(OnConnect!=null)  OnConnect(this,token);
                     lock (token)
                     {
                         if (!token.Closed)
                             if (!token.Socket.ReceiveAsync(e)) processReceive(e);
                     }
                     return true;
                   
                     
                }
                else
                {
                    token.Connected = false;
                    if (OnConnect != null) OnConnect(this, token);
                    // A failed connect is removed without raising OnClose.
                    closeClientSocket(token,false);
                }
                
            }
            catch (Exception ex)
            {
                if (OnException != null) OnException(this, "processConnect: " + ex.Message + "\r\n" + ex.StackTrace);
            }
            return false;

        }



        //响应客户端连接
        private void processAccept(SocketAsyncEventArgs e)
        {
            try
            {
                // A reset before the accept restarts the same accept. Any other error leaves this
                // accept unposted, so fewer than the four that Start posted remain.
                if (e.SocketError != SocketError.Success)
                {  //如果不成功
                    if (e.SocketError == SocketError.ConnectionReset)
                        startAccept(e);
                    return;
                }
                RSAsyncUserToken token = new RSAsyncUserToken(BufferSize, onIOCompletedEvent);
                token.Socket = e.AcceptSocket;
                token.IP = ((IPEndPoint)(e.AcceptSocket.RemoteEndPoint)).Address.ToString();
                token.Port = ((IPEndPoint)(e.AcceptSocket.RemoteEndPoint)).Port;
                lock (m_tokenList)
                {
                    // The key is assigned under the same lock as the insert, so keys are unique:
                    // the first client gets 1, the next gets 2.
                    token.TID = m_key++;
                    m_tokenList.Add(token.TID, token);
                }
                // OnAccept runs before the first receive is posted, so the handler can set
                // CallBackObject before any OnReceive.
                if (OnAccept != null) OnAccept(this, token);
                lock (token)
                {
                    if (!token.Closed)
                        if (!token.Socket.ReceiveAsync(token.RecvEventArg))
                            processReceive(token.RecvEventArg);
                }
                // The same args are reused for the next accept, which keeps the number of pending
                // accepts constant.
                startAccept(e);

            }
            catch (Exception ex)
            {
                if (OnException != null) OnException(this, "processAccept: " + ex.Message + "\r\n" + ex.StackTrace);

            }
        }

        //开始监听客户端连接
        //如果是第一次调用则预先分配一些需要的资源给EventArgs对象
        //最后调用异步方法开始接受客户端连接，监听结束则直接处理
        private void startAccept(SocketAsyncEventArgs acceptEventArg)
        {
            // A null argument creates a new args object wired to the dispatcher. Otherwise
            // AcceptSocket is cleared so that a new socket is created for the next connection.
            if (acceptEventArg == null)
            {
                acceptEventArg = new SocketAsyncEventArgs();
                acceptEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent);

            }
            else
            {
                //如果之前已经进行了监听，则可以重用SocketAsyncEventArgs
                acceptEventArg.AcceptSocket = null;
            }

            // When the accept completes synchronously, it is handled inline, and processAccept
            // then posts the next accept.
            if (!m_listenToken.Socket.AcceptAsync(acceptEventArg))
                processAccept(acceptEventArg);
        }
        #endregion
        #region 连接控制
        //关闭客户端套接字，出现异常的时候进行关闭
        private void closeClientSocket(RSAsyncUserToken token,bool notify = true)
        {
            try
            {
                lock (m_tokenList)
                {
                    // Removal is the gate: only the first caller for a TID goes on. Close and
                    // OnClose therefore happen at most once per token, even if receive and send
                    // fail together.
                    if (!m_tokenList.Remove(token.TID)) return;
                }
                lock (token)
                {
                    // Closed is set under the token lock, the same lock the receive and send paths
                    // check before posting. No new operation starts after this point.
                    token.Closed = true;
                    //关闭接受和发送功能
                    try { token.Socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }

                    //关闭socket
                    token.Socket.Close();

                    //清除资源
                    token.Dispose();
                }
            }
            catch (Exception)
            {
            }
            // Raised outside both locks and after disposal. The handler still sees the token's
            // fields, but its socket is closed.
            if(notify) if (OnClose != null) OnClose(this, token);
        }

        #endregion

        //启动监听
        public bool Start()
        {
            // Host must be an IP literal, because IPAddress.Parse throws otherwise. Bind and
            // Listen failures also propagate, so the method returns only true.
            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Parse(Host), Port);
             // The listen token is never placed in m_tokenList, so PostSend, CloseSocket and
             // TokenCount never see it.
             m_listenToken = new RSAsyncUserToken(BufferSize,
                new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent));

             if (ProtocolType == ProtocolType.Tcp)
             {
                 m_listenToken.Socket = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                 m_listenToken.Socket.Bind(localEndPoint);
                 //最大监听数 200
                 m_listenToken.Socket.Listen(200);
                 // Four accepts are posted so that several incoming connections can be taken at
                 // once; 200 is the backlog of connections queued by the OS.
                 startAccept(null);
                 startAccept(null);
                 startAccept(null);
                 startAccept(null);
                 Debug.WriteLine("start tcp ok!  listen socket = {0} ", m_listenToken.Socket.Handle.ToString("X4"));
             }
             else
             {
                 m_listenToken.Socket = new Socket(localEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                 m_listenToken.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                 m_listenToken.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                 m_listenToken.Socket.DontFragment = true;
                 m_listenToken.Socket.EnableBroadcast=true;
                 // A TTL of 5 limits how many routers outgoing datagrams can cross.
                 m_listenToken.Socket.Ttl = 5;
                 m_listenToken.Socket.Bind(localEndPoint);
                 // ReceiveFromAsync needs a RemoteEndPoint. Any:0 accepts datagrams from every
                 // sender.
                 m_listenToken.RecvEventArg.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                 if (!m_listenToken.Socket.ReceiveFromAsync(m_listenToken.RecvEventArg))
                     processReceiveFrom(m_listenToken.RecvEventArg);
                 Debug.WriteLine("start udp ok!  listen socket = {0} ", m_listenToken.Socket.Handle.ToString("X4"));

             }
                

           
            return true;
        }

        /// <summary>
        /// Returns false if the TID is unknown, a send is still outstanding on this connection, or
        /// the connection is closed. True means the send was posted or completed, not that it was
        /// delivered.
        /// </summary>
        public bool PostSend(int tid, byte[] buf, int bufOffset, int len)
        {
            RSAsyncUserToken token = null;
            lock (m_tokenList)
            {
                if (!m_tokenList.TryGetValue(tid, out token)) return false;
                // The check and set of OutSend happen under the table lock, so two callers cannot
                // both post on the one SendEventArg.
                if (token.OutSend) return false;
                token.OutSend = true;
            }
            token.SendEventArg.SetBuffer(buf, bufOffset, len);
            //再判断一次是否已关闭
            lock (token)
            {
                if (token.Closed) return false;
                if (!token.Socket.SendAsync(token.SendEventArg))
                {
                   // On synchronous completion, processSend clears OutSend and reports success.
                   return processSend(token.SendEventArg);
                }
            }
            return true;
        }

        /// <summary>
        /// Opens an outgoing TCP connection that shares the table, events and receive loop with
        /// accepted clients. The callback is stored in CallBackObject for handlers to read.
        /// </summary>
        public bool PostConnect(string ip, int port, object callback)
        {
            RSAsyncUserToken token = new RSAsyncUserToken(BufferSize,
                new EventHandler<SocketAsyncEventArgs>(onIOCompletedEvent));
            // A zero-length buffer makes ConnectAsync send no data along with the connection.
            token.RecvEventArg.SetBuffer(0, 0);
            token.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            token.IP = ip;
            token.Port = port;            
            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(ip), port);
            token.CallBackObject = callback;
            // The token is registered before the connect completes, so it is counted in TokenCount
            // and Stop closes it even while the connect is pending.
            lock (m_tokenList)
            {
                token.TID = m_key++;
                m_tokenList.Add(token.TID, token);
            }
            token.RecvEventArg.RemoteEndPoint = remoteEP;
            if (!token.Socket.ConnectAsync(token.RecvEventArg))
                return processConnect(token.RecvEventArg);
            return true;
        }

        public void  CloseSocket(int tid)
        {
            RSAsyncUserToken token = null;
            lock (m_tokenList)
            {
                if (!m_tokenList.TryGetValue(tid, out token)) return;
            }
            // Closing by request raises no OnClose.
            closeClientSocket(token,false);
            
        }
        //关闭服务器端
        public void Stop()
        {
             if (m_listenToken != null)
             {
                 // Closing the listening socket ends its pending accepts or receive-from, which
                 // then complete with an error.
                 m_listenToken.Socket.Close();
                 m_listenToken.Socket.Dispose();
                 m_listenToken.Dispose();
                 m_listenToken = null;
             }


            lock (m_tokenList)
            {
                // All clients are closed under the table lock without raising OnClose, and Clear
                // then brings TokenCount back to 0.
                foreach (var item in m_tokenList)
                {
                    item.Value.Closed = true;
                    // A pending connect or a reset connection cannot be shut down; it is still closed.
                    try { item.Value.Socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
                    //关闭socket
                    item.Value.Socket.Close();
                    //清除资源
                    item.Value.Dispose();
                }
                m_tokenList.Clear();
            }








        }
   

        //定义每一个客户端需要使用的可释放资源
        private class RSAsyncUserToken : RSUserToken, IDisposable
        {
            /// <summary>
            /// One args object for receive and one for send, so one operation of each kind can be
            /// outstanding per connection.
            /// </summary>
            public Socket Socket { get; set; }
            public SocketAsyncEventArgs RecvEventArg { get; set; }
            public SocketAsyncEventArgs SendEventArg { get; set; }
            public bool Closed { get; set; }
            public bool OutSend { get; set; }

            /// <summary>
            /// The handler is kept so that Dispose can detach it from both args objects.
            /// </summary>
            private EventHandler<SocketAsyncEventArgs> m_completed;

            public RSAsyncUserToken(int bufferSize, EventHandler<SocketAsyncEventArgs> completed)
                : base(bufferSize)
            {
                RecvEventArg = new SocketAsyncEventArgs();
                SendEventArg = new SocketAsyncEventArgs();
                RecvEventArg.UserToken = this;
                SendEventArg.UserToken = this;
                // The receive args write into the inherited RecvBuffer, so that buffer holds the
                // received bytes when OnReceive is raised.
                RecvEventArg.SetBuffer(RecvBuffer, 0, RecvBuffer.Length);
                m_completed = completed;
                RecvEventArg.Completed += m_completed;
                SendEventArg.Completed += m_completed;
                OutSend = false;
                Closed = false;
            }
            /// <summary>
            /// Releases only the args objects; callers close the socket before calling this.
            /// </summary>
            public void Dispose()
            {
                if (RecvEventArg != null)
                {
                    RecvEventArg.Completed -= m_completed;
                    RecvEventArg.Dispose();
                
                }
                if (SendEventArg != null)
                {
                    SendEventArg.Completed -= m_completed;
                    SendEventArg.Dispose();
                }

            }

        }

    }



}
