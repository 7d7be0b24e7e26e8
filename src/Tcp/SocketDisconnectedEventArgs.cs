/*
 * Carries no data; raising the event is itself the signal that the connection closed.
 */
using System;

namespace ObnoTo.SocketLib.Tcp
{
    public class SocketDisconnectedEventArgs : EventArgs
    {
    }
}
