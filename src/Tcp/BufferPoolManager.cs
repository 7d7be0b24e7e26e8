/*
 * Hands out fixed-size, non-overlapping slices of one shared byte array to SocketAsyncEventArgs
 * objects, so many sockets share a single allocation. SetBuffer first reuses an offset that
 * FreeBuffer returned, and only then carves a new slice from the untouched tail. All three public
 * methods lock the same free-offset stack, so calls from different threads see one consistent
 * state. Dispose empties that stack and drops the array.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace ObnoTo.SocketLib.Tcp
{
    /// <summary>
    /// 缓冲区管理类：所有SocketAsyncEventArgs共用一个大字节数组，每个对象分得其中固定大小的一段。
    /// </summary>
    public class BufferPoolManager : IDisposable
    {
        /// <summary>
        /// 共用的字节数组。
        /// </summary>
        private byte[] mBuffer;

        /// <summary>
        /// 每段缓冲区的大小。
        /// </summary>
        private int mBufferSize;

        /// <summary>
        /// 下一段从未分配过的缓冲区的起始位置。
        /// </summary>
        private int mCurrentIndex;

        /// <summary>
        /// 已释放、可再次分配的缓冲区起始位置。
        /// </summary>
        private Stack<int> mFreeIndexPool;

        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="totalBytes">缓冲区总字节数。</param>
        /// <param name="bufferSize">每段缓冲区的大小。</param>
        public BufferPoolManager(int totalBytes, int bufferSize)
        {
            // Slices are never split or merged, so a total that is not a multiple of bufferSize
            // leaves its remainder unused; 20 bytes with size 8 gives two slices and wastes 4.
            mBuffer = new byte[totalBytes];
            mBufferSize = bufferSize;
            mCurrentIndex = 0;
            mFreeIndexPool = new Stack<int>();
        }

        /// <summary>
        /// 为SocketAsyncEventArgs分配一段缓冲区，先用已释放的段。
        /// </summary>
        /// <param name="args">SocketAsyncEventArgs对象。</param>
        /// <returns>分配成功返回true，没有可用的缓冲区返回false。</returns>
        public bool SetBuffer(SocketAsyncEventArgs args)
        {
            lock (mFreeIndexPool)
            {
                // Freed offsets come back last-in first-out, so the slice freed most recently is
                // handed out first.
                if (mFreeIndexPool.Count > 0)
                {
                    args.SetBuffer(mBuffer, mFreeIndexPool.Pop(), mBufferSize);
                    return true;
                }
                // With 16 bytes and size 8, offsets 0 and 8 are handed out, mCurrentIndex becomes
                // 16, and 16 + 8 > 16 refuses a third slice unless one was freed.
                if (mCurrentIndex + mBufferSize > mBuffer.Length)
                {
                    return false;
                }
                args.SetBuffer(mBuffer, mCurrentIndex, mBufferSize);
                // Only fresh slices move the high-water mark; reused slices come from the stack
                // and leave it alone.
                mCurrentIndex += mBufferSize;
                return true;
            }
        }

        /// <summary>
        /// 把SocketAsyncEventArgs的那段缓冲区放回可分配列表，不修改该对象本身（它可能还有未结束的操作）。
        /// </summary>
        /// <param name="args">SocketAsyncEventArgs对象。</param>
        public void FreeBuffer(SocketAsyncEventArgs args)
        {
            lock (mFreeIndexPool)
            {
                // Only the offset is recorded, so args must hold a slice from this manager's
                // SetBuffer; once freed, the next SetBuffer may give the same bytes to another
                // object.
                mFreeIndexPool.Push(args.Offset);
            }
        }

        /// <summary>
        /// 释放资源。
        /// </summary>
        public void Dispose()
        {
            lock (mFreeIndexPool)
            {
                mFreeIndexPool.Clear();
                mBuffer = null;
            }
        }
    }
}
