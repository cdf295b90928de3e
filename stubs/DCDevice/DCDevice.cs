// Stand-in for a DC device (hardware these machines lack): it registers on the DC port, prints what
// it receives, answers each '[' command frame with a '[' reply frame carrying the command's data,
// sends back 0xE6 frames unchanged, and sends each line typed on its input as an event frame.
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DCDevice
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3 || args[2].Length != 12)
            {
                Console.Error.WriteLine("usage: DCDevice <address> <DC port> <ID as 12 hex digits>");
                return 2;
            }
            byte[] id = Enumerable.Range(0, 6).Select(i => Convert.ToByte(args[2].Substring(i * 2, 2), 16)).ToArray();
            TcpClient client = new TcpClient(args[0], int.Parse(args[1]));
            NetworkStream stream = client.GetStream();
            send(stream, Encoding.ASCII.GetBytes("REG ID").Concat(id).Concat(new byte[] { 0x0D }).ToArray());
            new Thread(() => receive(stream)) { IsBackground = true }.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
                send(stream, Encoding.ASCII.GetBytes("EVENT ID").Concat(id).Concat(Encoding.ASCII.GetBytes(line)).ToArray());
            client.Close();
            return 0;
        }

        static void send(NetworkStream stream, byte[] frame)
        {
            lock (stream)
                stream.Write(frame, 0, frame.Length);
        }

        static void receive(NetworkStream stream)
        {
            byte[] buf = new byte[2048];
            int n;
            try
            {
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    Console.WriteLine("recv: " + BitConverter.ToString(buf, 0, n).Replace('-', ' '));
                    if (n > 8 && buf[8] == 0xE6)
                        send(stream, buf.Take(n).ToArray());
                    else if (n >= 16 && buf[0] == '[')
                        send(stream, reply(buf));
                }
            }
            catch (System.IO.IOException)
            {
            }
            Console.WriteLine("closed");
            Environment.Exit(0);
        }

        /// <summary>
        /// '[', 3 zero bytes, seq, the 6 ID bytes, '\', 2 length bytes, the data, checksum of all
        /// bytes before it, ']': seq, ID and data are the command's.
        /// </summary>
        static byte[] reply(byte[] cmd)
        {
            int len = cmd[12] * 256 + cmd[13];
            byte[] frame = new byte[len + 16];
            Array.Copy(cmd, 0, frame, 0, 14 + len);
            for (int i = 0; i < len + 14; i++)
                frame[len + 14] += frame[i];
            frame[len + 15] = (byte)']';
            return frame;
        }
    }
}
