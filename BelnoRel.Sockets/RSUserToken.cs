/*
 * Per-connection data passed to server handlers: a key, a receive buffer of fixed size with the
 * count of bytes last received, the peer address, and caller state.
 */
namespace BelnoRel.Sockets
{
   public class RSUserToken
    {
       public int TID { get; set; }
       public byte[] RecvBuffer { get; private set; }
       public int RecvLen { get; set; }
       public string IP { get; set; }
       public int Port { get; set; }
       public bool Connected { get; set; }



       public object CallBackObject { get; set; }


       public RSUserToken(int bufferSize)
       {
           RecvBuffer = new byte[bufferSize];
           RecvLen = 0;
          
       }

    }
}
