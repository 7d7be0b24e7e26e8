/*
 * Reports how an asynchronous connect ended: a success flag plus the SocketAsyncEventArgs used,
 * whose SocketError holds the failure reason.
 */
using System;
using System.Net.Sockets;

namespace ObnoTo.SocketLib.Tcp
{
    /// <summary>
    /// Socket对象连接远程服务成功后报告的Socket信息。
    /// </summary>
    public class SocketConnectEventArgs : EventArgs
    {
        public SocketConnectEventArgs(bool success, SocketAsyncEventArgs args)
        {
            this.ConnectSuccess = success;
            this.ConnectArgs = args;
        }

        public bool ConnectSuccess { get; set; }
        public SocketAsyncEventArgs ConnectArgs { get; set; }
    }
}
