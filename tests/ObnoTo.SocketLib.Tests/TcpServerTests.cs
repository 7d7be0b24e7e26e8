/*
 * Runs TcpServer through ServerHost against real TcpClient connections. The tests cover accept and
 * event order, copies of received data, chunked sends and their return codes, the connection
 * limit, removal of sessions that leave or are closed, idle timeouts, and Stop, restart and
 * Dispose. Event lines carry the session id, so assertions match strings such as "recv <id>
 * 01-02-03".
 */
using System;
using System.Linq;
using System.Net.Sockets;
using ObnoTo.SocketLib.Tcp;
using Xunit;

namespace ObnoTo.SocketLib.Tests
{
    public class TcpServerTests
    {
        [Fact]
        public void AcceptedClientBecomesSessionConnectedBeforeItsData()
        {
            using (ServerHost host = new ServerHost(10))
            {
                host.Start();
                host.Connect().GetStream().Write(new byte[] { 1, 2, 3 });
                host.Events.WaitFor("recv ");
                string id = host.SessionId(1);

                // The whole event list is compared, so connect must come before the first data and
                // no other event may appear.
                Assert.Equal(new[] { "connect " + id + " True", "recv " + id + " 01-02-03" }, host.Events.All);
                Assert.True(host.Server.ClientSessionList.ContainsKey(id));
            }
            // A connect handler that throws does not stop the server accepting.
            using (ServerHost host = new ServerHost(10))
            {
                bool thrown = false;
                // Only the first accept throws; getting session 2 shows that later accepts still
                // run.
                host.Server.ServerSessionConnect += (s, e) => { if (!thrown) { thrown = true; throw new InvalidOperationException(); } };
                host.Start();
                host.Connect();
                host.SessionId(1);
                host.Connect();
                host.SessionId(2);
            }
            // Pools that cannot be made stop the start: it throws and nothing listens.
            using (ServerHost host = new ServerHost(2))
            {
                // 1 << 30 is 1 GiB per receive buffer; the expected OverflowException shows that
                // Start fails before any listening begins.
                host.Server.ReceiveBufferSize = 1 << 30;
                Assert.Throws<OverflowException>(() => host.Start());
                Assert.Throws<SocketException>(() => host.Connect());
            }
        }

        [Fact]
        public void ReceivedDataIsACopyOfJustThoseBytes()
        {
            using (ServerHost host = new ServerHost(10))
            {
                host.Start();
                TcpClient client = host.Connect();
                client.GetStream().Write(new byte[] { 1, 2, 3, 4 });
                host.Events.WaitFor("recv ");
                client.GetStream().Write(new byte[] { 9 });
                host.Events.WaitFor("recv ", 2);

                // Each receive gets its own array of exactly the bytes it received, and the second
                // receive does not overwrite the first.
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, host.Received[0]);
                Assert.Equal(new byte[] { 9 }, host.Received[1]);
            }
        }

        [Fact]
        public void SendDataToSessionSendsWholeDataInChunks()
        {
            using (ServerHost host = new ServerHost(10))
            {
                // 2500 bytes at a send size of 1000 go out in three pieces, but SendDataToSession
                // returns 0 and one event reports 2500.
                host.Server.SendBufferSize = 1000;
                host.Start();
                TcpClient client = host.Connect();
                string id = host.SessionId(1);
                byte[] data = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();

                Assert.Equal(0, host.Server.SendDataToSession(id, data));
                Assert.Equal(data, Net.ReadExactly(client, data.Length));
                host.Events.WaitFor("send " + id + " 2500");
            }
        }

        [Fact]
        public void SendDataToSessionRefusesUnknownIdAndBusyWriteObjects()
        {
            using (ServerHost host = new ServerHost(1))
            {
                host.Start();
                TcpClient client = host.Connect();
                string id = host.SessionId(1);
                byte[] big = new byte[8 << 20];

                // -2 means the session id is not known; an empty payload is still accepted with 0.
                Assert.Equal(-2, host.Server.SendDataToSession("unknown", big));
                Assert.Equal(0, host.Server.SendDataToSession(id, new byte[0]));
                // The client reads nothing yet, so the one write object stays busy with big.
                Assert.Equal(0, host.Server.SendDataToSession(id, big));
                // -1 means no write object is free.
                Assert.Equal(-1, host.Server.SendDataToSession(id, new byte[] { 1 }));
                Net.ReadExactly(client, big.Length);
                host.Events.WaitFor("send " + id + " " + big.Length);
                // After the send event for big, the write object is free again.
                Assert.Equal(0, host.Server.SendDataToSession(id, new byte[] { 1 }));
            }
        }

