using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ObnoTo.SocketLib.Tcp;
using Xunit;

namespace ObnoTo.SocketLib.Tests
{
    /// <summary>
    /// Loopback helpers shared by the network tests.
    /// </summary>
    internal static class Net
    {
        static Net()
        {
            // xunit runs the tests on pool threads and they block while they wait, so the pool
            // gets threads enough for the library's socket callbacks to run at once.
            ThreadPool.SetMinThreads(32, 32);
        }

        /// <summary>
        /// A loopback end point on a port the system picked and that is free again.
        /// </summary>
        public static IPEndPoint FreeEndPoint()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IPEndPoint endPoint = (IPEndPoint)listener.LocalEndpoint;
            listener.Stop();
            return endPoint;
        }

        /// <summary>
        /// Args with a buffer of their own, as a program hands them to TcpConnectionSession.
        /// </summary>
        public static SocketAsyncEventArgs Args(int size)
        {
            SocketAsyncEventArgs args = new SocketAsyncEventArgs();
            args.SetBuffer(new byte[size], 0, size);
            return args;
        }

        public static byte[] ReadExactly(TcpClient client, int count)
        {
            byte[] data = new byte[count];
            client.GetStream().ReadExactly(data, 0, count);
            return data;
        }

        /// <summary>
        /// 0 once the peer has closed the connection.
        /// </summary>
        public static int Read(TcpClient client)
        {
            try
            {
                return client.GetStream().Read(new byte[16], 0, 16);
            }
            catch (System.IO.IOException e) when ((e.InnerException as SocketException)?.SocketErrorCode == SocketError.ConnectionReset)
            {
                return 0;       // reset by the peer
            }
        }
    }

    /// <summary>
    /// Events written as text lines, in the order they came.
    /// </summary>
    internal class Recorder
    {
        private readonly List<string> Lines = new List<string>();

        public void Add(string line)
        {
            lock (Lines)
            {
                Lines.Add(line);
            }
        }

        public List<string> All
        {
            get
            {
                lock (Lines)
                {
                    return Lines.ToList();
                }
            }
        }

        /// <summary>
        /// Waits until count lines start with prefix and returns them.
        /// </summary>
        public List<string> WaitFor(string prefix, int count = 1, int milliseconds = 5000)
        {
            List<string> found = null;
            SpinWait.SpinUntil(() => (found = All.Where(l => l.StartsWith(prefix)).ToList()).Count >= count, milliseconds);
            Assert.True(found.Count >= count, "waited for " + count + " x '" + prefix + "', got: " + string.Join(" | ", All));
            return found;
        }
    }

    /// <summary>
    /// A TcpServer on a free loopback port whose events go to a Recorder.
    /// </summary>
    internal class ServerHost : IDisposable
    {
        public readonly TcpServer Server = new TcpServer();
        public readonly IPEndPoint EndPoint = Net.FreeEndPoint();
        public readonly Recorder Events = new Recorder();
        public readonly List<byte[]> Received = new List<byte[]>();
        private readonly List<TcpClient> Clients = new List<TcpClient>();

        public ServerHost(int maxConnections)
        {
            Server.MaxConnections = maxConnections;
            Server.ServerSessionConnect += (s, e) => Events.Add("connect " + e.SessionID + " " + e.ConnectSuccess);
            Server.ServerRecvData += (s, e) =>
            {
                lock (Received)
                {
                    Received.Add(e.RecvData);
                }
                Events.Add("recv " + e.SessionID + " " + BitConverter.ToString(e.RecvData));
            };
            Server.ServerSendData += (s, e) => Events.Add("send " + e.SessionID + " " + e.SentLength);
            Server.ServerSessionDisconnected += (s, e) => Events.Add("disconnect " + e.SessionID);
        }

        public void Start()
        {
            Server.StartServer(EndPoint, 10);
        }

        /// <summary>
        /// A connected client; it is closed after the server, when the host is disposed. Its fixed
        /// receive window keeps a large send pending until the client reads.
        /// </summary>
        public TcpClient Connect()
        {
            TcpClient client = new TcpClient { ReceiveBufferSize = 65536, ReceiveTimeout = 5000 };
            Clients.Add(client);
            client.Connect(EndPoint);
            return client;
        }

        /// <summary>
        /// The id of the n-th session that connected (from 1), once it has.
        /// </summary>
        public string SessionId(int n)
        {
            return Events.WaitFor("connect ", n)[n - 1].Split(' ')[1];
        }

        public void Dispose()
        {
            Server.Dispose();
            Clients.ForEach(c => c.Dispose());
        }
    }
}
