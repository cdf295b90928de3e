/*
 * Exercises RSSocketServer and RSSocket over real loopback sockets. Each test wires event handlers
 * that only store the token or data they receive into captured locals. The test thread then polls
 * those locals through WaitFor, which pumps the message loop, and asserts on them. A server is
 * configured first (host, port, protocol, events), then started, and always stopped in a finally
 * block so its port and threads are released.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using BelnoRel.Sockets;
using Xunit;
using static STEM2006.Tests.TestUtil;

namespace STEM2006.Tests
{
    public class SocketsTests
    {
        /// <summary>
        /// Only sets host and port without starting the server, so callers can still change the
        /// protocol and attach handlers before Start.
        /// </summary>
        private static RSSocketServer newServer(int port)
        {
            RSSocketServer server = new RSSocketServer();
            server.Host = Loopback;
            server.Port = port;
            return server;
        }

        [Fact]
        public void Tcp_AcceptsReceivesRepliesAndCloses()
        {
            RSSocketServer server = newServer(FreePort());
            RSUserToken accepted = null, closed = null;
            string received = null;
            server.OnAccept += (s, t) => accepted = t;
            server.OnReceive += (s, t) =>
            {
                received = Encoding.ASCII.GetString(t.RecvBuffer, 0, t.RecvLen);
                // The reply is sent from inside the receive handler using the token's TID, so the
                // client's blocking Receive below reads "pong" only after the server has seen
                // "ping".
                server.PostSend(t.TID, Encoding.ASCII.GetBytes("pong"), 0, 4);
            };
            server.OnClose += (s, t) => closed = t;
            server.Start();
            try
            {
                TcpClient c = Connect(server.Port);
                Assert.True(WaitFor(() => accepted != null));
                // TokenCount tracks live connections: 1 after this accept, and back to 0 once the
                // client closes or the server drops it.
                Assert.Equal(1, server.TokenCount);
                c.GetStream().Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
                Assert.Equal("pong", Encoding.ASCII.GetString(Receive(c)));
                Assert.Equal("ping", received);
                c.Close();
                Assert.True(WaitFor(() => closed != null));
                // Accept and close report tokens with the same TID for one connection.
                Assert.Equal(accepted.TID, closed.TID);
                Assert.Equal(0, server.TokenCount);

                // CloseSocket drops the connection from the server's side.
                accepted = null;
                TcpClient c2 = Connect(server.Port);
                Assert.True(WaitFor(() => accepted != null));
                server.CloseSocket(accepted.TID);
                // Read returns 0 when the server closes the connection, so Array.Resize leaves an
                // empty array.
                Assert.Empty(Receive(c2));
                Assert.Equal(0, server.TokenCount);
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void Udp_ReportsEachDatagramWithItsSender()
        {
            RSSocketServer server = newServer(FreePort());
            // Set before Start so the server receives datagrams instead of listening for TCP
            // connections.
            server.ProtocolType = ProtocolType.Udp;
            string data = null, ip = null;
            int port = 0;
            server.OnReceiveFrom += (s, t) =>
            {
                data = Encoding.ASCII.GetString(t.RecvBuffer, 0, t.RecvLen);
                ip = t.IP;
                port = t.Port;
            };
            server.Start();
            try
            {
                using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    // An empty datagram is not reported, but the server keeps receiving.
                    u.Send(new byte[0], 0, Loopback, server.Port);
                    u.Send(Encoding.ASCII.GetBytes("hello"), 5, Loopback, server.Port);
                    Assert.True(WaitFor(() => data != null));
                    Assert.Equal("hello", data);
                    Assert.Equal(Loopback, ip);
                    // The client bound port 0, so the OS chose its port; the sender port reported
                    // by the server must match that chosen port.
                    Assert.Equal(((IPEndPoint)u.Client.LocalEndPoint).Port, port);
                }
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void PostConnect_ReportsConnectedAndDataFlows_OrNotConnected()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            RSSocketServer server = newServer(0);
            RSUserToken connected = null;
            string received = null;
            server.OnConnect += (s, t) => connected = t;
            server.OnReceive += (s, t) => received = Encoding.ASCII.GetString(t.RecvBuffer, 0, t.RecvLen);
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The third argument comes back unchanged as CallBackObject on the token passed to
                // OnConnect.
                server.PostConnect(Loopback, port, "cb");
                TcpClient peer = listener.AcceptTcpClient();
                Assert.True(WaitFor(() => connected != null));
                Assert.True(connected.Connected);
                Assert.Equal("cb", connected.CallBackObject);
                peer.GetStream().Write(Encoding.ASCII.GetBytes("in"), 0, 2);
                Assert.True(WaitFor(() => received != null));
                Assert.Equal("in", received);
                // PostSend returns true for this live outgoing connection.
                Assert.True(server.PostSend(connected.TID, Encoding.ASCII.GetBytes("out"), 0, 3));
                // Bounds the blocking read so a missing reply fails the test after 5 s.
                peer.ReceiveTimeout = 5000;
                Assert.Equal("out", Encoding.ASCII.GetString(Receive(peer)));

                connected = null;
                // FreePort releases the port it found, so nothing is listening there; OnConnect is
                // still raised, with Connected false.
                server.PostConnect(Loopback, FreePort(), null);
                Assert.True(WaitFor(() => connected != null));
                Assert.False(connected.Connected);

                // Stop closes a connection that is still pending: the listener's queue is full.
                TcpListener full = new TcpListener(IPAddress.Loopback, 0);
                // A backlog of 1 plus three unawaited ConnectAsync calls leaves the server's own
                // connect attempt waiting.
                full.Start(1);
                int fullPort = ((IPEndPoint)full.LocalEndpoint).Port;
                for (int i = 0; i < 3; i++) new TcpClient().ConnectAsync(IPAddress.Loopback, fullPort);
                server.PostConnect(Loopback, fullPort, null);
                server.Stop();
                // No wait is needed: TokenCount is already 0 when Stop returns, even for a connect
                // that had not finished.
                Assert.Equal(0, server.TokenCount);
                full.Stop();
            }
            finally
            {
                // On the success path Stop runs a second time here.
                server.Stop();
                listener.Stop();
            }
        }

        [Fact]
        public void RSSocket_RaisesOnReceiveAndWaitsForData()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            RSSocket sock = new RSSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                bool raised = false;
                sock.OnReceive += (s, e) => raised = true;
                sock.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                TcpClient peer = listener.AcceptTcpClient();
                // WaitForData returns the number of bytes available: 0 when nothing arrives within
                // 100 ms, then 3 once the peer has written three bytes.
                Assert.Equal(0, sock.WaitForData(100));
                peer.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
                Assert.Equal(3, sock.WaitForData(2000));
                Assert.True(WaitFor(() => raised));
                sock.Receive(new byte[3]);
                // Receive drained all three bytes, so nothing remains to wait for.
                Assert.Equal(0, sock.WaitForData(100));

                // The polling thread does not keep the process alive, and ends when the socket closes.
                Thread th = (Thread)typeof(RSSocket).GetField("m_th", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sock);
                Assert.True(th.IsBackground);
                sock.Close();
                // Join returning true means the thread ended within one second of Close.
                Assert.True(th.Join(1000));
            }
            finally
            {
                sock.Dispose();
                listener.Stop();
            }
        }
    }
}