        [Fact]
        public void ClientBeyondMaxConnectionsIsClosedAtOnce()
        {
            using (ServerHost host = new ServerHost(1))
            {
                host.Start();
                host.Connect();
                host.SessionId(1);

                // With ServerHost(1), the second client reads 0 at once, the count stays 1 and no
                // event is raised beyond the first connect.
                Assert.Equal(0, Net.Read(host.Connect()));
                Assert.Equal(1, host.Server.GetClientSessionCount());
                Assert.Single(host.Events.All);
            }
        }

        [Fact]
        public void ClientThatLeavesIsRemovedAndFreesItsSlot()
        {
            using (ServerHost host = new ServerHost(1))
            {
                host.Start();
                // The client closes straight after connecting, so its disconnect must still be
                // seen and its session removed.
                host.Connect().Close();
                string id = host.SessionId(1);

                host.Events.WaitFor("disconnect " + id);
                Assert.Null(host.Server.GetClientSessionById(id));
                Assert.Equal(0, host.Server.GetClientSessionCount());
                // A new connection is accepted and receives data, showing the one slot was freed.
                host.Connect().GetStream().Write(new byte[] { 7 });
                host.Events.WaitFor("recv " + host.SessionId(2) + " 07");
            }
        }

        [Fact]
        public void SessionsAreCountedFoundAddedAndClosedAndRemoved()
        {
            using (ServerHost host = new ServerHost(2))
            {
                host.Start();
                TcpClient first = host.Connect();
                host.Connect();
                string id = host.SessionId(1);
                host.SessionId(2);
                Assert.Equal(2, host.Server.GetClientSessionCount());
                Assert.Equal(id, host.Server.GetClientSessionById(id).SessionID);
                Assert.Null(host.Server.GetClientSessionById("unknown"));

                host.Server.CloseAndRemoveClientSession(id);
                // Closing from the server side ends the client's stream, lowers the count and
                // raises exactly one disconnect event.
                Assert.Equal(0, Net.Read(first));
                Assert.Equal(1, host.Server.GetClientSessionCount());
                Assert.Single(host.Events.WaitFor("disconnect " + id));

                host.Connect().GetStream().Write(new byte[] { 8 });
                host.Events.WaitFor("recv " + host.SessionId(3) + " 08");
                // A session built outside the server is registered under its own SessionID and
                // counted with the two accepted ones, making 3.
                TcpConnectionSession own = new TcpConnectionSession(Net.Args(16));
                host.Server.AddClientSession(own);
                Assert.Same(own, host.Server.GetClientSessionById(own.SessionID));
                Assert.Equal(3, host.Server.GetClientSessionCount());
            }
        }

        [Fact]
        public void IdleSessionIsClosedAtTheTimersFirstTick()
        {
            using (ServerHost host = new ServerHost(10))
            {
                // A timeout of 0 makes every session idle at the first check.
                host.Server.ClientSessionTimeout = 0;
                host.Start();
                TcpClient client = host.Connect();
                string id = host.SessionId(1);

                // The 75000 ms wait covers the timer's first tick.
                host.Events.WaitFor("disconnect " + id, 1, 75000);
                Assert.Equal(0, Net.Read(client));
                Assert.Equal(0, host.Server.GetClientSessionCount());
            }
        }

        [Fact]
        public void StopClosesAllRestartListensAgainDisposeReleasesAll()
        {
            using (ServerHost host = new ServerHost(1))
            {
                host.Start();
                TcpClient first = host.Connect();
                string id = host.SessionId(1);
                // StopServer closes every session and the listener, so the client reads 0 and new
                // connects are refused.
                host.Server.StopServer();

                Assert.Equal(0, Net.Read(first));
                host.Events.WaitFor("disconnect " + id);
                Assert.Equal(0, host.Server.GetClientSessionCount());
                Assert.Throws<SocketException>(() => host.Connect());

                // The same server can be started again and accepts new clients.
                host.Start();
                TcpClient second = host.Connect();
                second.GetStream().Write(new byte[] { 5 });
                host.Events.WaitFor("recv " + host.SessionId(2) + " 05");

                // Dispose closes the remaining sessions and the listener as well.
                host.Server.Dispose();
                Assert.Equal(0, Net.Read(second));
                Assert.Throws<SocketException>(() => host.Connect());
            }
        }
    }
}
