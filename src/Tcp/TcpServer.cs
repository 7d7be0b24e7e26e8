/*
 * Runs an asynchronous TCP server. The listener hands each accepted socket to
 * SocketListener_SocketAccepted, which pairs it with a pooled receive SocketAsyncEventArgs, wraps
 * it in a TcpConnectionSession, registers it in a dictionary keyed by SessionID and starts
 * receiving. Session events come back through private handlers: received bytes are copied, send
 * objects go back to WritePool, and on disconnect the session is removed and ReadPool is refilled.
 * These are then re-raised as the public Server* events keyed by session ID. Both pools are built
 * once, each of size MaxConnections, on the first StartServer, so ReadPool caps live sessions and
 * WritePool caps sends in flight. A one-minute timer closes sessions that are down or idle past
 * ClientSessionTimeout, and StopServer stops listening and the timer before closing every session.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using ObnoTo.SocketLib.Utils;


namespace ObnoTo.SocketLib.Tcp
{
    /// <summary>
    /// TCP/IP异步通讯服务器。
    /// </summary>
    public class TcpServer : IDisposable
    {
        #region 变量和属性

        /// <summary>
        /// 是否已经释放资源。
        /// </summary>
        private bool Disposed;



        /// <summary>
        /// 是否正在运行。
        /// </summary>
        private bool IsWorking;

        /// <summary>
        /// 是否已经初始化服务器。
        /// </summary>
        private bool IsServerInited = false;


        /// <summary>
        /// 监听Socket，用于接受客户端的连接请求。
        /// </summary>
        private TcpListenerAsync SocketListener;

        /// <summary>
        /// 负责Socket接收数据的SocketAsyncEventArgs对象池
        /// </summary>
        private SocketAsyncEventArgsPool ReadPool;

        /// <summary>
        /// Read/ReadFrom操作的缓冲区管理对象（将所有对象的缓冲区整合在一起，分配后无法释放）
        /// </summary>
        private BufferPoolManager ReadBufferManager;

        /// <summary>
        /// 负责Socket发送数据的SocketAsyncEventArgs对象池
        /// </summary>
        private SocketAsyncEventArgsPool WritePool;

        /// <summary>
        /// Send/SendTo操作的缓冲区管理对象（将所有对象的缓冲区整合在一起，分配后无法释放）
        /// </summary>
        private BufferPoolManager WriteBufferManager;

        /// <summary>
        /// 客户端连接超时时间，单位分钟，默认10分钟
        /// </summary>
        private int mClientSessionTimeout = 10;

        /// <summary>
        /// 客户端连接超时计时器
        /// </summary>
        private System.Threading.Timer ClientSessionTimeoutTimer;

        /// <summary>
        /// 设置最大连接数。
        /// </summary>
        private int mMaxConnections;

        /// <summary>
        /// 设置发送数据的缓冲区大小，默认10k。
        /// </summary>
        private int mSendBufferSize;

        /// <summary>
        /// 设置发送数据小于该值时缓存数据再发送。
        /// </summary>
        private int mCacheSendFailDataCount;

        /// <summary>
        /// 设置接受数据的缓冲区大小，默认10k。
        /// </summary>
        private int mReceiveBufferSize;

        /// <summary>
        /// 客户端会话列表。
        /// </summary>
        private Dictionary<string, TcpConnectionSession> mClientSessionList = null;

        /// <summary>
        /// 会话列表操作锁（可递归：关闭会话时断开事件在持有锁的同一线程上再次获取写锁）
        /// </summary>
        private System.Threading.ReaderWriterLockSlim SessionLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);



        /// <summary>
        /// 获取或设置服务Socket的最大连接数。
        /// </summary>
        public int MaxConnections
        {
            get 
            {
                // The getter clamps instead of rejecting: a stored 0 or negative value is
                // rewritten to 1 on first read, so MaxConnections = 0 yields pools of one object
                // each.
                if (mMaxConnections < 1)
                {
                    mMaxConnections = 1;
                }
                return mMaxConnections; 
            }
            // The setter accepts any value, but it only matters before the first StartServer,
            // since InitServer sizes both pools from it once.
            set { mMaxConnections = value; }
        }        

        /// <summary>
        /// 获取或设置发送数据的缓冲区大小。
        /// </summary>
        public int SendBufferSize
        {
            get 
            {
                // A zero or negative size falls back to ConfigUtil.BufferSize, and that fallback
                // is stored back into the field.
                if (mSendBufferSize <= 0)
                {
                    mSendBufferSize = ConfigUtil.BufferSize;
                }

                return mSendBufferSize; 
            }
            // Read by InitServer to size the WritePool slices and copied into each session at
            // accept time, so a change after the first start reaches only later sessions' own
            // SendBufferSize, not the pool slices.
            set { mSendBufferSize = value; }
        }

        /// <summary>
        /// 获取或设置接受数据的缓冲区大小。
        /// </summary>
        public int ReceiveBufferSize
        {
            get 
            {
                // Same fallback as SendBufferSize; this value sets both the per-connection slice
                // and the total ReadBufferManager block in InitServer.
                if (mReceiveBufferSize <= 0)
                {
                    mReceiveBufferSize = ConfigUtil.BufferSize;
                }
                return mReceiveBufferSize; 
            }
            set { mReceiveBufferSize = value; }
        }

        /// <summary>
        /// 获取或设置发送数据小于该值时缓存数据再发送。
        /// </summary>
        public int CacheSendFailDataCount
        {
            get { return mCacheSendFailDataCount; }
            // Copied into every session when it is accepted; changing it later leaves sessions
            // that are already connected with the old value.
            set { mCacheSendFailDataCount = value; }
        }

        /// <summary>
        /// 客户端连接超时时间，单位分钟，默认10分钟
        /// </summary>
        public int ClientSessionTimeout
        {
            get { return mClientSessionTimeout; }
            // Read on every timer sweep, so a change takes effect at the next tick. The limit is
            // this value times 60 seconds, and 0 or less makes any session idle for more than 0
            // seconds eligible for closing.
            set { mClientSessionTimeout = value; }
        }



        /// <summary>
        /// 用于检验所有客户端连接的SessionID
        /// </summary>
        public Dictionary<string, TcpConnectionSession> ClientSessionList
        {
            get {
                // Created on first access and never replaced, so every caller shares one
                // dictionary. The getter takes no lock itself; thread safety comes from callers
                // holding SessionLock around their use of it.
                if (mClientSessionList == null)
                {
                    mClientSessionList = new Dictionary<string, TcpConnectionSession>();
                }
                return mClientSessionList;
            }
        }

        #endregion // 变量和属性

        
        #region 基础方法

        /// <summary>
        /// 构造函数
        /// </summary>
        public TcpServer()
        {
            // 创建监听对象
            SocketListener = new TcpListenerAsync();
            // Wiring the handler in the constructor means the listener already has it attached
            // whenever StartServer begins accepting.
            SocketListener.SocketAccepted += new EventHandler<SocketAcceptedEventArgs>(this.SocketListener_SocketAccepted);
                       
            // 服务状态
            IsWorking = false;
        }

        /// <summary>
        /// 开始服务
        /// </summary>
        /// <param name="localEndPoint">服务器端点</param>
        /// <param name="maxListenBacklog">最大等待接受数</param>
        public void StartServer(IPEndPoint localEndPoint, int maxListenBacklog)
        {
            // A second StartServer while running is ignored, so a new endpoint or backlog has no
            // effect until StopServer. IsWorking is set only after listening and the timer have
            // started, so if InitServer or listening throws, a later call tries again.
            if (this.IsWorking)
            {
                return;
            }

            // 初始化数据
            this.InitServer();

            // 启动监听
            SocketListener.StartListenAndAccept(localEndPoint, maxListenBacklog);

            // 开启客户端连接超时计时器
            if (ClientSessionTimeoutTimer != null)
            {
                // Replaces any timer left from an earlier run, so only one sweep timer is active.
                ClientSessionTimeoutTimer.Dispose();
                ClientSessionTimeoutTimer = null;
            }
            // The first sweep comes after 60000 ms, then one every 60000 ms. With a 10-minute
            // timeout, a session is therefore closed somewhere between 600 and about 660 seconds
            // of inactivity.
            ClientSessionTimeoutTimer = new System.Threading.Timer(ClientSessionTimeoutTimerCallback, null, 60000, 60000);
                       
            // 修改状态
            IsWorking = true;
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        public void StopServer()
        {
            // StopServer before StartServer, or called twice, does nothing.
            if (!IsWorking)
            {
                return;
            }

            // 停止监听
            SocketListener.StopListen();
            
            // 关闭客户端连接超时计时器
            if (ClientSessionTimeoutTimer != null)
            {
                // Disposed before the sessions are closed, so no new sweep is scheduled while
                // ShutDownAllClientSession works through the list.
                ClientSessionTimeoutTimer.Dispose();
                ClientSessionTimeoutTimer = null;
            }

            // 关闭所有连接
            ShutDownAllClientSession();

            // 修改状态
            IsWorking = false;
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="sessionID"></param>
        /// <param name="data"></param>
        /// <returns>成功返回0，对象池中没有可用对象返回-1，由于该SessionID对应的连接不存在，向客户端发送信息失败返回-2</returns>
        public int SendDataToSession(string sessionID, byte[] data)
        {
            // 检验SessionID是否有效
            TcpConnectionSession theSession = GetClientSessionById(sessionID);
            // An unknown or already removed ID returns -2 before any pool object is taken. The log
            // line lists every current key, each followed by '|', so the ID can be compared
            // against them.
            if (theSession == null)
            {
                string strSessionIDs = "";
                // The key list is built without SessionLock; the empty catch drops any exception
                // from a concurrent change, so the log call and the -2 result still happen.
                try
                {
                    foreach (var item in this.ClientSessionList.Keys)
                    {
                        strSessionIDs += item + "|";
                    }
                }
                catch
                { }
                LogUtil.Instance.Info("由于该SessionID对应的连接不存在，向客户端发送信息失败！本次发送 SessionID: " + sessionID + "，所有SessionID：" + strSessionIDs);
                return -2;
            }

            // 没有要发送的数据，不占用写异步对象
            if (data == null || data.Length <= 0)
            {
                // Empty or null data returns 0 just like a real send, and no ServerSendData event
                // follows for it.
                return 0;
            }

            // 获取异步对象
            SocketAsyncEventArgs writeAsyncEventArgs = WritePool.Pop();
            // WritePool holds MaxConnections objects shared by all sessions, so -1 means that many
            // sends are still waiting for their completion handler, not that this particular
            // session is busy.
            if (writeAsyncEventArgs == null)
            {
                return -1;
            }
            
            // 发送信息
            // The write object now belongs to the session. It comes back to WritePool only through
            // newSession_SessionSendData.
            theSession.SendData(writeAsyncEventArgs, data, false);

            // 0 only means the data was handed to the session; completion is reported later
            // through ServerSendData.
            return 0;
        }

        /// <summary>
        /// 获取客户端连接数量
        /// </summary>
        /// <returns>客户端连接数</returns>
        public int GetClientSessionCount()
        {
            // The read lock lets counts and look-ups run alongside each other while excluding
            // AddClientSession and the removals, which take the write lock.
            SessionLock.EnterReadLock();
            try
            {
                // The count is a snapshot and may already be stale once the lock is released.
                return this.ClientSessionList.Count;
            }
            finally 
            {
                SessionLock.ExitReadLock();
            }
        }

        /// <summary>
        /// 返回SessionId对应的TcpSession对象。
        /// </summary>
        /// <param name="sessionID">会话ID</param>
        /// <returns>对象</returns>
        public TcpConnectionSession GetClientSessionById(string sessionID)
        {
            SessionLock.EnterReadLock();
            try
            {
                // ContainsKey and the indexer run under the same read lock, so the key cannot
                // vanish between them. A null sessionID makes ContainsKey throw
                // ArgumentNullException, which reaches the caller after the finally releases the
                // lock.
                if (this.ClientSessionList.ContainsKey(sessionID))
                {
                    return this.ClientSessionList[sessionID];
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                SessionLock.ExitReadLock();
            }
        }

        /// <summary>
        /// 添加一个客户端会话对象。
        /// </summary>
        /// <param name="newSession">会话对象</param>
        public void AddClientSession(TcpConnectionSession newSession)
        {
            SessionLock.EnterWriteLock();
            try
            {
                // Dictionary.Add throws ArgumentException for a SessionID already present; the
                // finally still releases the write lock before the exception leaves.
                this.ClientSessionList.Add(newSession.SessionID, newSession);
            }
            finally 
            {
                SessionLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// 关闭并移除客户端对象。
        /// </summary>
        /// <param name="sessionID"></param>
        public void CloseAndRemoveClientSession(string sessionID)
        {
            // The write lock is taken before closing, so the sweep cannot close or remove the same
            // session at the same time.
            SessionLock.EnterWriteLock();
            try
            {
                if (ClientSessionList.ContainsKey(sessionID))
                {
                    // If CloseSession raises the disconnect event on this thread,
                    // newSession_SessionDisconnected re-enters the write lock recursively and
                    // removes the entry first. The following Remove then just returns false.
                    ClientSessionList[sessionID].CloseSession();
                    ClientSessionList.Remove(sessionID);
                }
            }
            finally 
            {
                SessionLock.ExitWriteLock();
            }
        }

        #endregion // 基础方法

        #region 事件处理，用户应用侧的对象（SuperSocketClass.cs）需要调用这些事件处理过程

        /// <summary>
        /// 客户端连接成功通知事件
        /// </summary>
        public event EventHandler<SessionConnectEventArgs> ServerSessionConnect;

        /// <summary>
        /// 接收到客户端数据通知事件
        /// </summary>
        public event EventHandler<SessionRecvDataEventArgs> ServerRecvData;

        /// <summary>
        /// 发送数据通知事件
        /// </summary>
        public event EventHandler<SessionSendDataEventArgs> ServerSendData;

        /// <summary>
        /// 客户端会话关闭事件
        /// </summary>
        public event EventHandler<SessionDisconnectedEventArgs> ServerSessionDisconnected;        

        /// <summary>
        /// 客户端连接成功通知事件
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnServerSessionConnect(SessionConnectEventArgs e)
        {
            // The delegate is copied to a local, so a handler unsubscribing on another thread
            // between the null check and the call cannot cause a NullReferenceException. Handlers
            // run synchronously, here inside the accept handling.
            EventHandler<SessionConnectEventArgs> handler = this.ServerSessionConnect;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// 接收到客户端数据通知事件
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnServerRecvData(SessionRecvDataEventArgs e)
        {
            // Called with a freshly copied byte array, so handlers may keep the data after
            // returning.
            EventHandler<SessionRecvDataEventArgs> handler = this.ServerRecvData;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// 发送数据通知事件
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnServerSendData(SessionSendDataEventArgs e)
        {
            // Raised after the write object is already back in WritePool, so a handler can send
            // again at once.
            EventHandler<SessionSendDataEventArgs> handler = this.ServerSendData;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// 客户端会话关闭事件
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnServerSessionDisconnected(SessionDisconnectedEventArgs e)
        {
            // Raised after the session has left the dictionary, so GetClientSessionById with this
            // ID returns null inside the handler.
            EventHandler<SessionDisconnectedEventArgs> handler = this.ServerSessionDisconnected;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion  // 事件处理


        #region 私有

        /// <summary>
        /// 初始化读写缓冲池
        /// </summary>
        private void InitServer()
        {
            // The flag survives StopServer, so a restart reuses the existing pools. Changes to
            // MaxConnections or buffer sizes made after the first start never resize them.
            if (IsServerInited)         // 已经初始化一次后不需要再初始化。
            {
                return;
            }

            try
            {
                // 初始化读异步对象池
                ReadBufferManager = new BufferPoolManager(ReceiveBufferSize * MaxConnections, ReceiveBufferSize);
                ReadPool = new SocketAsyncEventArgsPool(MaxConnections, ReadBufferManager);
                // Each of the MaxConnections objects gets its own slice of the single
                // ReadBufferManager block; for example, 4096 * 100 = 409600 bytes is split into
                // 100 slices of 4096. Every accepted connection takes one, so an empty ReadPool
                // means the connection limit is reached.
                for (int i = 0; i < MaxConnections; i++)
                {
                    SocketAsyncEventArgs readAsyncEventArg = new SocketAsyncEventArgs();
                    ReadBufferManager.SetBuffer(readAsyncEventArg);
                    ReadPool.Push(readAsyncEventArg);
                }

                // 初始化写异步对象池
                WriteBufferManager = new BufferPoolManager(SendBufferSize * MaxConnections, SendBufferSize);
                WritePool = new SocketAsyncEventArgsPool(MaxConnections, WriteBufferManager);
                // The write side mirrors the read side with SendBufferSize, but these objects are
                // lent per send to any session rather than tied to one connection.
                for (int i = 0; i < MaxConnections; i++)
                {
                    SocketAsyncEventArgs WriteAsyncEventArg = new SocketAsyncEventArgs();
                    WriteBufferManager.SetBuffer(WriteAsyncEventArg);
                    WritePool.Push(WriteAsyncEventArg);
                }

                // 修改状态
                IsServerInited = true;
            }
            catch (Exception e)
            {
                LogUtil.Instance.Info("初始化服务缓冲池出现错误：" + e.Message);
                // Resetting the flag lets the next StartServer rebuild both pools from scratch.
                IsServerInited = false;
                // The error reaches the caller of StartServer, so the server does not start
                // listening without pools.
                throw;
            }
        }

        /// <summary>
        /// 关闭并移除客户端会话
        /// </summary>
        private void ShutDownAllClientSession()
        {
            // IDs are copied under the read lock and the sessions are closed after it is released.
            // Closing can lead to the disconnect handler taking the write lock, and
            // ReaderWriterLockSlim does not let a thread holding a read lock enter the write lock,
            // even with recursion support.
            List<String> allSessionID = new List<string>();
            SessionLock.EnterReadLock();
            try
            {
                foreach (KeyValuePair<string, TcpConnectionSession> item in ClientSessionList)
                {
                    allSessionID.Add(item.Key);
                }
            }
            finally 
            {
                SessionLock.ExitReadLock();
            }

            if (allSessionID.Count > 0)
            {
                foreach (string sessionid in allSessionID)
                {
                    // The look-up takes the read lock; a session that has left the list meanwhile
                    // comes back as null and is skipped.
                    TcpConnectionSession theSession = GetClientSessionById(sessionid);
                    if (theSession != null)
                    {
                        // This method removes nothing from the dictionary itself; entries leave it
                        // in newSession_SessionDisconnected.
                        theSession.CloseSession();
                    }
                }
            }
        }

        #endregion // 私有


        #region 消息拦截

        /// <summary>
        /// 客户端连接处理，对象池处理放在Session内部实现。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SocketListener_SocketAccepted(object sender, SocketAcceptedEventArgs e)
        {
            // Taking the read object first makes ReadPool the connection limit: once all
            // MaxConnections objects are held by live sessions, Pop returns null and the new
            // socket is closed right away.
            SocketAsyncEventArgs readAsyncEventArgs = ReadPool.Pop();

            if (readAsyncEventArgs == null)
            {
                LogUtil.Instance.Info("已经达到最大连接数。");
                e.AcceptConnection.CloseSocket();

                return;
            }

            // 新建客户端连接会话对象
            // 发送数据的异步对象在Session内部负责回收，应用侧不需要再关注了。
            TcpConnectionSession newSession = new TcpConnectionSession(e.AcceptConnection, readAsyncEventArgs);
            // Server-side sessions are marked connected with auto-reconnect off, so once Connected
            // turns false the timeout sweep treats them as closable.
            newSession.Connected = true;
            newSession.IsAutoReConnect = false;
            newSession.CacheSendFailDataCount = this.CacheSendFailDataCount;
            newSession.SendBufferSize = this.SendBufferSize;
            // Handlers are attached before the session is added to the dictionary and before
            // receiving starts, so its receive, send and disconnect events are handled from the
            // start.
            newSession.SessionSendData += new EventHandler<SocketSendDataEventArgs>(this.newSession_SessionSendData);
            newSession.SessionRecvData += new EventHandler<SocketRecvDataEventArgs>(this.newSession_SessionRecvData);
            newSession.SessionDisconnected += new EventHandler<SocketDisconnectedEventArgs>(this.newSession_SessionDisconnected);
            // Added before the connect event, so a ServerSessionConnect handler can already send
            // to this SessionID. A duplicate SessionID makes AddClientSession throw here.
            AddClientSession(newSession);
            // The first receive is issued only after the connect handlers have returned.
            OnServerSessionConnect(new SessionConnectEventArgs(newSession.SessionID, true));

            // 启动数据接收
            newSession.StartRecv();
        }
                
        /// <summary>
        /// 接受到客户端数据处理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void newSession_SessionRecvData(object sender, SocketRecvDataEventArgs e)
        {
            TcpConnectionSession theSession = sender as TcpConnectionSession;
            if (theSession == null)
            {
                return;        // 不可能的。如果有接受到数据那肯定是TcpConnectionSession对象。
            }

            // 消息处理 - 拷贝一下，原始的Args会被回收。
            byte[] bytes = new byte[e.RecvDataArgs.BytesTransferred];
            // Only BytesTransferred bytes from the slice Offset are copied. For example, Offset
            // 8192 with 120 bytes received gives a new 120-byte array, leaving the shared slice
            // free for the next receive.
            Array.Copy(e.RecvDataArgs.Buffer, e.RecvDataArgs.Offset, bytes, 0, e.RecvDataArgs.BytesTransferred);

            // 通知会话接受数据消息
            OnServerRecvData(new SessionRecvDataEventArgs(theSession.SessionID, bytes));
        }

        /// <summary>
        /// 发送数据处理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void newSession_SessionSendData(object sender, SocketSendDataEventArgs e)
        {
            // Each successful SendDataToSession pops one write object; this handler is where it
            // returns to WritePool, before ServerSendData is raised.
            TcpConnectionSession theSession = sender as TcpConnectionSession;
            if (theSession == null)
            {
                return;        // 不可能的。如果有接受到数据那肯定是TcpConnectionSession对象。
            }

            // 发送后回收
            WritePool.Push(e.SendDataArgs);

            // 通知会话发送数据
            OnServerSendData(new SessionSendDataEventArgs(theSession.SessionID, e.SentLength));
        }

        /// <summary>
        /// 会话与客户端断开事件处理。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void newSession_SessionDisconnected(object sender, SocketDisconnectedEventArgs e)
        {
            TcpConnectionSession theSession = sender as TcpConnectionSession;
            if (theSession == null)
            {
                return;        // 不可能的。如果有接受到数据那肯定是TcpConnectionSession对象。
            }

            // 清理连接对象
            SessionLock.EnterWriteLock();
            try
            {
                // If CloseAndRemoveClientSession or the timeout sweep triggers this on their own
                // thread, they already hold the lock, and the recursive policy lets this write
                // lock nest. The ContainsKey check makes a repeated disconnect for the same ID
                // harmless to the dictionary.
                if (ClientSessionList.ContainsKey(theSession.SessionID))
                {
                    ClientSessionList.Remove(theSession.SessionID);
                }
            }
            finally
            {
                SessionLock.ExitWriteLock();
            }

            //清理异步对象
            // When the server closed the session, its receive is still being aborted and the read
            // object can take no new receive until that ends. So a new object takes over its buffer
            // slice, and the old one is disposed as soon as its receive has ended.
            SocketAsyncEventArgs readAsyncEventArgs = new SocketAsyncEventArgs();
            // The new object gets the same Buffer, Offset and Count, so each disconnect pushes
            // back exactly one object for the one popped at accept time.
            readAsyncEventArgs.SetBuffer(theSession.ReadAsyncEventArgs.Buffer, theSession.ReadAsyncEventArgs.Offset, theSession.ReadAsyncEventArgs.Count);
            theSession.ReadAsyncEventArgs.Dispose();
            ReadPool.Push(readAsyncEventArgs);

            // By this point the session's buffer slice is back in ReadPool, so the slot is free for
            // a new connection.
            OnServerSessionDisconnected(new SessionDisconnectedEventArgs(theSession.SessionID));
        }

        /// <summary>
        /// 客户端连接超时计时器
        /// </summary>
        /// <param name="state"></param>
        private void ClientSessionTimeoutTimerCallback(object state)
        {
            // An upgradeable read lock coexists with plain readers but excludes writers and other
            // upgradeable holders. A thread holding it may still enter the write lock, which the
            // disconnect handler needs if closing runs it on this thread.
            SessionLock.EnterUpgradeableReadLock();     // 可升级锁
            try
            {
                // IDs are gathered first and closed in a second pass, because the disconnect
                // handler may remove entries, and changing the dictionary during the foreach would
                // throw InvalidOperationException.
                List<string> theTimeoutSessionIDs = new List<string>();

                DateTime now = DateTime.Now;
                foreach (KeyValuePair<string, TcpConnectionSession> kv in ClientSessionList)
                {
                    // A session is picked when it is down with no reconnect planned, or idle too
                    // long. With ClientSessionTimeout 10 the limit is 600 seconds, so a
                    // LastUpdateTime 11 minutes ago gives 660 > 600 and is picked, while exactly
                    // 600 seconds is not.
                    if ((!kv.Value.Connected && !kv.Value.IsAutoReConnect)
                        || (now - kv.Value.LastUpdateTime).TotalSeconds > (ClientSessionTimeout * 60))
                    {
                        theTimeoutSessionIDs.Add(kv.Key);
                    }
                }

                if (theTimeoutSessionIDs != null && theTimeoutSessionIDs.Count > 0)
                {
                    for (int i = theTimeoutSessionIDs.Count - 1; i >= 0; i--)
                    {
                        string sessionId = theTimeoutSessionIDs[i];
                        // Rechecked because closing an earlier ID may already have run the
                        // disconnect handler; any entry that has left the dictionary is skipped.
                        if (ClientSessionList.ContainsKey(sessionId))
                        {
                            ClientSessionList[sessionId].CloseSession();
                        }

                        // Working from the end keeps the indexes valid; the list is local, so this
                        // only empties it.
                        theTimeoutSessionIDs.RemoveAt(i);
                    }
                }
            }
            finally 
            {
                SessionLock.ExitUpgradeableReadLock();
            }
            
        }


        #endregion // 消息拦截

        #region 释放资源
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization after the managed cleanup keeps the finalizer from running
            // Dispose(false) later.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls do nothing, because Disposed is set on the first call.
            if (!Disposed)
            {
                // Only the explicit Dispose path touches other objects; from the finalizer those
                // may already be finalized, so Dispose(false) only sets the flag.
                if (disposing) 
                {
                    // 释放客户端连接
                    if (ClientSessionList != null)
                    {
                        foreach (KeyValuePair<string,TcpConnectionSession> kv in ClientSessionList)
                        {
                            kv.Value.Dispose();
                        }
                        // Each session is disposed directly, then the dictionary is emptied so the
                        // server keeps no session references.
                        ClientSessionList.Clear();
                    }

                    //释放监听对象
                    if (SocketListener != null)
                    {
                        SocketListener.Dispose();
                        SocketListener = null;
                    }

                    // 释放读写缓冲区
                    if (ReadPool != null)
                    {
                        ReadPool.Dispose();
                        ReadPool = null;
                    }

                    if (ReadBufferManager != null)
                    {
                        ReadBufferManager.Dispose();
                        ReadBufferManager = null;
                    }

                    if (WritePool != null)
                    {
                        WritePool.Dispose();
                        WritePool = null;
                    }

                    if (WriteBufferManager != null)
                    {
                        WriteBufferManager.Dispose();
                        WriteBufferManager = null;
                    }

                    // 释放计时器
                    if (ClientSessionTimeoutTimer != null)
                    {
                        ClientSessionTimeoutTimer.Dispose();
                        ClientSessionTimeoutTimer = null;
                    }

                    // 释放锁
                    if (SessionLock != null)
                    {
                        SessionLock.Dispose();
                        SessionLock = null;
                    }
                }
            }
            // Set on both paths, so after either an explicit Dispose or a finalizer run the flag
            // blocks any further cleanup.
            Disposed = true;
        }

        /// <summary>
        /// Runs only when Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~TcpServer()
        {
            // 不要修改这段代码，清理代码放到Dispose(bool disposing)中。
            Dispose(false);
        }


        #endregion // 释放资源
    }
}
