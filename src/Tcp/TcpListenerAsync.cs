using System;
using System.Net.Sockets;
using System.Net;
using ObnoTo.SocketLib.Utils;

namespace ObnoTo.SocketLib.Tcp
{
    /// <summary>
    /// 用以接收TCP连接的类。
    /// </summary>
    public class TcpListenerAsync : IDisposable
    {
        private bool disposed = false;

        /// <summary>
        /// 是否开启
        /// </summary>
        private Boolean Actived;

        /// <summary>
        /// 监听端口的Socket。
        /// </summary>
        private Socket mListenSocket;


        /// <summary>
        /// 完成监听接受Socket的构造函数。
        /// </summary>
        public TcpListenerAsync()
        {
            Actived = false;
        }

        /// <summary>
        /// 监听端口的Socket。
        /// </summary>
        public Socket ListenSocket
        {
            get { return mListenSocket; }
            set { mListenSocket = value; }
        }

        /// <summary>
        /// 启动监听。
        /// </summary>
        /// <param name="localEndPoint">监听的本地地址和端口。</param>
        /// <param name="maxListenBacklog">请求队列的最大长度。</param>
        public void StartListenAndAccept(IPEndPoint localEndPoint, int maxListenBacklog)
        {
            if (Actived)
                return;

            // The socket's address family comes from the endpoint, so IPv4 and IPv6 endpoints both
            // work.
            ListenSocket = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                ListenSocket.Bind(localEndPoint);
            }
            catch
            {
                // 绑定失败（例如端口已被占用）时关闭新建的Socket。
                ListenSocket.Close();
                ListenSocket = null;
                throw;
            }

            // The backlog is raised to at least 100; for example, a request for 10 becomes 100 and
            // a request for 500 stays 500.
            if (maxListenBacklog < 100)
                maxListenBacklog = 100;
            ListenSocket.Listen(maxListenBacklog);

            LogUtil.Instance.Info("服务器监听已经开始。");
            // Passing null makes StartAccept create the single SocketAsyncEventArgs that every
            // later accept reuses.
            StartAccept(null);
            // Actived is set only after Bind and Listen succeed, so a failed bind leaves the
            // listener able to be started again.
            Actived = true;
        }

        /// <summary>
        /// 停止监听。
        /// </summary>
        public void StopListen()
        {
            if (ListenSocket != null)
            {
                try
                {
                    // Shutdown on a listening socket that never connected can throw, so the error
                    // is ignored and Close still runs.
                    ListenSocket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                { }
                ListenSocket.Close();
                // Clearing the field lets StopListen run a second time, and lets Dispose follow
                // it, without closing twice.
                ListenSocket = null;
            }

            Actived = false;
        }

        /// <summary>
        /// 开始接受客户端连接。
        /// </summary>
        /// <param name="acceptEventArg"></param>
        private void StartAccept(SocketAsyncEventArgs acceptEventArg)
        {
            // Only the first call creates the args and attaches the handler; reused args keep
            // their one subscription, so the handler never runs twice per completion.
            if (acceptEventArg == null)
            {
                acceptEventArg = new SocketAsyncEventArgs();
                acceptEventArg.Completed += AcceptEventArg_Completed;
            }
            else
            {
                //在此处重用SocketAsyncEventArgs，将其设置为null。
                acceptEventArg.AcceptSocket = null;
            }

            bool willRaiseEvent = ListenSocket.AcceptAsync(acceptEventArg);
            // When AcceptAsync completes synchronously the Completed event is not raised, so the
            // result is processed here directly.
            if (!willRaiseEvent)
            {
                ProcessAccept(acceptEventArg);
            }
        }

        private void AcceptEventArg_Completed(object sender, SocketAsyncEventArgs e)
        {
            // This handler is only for accept completions; any other operation is ignored.
            if (e.LastOperation != SocketAsyncOperation.Accept)
                return;

            ProcessAccept(e);
        }

        private void ProcessAccept(SocketAsyncEventArgs e)
        {
            try
            {
                // Closing the listen socket ends a pending accept with OperationAborted; that
                // stops the accept loop instead of posting another accept.
                if (e.SocketError == SocketError.OperationAborted || e.SocketError == SocketError.Disconnecting)
                {
                    //监听已经中断或停止。
                    LogUtil.Instance.Info("服务器监听已经结束。");
                    return;
                }

                // The new connection is unusable, so it is not handed out and the next accept is
                // posted instead.
                if (e.AcceptSocket == null || !e.AcceptSocket.Connected)
                {
                    //出现Socket错误，关闭该Socket，重新监听。
                    if (e.AcceptSocket != null)
                        e.AcceptSocket.Close();
                    StartAccept(e);
                    return;
                }

                try
                {
                    //一个客户端连接被成功接收。
                    LogUtil.Instance.Info(String.Format("收到一个客户端连接({0})。", e.AcceptSocket.RemoteEndPoint.ToString()));

                    //发出SocketAccepted事件。
                    OnSocketAccepted(new SocketAcceptedEventArgs(new TcpConnectionAsync(e.AcceptSocket)));
                }
                catch (Exception ex)
                {
                    //处理这个连接时的异常不影响接收后面的连接。
                    LogUtil.Instance.Error(string.Format("SocketAccepted处理遇到异常：({0})。", ex.Message));
                }

                //完成监听工作。
                StartAccept(e);
            }
            catch (Exception ex)
            {
                //处理Accept出现的异常代码。
                LogUtil.Instance.Error(string.Format("SocketAccepted处理遇到异常：({0})。", ex.Message));
            }
        }

        /// <summary>
        /// 当接收到连接后发生。
        /// </summary>
        public event EventHandler<SocketAcceptedEventArgs> SocketAccepted;



        protected virtual void OnSocketAccepted(SocketAcceptedEventArgs e)
        {
            EventHandler<SocketAcceptedEventArgs> handler = SocketAccepted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the 
        // runtime from inside the finalizer and you should not reference 
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
                    // Only the disposing path stops listening; the finalizer path touches no
                    // socket.
                    StopListen();
                }
            }
            disposed = true;
        }

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method 
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~TcpListenerAsync()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }


    }
}
