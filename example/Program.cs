/*
 * Opens a listener on a port it picks itself and connects a client to it on one thread. It then
 * accepts the server-side end and sends the joined arguments from the client to that end, which
 * asks Receive for exactly as many bytes as were sent.
 */
using System;
using System.Text;
using velririo;

namespace Example
{
    // Sends the command line's text over loopback and prints what the accepted side reads.
    class Program
    {
        static void Main(string[] args)
        {
            byte[] text = Encoding.UTF8.GetBytes(String.Join(" ", args));

            uzCTcpListenerSync listener = new uzCTcpListenerSync();
            // Port 0 lets Open pick a free port and return it for the client to connect to.
            int port = listener.Open(0);

            uzCTcpClientSync client = new uzCTcpClientSync();
            client.ConnectToServer("127.0.0.1", port);
            // The connect finishes before this accept runs, because the listener queues it.
            uzCTcpClientSync accepted = listener.AcceptTcpClient();

            client.SendData(text, 0, text.Length);
            byte[] received = new byte[text.Length];
            accepted.Receive(received, 0, received.Length);

            Console.WriteLine(Encoding.UTF8.GetString(received));
        }
    }
}
