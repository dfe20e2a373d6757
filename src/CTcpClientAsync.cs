/*
 * Sends and receives through a TcpClient's NetworkStream asynchronously. The stream comes from
 * RegisterClient or ConnectToServer, one of which must run before either Begin method is called.
 * isSendable and isReceivable allow only one send and one receive in flight, and a call made while
 * one is pending is dropped without notice. A receive reissues reads into the same buffer until
 * exactly the requested count has arrived, and then calls the caller's callback with its
 * parameter.
 */
using System;
using System.Net.Sockets;

namespace velririo
{
    class CTcpClientAsync
    {
        TcpClient client;

        int recvSize;
        /// <summary>
        /// recvSize is the count still missing and recvOffset is where the next read writes;
        /// _endRecv shrinks the first and advances the second after each partial read.
        /// </summary>
        int recvOffset;

        bool isSendable = true;
        bool isReceivable = true;

        public delegate void EndCallback(object parameter);
        EndCallback recvCallback;
        object recvParam;

        public void RegisterClient(TcpClient Client)
        {
            client = Client;
        }

        public void ConnectToServer(string IpAddress, int Port)
        {
            client = new TcpClient();
            client.Connect(IpAddress, Port);
        }

        public void BeginSend(byte[] Data, int Offset, int Size)
        {
            if (isSendable)
            {
                isSendable = false;
                client.GetStream().BeginWrite(Data, Offset, Size, _endSend, Offset);
            }
        }   

        void _endSend(IAsyncResult result)
        {
            client.GetStream().EndWrite(result);
            isSendable = true;
        }

        public void BeginReceive(byte[] Data, int Offset, int Size, EndCallback endRecvCallback, object Parameter)
        {
            if (isReceivable)
            {
                recvSize = Size;
                recvOffset = Offset;
                recvCallback = endRecvCallback;
                recvParam = Parameter;

                isReceivable = false;
                client.GetStream().BeginRead(Data, Offset, Size, _endRecv, Data);
            }
        }

        void _endRecv(IAsyncResult result)
        {
            int recvdCount = client.GetStream().EndRead(result);
            // A read of 0 bytes means the peer has closed: the read is not reissued and the
            // callback does not run.
            if (0 == recvdCount)
            {
                return;
            }
            if (recvSize != recvdCount)
            {
                // The buffer travels as AsyncState so that the follow-up read can keep filling it.
                byte[] DataBuffer = (byte[]) result.AsyncState;

                // Example: asking for 100 bytes at offset 0 and getting 60 leaves recvOffset at 60
                // and recvSize at 40 for the next read.
                recvOffset += recvdCount;
                recvSize -= recvdCount;

                client.GetStream().BeginRead(DataBuffer, recvOffset, recvSize, _endRecv, DataBuffer);
            }
            else
            {
                // isReceivable is reset before the callback runs, so the callback may start the
                // next receive.
                isReceivable = true;
                recvCallback(recvParam);
            }
        }
    };
}
