/*
 * Accumulates received bytes in a growable ring buffer and cuts complete framed packets out of it.
 * Write appends at WriteIndex. It wraps to the array start when the tail is full, and calls Resize
 * to double the array (or wipe it at a size cap) when unread data would be overrun. ReadPackage
 * and ReadPackageVehicle consume from ReadIndex: the first frames packets by searching for start
 * and end marker sequences, the second by a two-byte length field after the start marker. Every
 * public method shares one array and index pair, serialised through an AutoResetEvent used as a
 * lock with a timeout. Equal indices always mean nothing is unread.
 */
using log4net;
using ObnoTo.SocketLib.Utils;
using System;
using System.Collections.Generic;

namespace ObnoTo.SocketLib.Buffer
{
    public class CircleDataBuffer : IDisposable
    {
        private bool disposed = false;
        /// <summary>
        /// Next unread byte. Unread data runs from here up to WriteIndex, or from here to the array
        /// end and then from 0 up to WriteIndex when ReadIndex is the greater one.
        /// </summary>
        private int ReadIndex;
        /// <summary>
        /// Position of the next written byte. It can equal Buffer.Length after a write that exactly
        /// fills the tail; the read methods fold that value back to 0 when the reader catches up.
        /// </summary>
        private int WriteIndex;
        private byte[] Buffer;

        /// <summary>
        /// Created signaled, so it acts as a non-reentrant lock: WaitOne takes it and the Set in
        /// each finally gives it back.
        /// </summary>
        private System.Threading.AutoResetEvent AutoEvent;
        public int Size { get; private set; }

        /// <summary>
        /// Milliseconds each method waits for the lock; on timeout Write drops its data and the
        /// readers return null or false.
        /// </summary>
        private int WAIT_TIMEOUT = 1000;

        public CircleDataBuffer(int initSize)
        {
            if (initSize > 0)
            {
                this.Buffer = new byte[initSize];
            }
            else
            {
                // A non-positive size still gets a two-byte array, so Resize always has something
                // to double.
                this.Buffer = new byte[2];
            }
            AutoEvent = new System.Threading.AutoResetEvent(true);
        }

