/*
 * Wraps one TcpConnectionAsync and re-raises its connect, receive, send and disconnect events as
 * Session* events, while tracking Connected and the last activity time. A send keeps its progress
 * in a SendDataInfo stored in the send args' UserToken. SendDataInner copies one chunk of at most
 * SendBufferSize bytes, and each send callback advances the progress and posts the next chunk
 * until the payload is done. Payloads whose send failed are held in a bounded queue and are sent
 * ahead of the data in later non-immediate sends. For receiving, StartRecv posts a read on
 * ReadAsyncEventArgs, and the receive handler posts the next read after listeners run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using ObnoTo.SocketLib.Utils;

namespace ObnoTo.SocketLib.Tcp
{
    public class TcpConnectionSession:IDisposable
    {
        bool disposed = false;

        /// <summary>
        /// Holds payloads whose send failed, guarded by the queue's SyncRoot. The head is only
        /// peeked while it is being sent and is removed after it fully succeeds, so a failed cached
        /// payload stays queued and is retried.
        /// </summary>
        Queue<byte[]> SendCacheDataQueue;

        private string mSessionID;
        private bool mConnected;
        private bool mIsAutoReConnect;
        private int mCacheSendFailDataCount;

        private TcpConnectionAsync mTcpConnection;
        private SocketAsyncEventArgs mReadAsyncEventArgs;
        private int mSendBufferSize;
        private DateTime mLastUpdateTime;


        /// <summary>
        /// Creates its own IPv4 TCP socket but does not open it; Connect does that. readArgs is
        /// kept for StartRecv, which does nothing if it is null.
        /// </summary>
        public TcpConnectionSession(SocketAsyncEventArgs readArgs)
        {
            SessionID = Guid.NewGuid().ToString();
            LastUpdateTime = DateTime.Now;
            TcpConnection = new TcpConnectionAsync(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
            TcpConnection.SocketConnect += TcpConnection_SocketConnect;
            TcpConnection.SocketDisconnected += TcpConnection_SocketDisconnected;
            TcpConnection.SocketRecvData += TcpConnection_SocketRecvData;
            TcpConnection.SocketSendData += TcpConnection_SocketSendData;
            ReadAsyncEventArgs = readArgs;
            SendCacheDataQueue = new Queue<byte[]>();
        }

        /// <summary>
        /// Connected starts false here as well and changes only through a connect event or the
        /// Connected setter. StartRecv does nothing until then.
        /// </summary>
        public TcpConnectionSession(TcpConnectionAsync conn, SocketAsyncEventArgs readArgs)
        {
            SessionID = Guid.NewGuid().ToString();
            LastUpdateTime = DateTime.Now;
            TcpConnection = conn;
            TcpConnection.SocketConnect += TcpConnection_SocketConnect;
            TcpConnection.SocketDisconnected += TcpConnection_SocketDisconnected;
            TcpConnection.SocketRecvData += TcpConnection_SocketRecvData;
            TcpConnection.SocketSendData += TcpConnection_SocketSendData;
            ReadAsyncEventArgs = readArgs;
            SendCacheDataQueue = new Queue<byte[]>();

        }
        public string SessionID
        {
            get
            {
                return mSessionID;
            }
            private set
            {
                mSessionID = value;
            }
        }
        public bool Connected
        {
            get
            {
                return mConnected;
            }
            // SessionConnectStateChanged fires only on a real change. A send failure followed by a
            // disconnect, both setting false, raises it once.
            set
            {
                if (mConnected != value)
                {
                    mConnected = value;
                    OnSessionConnectStateChanged(new EventArgs());
                }
            }
        }
        public bool IsAutoReConnect
        {
            get
            {
                return mIsAutoReConnect;
            }
            set
            {
                mIsAutoReConnect = value;
            }
        }
        /// <summary>
        /// Upper bound on queued failed payloads. A value of zero or less (the default) turns the
        /// failure cache off entirely.
        /// </summary>
        public int CacheSendFailDataCount
        {
            get
            {
                return mCacheSendFailDataCount;
            }
            set
            {
                mCacheSendFailDataCount = value;
            }
        }
        public TcpConnectionAsync TcpConnection
        {
            get
            {
                return mTcpConnection;
            }
            set 
            {
                mTcpConnection = value;
            }
        }
        public SocketAsyncEventArgs ReadAsyncEventArgs
        {
            get
            {
                return mReadAsyncEventArgs;
            }
            set 
            {
                mReadAsyncEventArgs = value;
            }
        }
        /// <summary>
        /// A value of zero or less falls back to ConfigUtil.BufferSize, and the fallback is stored.
        /// SendDataInner uses this as the chunk size, so it must fit in the send args' buffer from
        /// its Offset, or SetBuffer throws.
        /// </summary>
        public int SendBufferSize 
        { 
            get
            {
                if (mSendBufferSize <= 0)
                    mSendBufferSize = ConfigUtil.BufferSize;
                return mSendBufferSize;
            }
            set 
            {
                mSendBufferSize = value;
            }
        }
        /// <summary>
        /// Stamped by each received-data callback and each successful send chunk.
        /// </summary>
        public DateTime LastUpdateTime
        {
            get
            {
                return mLastUpdateTime;
            }
            set
            {
                mLastUpdateTime = value;
            }
        }
        public void Connect(SocketAsyncEventArgs connectArgs, IPEndPoint remoteEndPoint)
        {
            if (TcpConnection == null)
                return;
            TcpConnection.Connect(remoteEndPoint, connectArgs);
        }
        /// <summary>
        /// Closes and drops the old connection, then builds a fresh socket, because a closed socket
        /// cannot connect again. Handlers are attached to the new connection before Connect so that
        /// its connect event reaches this session.
        /// </summary>
        public void ReConnect(SocketAsyncEventArgs connectArgs, IPEndPoint remoteEndPoint)
        {
            if (TcpConnection != null)
            {
                TcpConnection.CloseSocket();
                TcpConnection = null;
            }
            TcpConnection = new TcpConnectionAsync(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
            TcpConnection.SocketConnect += TcpConnection_SocketConnect;
            TcpConnection.SocketDisconnected += TcpConnection_SocketDisconnected;
            TcpConnection.SocketRecvData += TcpConnection_SocketRecvData;
            TcpConnection.SocketSendData += TcpConnection_SocketSendData;
            TcpConnection.Connect(remoteEndPoint, connectArgs);
        }
        /// <summary>
        /// Needs a connection, Connected true and non-null read args. The receive handler calls
        /// this again after each delivery, so one call keeps reads going until Connected turns
        /// false.
        /// </summary>
        public void StartRecv()
        {
            if (TcpConnection == null || !Connected)
                return;
            if (ReadAsyncEventArgs == null)
                return;
            TcpConnection.RecvData(ReadAsyncEventArgs);
        }

        /// <summary>
        /// With nowSend true, data is sent alone and the failure cache is bypassed. Otherwise, if
        /// the cache has a head entry, that entry goes first and data waits as LastSendBuffer. For
        /// example, with payload A queued, SendData(args, D, false) sends A, dequeues it, then
        /// sends D, and only then raises SessionSendData. Do not reuse sendArgs before that event,
        /// because its UserToken holds the progress.
        /// </summary>
        public void SendData(SocketAsyncEventArgs sendArgs, byte[] data, bool nowSend)
        {
            if (sendArgs == null ||  data == null || data.Length <= 0)
                return;
            if (TcpConnection == null)
                return;
            if (nowSend)
                sendArgs.UserToken = new SendDataInfo(data, null, false);
            else
            {
                byte[] sendCacheData = GetSendCacheData();
                if (sendCacheData == null)
                    sendArgs.UserToken = new SendDataInfo(data, null, false);
                else
                    sendArgs.UserToken = new SendDataInfo(sendCacheData, data, true);
            }
            SendDataInner(sendArgs);
        }
        /// <summary>
        /// Connected is not changed here; it changes only through the connection's events or the
        /// setter.
        /// </summary>
        public void CloseSession()
        {
            if (TcpConnection == null)
                return;
            TcpConnection.CloseSocket();
        }

        public event EventHandler<SocketConnectEventArgs> SessionConnect;
        protected virtual void OnSessionConnect(SocketConnectEventArgs e)
        {
            var eh = SessionConnect;
            if (eh != null)
                eh(this, e);
        }
        public event EventHandler<EventArgs> SessionConnectStateChanged;
        protected virtual void OnSessionConnectStateChanged(EventArgs e)
        {
            var eh = SessionConnectStateChanged;
            if (eh != null)
                eh(this, e);
        }

        public event EventHandler<SocketRecvDataEventArgs> SessionRecvData;
        protected virtual void OnSessionRecvData(SocketRecvDataEventArgs e)
        {
            // The activity time is stamped before handlers run, so they see it already updated.
            var eh=SessionRecvData;
            NotifyUseConnection();
            if (eh != null)
                eh(this, e);
        }

        public event EventHandler<SocketSendDataEventArgs> SessionSendData;
        protected virtual void OnSessionSendData(SocketSendDataEventArgs e)
        {
            var eh=SessionSendData;
            if (eh != null)
                eh(this, e);
        }

        public event EventHandler<SocketDisconnectedEventArgs> SessionDisconnected;
        protected virtual void OnSessionDisconnected(SocketDisconnectedEventArgs e)
        {
            var eh=SessionDisconnected;
            if (eh != null)
                eh(this, e);
        }

        /// <summary>
        /// Sends the chunk that starts at TotalSentCount: all remaining bytes if fewer than
        /// SendBufferSize remain, else exactly SendBufferSize. With 4096 and a 10000-byte payload,
        /// the chunks are 4096, 4096 and 1808, each posted from the send callback. UserToken must
        /// be a SendDataInfo with a non-null SendBuffer.
        /// </summary>
        private void SendDataInner(SocketAsyncEventArgs sendArgs)
        {
            SendDataInfo sendInfo = sendArgs.UserToken as SendDataInfo;
            
            if ((sendInfo.SendBuffer.Length - sendInfo.TotalSentCount) < SendBufferSize)
            {
                sendInfo.SendingOffset = sendInfo.TotalSentCount;
                sendInfo.SendingCount = sendInfo.SendBuffer.Length - sendInfo.TotalSentCount;
                
                // SetBuffer keeps the args' current buffer and Offset and only changes Count, so
                // the chunk lands in the same pooled slice each time.
                sendArgs.SetBuffer(sendArgs.Offset, sendInfo.SendingCount);
                Array.Copy(sendInfo.SendBuffer, sendInfo.SendingOffset, sendArgs.Buffer, sendArgs.Offset, sendInfo.SendingCount);
            }
            else
            {
                sendInfo.SendingOffset = sendInfo.TotalSentCount;
                sendInfo.SendingCount = SendBufferSize;
                if ((sendInfo.SendingCount) > (sendInfo.SendBuffer.Length - sendInfo.SendingOffset))
                    sendInfo.SendingCount = sendInfo.SendBuffer.Length - sendInfo.SendingOffset;
                sendArgs.SetBuffer(sendArgs.Offset, sendInfo.SendingCount);
                Array.Copy(sendInfo.SendBuffer, sendInfo.SendingOffset, sendArgs.Buffer, sendArgs.Offset, sendInfo.SendingCount);
            }
            // The transfer continues or ends in TcpConnection_SocketSendData, which is subscribed
            // to this connection's SocketSendData event.
            TcpConnection.SendData(sendArgs);
        }
        void TcpConnection_SocketConnect(object sender, SocketConnectEventArgs e)
        {
            // Connected follows the connect outcome before listeners get the original event args.
            Connected = e.ConnectSuccess;
            OnSessionConnect(e);
        }

        void TcpConnection_SocketSendData(object sender, SocketSendDataEventArgs e)
        {
            // A positive SentLength advances the progress and then either sends the next chunk,
            // moves to the next cached payload, moves to the waiting LastSendBuffer, or reports
            // completion. Zero or less is treated as failure.
            SendDataInfo sendInfo = e.SendDataArgs.UserToken as SendDataInfo;
            if (e.SentLength > 0)
            {
                //发送数据成功
                NotifyUseConnection();
                sendInfo.TotalSentCount += e.SentLength;
                //未发送完到最后一个位置
                if (sendInfo.TotalSentCount < sendInfo.SendBuffer.Length)
                {
                    SendDataInner(e.SendDataArgs);
                }
                else
                {
                    byte[] cacheData;
                    // The queue head was just sent in full, so it is removed only now. A failure
                    // before this point leaves it queued for retry.
                    if (sendInfo.SendingIsCacheData)
                    {//从缓存队列发送
                        //缓存数据发送完成
                        DequeueCacheData();
                        cacheData = GetSendCacheData();
                        if (cacheData != null)
                        {//继续发送缓存数据
                            sendInfo.SendBuffer = cacheData;
                            sendInfo.SendingIsCacheData = true;
                            sendInfo.SendingOffset = 0;
                            sendInfo.SendingCount = 0;
                            sendInfo.TotalSentCount = 0;
                            
                        }
                        else
                        {//无可发送的缓存数据,发送当前的数据
                            if (sendInfo.LastSendBuffer == null)
                            {//缓存数据是在立即发送的数据之后发送的，没有等待发送的数据，发送完成
                                // The reported length is that of the last payload sent, not the
                                // total across cached payloads.
                                OnSessionSendData(new SocketSendDataEventArgs(e.SendDataArgs, sendInfo.TotalSentCount));
                                return;
                            }
                            sendInfo.SendBuffer = sendInfo.LastSendBuffer;
                            sendInfo.SendingIsCacheData = false;
                            sendInfo.LastSendBuffer = null;
                            sendInfo.SendingOffset = 0;
                            sendInfo.SendingCount = 0;
                            sendInfo.TotalSentCount = 0;
                        }
                        SendDataInner(e.SendDataArgs);
                    }
                    else
                    {
                        // After a direct payload completes, any queued failed data is sent on the
                        // same args before completion is reported. LastSendBuffer is cleared so
                        // nothing else follows the cache.
                        cacheData = GetSendCacheData();
                        if (cacheData != null)
                        {//发送缓存数据
                            sendInfo.SendBuffer = cacheData;
                            sendInfo.SendingIsCacheData = true;
                            sendInfo.LastSendBuffer = null;
                            sendInfo.SendingOffset = 0;
                            sendInfo.SendingCount = 0;
                            sendInfo.TotalSentCount = 0;
                            SendDataInner(e.SendDataArgs);
                        }
                        else
                        {//发送数据完成
                            OnSessionSendData(new SocketSendDataEventArgs(e.SendDataArgs, sendInfo.TotalSentCount));
                        }
                    }
                }
            }
            else
            {//发送失败
                // Connected goes false first, then the unsent data is saved, then listeners get
                // the raw failure args with the SendDataInfo still in UserToken.
                NotifyConnectionStatus(false);
                SaveSendFailData(e.SendDataArgs);
                OnSessionSendData(e);
            }
        }


        private void NotifyUseConnection()
        {
            LastUpdateTime = DateTime.Now;
        }
        private void NotifyConnectionStatus(bool connected)
        {
            Connected = connected;
        }

        /// <summary>
        /// Saves only the unsent part. If data was waiting behind the cache (LastSendBuffer), that
        /// pending data is saved whole instead. A cached payload that fails is still in the queue,
        /// so it is resent from its start, and with nothing waiting behind it nothing is saved.
        /// </summary>
        private void SaveSendFailData(SocketAsyncEventArgs sendDataArgs)
        {
            SendDataInfo sendInfo = sendDataArgs.UserToken as SendDataInfo; 

            if (CacheSendFailDataCount <= 0)
                return;
            if (sendInfo.SendingIsCacheData && sendInfo.LastSendBuffer == null)
                return;
            int dataLen = 0;
            byte[] dataCache = null;
            //获得发送失败实际要发送的数据
            if (sendInfo.LastSendBuffer == null)
            {
                // SendingOffset, not TotalSentCount, marks the start of the failed chunk. A
                // 10000-byte payload failing on its third 4096-byte chunk saves bytes 8192 to
                // 9999, which is 1808 bytes.
                dataLen = sendInfo.SendBuffer.Length - sendInfo.SendingOffset;
                dataCache = new byte[dataLen];
                Array.Copy(sendInfo.SendBuffer, sendInfo.SendingOffset, dataCache, 0, dataLen);
            }
            else
            {
                dataLen = sendInfo.LastSendBuffer.Length;
                dataCache = new byte[dataLen];
                Array.Copy(sendInfo.LastSendBuffer, 0, dataCache, 0, dataLen);
            }
            //保存发送失败的数据到缓存
            lock (((ICollection)SendCacheDataQueue).SyncRoot)
            {
                // Drops the oldest entries first so that at most CacheSendFailDataCount remain.
                // With a limit of 2 and two queued, the oldest is dropped before the new one is
                // added.
                while (SendCacheDataQueue.Count >= CacheSendFailDataCount)
                    SendCacheDataQueue.Dequeue();
                SendCacheDataQueue.Enqueue(dataCache);
            }

        }
        /// <summary>
        /// Peeks without removing, so the entry stays at the head while it is sent.
        /// DequeueCacheData removes it only after it has fully gone out.
        /// </summary>
        private byte[] GetSendCacheData()
        {
            lock (((ICollection)SendCacheDataQueue).SyncRoot)
            {
                if (SendCacheDataQueue.Count > 0)
                    return SendCacheDataQueue.Peek();
                else
                    return null;
            }
        }
        private void DequeueCacheData()
        {
            lock (((ICollection)SendCacheDataQueue).SyncRoot)
            {
                if (SendCacheDataQueue.Count > 0)
                    SendCacheDataQueue.Dequeue();
            }
        }

        void TcpConnection_SocketRecvData(object sender, SocketRecvDataEventArgs e)
        {
            // Handlers run synchronously before StartRecv posts the next read on the same
            // ReadAsyncEventArgs.
            OnSessionRecvData(e);
            StartRecv();
        }
        void TcpConnection_SocketDisconnected(object sender, SocketDisconnectedEventArgs e)
        {
            // Connected is cleared before listeners run, so they see the session as down.
            Connected = false;
            OnSessionDisconnected(e);
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the disposing path releases the connection and empties the failure queue.
        /// ReadAsyncEventArgs is not touched here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (TcpConnection != null)
                        TcpConnection.Dispose();
                    TcpConnection = null;
                    if (SendCacheDataQueue != null)
                        SendCacheDataQueue.Clear();
                    SendCacheDataQueue = null;
                    
                }
                disposed = true;
            }
        }
        ~TcpConnectionSession()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// Progress of one send, carried in the send args' UserToken. SendBuffer is the payload being
    /// sent and SendingIsCacheData marks it as the queue head. LastSendBuffer is caller data
    /// waiting until the cache drains. SendingOffset and SendingCount describe the chunk in flight,
    /// and TotalSentCount counts the bytes reported sent for SendBuffer.
    /// </summary>
    public class SendDataInfo
    {
        private byte[] mSendBuffer;
        private byte[] mLastSendBuffer;

        public SendDataInfo(byte[] buffer, byte[] lastSendBuffer, bool sendingIsCacheData)
        {
            SendBuffer = buffer;
            LastSendBuffer = lastSendBuffer;
            SendingIsCacheData = sendingIsCacheData;
            SendingOffset = 0;
            SendingCount = 0;
            TotalSentCount = 0;
        }

        public byte[] SendBuffer
        {
            get
            {
                return mSendBuffer;
            }
            set
            {
                mSendBuffer = value;
            }
        }
        public byte[] LastSendBuffer
        {
            get
            {
                return mLastSendBuffer;
            }
            set
            {
                mLastSendBuffer = value;
            }
        }
        public bool SendingIsCacheData
        {
            set;
            get;
        }
        public int SendingOffset
        {
            set;
            get;
        }
        public int SendingCount
        {
            set;
            get;
        }
        public int TotalSentCount
        {
            set;
            get;
        }

    }

    /// <summary>
    /// Data holder pairing a session ID with whether the connect succeeded; both properties can be
    /// set after construction.
    /// </summary>
    public class SessionConnectEventArgs : EventArgs
    {
        public SessionConnectEventArgs(string sessionID, bool success)
        {
            SessionID = sessionID;
            ConnectSuccess = success;
        }
        public string SessionID
        {
            set;
            get;
        }
        public bool ConnectSuccess
        {
            set;
            get;
        }
    }

    public class SessionRecvDataEventArgs : EventArgs
    {
        public SessionRecvDataEventArgs(string sessionID, byte[] bsData)
        {
            SessionID = sessionID;
            RecvData = bsData;
        }

        public string SessionID
        {
            set;
            get;
        }
        public byte[] RecvData
        {
            set;
            get;
        }
    }

    public class SessionSendDataEventArgs : EventArgs
    {
        public SessionSendDataEventArgs(string sessionID, int length)
        {
            SessionID = sessionID;
            SentLength = length;
        }
        public string SessionID
        {
            set;
            get;
        }
        public int SentLength
        {
            set;
            get;
        }
    }
    public class SessionDisconnectedEventArgs : EventArgs
    {
        public SessionDisconnectedEventArgs(string sessionID)
        {
            SessionID = sessionID;
        }
        public string SessionID
        {
            set;
            get;
        }
    }
}
