using System.IO;
using System.Net.Sockets;

namespace velririo
{
    public class CTcpClientSync
    {
        TcpClient client;
        byte[] DataBuffer;
        public string errorMessage;
        

        public CTcpClientSync(int BufferSize)
        {
            client = null;
            // The buffer is allocated but no method here reads or writes it.
            DataBuffer = new byte[BufferSize];
        }

        public void RegisterClient(TcpClient Client)
        {
            client = Client;
        }

        public void ConnectToServer(string IpAddress, int Port)
        {
            client = new TcpClient();
            client.Connect(IpAddress, Port);
        }

        public int SendData(byte[] Data, int Offset, int Size)
        {
            if (null != client)
            {
                try
                {
                    client.GetStream().Write(Data, Offset, Size);
                }
                catch (System.IO.IOException e)
                {
                    // After a write failure the client is closed and dropped, so this and later
                    // calls return 0.
                    client.Close();
                    client = null;

                    errorMessage = e.ToString();
                    return 0;
                }

                return Size;
            }
            return 0;
        }


        public void Receive(byte[] Data, int Offset, int Size)
        {
            Socket s = client.Client;
            NetworkStream ns = client.GetStream();
            
            // Loops until Size bytes have been read. While fewer have arrived, Read blocks until
            // more come; a read of 0 bytes means the peer has closed before Size bytes came.
            while (ns.CanRead && 0 != Size)
            {
                int avail = s.Available;
                if (avail >= Size)
                {
                    // Available covers Size, so this read takes all Size bytes.
                    ns.Read(Data, Offset, Size);
                    Size = 0;
                }
                else
                {
                    avail = ns.Read(Data, Offset, Size);
                    if (0 == avail)
                    {
                        throw new EndOfStreamException();
                    }
                    Offset += avail;
                    Size -= avail;
                }

            }

        }
    };
}
