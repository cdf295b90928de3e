/*
 * Runs a real TDCService on the loopback address for each test and talks to it over TCP, acting as
 * clients on the client port and as devices on the DC port. ServiceTestBase starts the service,
 * records its events under a lock, and on disposal closes every peer and stops the service. Its
 * ask and send wait until no connection is busy, so the next message is not dropped. RelayTests
 * covers device registration, PEAK, command and reply frames, device events, 0xE6 frames, the
 * display modes and shutting connections down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using STEM2006.CommonObjects;
using Xunit;
using static STEM2006.Tests.TestUtil;

namespace STEM2006.Tests
{
    /// <summary>A TDCService started on 127.0.0.1 and free ports, with its events recorded.</summary>
    public abstract class ServiceTestBase : IDisposable
    {
        /// <summary>
        /// The same device ID as text and as the six bytes that frames carry.
        /// </summary>
        public const string ID = "0A1B2C3D4E5F";
        protected static readonly byte[] IDBytes = { 0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F };
        protected TDCService m_service = new TDCService();
        /// <summary>
        /// Flag and text of each raised event; every read and write of this list takes a lock on
        /// it.
        /// </summary>
        protected List<KeyValuePair<TEnumEvent, string>> m_events = new List<KeyValuePair<TEnumEvent, string>>();
        /// <summary>
        /// Every connection made by connect; Dispose closes them before the service stops.
        /// </summary>
        private List<TcpClient> m_peers = new List<TcpClient>();

        protected ServiceTestBase()
        {
            m_service.m_clientIP = m_service.m_dcIP = Loopback;
            m_service.m_clientPort = FreePort();
            m_service.m_dcPort = FreePort();
            m_service.OnEvent += (flag, psi, msg) =>
            {
                lock (m_events) m_events.Add(new KeyValuePair<TEnumEvent, string>(flag, msg));
            };
            Assert.True(m_service.Start());
        }

        public void Dispose()
        {
            m_peers.ForEach(p => p.Close());
            m_service.Stop();
        }

        protected bool hasEvent(TEnumEvent flag, string msg = null)
        {
            // Waits through WaitFor until an event with this flag has been recorded; a null msg
            // matches any text.
            return WaitFor(() => { lock (m_events) return m_events.Any(e => e.Key == flag && (msg == null || e.Value == msg)); });
        }

        /// <summary>Connects to the client port (dcPort false) or the DC port; kept open until the test ends.</summary>
        protected TcpClient connect(bool dcPort = false)
        {
            TcpClient c = Connect(dcPort ? m_service.m_dcPort : m_service.m_clientPort);
            m_peers.Add(c);
            return c;
        }

        /// <summary>Sends data and returns what comes back, as text, once the service is idle again.</summary>
        protected string ask(TcpClient c, string data)
        {
            return ask(c, Encoding.ASCII.GetBytes(data));
        }

        protected string ask(TcpClient c, byte[] data)
        {
            c.GetStream().Write(data, 0, data.Length);
            string answer = Encoding.ASCII.GetString(Receive(c));
            // A connection stays locked (m_ops) until just after its answer is sent, and a message
            // for a locked connection is dropped.
            WaitFor(idle);
            return answer;
        }

        /// <summary>Sends a client message that gets no answer; true once the service has handled it.</summary>
        protected bool send(TcpClient c, string data)
        {
            // Counts the sfClientRecv events before writing and waits for one more, then for idle.
            // These events come only while m_dispInfo is on, as the Traffic test shows.
            Func<int> received = () => { lock (m_events) return m_events.Count(e => e.Key == TEnumEvent.sfClientRecv); };
            int n = received();
            // data.Length serves as the byte count because ASCII gives one byte per character.
            c.GetStream().Write(Encoding.ASCII.GetBytes(data), 0, data.Length);
            return WaitFor(() => received() > n) && WaitFor(idle);
        }

        protected bool idle()
        {
            // Idle means every DC and client connection has m_ops at zero.
            return m_service.m_dcDic.Values.Concat(m_service.m_clientDic.Values).All(p => p.m_ops == 0);
        }
    }

    public class RelayTests : ServiceTestBase
    {
        private TcpClient device()
        {
            // Registers with the frame REG ID, then the six ID bytes and a carriage return.
            TcpClient d = connect(true);
            byte[] reg = Encoding.ASCII.GetBytes("REG ID").Concat(IDBytes).Concat(new byte[] { 0x0D }).ToArray();
            Assert.Equal("REG OK\r\n", ask(d, reg));
            return d;
        }

        [Fact]
        public void Registration_AnswersRegOk_SecondDeviceReplacesFirst()
        {
            TcpClient first = device();
            TcpClient second = device();
            // The test expects nothing more from the first device once the second has registered
            // under the same ID.
            Assert.Empty(Receive(first));
            Assert.True(hasEvent(TEnumEvent.sfCloseDCConnection));
            Assert.Equal(((IPEndPoint)second.Client.LocalEndPoint).Port, m_service.m_dcidDic[ID].m_port);
            Assert.Single(m_service.m_dcDic);
        }

        [Fact]
        public void Peak_AnswersNoConnectedThenConnecting()
        {
            TcpClient c = connect();
            // PEAK answers with the ID and whether a device is registered under it.
            Assert.Equal(ID + ";No Connected\r\n", ask(c, ID + ";PEAK\r"));
            device();
            Assert.Equal(ID + ";Connecting\r\n", ask(c, ID + ";PEAK\r"));
        }

        /// <summary>A '[' frame with seq 1 and the device's ID, as fillDCBuffer lays it out.</summary>
        private static byte[] frame(string data)
        {
            // The length goes in two bytes with the high byte fixed at 0, so the data must stay
            // under 256 bytes.
            byte[] head = new byte[] { (byte)'[', 0, 0, 0, 1 }.Concat(IDBytes)
                .Concat(new byte[] { (byte)'\\', 0, (byte)data.Length }).Concat(Encoding.ASCII.GetBytes(data)).ToArray();
            // The checksum is the sum of all bytes before it, kept to its low eight bits.
            return head.Concat(new[] { (byte)head.Sum(b => b), (byte)']' }).ToArray();
        }

        [Fact]
        public void Command_ReachesDeviceAsFrame_ReplyReachesClient()
        {
            TcpClient d = device();
            TcpClient c = connect();
            byte[] cmd = Encoding.ASCII.GetBytes(ID + ";OPEN 1\r");
            c.GetStream().Write(cmd, 0, cmd.Length);
            // The device gets the text after the ID and ';', carriage return included, as the
            // frame data.
            Assert.Equal(frame("OPEN 1\r"), Receive(d));
            byte[] reply = frame("DONE");
            d.GetStream().Write(reply, 0, reply.Length);
            // The reply's data reaches the client behind the ID and ';'.
            Assert.Equal(ID + ";DONE", Encoding.ASCII.GetString(Receive(c)));
        }

        [Fact]
        public void Event_ReachesBoundClientAndIsShown()
        {
            TcpClient d = device();
            TcpClient c = connect();
            // The test relies on this PEAK to bind c to the device's ID, so that the event is sent
            // to c.
            ask(c, ID + ";PEAK\r");
            // A frame too short to hold an event fails, and the device is still served after it.
            d.GetStream().Write(Encoding.ASCII.GetBytes("EVENT"), 0, 5);
            Assert.True(hasEvent(TEnumEvent.sfExcpetion) && WaitFor(idle));
            byte[] ev = Encoding.ASCII.GetBytes("EVENT ID").Concat(IDBytes).Concat(Encoding.ASCII.GetBytes("door open")).ToArray();
            d.GetStream().Write(ev, 0, ev.Length);
            Assert.Equal("EVENT ID" + ID + "door open", Encoding.ASCII.GetString(Receive(c)));
            Assert.True(hasEvent(TEnumEvent.sfDCEvent, "EVENT ID" + ID + "door open"));
        }

        [Fact]
        public void E6Frame_PassesToDeviceAndBack()
        {
            TcpClient d = device();
            TcpClient c = connect();
            byte[] frame = new byte[] { 1, 2, 3, 4, 5, 6, 0, 0, 0xE6, 0, 0x0C }.Concat(Encoding.ASCII.GetBytes(ID + "xyz")).ToArray();
            // Byte 8 is 0xE6 and byte 7 holds the length after the first 8 bytes: the frame is 26
            // bytes in all, so it holds 18.
            frame[7] = (byte)(frame.Length - 8);
            c.GetStream().Write(frame, 0, frame.Length);
            Assert.Equal(frame, Receive(d));
            // Index 24 is the y of xyz; changing it shows that the device's own frame, not the
            // client's, comes back.
            frame[24] = (byte)'!';
            d.GetStream().Write(frame, 0, frame.Length);
            Assert.Equal(frame, Receive(c));
        }

        [Fact]
        public void Traffic_ShownAsTextOrHexOrNotAtAll()
        {
            TcpClient c = connect();
            ask(c, ID + ";PEAK\r");
            // In text mode the carriage return is shown as a dot.
            Assert.True(hasEvent(TEnumEvent.sfClientRecv, ID + ";PEAK."));
            m_service.m_ascii = false;
            ask(c, ID + ";PEAK\r");
            // In hex mode each byte is shown as two hex digits and a space.
            Assert.True(hasEvent(TEnumEvent.sfClientRecv,
                string.Concat(Encoding.ASCII.GetBytes(ID + ";PEAK\r").Select(b => b.ToString("X2") + " "))));
            m_service.m_dispInfo = false;
            lock (m_events) m_events.Clear();
            ask(c, ID + ";PEAK\r");
            lock (m_events) Assert.DoesNotContain(m_events, e => e.Key == TEnumEvent.sfClientRecv);
        }

        [Fact]
        public void Shutdown_DropsConnectionsAndRaisesClose()
        {
            device();
            TcpClient c = connect();
            ask(c, ID + ";PEAK\r");
            m_service.ShutdownDC(m_service.m_dcidDic[ID]);
            Assert.Empty(m_service.m_dcidDic);
            Assert.Empty(m_service.m_dcDic);
            Assert.True(hasEvent(TEnumEvent.sfCloseDCConnection));
            m_service.ShutdownClient(m_service.m_clientDic.Values.Single());
            Assert.Empty(m_service.m_clientDic);
            Assert.True(hasEvent(TEnumEvent.sfCloseClientConnection));
        }
    }
}
