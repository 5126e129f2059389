/*
 * Sends each message as one UDP datagram to local port 7845, using a new client per call.
 */
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace WebBrowserPlugin
{
    class UdpLog
    {
        public static void log(string msg)
        {
            using (UdpClient udpClient = new UdpClient())
            {
                // Encoding.Default varies by platform, so the listener must decode with the same
                // encoding.
                byte[] buff = Encoding.Default.GetBytes(msg);
                IPEndPoint iep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 7845);
                udpClient.Send(buff, buff.Length, iep);
            }
        }
    }
}
