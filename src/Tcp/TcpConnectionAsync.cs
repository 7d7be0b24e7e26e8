using System;
using System.Net.Sockets;
using System.Net;
using ObnoTo.SocketLib.Utils;

namespace ObnoTo.SocketLib.Tcp
{
    /// <summary>
    /// 代表一个TCP Socket连接的类。
    /// </summary>
    public class TcpConnectionAsync : IDisposable
    {
        private bool disposed = false;

        /// <summary>
        /// TCP Socket对象。
        /// </summary>
        private Socket mSocketObj;

        /// <summary>
        /// 相应Accept Socket构造方法。
        /// </summary>
        /// <param name="socket">Socket对象。</param>
        public TcpConnectionAsync(Socket socket)
        {
            SocketObj = socket;
        }

        /// <summary>
        /// TCP Socket对象。
        /// </summary>
        public Socket SocketObj
        {
            get { return mSocketObj; }
            set { mSocketObj = value; }
        }

        /// <summary>
        /// 连接远程主机。
        /// </summary>
        /// <param name="remoteEndPoint">远程主机的地址和端口。</param>
        /// <param name="args">SocketAsyncEventArgs对象。</param>
        public void Connect(IPEndPoint remoteEndPoint, SocketAsyncEventArgs args)
        {
            // With no socket there is no attempt, and no SocketConnect event is raised.
            if (SocketObj == null)
                return;

            args.RemoteEndPoint = remoteEndPoint;
            // Removing before adding keeps exactly one subscription when the same args are reused
            // across calls.
            args.Completed -= ConnectReadWriteAsyncArgs_Completed;
            args.Completed += ConnectReadWriteAsyncArgs_Completed;
            bool willRaiseEvent = SocketObj.ConnectAsync(args);
            if (!willRaiseEvent)
            {
                ProcessConnect(args);
            }
        }

