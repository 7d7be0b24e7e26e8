/*
 * Reports a send's SocketAsyncEventArgs and the byte count sent; a SentLength of zero means the
 * send failed or the socket was not connected.
 */
using System;
using System.Net.Sockets;

namespace ObnoTo.SocketLib.Tcp
{
    public class SocketSendDataEventArgs : EventArgs
    {
        public SocketSendDataEventArgs(SocketAsyncEventArgs sendArgs, int length)
        {
            this.SendDataArgs = sendArgs;
            this.SentLength = length;
        }

        public int SentLength { get; set; }
        public SocketAsyncEventArgs SendDataArgs { get; set; }
    }
}
