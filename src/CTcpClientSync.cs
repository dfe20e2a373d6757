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
                    // After a write failure the client is dropped, so later calls return 0; the
                    // failed call still returns Size.
                    client = null;

                    e.ToString();                
                }

                return Size;
            }
            return 0;
        }


        public void Receive(byte[] Data, int Offset, int Size)
        {
            Socket s = client.Client;
            NetworkStream ns = client.GetStream();
            
            // Loops until Size bytes have been read. When Available is 0 it spins without
            // blocking, and a closed peer keeps it looping as long as CanRead stays true.
            while (ns.CanRead && 0 != Size)
            {
                int avail = s.Available;
                if (avail >= Size)
                {
                    // The return value of Read is not checked, so Offset advances by Available
                    // rather than by the bytes actually copied.
                    ns.Read(Data, Offset, Size);
                    Size = 0;
                }
                else
                {
                    ns.Read(Data, Offset, avail);
                    Offset += avail;
                    Size -= avail;
                }

            }

        }
    };
}
