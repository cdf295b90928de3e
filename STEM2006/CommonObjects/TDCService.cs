/*
 * Relays messages between two TCP listeners, one for client connections and one for DC
 * connections, and answers some client requests itself. Each accepted connection gets a
 * TSocketInfo record kept in a dictionary by socket id. A DC connection that sends a registration
 * frame is also indexed by its id string; client messages use that index to find their DC peer,
 * and the DC record's m_socketObj holds the client its replies go back to. The fill*SocketInfo
 * methods parse received bytes into an m_infoType, the receive handlers dispatch on it, and the
 * fill*Buffer methods build the outgoing frame in the target record's buffer. Records are taken
 * through lock/unlock pairs that use m_ops as a busy flag, and the configuration fields take
 * effect only when Start runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using BelnoRel.Sockets;
using BelnoRel.Tools;
using System.Diagnostics;
using System.IO;

namespace STEM2006.CommonObjects
{
    /// <summary>
    /// Kinds of notification passed to OnEvent, either with a connection record or with a text
    /// message.
    /// </summary>
    public enum TEnumEvent
    {
        sfStartClientServerNo,
        sfStartDCServerNo,
        sfStartServerOk,
        sfStopServer,
        sfAcceptClientConnection,
        sfCloseClientConnection,
        sfAcceptDCConnection,
        sfCloseDCConnection,
        sfClientRecv,
        sfClientSend,
        sfDCRecv,
        sfDCSend,
        sfExcpetion,
        sfDCEvent
    }

    public class TDCService
    {
        /// <summary>
        /// Header length of an "EVEN" frame from a DC: the id is read from bytes 8 to 13 and the
        /// payload starts at byte 14.
        /// </summary>
        private const int SPEC_LENGTH_REC = 14;
        /// <summary>
        /// Both lock objects are static, so every instance shares them; lockDC guards the DC
        /// dictionaries, the m_ops flags of DC records and m_dcIO, and lockClient does the same on
        /// the client side.
        /// </summary>
        private static object lockDC = new object();
        private static object lockClient = new object();
        private RSSocketServer m_clientServer;
        private RSSocketServer m_dcServer;

        /// <summary>
        /// Keyed by the connection token's TID, which the receive and close handlers use to find
        /// the record again.
        /// </summary>
        public Dictionary<int, TSocketInfo> m_clientDic;
        public Dictionary<int, TSocketInfo> m_dcDic;
        /// <summary>
        /// Holds only DC records whose m_connectType has been set to 2 by a registration frame,
        /// keyed by the id taken from that frame.
        /// </summary>
        public Dictionary<string, TSocketInfo> m_dcidDic;

        public delegate void TEventComm(TEnumEvent flag, TSocketInfo psi, string msg);
        public event TEventComm OnEvent;

        /// <summary>
        /// These settings are copied into the two servers by Start, so changes made while running
        /// have no effect until the next Start.
        /// </summary>
        public string m_clientIP;
        public int m_clientPort;
        public string m_dcIP;
        public int m_dcPort;
        public int m_bufSize;
        public bool m_dispInfo;
        public bool m_ascii;
        /// <summary>
        /// Counters of receive callbacks, reset by Start and increased under the matching lock at
        /// the start of each receive handler.
        /// </summary>
        public int m_dcIO;
        public int m_clientIO;

        public int GetClientServerCount()
        {
            return m_clientServer.TokenCount;
        }

        public int GetDCServerCount()
        {
            return m_dcServer.TokenCount;
        }

        /// <summary>
        /// Wires both servers' callbacks to this class and sets defaults: ports 2020 and 2030, a
        /// 2048-byte buffer, and both listen addresses taken from the client server's default Host.
        /// </summary>
        public TDCService()
        {
            m_clientServer = new RSSocketServer();
            m_dcServer = new RSSocketServer();

            m_clientDic = new Dictionary<int, TSocketInfo>();
            m_dcDic = new Dictionary<int, TSocketInfo>();
            m_dcidDic = new Dictionary<string, TSocketInfo>();

            m_clientServer.OnAccept += new RSSocketServer.RSSocketServer_EventHandler(OnClientAccept);
            m_clientServer.OnClose += new RSSocketServer.RSSocketServer_EventHandler(OnClientClose);
            m_clientServer.OnReceive += new RSSocketServer.RSSocketServer_EventHandler(OnClientReceive);
            m_clientServer.OnException += new RSSocketServer.RSSocketServer_ExceptionHandler(onClientException);

            m_dcServer.OnAccept += new RSSocketServer.RSSocketServer_EventHandler(OnDCAccept);
            m_dcServer.OnClose += new RSSocketServer.RSSocketServer_EventHandler(OnDCClose);
            m_dcServer.OnReceive += new RSSocketServer.RSSocketServer_EventHandler(OnDCReceive);
            m_dcServer.OnException += new RSSocketServer.RSSocketServer_ExceptionHandler(onDCException);

            m_clientIP = m_clientServer.Host;
            m_clientPort = 2020;
            m_dcIP = m_clientServer.Host;
            m_dcPort = 2030;
            m_bufSize = 2048;
            m_dispInfo = true;
            m_ascii = true;
        }

        /// <summary>
        /// Dictionaries are cleared first so that records from an earlier run cannot match new
        /// TIDs.
        /// </summary>
        public bool Start()
        {
            m_clientDic.Clear();
            m_dcDic.Clear();
            m_dcidDic.Clear();
            m_clientServer.Host = m_clientIP;
            m_clientServer.Port = m_clientPort;
            m_clientServer.ProtocolType = ProtocolType.Tcp;
            m_clientServer.BufferSize = m_bufSize;

            m_dcServer.Host = m_dcIP;
            m_dcServer.Port = m_dcPort;
            m_dcServer.ProtocolType = ProtocolType.Tcp;
            m_dcServer.BufferSize = m_bufSize;

            m_dcIO = 0;
            m_clientIO = 0;

            if (!m_clientServer.Start())
            {
                doEvent(TEnumEvent.sfStartClientServerNo, null, "m_clientServer.GetLastErrorStr()");
                return false;
            }
            // If the DC server fails, the client server that has already started is stopped, so a
            // false result leaves neither listening.
            if (!m_dcServer.Start())
            {
                m_clientServer.Stop();
                doEvent(TEnumEvent.sfStartDCServerNo, null, "m_dcServer.GetLastErrorStr()");
                return false;
            }
            doEvent(TEnumEvent.sfStartServerOk, null, "");
            return true;
        }

        /// <summary>
        /// The dictionaries are cleared directly, so records are dropped without going through
        /// unlock and no per-connection close event is raised here.
        /// </summary>
        public void Stop()
        {
            m_clientServer.Stop();
            m_dcServer.Stop();
            m_clientDic.Clear();
            m_dcDic.Clear();
            m_dcidDic.Clear();
            doEvent(TEnumEvent.sfStopServer, null, "");
        }

        /// <summary>
        /// Removes the DC record from both maps and raises the close event. Removal happens inside
        /// lockDCSocketInfo even when the record is busy; in that case null comes back and the
        /// event fires when the current holder unlocks it. The socket itself is not closed here.
        /// </summary>
        public void ShutdownDC(TSocketInfo psi)
        {
            psi = lockDCSocketInfo(psi.m_socket, true);
            if (psi == null)
                return;
            unlockDCSocketInfo(psi);
        }

        public void ShutdownClient(TSocketInfo psi)
        {
            psi = lockClientSocketInfo(psi.m_socket, true);
            if (psi == null)
                return;
            unlockClientSocketInfo(psi);
        }

        private void onClientException(object sender, string error)
        {
            doEvent(TEnumEvent.sfExcpetion, null, "Client " + error);
        }

        private void onDCException(object sender, string error)
        {
            doEvent(TEnumEvent.sfExcpetion, null, "DC " + error);
        }

        /// <summary>
        /// Central dispatch for OnEvent; does nothing when no handler is attached.
        /// </summary>
        private void doEvent(TEnumEvent flag, TSocketInfo psi = null, string msg = "")
        {
            if (OnEvent != null)
                OnEvent(flag, psi, msg);
        }

        /// <summary>
        /// Formats the record's current buffer for display when m_dispInfo is set. In ASCII mode,
        /// bytes outside 33 to 126 (including space) print as '.', so bytes 41 20 0D show as "A..".
        /// In the other mode each byte prints as two hex digits plus a space, so the same bytes
        /// show as "41 20 0D ".
        /// </summary>
        private void doComm(TEnumEvent flag, TSocketInfo psi)
        {
            if (!m_dispInfo)
                return;
            StringBuilder sb = new StringBuilder("");
            if (m_ascii)
                for (int i = 0; i < psi.m_bufLen; i++)
                {
                    if (psi.m_buf[i] < 33 || psi.m_buf[i] > 126)
                        sb.Append('.');
                    else
                        sb.Append((char)psi.m_buf[i]);
                }
            else
                for (int i = 0; i < psi.m_bufLen; i++)
                {
                    sb.Append(psi.m_buf[i].ToString("X2") + " ");
                }
            if (OnEvent != null)
                OnEvent(flag, psi, sb.ToString());
        }

        /// <summary>
        /// Acts as a try-lock. It returns the record with m_ops set to 1 if the record exists and
        /// was free, and returns null if the record is missing or already held. Every non-null
        /// result must be released with unlockClientSocketInfo. With bdel, the record is marked
        /// closing and removed before the busy check, so it disappears even when null is returned.
        /// </summary>
        private TSocketInfo lockClientSocketInfo(int socket, bool bdel = false)
        {
            TSocketInfo psi = null;
            lock (lockClient)
            {
                if (m_clientDic.TryGetValue(socket, out psi))
                {
                    if (bdel)
                    {
                        psi.m_closing = true;
                        m_clientDic.Remove(socket);
                    }
                    if (psi.m_ops == 0)
                        psi.m_ops = 1;
                    else
                        psi = null;
                }
            }
            return psi;
        }

        /// <summary>
        /// Clears the busy flag under the lock but raises the close event outside it, so handlers
        /// of OnEvent do not run while lockClient is held.
        /// </summary>
        private void unlockClientSocketInfo(TSocketInfo psi)
        {
            lock (lockClient)
            {
                psi.m_ops = 0;
            }
            if (psi.m_closing)
            {
                doEvent(TEnumEvent.sfCloseClientConnection, psi, "");
            }
        }

        /// <summary>
        /// A non-zero socket looks the record up by TID; socket 0 looks it up by dcid in the
        /// registered map instead, and removal is possible only in the TID path. Removing a
        /// registered record (m_connectType 2) also drops it from m_dcidDic.
        /// </summary>
        private TSocketInfo lockDCSocketInfo(int socket, bool bdel = false, string dcid = "")
        {
            TSocketInfo psi = null;
            lock (lockDC)
            {
                if (socket != 0)
                {
                    if (m_dcDic.TryGetValue(socket, out psi))
                    {
                        if (bdel)
                        {
                            psi.m_closing = true;
                            m_dcDic.Remove(socket);
                            if (psi.m_connectType == 2)
                                m_dcidDic.Remove(psi.m_dcid);
                        }
                        if (psi.m_ops == 0)
                            psi.m_ops = 1;
                        else
                            psi = null;
                    }
                }
                else
                {
                    if (m_dcidDic.TryGetValue(dcid, out psi))
                    {
                        if (psi.m_ops == 0)
                            psi.m_ops = 1;
                        else
                            psi = null;
                    }
                }
            }
            return psi;
        }

        private void unlockDCSocketInfo(TSocketInfo psi)
        {
            lock (lockDC)
            {
                psi.m_ops = 0;
            }
            if (psi.m_closing)
            {
                doEvent(TEnumEvent.sfCloseDCConnection, psi, "");
            }
        }

        /// <summary>
        /// Copies one client read into the record's buffer from offset 0 and classifies it by the
        /// first matching layout. Reads shorter than 8 bytes or longer than MAX_BUFFER - 20 are
        /// rejected. A false result leaves the record untouched apart from the copied bytes.
        /// </summary>
        private bool fillClientSocketInfo(TSocketInfo psi, byte[] dataAddr, int len)
        {
            if (len > (TSocketInfo.MAX_BUFFER - 20))
                return false;
            if (len < 8)
                return false;
            Buffer.BlockCopy(dataAddr, 0, psi.m_buf, 0, len);
            psi.m_bufLen = len;
            // Text layout: a 12-character id, ';' at byte 12, and a final CR. For a 20-byte read,
            // data starts at 13 and m_dataLen is 7, counting the CR. A payload starting with
            // "PEAK" gives type 1 and any other payload gives type 2.
            if (psi.m_buf[12] == ';' && psi.m_buf[len - 1] == 0x0D)
            {
                // The id is set only by the first message on this connection; later messages keep
                // it.
                if (psi.m_dcid.Length == 0)
                    psi.m_dcid = Encoding.Default.GetString(psi.m_buf, 0, 12);
                psi.m_time = DateTime.Now;
                psi.m_dataLen = len - 13;
                psi.m_dataPos = 13;
                if (psi.m_buf[13] == 'P' && psi.m_buf[14] == 'E' && psi.m_buf[15] == 'A' && psi.m_buf[16] == 'K')
                    psi.m_infoType = 1;
                else
                    psi.m_infoType = 2;
                return true;
            }
            // Binary layout: 0xE6 at byte 8, 0x0C at byte 10, and a big-endian length at bytes 6
            // and 7 equal to the read length minus 8. A 40-byte read therefore needs bytes 6 and 7
            // to be 0 and 32. The whole frame is kept from offset 0, with the id taken as text
            // from bytes 11 to 22.
            if (psi.m_buf[8] == 0xE6 && psi.m_buf[10] == 0x0C && ((psi.m_buf[6] * 256 + psi.m_buf[7]) == len - 8))
            {
                if (psi.m_dcid.Length == 0)
                    psi.m_dcid = Encoding.Default.GetString(psi.m_buf, 11, 12);
                psi.m_time = DateTime.Now;
                psi.m_dataLen = len;
                psi.m_dataPos = 0;
                psi.m_infoType = 4;
                return true;
            }
            // Login request, recognised by fixed characters at offsets 0, 1, 5 and 12. Unlike the
            // layouts above, this one overwrites the id on every request, using the userName
            // element, and also stores the pass element.
            if (psi.m_buf[0] == 'A' && psi.m_buf[1] == 'p' && psi.m_buf[5] == 'f' && psi.m_buf[12] == ':')
            {
                string xmlstring = Encoding.Default.GetString(psi.m_buf, 0, len);
                psi.m_dcid = RSTools.getFindResultByString(xmlstring, "<userName>", "</userName>");
                psi.m_pasw = RSTools.getFindResultByString(xmlstring, "<pass>", "</pass>");
                psi.m_infoType = 5;      //CheckUserInfo;
                psi.m_time = DateTime.Now;
                psi.m_dataLen = len;
                psi.m_dataPos = 0;
                return true;
            }
            // Upload chunk, recognised by fixed characters at offsets 0, 1, 5 and 10; the userName
            // element becomes the id used in the file name.
            if (psi.m_buf[0] == 'F' && psi.m_buf[1] == 'i' && psi.m_buf[5] == 'p' && psi.m_buf[10] == ':')
            {
                string xmlstring = Encoding.Default.GetString(psi.m_buf, 0, len);
                psi.m_dcid = RSTools.getFindResultByString(xmlstring, "<userName>", "</userName>");
                psi.m_infoType = 6;
                psi.m_time = DateTime.Now;
                psi.m_dataLen = len;
                psi.m_dataPos = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes a reply after byte 13, so the first 13 bytes of the last received frame (the id
        /// and ';' in the text layout) stay in front as a prefix. A 12-byte reply gives m_bufLen
        /// 25.
        /// </summary>
        private void fillClientBuffer(TSocketInfo psi, byte[] buf, int bufOffset, int len)
        {
            Buffer.BlockCopy(buf, bufOffset, psi.m_buf, 13, len);
            psi.m_bufLen = 13 + len;
        }

        /// <summary>
        /// Unlike the client side, DC reads can accumulate. A chunk whose first byte is '[', 'R' or
        /// 'E', or whose byte 8 is 0xE6, restarts the buffer at offset 0. Any other chunk is
        /// appended to the earlier partial data, and the layouts are tested against the whole
        /// buffer.
        /// </summary>
        private bool fillDCSocketInfo(TSocketInfo psi, byte[] dataAddr, int len)
        {
            if (len > (TSocketInfo.MAX_BUFFER - 20))
                return false;
            // Rejects a chunk that would fill or overrun the buffer together with what is already
            // held.
            if (psi.m_bufLen + len >= TSocketInfo.MAX_BUFFER)
                return false;

            if (!((dataAddr[0] != '[') && (dataAddr[0] != 'R') &&
               (dataAddr[0] != 'E')) || (dataAddr[8] == 0xE6))
                psi.m_bufLen = 0;
            Buffer.BlockCopy(dataAddr, 0, psi.m_buf, psi.m_bufLen, len);
            psi.m_bufLen += len;
            // Registration frame: starts with 'R' and ends with CR. The id is the hex of bytes 6
            // to 11, so bytes 01 02 0A 0B 0C 0D give "01020A0B0C0D".
            if (psi.m_buf[0] == 'R' && psi.m_buf[psi.m_bufLen - 1] == 0x0D)
            {
                psi.m_time = DateTime.Now;
                if (psi.m_dcid.Length == 0)
                    psi.m_dcid = psi.m_buf[6].ToString("X2") + psi.m_buf[7].ToString("X2")
                         + psi.m_buf[8].ToString("X2") + psi.m_buf[9].ToString("X2")
                         + psi.m_buf[10].ToString("X2") + psi.m_buf[11].ToString("X2");
                psi.m_infoType = 1;
                return true;
            }

            // Bracketed data frame: '\' at byte 11 and ']' as the last byte. Byte 4 is the
            // sequence, bytes 5 to 10 the id, and bytes 12 and 13 the big-endian payload length,
            // so 0x01 0x02 means 258 bytes starting at 14. A length of MAX_BUFFER - 20 or more is
            // treated as 0.
            if ((psi.m_buf[0] == '[') && (psi.m_buf[11] == '\\') &&
                psi.m_buf[psi.m_bufLen - 1] == ']')
            {
                psi.m_time = DateTime.Now;
                if (psi.m_dcid.Length == 0)
                    psi.m_dcid = psi.m_buf[5].ToString("X2") + psi.m_buf[6].ToString("X2")
                         + psi.m_buf[7].ToString("X2") + psi.m_buf[8].ToString("X2")
                         + psi.m_buf[9].ToString("X2") + psi.m_buf[10].ToString("X2");
                psi.m_infoType = 2;
                psi.m_dataLen = psi.m_buf[12] * 256 + psi.m_buf[13];
                psi.m_dataPos = 14;
                psi.m_reqSeq = psi.m_buf[4];
                if (psi.m_dataLen >= (TSocketInfo.MAX_BUFFER - 20))
                    psi.m_dataLen = 0;
                return true;
            }

            // Event frame: the id from bytes 8 to 13 replaces any earlier one, and everything
            // after the 14-byte header is payload.
            if ((psi.m_buf[0] == 'E') && (psi.m_buf[1] == 'V') &&
                (psi.m_buf[2] == 'E') && (psi.m_buf[3] == 'N'))
            {
                psi.m_infoType = 3;
                psi.m_dcid = psi.m_buf[8].ToString("X2") + psi.m_buf[9].ToString("X2")
                         + psi.m_buf[10].ToString("X2") + psi.m_buf[11].ToString("X2")
                         + psi.m_buf[12].ToString("X2") + psi.m_buf[13].ToString("X2");
                psi.m_reqSeq = 0;
                psi.m_dataPos = SPEC_LENGTH_REC;
                psi.m_dataLen = psi.m_bufLen - SPEC_LENGTH_REC;
                return true;
            }
            // Same binary layout as on the client side. Because byte 8 being 0xE6 resets the
            // buffer, the frame starts at offset 0, and the length test uses this chunk's length.
            if (psi.m_buf[8] == 0xE6 && psi.m_buf[10] == 0x0C && ((psi.m_buf[6] * 256 + psi.m_buf[7]) == len - 8))
            {
                if (psi.m_dcid.Length == 0)
                    psi.m_dcid = Encoding.Default.GetString(psi.m_buf, 11, 12);
                psi.m_time = DateTime.Now;
                psi.m_dataLen = len;
                psi.m_dataPos = 0;
                psi.m_infoType = 4;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the bracketed frame parsed above. The id must be 12 hex characters, or Convert
        /// throws into the caller's catch. The checksum byte is the sum of bytes 0 to len + 13,
        /// wrapping at 256, followed by ']'. For a 3-byte payload the frame is 14 + 3 + 2 = 19
        /// bytes.
        /// </summary>
        private void fillDCBuffer(TSocketInfo psi, byte[] buf, int bufOffset, int len)
        {
            byte ck = 0;
            psi.m_buf[0] = (byte)'[';
            psi.m_buf[1] = 0;
            psi.m_buf[2] = 0;
            psi.m_buf[3] = 0;
            psi.m_buf[4] = psi.m_reqSeq;
            psi.m_buf[5] = Convert.ToByte(psi.m_dcid.Substring(0, 2), 16);
            psi.m_buf[6] = Convert.ToByte(psi.m_dcid.Substring(2, 2), 16);
            psi.m_buf[7] = Convert.ToByte(psi.m_dcid.Substring(4, 2), 16);
            psi.m_buf[8] = Convert.ToByte(psi.m_dcid.Substring(6, 2), 16);
            psi.m_buf[9] = Convert.ToByte(psi.m_dcid.Substring(8, 2), 16);
            psi.m_buf[10] = Convert.ToByte(psi.m_dcid.Substring(10, 2), 16);
            psi.m_buf[11] = (byte)'\\';
            psi.m_buf[12] = (byte)(len / 256);
            psi.m_buf[13] = (byte)(len % 256);
            Buffer.BlockCopy(buf, bufOffset, psi.m_buf, 14, len);
            for (int i = 0; i < (len + 14); i++)
                ck += psi.m_buf[i];
            psi.m_buf[14 + len] = ck;
            psi.m_buf[15 + len] = (byte)']';
            psi.m_bufLen = len + (2 + 6 + 4 + 4);
        }

        /// <summary>
        /// The upload timer's Elapsed is bound to this record here, so an idle upload can be
        /// reported for this connection later. Dictionary.Add throws if the TID is still present.
        /// </summary>
        private void OnClientAccept(object sender, RSUserToken token)
        {
            TSocketInfo psi = new TSocketInfo();

            psi.m_socket = token.TID;
            psi.m_ip = token.IP;
            psi.m_port = token.Port;
            psi.m_connectType = 1;      //client
            psi.m_timer.Elapsed += (s, e) => uploadTimeout(psi);
            lock (lockClient)
            {
                m_clientDic.Add(token.TID, psi);
            }
            doEvent(TEnumEvent.sfAcceptClientConnection, psi, "");
        }

        /// <summary>
        /// Removes the record and, through unlock, raises the close event; if the record is busy,
        /// the event is left to its current holder's unlock.
        /// </summary>
        private void OnClientClose(object sender, RSUserToken token)
        {
            TSocketInfo psi = null;
            try
            {
                psi = lockClientSocketInfo(token.TID, true);
                if (psi == null)
                    return;
                unlockClientSocketInfo(psi);

            }
            catch (Exception X)
            {
                doEvent(TEnumEvent.sfExcpetion, null, X.Message + "\r\n" + X.StackTrace);
            }
        }

        /// <summary>
        /// Every branch below releases the client record, and any DC record it took, before
        /// returning; the catch releases the client record if an exception skips that.
        /// </summary>
        private void OnClientReceive(object sender, RSUserToken token)
        {
            TSocketInfo psi = null;
            TSocketInfo psi2 = null;
            lock (lockClient)
            {
                m_clientIO++;
            }
            try
            {
                psi = lockClientSocketInfo(token.TID, false);
                if (psi == null)
                    return;
                if (fillClientSocketInfo(psi, token.RecvBuffer, token.RecvLen) == false)
                {
                    unlockClientSocketInfo(psi);
                    return;
                }

                // m_reqSeq is a byte, so it wraps from 255 to 0; its value is copied into the DC
                // frame's sequence byte in the type 2 branch.
                psi.m_reqSeq++;
                doComm(TEnumEvent.sfClientRecv, psi);

                // Answers with whether the id is registered by a DC. When it is, the DC record is
                // pointed at this client so that later DC output is routed here; the reply lengths
                // 14 and 12 match the two texts.
                if (psi.m_infoType == 1)
                {
                    psi2 = lockDCSocketInfo(0, false, psi.m_dcid);
                    if (psi2 == null)
                        fillClientBuffer(psi, Encoding.ASCII.GetBytes("No Connected\r\n"), 0, 14);
                    else
                        fillClientBuffer(psi, Encoding.ASCII.GetBytes("Connecting\r\n"), 0, 12);
                    m_clientServer.PostSend(psi.m_socket, psi.m_buf, 0, psi.m_bufLen);
                    doComm(TEnumEvent.sfClientSend, psi);
                    if (psi2 != null)
                    {
                        psi2.m_socketObj = psi.m_socket;
                        unlockDCSocketInfo(psi2);
                    }
                    unlockClientSocketInfo(psi);
                    return;
                }
                // Forwards the payload to the registered DC wrapped in a bracketed frame. Both
                // records are released before the DC send, and a missing DC makes the message drop
                // silently.
                if (psi.m_infoType == 2)
                {
                    psi2 = lockDCSocketInfo(0, false, psi.m_dcid);
                    if (psi2 == null)
                    {
                        unlockClientSocketInfo(psi);
                        return;
                    }
                    psi2.m_socketObj = psi.m_socket;
                    psi2.m_reqSeq = psi.m_reqSeq;
                    fillDCBuffer(psi2, psi.m_buf, psi.m_dataPos, psi.m_dataLen);
                    unlockClientSocketInfo(psi);
                    doComm(TEnumEvent.sfDCSend, psi2);
                    unlockDCSocketInfo(psi2);

                    m_dcServer.PostSend(psi2.m_socket, psi2.m_buf, 0, psi2.m_bufLen);
                    return;
                }
                // Passes the whole binary frame to the DC unchanged, using m_dataLen, which holds
                // the full read length for this layout.
                if (psi.m_infoType == 4)
                {
                    psi2 = lockDCSocketInfo(0, false, psi.m_dcid);
                    if (psi2 == null)
                    {
                        unlockClientSocketInfo(psi);
                        return;
                    }
                    psi2.m_socketObj = psi.m_socket;
                    Buffer.BlockCopy(psi.m_buf, 0, psi2.m_buf, 0, psi.m_dataLen);
                    psi2.m_bufLen = psi.m_dataLen;
                    unlockClientSocketInfo(psi);
                    doComm(TEnumEvent.sfDCSend, psi2);
                    unlockDCSocketInfo(psi2);
                    m_dcServer.PostSend(psi2.m_socket, psi2.m_buf, 0, psi2.m_bufLen);
                    return;
                }
                // Login: looks the user up by the id and compares the password with the first
                // match. It then builds a key from the first stored code and generates a 10-byte
                // result from the day's date and the user's codes, replying with that result or an
                // error text.
                if (psi.m_infoType == 5)
                {
                    List<Tuser> userList;
                    List<Tencrypt> encryptList;
                    DateTime now = DateTime.Now;
                    userList = new List<Tuser>();
                    DatabaseClass.getusernameList(psi.m_dcid, userList);
                    if (userList.Count == 0)
                    {
                        string reply = ":<error>There is no such user</error>";
                        fillClientBuffer(psi, Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                        m_clientServer.PostSend(psi.m_socket, psi.m_buf, 0, psi.m_bufLen);
                        unlockClientSocketInfo(psi);
                        return;
                    }

                    if (psi.m_pasw != userList.First().password)
                    {
                        string reply = ":<error>Password error</error>";
                        fillClientBuffer(psi, Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                        m_clientServer.PostSend(psi.m_socket, psi.m_buf, 0, psi.m_bufLen);
                        unlockClientSocketInfo(psi);
                        return;
                    }
                    DatabaseClass.addlog(psi.m_dcid, "Login");
                    encryptList = new List<Tencrypt>();
                    DatabaseClass.getencryptList(encryptList);
                    byte[] key = new byte[16];
                    byte[] src = new byte[10];
                    // The stored code is converted from hex text; a converted length other than 17
                    // is reported, answered with an error and logged.
                    byte[] key_dsf = RSTools.strToToHexByte(encryptList.First().code);
                    if (key_dsf.Length != 17)
                    {
                        doEvent(TEnumEvent.sfExcpetion, null, "The Keys error!!\r\n");
                        string reply = ":<error>No code return</error>";
                        fillClientBuffer(psi, Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                        m_clientServer.PostSend(psi.m_socket, psi.m_buf, 0, psi.m_bufLen);
                        unlockClientSocketInfo(psi);
                        DatabaseClass.addlog(userList.First().username, "No code return");
                        return;
                    }
                    RSTools.dsf_unpack(key_dsf, key);
                    // The year is passed as the year minus 2000, and the two user fields are
                    // parsed as integers, throwing into the outer catch if they are not numeric.
                    int result = RSTools.dsf_genACD((now.Year) - 2000, now.Month, now.Day, int.Parse(userList.First().utcode),
                       int.Parse(userList.First().usercode), key, src);
                    if (result != 1)
                    {
                        string reply = ":<error>No code return</error>";
                        fillClientBuffer(psi, Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                        m_clientServer.PostSend(psi.m_socket, psi.m_buf, 0, psi.m_bufLen);

                        DatabaseClass.addlog(userList.First().username, "No code return");
                    }
                    else
                    {
                        string reply = Encoding.Default.GetString(src, 0, src.Length);
                        reply = "<mac>" + reply + "</mac>";
                        fillClientBuffer(psi, Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                        m_clientServer.PostSend(psi.m_socket, psi.m_buf, 0, psi.m_bufLen);
                        DatabaseClass.addlog(userList.First().username, reply);
                    }
                    doComm(TEnumEvent.sfClientSend, psi);
                    if (psi2 != null)
                    {
                        psi2.m_socketObj = psi.m_socket;
                        unlockDCSocketInfo(psi2);
                    }
                    unlockClientSocketInfo(psi);
                    return;
                }
                // Upload: each chunk restarts the record's auto-reset timer. Chunks are collected
                // in m_upload until one contains ":end", and then the collected text is written to
                // a new CSV file under the Data folder.
                if (psi.m_infoType == 6)
                {
                    FileStream writer = null;
                    StringBuilder f = psi.m_upload;
                    System.Timers.Timer t = psi.m_timer;
                    t.AutoReset = true;
                    t.Enabled = true;
                    try
                    {
                        string userdat = Encoding.Default.GetString(token.RecvBuffer, 0, token.RecvLen);
                        // "</userName>" is 11 characters, so adding 13 skips the tag and the two
                        // characters after it.
                        int xmlidx = userdat.IndexOf("</userName>") + 13;
                        // A match at index 0 does not count, because the test is greater than
                        // zero.
                        if (userdat.IndexOf(":end") > 0)
                        {
                            f.Append(userdat.Substring(xmlidx));
                            DateTime now = DateTime.Now;
                            // The file name is made unique by the current time as a file-time
                            // count.
                            string fileName = "uploadfile_" + psi.m_dcid + "_" + now.ToFileTime().ToString() + ".csv";
                            string dataDir = Path.GetFullPath(Path.Combine(Application.StartupPath, "Data"));
                            Directory.CreateDirectory(dataDir);
                            string recvfile = Path.GetFullPath(Path.Combine(dataDir, fileName));
                            // The id comes from received text, so a name that resolves outside the
                            // Data folder raises an error and is answered through the catch below.
                            if (!recvfile.StartsWith(dataDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                throw new IOException("Invalid upload file name: " + fileName);
                            if (!File.Exists(recvfile))
                            {
                                writer = File.Create(recvfile);
                            }
                            else
                            {
                                writer = File.OpenWrite(recvfile);
                                writer.Position = writer.Length;
                            }
                            // ASCII encoding gives one byte per character, so f.Length is also the
                            // byte count written.
                            writer.Write(Encoding.ASCII.GetBytes(f.ToString()), 0, f.Length);
                            f.Clear();
                            // The timer is stopped only on completion; while chunks keep arriving
                            // without ":end" it keeps running, and uploadTimeout fires once it
                            // elapses.
                            t.Stop();
                            string reply = ":<upload>File upload completed</upload>";
                            fillClientBuffer(psi, Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                            m_clientServer.PostSend(psi.m_socket, psi.m_buf, 0, psi.m_bufLen);
                            DatabaseClass.addlog(psi.m_dcid, "upload file:" + fileName);
                        }
                        else
                        {
                            f.Append(userdat.Substring(xmlidx));
                        }
                    }
                    catch (Exception e)
                    {
                        fillClientBuffer(psi, Encoding.ASCII.GetBytes("File open failed\r\n"), 0, 18);
                        Console.WriteLine("File open failed{0}", e.ToString());
                        string reply = ":<error>File upload failed</error>";
                        fillClientBuffer(psi, Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                        m_clientServer.PostSend(psi.m_socket, psi.m_buf, 0, psi.m_bufLen);
                    }
                    finally
                    {
                        if (writer != null)
                            writer.Close();
                    }
                }
                // Reached only by type 6 messages, since every other type that the client parser
                // produces returns earlier.
                doComm(TEnumEvent.sfClientSend, psi);
                if (psi2 != null)
                {
                    psi2.m_socketObj = psi.m_socket;
                    unlockDCSocketInfo(psi2);
                }
                unlockClientSocketInfo(psi);
            }
            catch (Exception X)
            {
                // Releases the record only if this handler still holds it, so a record already
                // unlocked is not released twice.
                if (psi != null && psi.m_ops != 0)
                    unlockClientSocketInfo(psi);
                doEvent(TEnumEvent.sfExcpetion, null, X.Message + "\r\n" + X.StackTrace);
            }
        }

        /// <summary>
        /// Called from the record's timer on a timer thread without taking any lock. It sends a
        /// failure text, stops the timer and discards the text collected so far.
        /// </summary>
        public void uploadTimeout(TSocketInfo psi)
        {
            string reply = ":<error>File upload failed!!</error>";
            m_clientServer.PostSend(psi.m_socket, Encoding.ASCII.GetBytes(reply), 0, reply.Length);
            psi.m_timer.Stop();
            psi.m_upload.Clear();
        }

        /// <summary>
        /// A new DC connection starts as type 1 and enters m_dcidDic only after it registers.
        /// </summary>
        private void OnDCAccept(object sender, RSUserToken token)
        {
            TSocketInfo psi = new TSocketInfo();

            psi.m_socket = token.TID;
            psi.m_ip = token.IP;
            psi.m_port = token.Port;
            psi.m_connectType = 1;
            lock (lockDC)
            {
                m_dcDic.Add(token.TID, psi);
            }
            doEvent(TEnumEvent.sfAcceptDCConnection, psi, "");
        }

        private void OnDCClose(object sender, RSUserToken token)
        {
            TSocketInfo psi = null;
            try
            {
                psi = lockDCSocketInfo(token.TID, true, "");
                if (psi == null)
                    return;
                unlockDCSocketInfo(psi);
            }
            catch (Exception X)
            {
                doEvent(TEnumEvent.sfExcpetion, null, X.Message + "\r\n" + X.StackTrace);
            }
        }

        /// <summary>
        /// Dispatch mirrors the client handler: registration first, then dropping of unregistered
        /// senders, then routing to the client stored in m_socketObj.
        /// </summary>
        private void OnDCReceive(object sender, RSUserToken token)
        {
            TSocketInfo psi = null;
            TSocketInfo psi2 = null;
            TSocketInfo psi3 = null;
            lock (lockDC)
            {
                m_dcIO++;
            }
            try
            {
                psi2 = lockDCSocketInfo(token.TID, false, "");
                if (psi2 == null)
                    return;
                if (fillDCSocketInfo(psi2, token.RecvBuffer, token.RecvLen) == false)
                {
                    unlockDCSocketInfo(psi2);
                    return;
                }

                doComm(TEnumEvent.sfDCRecv, psi2);
                // Registration: an older connection holding the same id is removed from both maps,
                // its socket is closed and it is marked closing. Its close event is raised here
                // only if nothing holds it; otherwise the holder's unlock raises it. A connection
                // that is already registered skips this and is just answered again.
                if (psi2.m_infoType == 1)
                {
                    lock (lockDC)
                    {
                        if (psi2.m_connectType != 2)
                        {
                            if (m_dcidDic.TryGetValue(psi2.m_dcid, out psi3))
                            {
                                m_dcidDic.Remove(psi3.m_dcid);
                                m_dcDic.Remove(psi3.m_socket);
                                m_dcServer.CloseSocket(psi3.m_socket);
                                psi3.m_closing = true;
                                if (psi3.m_ops != 0)
                                    psi3 = null;
                            }
                            psi2.m_connectType = 2;
                            m_dcidDic.Add(psi2.m_dcid, psi2);
                        }
                    }
                    if (psi3 != null)
                    {
                        doEvent(TEnumEvent.sfCloseDCConnection, psi3, "");
                    }
                    m_dcServer.PostSend(psi2.m_socket, Encoding.ASCII.GetBytes("REG OK\r\n"), 0, 8);
                    unlockDCSocketInfo(psi2);
                    return;
                }
                // Data from an unregistered connection is not forwarded; the record is released
                // and then taken again with removal, which raises the close event, because a lock
                // on a held record would return null.
                if (psi2.m_connectType != 2)
                {
                    unlockDCSocketInfo(psi2);
                    psi2 = lockDCSocketInfo(token.TID, true, "");
                    if (psi2 == null)
                        return;
                    unlockDCSocketInfo(psi2);
                    return;
                }
                // Reports the event and forwards the same text to the linked client; ASCII gives
                // one byte per character, so data.Length is the byte count.
                if (psi2.m_infoType == 3)
                {
                    string data = "EVENT ID"
                       + psi2.m_dcid + Encoding.Default.GetString(psi2.m_buf, psi2.m_dataPos, psi2.m_dataLen);
                    doEvent(TEnumEvent.sfDCEvent, psi2, data);
                    psi = lockClientSocketInfo(psi2.m_socketObj, false);
                    if (psi == null)
                    {
                        unlockDCSocketInfo(psi2);
                        return;
                    }
                    m_clientServer.PostSend(psi.m_socket, Encoding.ASCII.GetBytes(data), 0, data.Length);
                    unlockDCSocketInfo(psi2);
                    unlockClientSocketInfo(psi);
                    return;
                }
                // Passes the binary frame back to the linked client unchanged.
                if (psi2.m_infoType == 4)
                {
                    psi = lockClientSocketInfo(psi2.m_socketObj, false);
                    if (psi == null)
                    {
                        unlockDCSocketInfo(psi2);
                        return;
                    }
                    Buffer.BlockCopy(psi2.m_buf, 0, psi.m_buf, 0, psi2.m_dataLen);
                    psi.m_bufLen = psi2.m_dataLen;
                    unlockDCSocketInfo(psi2);
                    doComm(TEnumEvent.sfClientSend, psi);
                    unlockClientSocketInfo(psi);
                    m_clientServer.PostSend(psi.m_socket, psi.m_buf, 0, psi.m_bufLen);
                    return;
                }
                // Remaining bracketed data frames: the payload goes to the linked client behind
                // the 13-byte prefix left in that client's buffer.
                psi = lockClientSocketInfo(psi2.m_socketObj, false);
                if (psi == null)
                {
                    unlockDCSocketInfo(psi2);
                    return;
                }
                fillClientBuffer(psi, psi2.m_buf, psi2.m_dataPos, psi2.m_dataLen);
                unlockDCSocketInfo(psi2);
                doComm(TEnumEvent.sfClientSend, psi);
                unlockClientSocketInfo(psi);

                m_clientServer.PostSend(psi.m_socket, psi.m_buf, 0, psi.m_bufLen);
            }
            catch (Exception X)
            {
                if (psi2 != null && psi2.m_ops != 0)
                    unlockDCSocketInfo(psi2);
                doEvent(TEnumEvent.sfExcpetion, null, psi2.m_dcid + X.Message + "\r\n" + X.StackTrace);
            }
        }
    }
}
