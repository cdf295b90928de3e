/*
 * A socket that polls itself for readable data. The constructor starts a background thread that
 * checks every 100 ms and raises OnReceive, with null event args, while AutoEvent is set and bytes
 * are waiting. Dispose ends that loop. WaitForData offers a blocking alternative that polls on the
 * caller's thread.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace BelnoRel.Sockets
{
  public  class RSSocket : Socket
    {
        Thread m_th = null;
        bool m_work = false;
        public bool AutoEvent { get; set; }
        public EventHandler OnReceive;
        public bool Stop { get; set; }

        public RSSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType):base(addressFamily,socketType,protocolType)
        {
            AutoEvent = true;
            m_work = true;
            // The thread is started before the constructor returns. OnReceive therefore runs on
            // that thread, and it fires again every 100 ms until the handler reads the pending
            // bytes.
            m_th = new Thread(new ParameterizedThreadStart(workThread));
            m_th.IsBackground = true;
            m_th.Start();
          
        }

        private void workThread(object obj)
        {
            try
            {
                while (m_work)
                {
                    if (AutoEvent && Available > 0 && OnReceive != null)  OnReceive(this,null);
                    Thread.Sleep(100);
                }
            }
            // The socket can be disposed after the loop's check: the thread ends there.
            catch (ObjectDisposedException) { }
        }

        protected override void Dispose(bool disposing)
        {
            m_work = false;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Polls every 20 ms until data arrives, Stop is set, or the count passes timeout. For
        /// example, timeout 100 takes six passes (0, 20 … 100), about 120 ms, and then returns 0.
        /// </summary>
        public int WaitForData(int timeout)
        {

            int ncount = 0;
            Stop = false;
             while (ncount <= timeout)
            {
                if(Stop)
               { break; } 
                if(Available>0)  return Available;
                // In non-blocking mode the UI message loop is pumped, so a UI handler can set Stop
                // during the wait.
                if (!Blocking ) Application.DoEvents();
                Thread.Sleep(20);
                ncount += 20;
                 if (Available > 0) return Available;
            }
            return 0;
        }

    }
}
