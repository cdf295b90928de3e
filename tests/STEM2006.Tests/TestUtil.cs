using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The database is static and the services bind real ports: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace STEM2006.Tests
{
    static class TestUtil
    {
        public const string Loopback = "127.0.0.1";

        /// <summary>Opens a new database, made from the program's schema, in a folder of its own.</summary>
        public static void NewDatabase()
        {
            string dir = Path.Combine(Path.GetTempPath(), "stem-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "stem.sql"), Path.Combine(dir, "stem.sql"));
            DatabaseClass.init("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dir + "\\" + DatabaseClass.DEFAULT_DATABASE);
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Pumps the message loop until cond holds or 5 s (or timeoutMs) pass.</summary>
        public static bool WaitFor(Func<bool> cond, int timeoutMs = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!cond())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static TcpClient Connect(int port)
        {
            TcpClient c = new TcpClient();
            c.Connect(Loopback, port);
            c.ReceiveTimeout = 15000;
            return c;
        }

        /// <summary>Reads what arrives within one receive.</summary>
        public static byte[] Receive(TcpClient c)
        {
            byte[] buf = new byte[4096];
            int n = c.GetStream().Read(buf, 0, buf.Length);
            Array.Resize(ref buf, n);
            return buf;
        }
    }
}
