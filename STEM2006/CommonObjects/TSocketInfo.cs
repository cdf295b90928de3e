using System;
using System.Text;

namespace STEM2006.CommonObjects
{
    /// <summary>
    /// Socket Info.
    /// </summary>
    public class TSocketInfo
    {
        public const int MAX_BUFFER = 2048;
        /// <summary>
        /// Handles are stored as plain ints and start at zero.
        /// </summary>
        public int     m_socket;                                       //file handle: client or listener
        public int     m_socketObj;                                    //file handle: object
        public String  m_ip;
        public int     m_port;
        public String  m_dcid;
        public String  m_pasw;
        public DateTime m_time;        
        public int     m_connectType;                                  //0 for client and 1 for server
        public int     m_infoType;                                     //information type:text/voice/..
        public int     m_ops;                                          //0 for send and 1 for receive
        public bool    m_closing;
        public String  m_info;
        public int     m_dataPos;
        public int     m_dataLen;
        public byte[]  m_buf;
        public int     m_bufLen = 0;
        /// <summary>
        /// Being a byte, the request sequence wraps from 255 back to 0.
        /// </summary>
        public byte    m_reqSeq = 0;
        public object m_object = null;
        public StringBuilder m_upload = new StringBuilder();          //file upload received so far
        public System.Timers.Timer m_timer = new System.Timers.Timer(10000); //fails an upload not ended in time

        public TSocketInfo()
        {
            m_dcid = "";
            m_pasw = "";
            // The timestamp is local time, taken at construction rather than at connect.
            m_time = DateTime.Now;
            m_dataLen = 0;
            m_ops = 0;
            m_closing = false;
            m_connectType = 0;
            m_infoType = 0;
            m_dataPos = 0;
            m_reqSeq = 0;
            // Every instance allocates a fixed MAX_BUFFER array, so a message longer than 2048
            // bytes cannot be held in one buffer.
            m_buf = new byte[MAX_BUFFER];
            m_bufLen = 0;
        }
    }
}
