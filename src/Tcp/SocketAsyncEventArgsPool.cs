/*
 * Keeps a stack of reusable SocketAsyncEventArgs objects, with Push and Pop locking on the stack
 * itself. Pop returns null rather than throwing when the stack is empty. Clear, which Dispose also
 * calls, empties the stack; each item goes to the shared buffer manager's FreeBuffer and is then
 * disposed.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;

using System.Collections;

namespace ObnoTo.SocketLib.Tcp
{
    public class SocketAsyncEventArgsPool:IDisposable
    {
        bool disposed = false;
        private Stack<SocketAsyncEventArgs> ObjectPool;
        private BufferPoolManager BufferPoolMgr;

        /// <summary>
        /// capacity only sizes the stack up front and is not a limit, so Push accepts items beyond
        /// it. bufferMgr is used only by Clear.
        /// </summary>
        public SocketAsyncEventArgsPool(int capacity,BufferPoolManager bufferMgr)
        {
            BufferPoolMgr = bufferMgr;
            ObjectPool = new Stack<SocketAsyncEventArgs>(capacity);
        }
        public void Push(SocketAsyncEventArgs item)
        {
            // Null items are dropped, so a null from Pop can only mean the stack is empty.
            if (item == null)
                return;
            lock (ObjectPool)
            {
                ObjectPool.Push(item);
            }
        }
        public SocketAsyncEventArgs Pop()
        {
            lock (ObjectPool)
            {
                return ObjectPool.Count > 0 ? ObjectPool.Pop() : null;
            }
        }
        public Int32 Count
        { get { return ObjectPool.Count; } }
        public void Clear()
        {
            lock (ObjectPool)
            {
                while (ObjectPool.Count > 0)
                {
                    SocketAsyncEventArgs saea = ObjectPool.Pop();
                    BufferPoolMgr.FreeBuffer(saea);
                    saea.Dispose();
                }
            }
        }
        #region IDisposable 成员
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the disposing path drains the pool; the finalizer path (disposing false) just marks
        /// the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.Clear();
                }
                disposed = true;
            }
        }
        ~SocketAsyncEventArgsPool()
        {
            Dispose(false);
        }

        #endregion
    }
}