        /// <summary>
        /// 接收数据。
        /// </summary>
        public void RecvData(SocketAsyncEventArgs args)
        {
            // A receive on a closed or unconnected socket returns silently without raising any
            // event. The socket is read once, because CloseSocket on another thread can close it
            // and clear the field at any time.
            Socket socket = SocketObj;
            if (socket == null || !socket.Connected)
                return;

            args.Completed -= ConnectReadWriteAsyncArgs_Completed;
            args.Completed += ConnectReadWriteAsyncArgs_Completed;
            bool willRaiseEvent;
            try
            {
                willRaiseEvent = socket.ReceiveAsync(args);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            if (!willRaiseEvent)
            {
                ProcessReceive(args);
            }
        }

        /// <summary>
        /// 发送内容。
        /// </summary>
        /// <param name="args"></param>
        public void SendData(SocketAsyncEventArgs args)
        {
            // The socket is read once, because CloseSocket on another thread can close it and
            // clear the field at any time.
            Socket socket = SocketObj;
            if (socket == null || !socket.Connected)
            {
                // Senders are always notified: a send on a closed socket reports a sent length of
                // 0.
                OnSocketSendData(new SocketSendDataEventArgs(args, 0));
                return;
            }

            //重置Completed事件处理函数。
            args.Completed -= ConnectReadWriteAsyncArgs_Completed;
            args.Completed += ConnectReadWriteAsyncArgs_Completed;

            bool willRaiseEvent;
            try
            {
                willRaiseEvent = socket.SendAsync(args);
            }
            catch (ObjectDisposedException)
            {
                // Closed by another thread after the check above.
                OnSocketSendData(new SocketSendDataEventArgs(args, 0));
                return;
            }
            if (!willRaiseEvent)
            {
                ProcessSend(args);
            }
        }

        /// <summary>
        /// 关闭socket。
        /// 如果socket需要关闭，此方法必须调用。
        /// 此方法仅能被调用一次。
        /// </summary>
        public void CloseSocket()
        {
            // The lock keeps two concurrent completions, such as a failed send and a failed
            // receive, from closing the socket twice.
            lock (this)
            {
                // A second call returns here, so SocketDisconnected is raised once per socket.
                if (SocketObj == null)
                    return;

                try
                {
                    SocketObj.Shutdown(SocketShutdown.Both);
                }
                catch (Exception ex)
                {
                    LogUtil.Instance.Info(ex.ToString());
                }
                SocketObj.Close();
                SocketObj = null;
            }
            LogUtil.Instance.Info(string.Format("一个客户端连接已经断开。"));
            // The event is raised outside the lock, so subscribers can call back into this object
            // without deadlocking.
            OnSocketDisconnected(new SocketDisconnectedEventArgs());
        }

        /// <summary>
        /// 当连接到远程主机后产生。
        /// </summary>
        public event EventHandler<SocketConnectEventArgs> SocketConnect;
        protected virtual void OnSocketConnect(SocketConnectEventArgs e)
        {
            EventHandler<SocketConnectEventArgs> handler = SocketConnect;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// 当接收到内容后发生。
        /// </summary>
        public event EventHandler<SocketRecvDataEventArgs> SocketRecvData;
        protected virtual void OnSocketRecvData(SocketRecvDataEventArgs e)
        {
            EventHandler<SocketRecvDataEventArgs> handler = SocketRecvData;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// 当发送内容后发生。
        /// </summary>
        public event EventHandler<SocketSendDataEventArgs> SocketSendData;
        protected virtual void OnSocketSendData(SocketSendDataEventArgs e)
        {
            EventHandler<SocketSendDataEventArgs> handler = SocketSendData;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// 当Socket连接断开后发生。
        /// </summary>
        public event EventHandler<SocketDisconnectedEventArgs> SocketDisconnected;
        protected virtual void OnSocketDisconnected(SocketDisconnectedEventArgs e)
        {
            EventHandler<SocketDisconnectedEventArgs> handler = SocketDisconnected;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        //-----------------------------------------------------
        /// <summary>
        /// 连接、读、写、关闭 异步操作处理函数。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectReadWriteAsyncArgs_Completed(object sender, SocketAsyncEventArgs e)
        {
            // One handler serves connect, receive and send, and dispatches on the operation that
            // just finished.
            switch (e.LastOperation)
            {
                case SocketAsyncOperation.Connect:
                    ProcessConnect(e);
                    break;

                case SocketAsyncOperation.Receive:
                    ProcessReceive(e);
                    break;

                case SocketAsyncOperation.Send:
                    ProcessSend(e);
                    break;

                case SocketAsyncOperation.Disconnect:
                    break;
            }
        }

        /// <summary>
        /// 连接处理。
        /// 成功则将收消息，不成功则关闭socket。
        /// </summary>
        /// <param name="e">SocketAsyncEventArgs对象。</param>
        private void ProcessConnect(SocketAsyncEventArgs e)
        {
            // The handler is detached after each completion, so every operation must attach it
            // again before it starts.
            e.Completed -= new EventHandler<SocketAsyncEventArgs>(ConnectReadWriteAsyncArgs_Completed);
            if (e.SocketError == SocketError.Success)
            {
                //连接成功。

                LogUtil.Instance.Info(string.Format("连接远程服务器成功。"));
                OnSocketConnect(new SocketConnectEventArgs(true, e));
            }
            else
            {
                //连接失败，关闭该Socket。
                LogUtil.Instance.Info(string.Format("连接远程服务器失败。"));
                OnSocketConnect(new SocketConnectEventArgs(false, e));
                // Subscribers are told about the failure before the socket closes, so
                // SocketConnect comes before SocketDisconnected.
                CloseSocket();
            }
        }

        /// <summary>
        /// 接收数据处理。
        /// 成功则将将收到的数据通知用户，不成功则关闭socket。
        /// </summary>
        /// <param name="e">SocketAsyncEventArgs对象。</param>
        private void ProcessReceive(SocketAsyncEventArgs e)
        {
            e.Completed -= new EventHandler<SocketAsyncEventArgs>(ConnectReadWriteAsyncArgs_Completed);
            // A receive that finishes after CloseSocket is dropped without any event.
            if (SocketObj == null)
                return;

            // Zero bytes with Success means the remote side closed the connection, so it is
            // handled like an error.
            if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
            {
                LogUtil.Instance.Info(string.Format("从远程连接读取 {0} 字节的内容。", e.BytesTransferred));
                // No new receive is posted here; subscribers have to call RecvData again to keep
                // reading.
                OnSocketRecvData(new SocketRecvDataEventArgs(e));
            }
            else
            {
                //接收错误。
                LogUtil.Instance.Info(string.Format("从远程服务器接收数据失败。"));
                CloseSocket();
            }
        }

        /// <summary>
        /// 发送数据处理。
        /// 成功则将将发送的长度通知用户，不成功则关闭socket。
        /// </summary>
        /// <param name="e">SocketAsyncEventArgs对象。</param>
        private void ProcessSend(SocketAsyncEventArgs e)
        {
            e.Completed -= new EventHandler<SocketAsyncEventArgs>(ConnectReadWriteAsyncArgs_Completed);
            if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
            {
                LogUtil.Instance.Info(string.Format("向远程连接发送 {0} 字节的内容。", e.BytesTransferred));
                OnSocketSendData(new SocketSendDataEventArgs(e, e.BytesTransferred));
            }
            else
            {
                //发送出错，通知客户并关闭Socket。
                LogUtil.Instance.Info(string.Format("向远程连接发送失败。"));
                // Subscribers get a sent length of 0 before SocketDisconnected is raised.
                OnSocketSendData(new SocketSendDataEventArgs(e, 0));
                CloseSocket();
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
                    // Calling CloseSocket from Dispose still raises SocketDisconnected when the
                    // socket was open.
                    CloseSocket();
                }
            }
            disposed = true;
        }

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method 
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~TcpConnectionAsync()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }


    }
}
