using System;
using System.Net.Sockets;
using System.Net;

namespace velririo
{
    public class CTcpServer
    {
        private TcpListener listener;

        private bool isStarted;
        private CTcpClientSync client;

        public CTcpServer()
        {
            client = null;
            listener = null;
            isStarted = false;
        }


        public void OpenServer(int Port)
        {
            // Binds on every interface; Start throws SocketException if the port is already in
            // use.
            listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();
        }

        private CTcpClientSync getClient(TcpClient Client)
        {
            // Each accepted connection gets its own 4096-byte client wrapper.
            CTcpClientSync syncClient = new CTcpClientSync(4096);

            syncClient.RegisterClient(Client);

            return syncClient;
        }

        public CTcpClientSync CheckForNewConnection(VELRIRIO_TCP Mode)
        {
            if (null == listener)
            {
                return null;
            }

            if (VELRIRIO_TCP.BLOCKING == Mode)
            {
                TcpClient client = listener.AcceptTcpClient();
                return getClient(client);
            }
            else if (VELRIRIO_TCP.NON_BLOCKING == Mode)
            {
                // Only one accept is pending at a time; isStarted is cleared once its client is
                // handed out, so the next poll starts another accept and no stored client is
                // overwritten.
                if (!isStarted)
                {
                    listener.BeginAcceptTcpClient(acceptCallback, listener);
                    isStarted = true;
                }

                // Handing out the connection clears the slot, so each accepted client is returned
                // exactly once.
                if (null != client)
                {
                    CTcpClientSync retClient = client;
                    client = null;
                    isStarted = false;
                    return retClient;                
                }
                else
                {
                    return null;
                }
            }
            
            // async
            listener.BeginAcceptTcpClient(acceptCallback, listener);
            return null;

        }

        void acceptCallback(IAsyncResult ar)
        {
            // Runs on a thread-pool thread; the polling thread starts no other accept until it
            // has handed out the client stored here.
            TcpClient c = listener.EndAcceptTcpClient(ar);

            client = getClient(c);
        }
    };
}
