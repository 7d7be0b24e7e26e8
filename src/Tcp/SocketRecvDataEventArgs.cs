/*
 * Hands handlers the completed receive's SocketAsyncEventArgs, raised only when at least one byte
 * arrived without error.
 */
using System;
using System.Net.Sockets;

namespace ObnoTo.SocketLib.Tcp
{
    /// <summary>
    /// Socket对象服务器接收内容后传递Socket消息。
    /// </summary>
    public class SocketRecvDataEventArgs : EventArgs
    {
        public SocketRecvDataEventArgs(SocketAsyncEventArgs args)
        {
            this.RecvDataArgs = args;
        }
        public SocketAsyncEventArgs RecvDataArgs { get; set; }
    }
}