        /// <summary>
        /// 写入数据到 CircleDataBuffer 
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="len"></param>
        public void Write(byte[] data, int offset, int len)
        {
            // A disposed buffer ignores writes without any signal to the caller.
            if (disposed)
            {
                return;
            }

            if (!AutoEvent.WaitOne(WAIT_TIMEOUT))
            {
                return;//关注此处，如果返回情况下，请确认
            }

            try
            {
                // Empty buffer: free space runs from WriteIndex to the array end, then wraps to
                // the front up to ReadIndex.
                if (WriteIndex == ReadIndex) //第一次写?
                {
                    if (WriteIndex + len <= this.Buffer.Length)
                    {//不会循环
                        Array.Copy(data, offset, this.Buffer, WriteIndex, len);
                        // A write that exactly fills the tail leaves WriteIndex equal to
                        // Buffer.Length rather than 0.
                        WriteIndex += len;
                    }
                    else
                    {
                        //会循环，需要计算剩余的空间是否足够写这些数据                     
                        int l = len - (this.Buffer.Length - WriteIndex);
                        // Strict < keeps at least one byte between the indices, so a full buffer
                        // never looks empty. Example: Length 8, both indices 5, len 6: 3 bytes
                        // fill 5..7, l = 3 bytes spill to 0..2, and since 3 < 5 WriteIndex becomes
                        // 3.
                        if (l < ReadIndex)
                        {
                            Array.Copy(data, offset, this.Buffer, WriteIndex, this.Buffer.Length - WriteIndex);
                            Array.Copy(data, offset + this.Buffer.Length - WriteIndex, this.Buffer, 0, l);
                            WriteIndex = l;
                        }
                        else
                        {//buffer空间不够，需要重新分配并拷贝
                            // Resize lays the unread bytes out from index 0 (or wipes them at the
                            // cap), and the retry then re-runs the whole case analysis on the new
                            // indices.
                            Resize();
                            AutoEvent.Set();//内层Write要重新获取AutoEvent，否则等待超时，数据丢失
                            this.Write(data,offset,len);
                        }
                    }
                }
                else if (WriteIndex > ReadIndex)
                {
                    // Unread data sits unwrapped between ReadIndex and WriteIndex, so the same
                    // tail-then-front logic as the empty case applies.
                    if (WriteIndex + len <= this.Buffer.Length)
                    {
                        Array.Copy(data, offset, this.Buffer, WriteIndex, len);
                        WriteIndex += len;
                    }
                    else
                    {//要循环了
                        int l = len - (this.Buffer.Length - WriteIndex);
                        if (l < ReadIndex)
                        {
                            Array.Copy(data, offset, this.Buffer, WriteIndex, this.Buffer.Length - WriteIndex);
                            Array.Copy(data, offset + this.Buffer.Length - WriteIndex, this.Buffer, 0, l);
                            WriteIndex = l;
                        }
                        else
                        {//空间不够
                            Resize();
                            AutoEvent.Set();
                            this.Write(data, offset, len);
                        }
                    }
                }
                else if (WriteIndex == 0 && ReadIndex == 0) //ReadIndex作为边界check
                {
                    if (WriteIndex + len <= this.Buffer.Length)
                    {
                        Array.Copy(data, offset, this.Buffer, WriteIndex, len);
                        WriteIndex += len;
                    }
                    else
                    {//要循环了
                        int l = len - (this.Buffer.Length - WriteIndex);
                        if (l < ReadIndex)
                        {
                            Array.Copy(data, offset, this.Buffer, WriteIndex, this.Buffer.Length - WriteIndex);
                            Array.Copy(data, offset + this.Buffer.Length - WriteIndex, this.Buffer, 0, l);
                            WriteIndex = l;
                        }
                        else
                        {//空间不够
                            Resize();
                            AutoEvent.Set();
                            this.Write(data, offset, len);
                        }
                    }
                }
                else if (WriteIndex + len < ReadIndex)
                {//剩余空间足够 
                    // The writer is behind a wrapped reader: free bytes number ReadIndex -
                    // WriteIndex, and the strict < above again keeps one byte free.
                    Array.Copy(data, offset, this.Buffer, WriteIndex, len);
                    WriteIndex += len;
                }
                else
                { //剩余空间不足
                    // Not enough room before ReadIndex, so the array is grown or wiped and the
                    // write retried.
                    Resize();
                    AutoEvent.Set();
                    this.Write(data, offset, len);
                }

            }
            finally
            {
                // Also runs after a nested retry has already released the lock; setting an already
                // signaled event changes nothing.
                AutoEvent.Set();
            }
        }

        /// <summary>
        /// 扩大到2倍，如果>=20480则清空
        /// </summary>
        private void Resize()
        {
            // Doubling stops at the cap: once the doubled size would reach 20480 bytes, all unread
            // data is discarded and both indices reset. Example: a 10240-byte array is wiped,
            // while a 5120-byte one grows to 10240.
            if (this.Buffer.Length * 2 >= 20480)
            {
                Array.Clear(this.Buffer, 0, this.Buffer.Length);
                ReadIndex = 0; WriteIndex = 0;
                return;
            }

            byte[] NewBuffer = new byte[this.Buffer.Length * 2];

            // Unwrapped data moves to the front of the new array.
            if (WriteIndex > ReadIndex)
            {
                Array.Copy(this.Buffer, ReadIndex, NewBuffer, 0, WriteIndex - ReadIndex);
                WriteIndex -= ReadIndex;
                ReadIndex = 0;
            }
            else if (ReadIndex != WriteIndex)
            {
                // Wrapped data is joined tail first. Example: Length 8, ReadIndex 6, WriteIndex 2:
                // bytes 6..7 go to 0..1, bytes 0..1 go to 2..3, and WriteIndex becomes 8 - 6 + 2 =
                // 4.
                Array.Copy(this.Buffer, ReadIndex, NewBuffer, 0, this.Buffer.Length - ReadIndex);
                Array.Copy(this.Buffer, 0, NewBuffer, this.Buffer.Length - ReadIndex, WriteIndex);
                WriteIndex = this.Buffer.Length - ReadIndex + WriteIndex;
                ReadIndex = 0;
            }
            // When the indices were equal nothing is copied, and the empty buffer keeps its old
            // index values in the larger array.
            this.Buffer = NewBuffer;
        }

