/*
 * Drives TcpConnectionSession against a loopback TcpListener peer. The tests check event order for
 * connect, receive, send and disconnect; chunked sends; failure on an unreachable endpoint; and
 * the send cache kept across ReConnect. Every event is recorded as a text line, so the assertions
 * compare strings such as "send 250".
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ObnoTo.SocketLib.Tcp;
using Xunit;

namespace ObnoTo.SocketLib.Tests
{
    public class TcpConnectionSessionTests
    {
        /// <summary>
        /// Received bytes are recorded as hyphenated hex, so receiving 5, 6, 7 records "recv
        /// 05-06-07"; a send records its reported length.
        /// </summary>
        private static TcpConnectionSession NewSession(Recorder events)
        {
            TcpConnectionSession session = new TcpConnectionSession(Net.Args(1024));
            session.SessionConnect += (s, e) => events.Add("connect " + e.ConnectSuccess);
            session.SessionRecvData += (s, e) => events.Add("recv " + BitConverter.ToString(e.RecvDataArgs.Buffer, e.RecvDataArgs.Offset, e.RecvDataArgs.BytesTransferred));
            session.SessionSendData += (s, e) => events.Add("send " + e.SentLength);
            session.SessionDisconnected += (s, e) => events.Add("disconnect");
            return session;
        }

        [Fact]
        public void SessionConnectsReceivesSendsInChunksAndCloses()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Recorder events = new Recorder();
            TcpConnectionSession session = NewSession(events);
            // 250 bytes against a send size of 100 cannot go out in one piece, yet the test
            // expects a single "send 250" event for the whole payload.
            session.SendBufferSize = 100;

            session.Connect(new SocketAsyncEventArgs(), (IPEndPoint)listener.LocalEndpoint);
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                peer.ReceiveTimeout = 5000;
                events.WaitFor("connect True");
                // Receiving is started only after the connect event, once the session is
                // connected.
                session.StartRecv();
                peer.GetStream().Write(new byte[] { 5, 6, 7 });
                events.WaitFor("recv 05-06-07");

                byte[] data = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();
                session.SendData(Net.Args(100), data, true);
                Assert.Equal(data, Net.ReadExactly(peer, data.Length));
                events.WaitFor("send 250");

                session.CloseSession();
                events.WaitFor("disconnect");
                // A read of 0 shows that CloseSession ended the connection in order for the peer.
                Assert.Equal(0, Net.Read(peer));
            }
            listener.Stop();
        }

        [Fact]
        public void ConnectToNothingReportsFailureThenDisconnected()
        {
            Recorder events = new Recorder();
            TcpConnectionSession session = NewSession(events);

            session.Connect(new SocketAsyncEventArgs(), Net.FreeEndPoint());

            events.WaitFor("disconnect");
            // A failed connect reports exactly two events, the failure first and then the
            // disconnect.
            Assert.Equal(new[] { "connect False", "disconnect" }, events.All);
        }

        [Fact]
        public void NewestFailedSendsGoOutFirstAfterReConnect()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // A small receive window keeps a large send pending until the peer reads.
            listener.Server.ReceiveBufferSize = 65536;
            listener.Start();
            Recorder events = new Recorder();
            TcpConnectionSession session = NewSession(events);
            // With a cache of two, the first of three failed sends is dropped.
            session.CacheSendFailDataCount = 2;
            SocketAsyncEventArgs sendArgs = Net.Args(1024);

            // Not connected: each send fails and is cached; only the newest two are kept.
            session.SendData(sendArgs, new byte[] { 1 }, false);
            session.SendData(sendArgs, new byte[] { 2 }, false);
            session.SendData(sendArgs, new byte[] { 3 }, false);
            // Each send while not connected reports 0 bytes sent.
            Assert.Equal(3, events.WaitFor("send 0", 3).Count);

            session.ReConnect(new SocketAsyncEventArgs(), (IPEndPoint)listener.LocalEndpoint);
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                peer.ReceiveTimeout = 5000;
                events.WaitFor("connect True");
                session.SendData(sendArgs, new byte[] { 4 }, false);

                // The cached 2 and 3 reach the peer before the new non-immediate 4, and 1 never
                // arrives.
                Assert.Equal(new byte[] { 2, 3, 4 }, Net.ReadExactly(peer, 3));
            }
            session.CloseSession();

            // An immediate send goes first and the cache drains behind it. A cached payload that
            // fails partway stays cached once, whole.
            byte[] big = Enumerable.Range(0, 8 << 20).Select(i => (byte)i).ToArray();
            // 8 MiB is far more than the listener's 64 KiB receive buffer, so the send stays
            // pending until the peer reads.
            SocketAsyncEventArgs bigArgs = Net.Args(session.SendBufferSize);
            session.SendData(bigArgs, big, false);
            events.WaitFor("send 0", 4);
            // The failed big payload is now cached; the 5 sent next is marked immediate.
            session.ReConnect(new SocketAsyncEventArgs(), (IPEndPoint)listener.LocalEndpoint);
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                events.WaitFor("connect True", 2);
                session.SendData(bigArgs, new byte[] { 5 }, true);
                Net.ReadExactly(peer, 100000);
                // A linger time of zero makes disposing the peer reset the connection, so the big
                // send fails after about 100000 bytes.
                peer.Client.LingerState = new LingerOption(true, 0);
            }
            events.WaitFor("send 0", 5);
            session.ReConnect(new SocketAsyncEventArgs(), (IPEndPoint)listener.LocalEndpoint);
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                peer.ReceiveTimeout = 5000;
                events.WaitFor("connect True", 3);
                session.SendData(bigArgs, new byte[] { 6 }, true);
                // The immediate 6 comes first, then the big payload exactly once and whole, with
                // no duplicated part from the failed attempt.
                Assert.Equal(new byte[] { 6 }.Concat(big).ToArray(), Net.ReadExactly(peer, big.Length + 1));
                events.WaitFor("send " + big.Length);
                session.SendData(sendArgs, new byte[] { 7 }, false);
                // Once the cache is drained, a later non-immediate send goes out alone.
                Assert.Equal(new byte[] { 7 }, Net.ReadExactly(peer, 1));
            }
            session.CloseSession();
            listener.Stop();
        }
    }
}
