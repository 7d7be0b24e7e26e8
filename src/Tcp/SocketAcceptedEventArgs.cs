/*
 * Carries a newly accepted connection, already wrapped as a TcpConnectionAsync, to accept-event
 * handlers.
 */
using System;

namespace ObnoTo.SocketLib.Tcp
{
    public class SocketAcceptedEventArgs : EventArgs
    {
        public SocketAcceptedEventArgs(TcpConnectionAsync acceptConn)
        {
            this.AcceptConnection = acceptConn;
        }

        public TcpConnectionAsync AcceptConnection { get; set; }
    }
}