        public bool CanReadPackage(byte[] packageStart)
        {
            if (disposed)
            {
                return false;
            }
            if (!AutoEvent.WaitOne(WAIT_TIMEOUT))
            {
                return false;
            }
            try
            {

                // Only tests the array contents exactly at ReadIndex: it neither searches forward,
                // follows the wrap, nor consults WriteIndex, and a marker that would run past the
                // array end gives false.
                if (StringUtil.Comparer(this.Buffer, ReadIndex, packageStart, 0, packageStart.Length))
                {
                    return true;
                }
            }
            finally
            {
                AutoEvent.Set();
            }
            return false;
        }

        /// <summary>
        /// 读取一个数据完整的包  
        /// 返回的数据，包含协议开始结束
        /// </summary>
        /// <param name="packageStart">原始数据协议开始</param>
        /// <param name="packEnd">原始数据协议结束</param>
        /// <returns></returns>
        public byte[] ReadPackage(byte[] packageStart, byte[] packEnd)
        {
            Int32 iReadEnd = -1;
            if (disposed)
            {
                return null;
            }
            if (!AutoEvent.WaitOne(WAIT_TIMEOUT))
            {
                return null;//关注此处，如果返回情况下，请确认
            }

            try
            {
                if (ReadIndex == WriteIndex)
                {
                    return null;//没有数据可读
                }
                if (ReadIndex < WriteIndex)// 读索引小于写索引 
                {

                    // Comparer searches forward to the array end, so in this unwrapped case a
                    // match at or after WriteIndex lies in old bytes and is rejected below.
                    int r = StringUtil.Comparer(Buffer, ReadIndex, packageStart, 0, packageStart.Length, true);
                    if (r == -1)//没有找到起始串
                    {
                        // No start marker anywhere ahead, so all unread bytes are dropped.
                        ReadIndex = WriteIndex;
                        return null;
                    }
                    else if (ReadIndex <= r && r < WriteIndex)
                    {
                        // Bytes before the start marker are skipped for good.
                        ReadIndex = r;
                    }
                    else
                    {//此处主要是避免读索引小于0
                        ReadIndex = WriteIndex;
                        return null;
                    }

                    // The end search begins at the start marker itself and only counts before
                    // WriteIndex; when it fails, ReadIndex stays on the start marker so the next
                    // call resumes there after more data arrives.
                    iReadEnd = StringUtil.Comparer(Buffer, ReadIndex, packEnd, 0, packEnd.Length, true);

                    if (iReadEnd == -1 || iReadEnd >= WriteIndex)//如果没有找到结束符（WriteIndex之后是旧数据），返回 
                    {
                        return null;
                    }

                    // The packet runs from the start marker through the first byte of the end
                    // match, so an end marker is copied whole only when it is one byte long.
                    // Example: start at 10, end at 19: ten bytes are copied and ReadIndex becomes
                    // 20.
                    byte[] packageData = new byte[iReadEnd - ReadIndex + 1]; //包含结束符的数据包 
                    Array.Copy(Buffer, ReadIndex, packageData, 0, (iReadEnd - ReadIndex + 1));
                    ReadIndex = iReadEnd + 1;
                    if (ReadIndex == Buffer.Length)
                    {
                        ReadIndex = 0; //此处，不能correct indexes，因为虽然把数据写入到了末尾，但是开头还有可能存在，需要读取的数据
                        if (WriteIndex == Buffer.Length)
                        { WriteIndex = 0; }//此处使用==  ，为防止，读索引又找到起始位置时，（边界也是可能的，数据是起始-》末尾，读索引半包时）
                    }

                    // Once the reader catches up, the buffer is emptied and both indices go back
                    // to 0, so the next write starts unwrapped.
                    if (ReadIndex == WriteIndex)
                    {
                        ReadIndex = 0; WriteIndex = 0;
                        Array.Clear(Buffer, 0, Buffer.Length);
                    }
                    return packageData;
                }
                else//读索引大于写索引 
                {
                    // Wrapped case: unread bytes are ReadIndex to the array end, then 0 to
                    // WriteIndex. A start marker split across the wrap point is not found, because
                    // Comparer stops where the pattern no longer fits.
                    int istart = StringUtil.Comparer(Buffer, ReadIndex, packageStart, 0, packageStart.Length, true);

                    if (istart == -1)
                    {//读索引到末尾没有找到数据
                        ReadIndex = 0;//从头部开始找
                        int istart1 = StringUtil.Comparer(Buffer, ReadIndex, packageStart, 0, packageStart.Length, true);
                        // A match at or beyond WriteIndex in the front part lies in old bytes.
                        if (istart1 == -1 || istart1 >= WriteIndex)
                        {
                            ReadIndex = WriteIndex;
                            return null;//没有找到开始数据（WriteIndex之后是旧数据） 
                        }

                        if (WriteIndex != 0)
                        {
                            // From here the packet lies wholly in the front part, so it is cut as
                            // in the unwrapped case.
                            ReadIndex = istart1;
                            iReadEnd = StringUtil.Comparer(Buffer, ReadIndex, packEnd, 0, packEnd.Length, true);
                            if (iReadEnd == -1 || iReadEnd >= WriteIndex)//如果没有找到结束符（WriteIndex之后是旧数据），返回 
                            {
                                return null;
                            }

                            byte[] packageData = new byte[iReadEnd - ReadIndex + 1];
                            Array.Copy(Buffer, ReadIndex, packageData, 0, (iReadEnd - ReadIndex + 1));
                            ReadIndex = iReadEnd + 1;
                            if (ReadIndex == Buffer.Length)
                            {
                                ReadIndex = 0;
                                if (WriteIndex == Buffer.Length)
                                { WriteIndex = 0; }
                            }

                            if (ReadIndex == WriteIndex)
                            { 
                                //重置
                                ReadIndex = 0; WriteIndex = 0;
                                Array.Clear(Buffer, 0, Buffer.Length);
                            }
                            return packageData;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        if (istart > WriteIndex && ReadIndex == 0)
                        {//查找到末尾开始数据，读数据为0，此时查找到的数据是无效的
                            ReadIndex = WriteIndex;
                            return null;
                        }
                        else
                        {
                            ReadIndex = istart;
                        }

                        iReadEnd = StringUtil.Comparer(Buffer, ReadIndex, packEnd, 0, packEnd.Length, true);
                        //找结束符，但是从读索引，而不是重启索引找

                        if (iReadEnd == -1)
                        {//没有找到结束符，从缓存开头查找
                            // The end marker is looked for in the front part and must start before
                            // WriteIndex; on failure ReadIndex stays on the start marker in the
                            // tail.
                            iReadEnd = StringUtil.Comparer(Buffer, 0, packEnd, 0, packEnd.Length, true);
                            //从头开始查找
                            if (iReadEnd == -1 || iReadEnd >= WriteIndex)
                            {//还是没有找到 --必须是这个值，才是没有找到，因为后面需要加1计算包的长度。（开头读取数据的情况）
                                return null;
                            }
                            // Joins the tail from the start marker with the front up to the first
                            // byte of the end match. Example: Length 16, ReadIndex 12, end found
                            // at 2: 4 + 3 = 7 bytes, and ReadIndex becomes 3.
                            byte[] tmpPacket = new byte[(Buffer.Length - ReadIndex) + iReadEnd + 1]; //包含结束符的数据包 
                            Array.Copy(Buffer, ReadIndex, tmpPacket, 0, (Buffer.Length - ReadIndex));
                            Array.Copy(Buffer, 0, tmpPacket, (Buffer.Length - ReadIndex), (iReadEnd + 1));
                            ReadIndex = iReadEnd + 1;
                            if (ReadIndex == Buffer.Length)//end find segment
                            {
                                ReadIndex = 0;
                                if (WriteIndex == Buffer.Length)
                                { WriteIndex = 0; }
                            }

                            if (ReadIndex == WriteIndex)
                            {
                                ReadIndex = 0; WriteIndex = 0;
                                Array.Clear(Buffer, 0, Buffer.Length);
                            }
                            return tmpPacket;

                        }
                        else
                        {
                            // Start and end both lie in the tail, so one contiguous copy suffices.
                            byte[] packageData = new byte[iReadEnd - ReadIndex + 1]; //包含结束符的数据包 
                            Array.Copy(Buffer, ReadIndex, packageData, 0, (iReadEnd - ReadIndex + 1));
                            ReadIndex = iReadEnd + 1;

                            // An end match on the last array byte puts ReadIndex on Buffer.Length,
                            // which wraps to 0.
                            if (ReadIndex == Buffer.Length)
                            {
                                ReadIndex = 0;

                                if (WriteIndex == Buffer.Length)
                                { WriteIndex = 0; }
                            }

                            if (ReadIndex == WriteIndex)
                            {
                                ReadIndex = 0; WriteIndex = 0;
                                Array.Clear(Buffer, 0, Buffer.Length);
                            }
                            return packageData;
                        }
                    }
                }
            }
            finally
            {
                AutoEvent.Set();
            }
        }

        /// <summary>
        /// 车载一车道数据包的处理，包含了.2302.
        /// 返回的数据，包括协议开始结束
        /// </summary>
        /// <param name="packageStart">原始数据协议开始</param>
        /// <param name="packEnd">原始数据协议结束</param>
        /// <returns></returns>
        public byte[] ReadPackageVehicle(byte[] packageStart, byte[] packEnd)
        {
            if (disposed)
            {
                return null;
            }
            if (!AutoEvent.WaitOne(WAIT_TIMEOUT))
            {
                return null;//关注此处，如果返回情况下，请确认
            }

            try
            {
                if (ReadIndex == 0 && WriteIndex == 0)
                {
                    return null;//没有数据可读
                }

                if (ReadIndex == WriteIndex)
                {
                    return null;//没有数据可读
                }

                if (ReadIndex < WriteIndex)
                {
                    // Finding the start marker works as in ReadPackage, but here ReadIndex is only
                    // moved onto it; the frame length decides the rest.
                    int r = StringUtil.Comparer(Buffer, ReadIndex, packageStart, 0, packageStart.Length, true);
                    if (r == -1)//没有找到起始串 
                    {
                        ReadIndex = WriteIndex;
                        return null;
                    }
                    else if (ReadIndex <= r && r < WriteIndex)
                    {
                        ReadIndex = r;
                    }
                    else
                    {
                        ReadIndex = WriteIndex;
                        return null;
                    }
                    //2014-7-15，发现<.2302.>有可能会被截断，所示可能没有找到. 猜测主要发生的原因，断线时发送数据，导致的现象
                }
                else //读索引大于写索引 
                {
                    // In the wrapped case the tail is searched first, then the front up to
                    // WriteIndex.
                    int r = StringUtil.Comparer(Buffer, ReadIndex, packageStart, 0, packageStart.Length, true);

                    if (r == -1) //读索引到末尾没有找到数据
                    {
                        ReadIndex = 0;//从头部开始找 
                        int r1 = StringUtil.Comparer(Buffer, ReadIndex, packageStart, 0, packageStart.Length, true);
                        if (r1 == -1 || r1 >= WriteIndex)
                        {
                            ReadIndex = WriteIndex;
                            return null;//没有找到开始数据（WriteIndex之后是旧数据） 
                        }
                        // The marker found in the front part becomes the read position.
                        ReadIndex = r1;
                    }
                    else
                    {
                        ReadIndex = r;
                    }
                }
                //如果上次发送协议的情况下，基本这种情况返回，
                //并且，线程中需要休眠一定时间，不然会一直循环。
                //包头和两个长度字节还没有全部写入，不能读取长度
                if ((ReadIndex < WriteIndex ? WriteIndex - ReadIndex : Buffer.Length - ReadIndex + WriteIndex) < 3)
                { return null; }
                // The length is a little-endian 16-bit value in the two bytes after the start
                // position, read only once both are written. It is read contiguously when
                // ReadIndex <= Length - 3, split across the wrap when ReadIndex is the second-last
                // byte, and from 0..1 when it is the last byte.
                int packLen = -1;
                if (ReadIndex <= Buffer.Length - 3)
                {
                    packLen = ConvertUtil.BytesToUInt16_Little(Buffer, ReadIndex + 1);
                }
                else if (ReadIndex == Buffer.Length - 2)
                {
                    byte[] t = new byte[2];
                    t[0] = Buffer[Buffer.Length - 1];
                    t[1] = Buffer[0];
                    packLen = ConvertUtil.BytesToUInt16_Little(t, 0);
                }
                else
                {
                    packLen = ConvertUtil.BytesToUInt16_Little(Buffer, 0);
                }

                if (packLen < 0)
                { return null; } //协议长度为负，肯定是截[.2302.]断

                //特别注意：cb 01 00 03 42 7e 76 7e 7e ac
                packLen += 4; //加上包头，包尾，车道号和长度的1字节信息。 
                // Example: a length field of 3 gives a 7-byte frame. A frame longer than the whole
                // array can never fit, so one byte is skipped and the next call searches for a
                // start marker again.
                if (packLen > this.Buffer.Length) //如果打算读取的包长度比缓冲区长度大，
                { ReadIndex++; return null; }  //丢弃当前字节

                // Unwrapped: the frame is taken only once all packLen bytes lie before WriteIndex.
                if (ReadIndex < WriteIndex)
                {
                    if (ReadIndex + packLen > WriteIndex)
                    { return null; } //数据包不完整，直接返回

                    byte[] data = new byte[packLen];
                    Array.Copy(Buffer, ReadIndex, data, 0, packLen);
                    //检验数据包的结束标志
                    bool valid = false;
                    // packEnd is treated as a set of accepted final bytes, not as a sequence: the
                    // frame is valid if its last byte equals any of them.
                    foreach (byte b in packEnd)
                    {
                        if (data[data.Length - 1] == b)
                        {
                            valid = true;
                            break;
                        }
                    }
                    // On a mismatch only one byte is skipped, so the next call searches for a
                    // start marker just past the rejected one.
                    if (!valid)
                    {
                        //丢弃当前字节
                        ReadIndex++;
                        return null;
                    }
                    // Unlike ReadPackage, indices are not reset when they meet; equal indices are
                    // still read as empty.
                    ReadIndex += packLen;
                    return data;
                }
                else
                {
                    // Wrapped: unread bytes total Buffer.Length - ReadIndex + WriteIndex, so the
                    // frame is complete only when ReadIndex + packLen fits within Buffer.Length +
                    // WriteIndex.
                    if (ReadIndex + packLen > this.Buffer.Length + WriteIndex)
                    { return null; }//数据包不完整，直接返回 
                    if (ReadIndex + packLen < this.Buffer.Length)
                    {
                        byte[] data = new byte[packLen];
                        Array.Copy(Buffer, ReadIndex, data, 0, packLen);
                        //检验数据包的结束标志
                        bool valid = false;
                        foreach (byte b in packEnd)
                        {
                            if (data[data.Length - 1] == b)
                            {
                                valid = true;
                                break;
                            }
                        }
                        if (!valid)
                        {
                            //丢弃当前字节
                            ReadIndex++;
                            return null;
                        }
                        ReadIndex += packLen;
                        // A frame ending exactly on the array end wraps the read position to 0.
                        if (ReadIndex == Buffer.Length)
                        { ReadIndex = 0; }

                        return data;
                    }
                    else //已经知道起始和结束符合要求，就差在结束符的位置，前半段和后半段了。结束段包含2302 or 2306
                    {
                        // The frame crosses the wrap point: tail bytes first, then the rest from
                        // index 0. Example: Length 32, ReadIndex 28, WriteIndex 6, packLen 7: 35
                        // <= 38 so it is complete, 4 bytes come from the tail and 3 from the
                        // front, and ReadIndex ends at 3.
                        byte[] data = new byte[packLen];
                        Array.Copy(Buffer, ReadIndex, data, 0, (Buffer.Length - ReadIndex));
                        Array.Copy(Buffer, 0, data, (Buffer.Length - ReadIndex), (packLen - (Buffer.Length - ReadIndex)));

                        //检验数据包的结束标志
                        bool valid = false;
                        foreach (byte b in packEnd)
                        {
                            if (data[data.Length - 1] == b)
                            {
                                valid = true;
                                break;
                            }
                        }
                        if (!valid)
                        {
                            //丢弃当前字节
                            ReadIndex++;
                            // The skipped byte may have been the last one in the array, so the
                            // read position wraps.
                            if (ReadIndex == Buffer.Length)
                            { ReadIndex = 0; }
                            return null;
                        }
                        ReadIndex += packLen;
                        // In this branch ReadIndex + packLen is at least Buffer.Length, so the
                        // condition always holds and the subtraction gives the position in the
                        // front part.
                        if (ReadIndex >= Buffer.Length - 1) //必须处于Buffer中，这样数据才是有效的
                        { ReadIndex -= Buffer.Length; }
                        return data;
                    }
                }
            }
            finally
            {
                AutoEvent.Set();
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the managed path closes the event and resets the indices. Both paths set
            // disposed, after which every public method returns early without touching the event.
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (AutoEvent != null)
                    {
                        AutoEvent.Close();
                        AutoEvent = null;
                    }

                    ReadIndex = 0;
                    WriteIndex = 0;
                }
            }
            disposed = true;
        }

        ~CircleDataBuffer()
        {
            // The finalizer path only marks the buffer disposed.
            Dispose(false);
        }
    }
}
