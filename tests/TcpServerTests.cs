/*
 * Exercises the TCP classes over loopback. CTcpServer and uzCTcpServer share one generic helper,
 * which gets their open, check, connect, send and receive as delegates. Both therefore run the
 * same blocking accept, polled accept and peer close. Other tests cover calls made before a server
 * or connection exists, the sync listener, the async listener's callbacks and CTcpClient over a
 * raw TcpClient. Every wait is bounded through Within, PollUntil or event timeouts, so a missing
 * message fails instead of hanging.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using static velririo.Tests.Loopback;

namespace velririo.Tests
{
    public class TcpServerTests
    {
        static readonly byte[] Data = { 1, 2, 3, 4, 5, 6 };

        // A blocking accept and a round trip, then a polled accept that gives null before the
        // client connects and that client once; T is the server's sync client class.
        static void AcceptsBlockingAndNonBlocking<T>(Action<int> openServer, Func<VELRIRIO_TCP, T> check,
            Func<int, T> connect, Func<T, byte[], int> send, Action<T, byte[]> receive) where T : class
        {
            int port = FreePort();
            openServer(port);

            // The client connects before the blocking check runs, so the check returns the queued
            // connection at once.
            T client = connect(port);
            T accepted = Within(() => check(VELRIRIO_TCP.BLOCKING));
            // send reports all six bytes.
            Assert.Equal(Data.Length, send(client, Data));
            byte[] buf = new byte[Data.Length];
            Within(() => receive(accepted, buf));
            Assert.Equal(Data, buf);

            // Nothing is pending, so a non-blocking check returns null at once instead of waiting.
            Assert.Null(check(VELRIRIO_TCP.NON_BLOCKING));
            T second = connect(port);
            // PollUntil retries every 10 ms up to TimeoutMs, since the second connection may not
            // be queued yet.
            T polled = PollUntil(() => check(VELRIRIO_TCP.NON_BLOCKING));
            Assert.NotNull(polled);
            // A connection that was handed out once is not handed out again.
            Assert.Null(check(VELRIRIO_TCP.NON_BLOCKING));
            // This time the server side sends and the client reads, checking the other direction.
            send(polled, Data);
            buf = new byte[Data.Length];
            Within(() => receive(second, buf));
            Assert.Equal(Data, buf);

            // A peer that closes mid-message: Receive ends with EndOfStreamException, and the send
            // that fails once the peer is gone gives 0.
            TcpClient peer = new TcpClient(Address, port);
            T gone = PollUntil(() => check(VELRIRIO_TCP.NON_BLOCKING));
            peer.GetStream().Write(Data, 0, 2);
            peer.Close();
            // Only 2 of 6 bytes arrive before the close, so receive cannot fill its buffer.
            Assert.Throws<EndOfStreamException>(() => Within(() => receive(gone, new byte[Data.Length])));
            // The first send after the close is not checked, since it can still go out locally.
            // The pause lets the peer's reset arrive so the next send fails.
            send(gone, Data);
            Thread.Sleep(100);
            Assert.Equal(0, send(gone, Data));
        }

        [Fact]
        public void CTcpServerAcceptsBlockingAndNonBlocking()
        {
            CTcpServer server = new CTcpServer();
            // The lambdas adapt each client's offset-and-count calls to the helper's delegate
            // shapes.
            AcceptsBlockingAndNonBlocking(server.OpenServer, server.CheckForNewConnection,
                port => { CTcpClientSync c = new CTcpClientSync(16); c.ConnectToServer(Address, port); return c; },
                (c, d) => c.SendData(d, 0, d.Length), (c, b) => c.Receive(b, 0, b.Length));
        }

        [Fact]
        public void uzCTcpServerAcceptsBlockingAndNonBlocking()
        {
            uzCTcpServer server = new uzCTcpServer();
            AcceptsBlockingAndNonBlocking(server.OpenServer, server.CheckForNewConnection,
                port => { uzCTcpClientSync c = new uzCTcpClientSync(); c.ConnectToServer(Address, port); return c; },
                (c, d) => c.SendData(d, 0, d.Length), (c, b) => c.Receive(b, 0, b.Length));
        }

        [Fact]
        public void CheckForNewConnectionGivesNullBeforeOpenServer()
        {
            // Without OpenServer even a BLOCKING check returns null instead of waiting.
            Assert.Null(new CTcpServer().CheckForNewConnection(VELRIRIO_TCP.BLOCKING));
            Assert.Null(new uzCTcpServer().CheckForNewConnection(VELRIRIO_TCP.BLOCKING));
        }

        [Fact]
        public void SendDataGivesZeroWithNoClient()
        {
            // A client that never connected reports 0 instead of throwing.
            Assert.Equal(0, new CTcpClientSync(16).SendData(Data, 0, Data.Length));
            Assert.Equal(0, new uzCTcpClientSync().SendData(Data, 0, Data.Length));
        }

        [Fact]
        public void uzCTcpListenerSyncListensOnTheGivenPort()
        {
            int port = FreePort();
            uzCTcpListenerSync listener = new uzCTcpListenerSync();
            // Open returns the port it bound, here the nonzero port asked for.
            Assert.Equal(port, listener.Open(port));

            uzCTcpClientSync client = new uzCTcpClientSync();
            client.ConnectToServer(Address, port);
            uzCTcpClientSync accepted = Within(() => listener.AcceptTcpClient());
            byte[] buf = new byte[Data.Length];
            // The client sends and the accepted end echoes, so both ends are checked sending and
            // receiving.
            client.SendData(Data, 0, Data.Length);
            Within(() => accepted.Receive(buf, 0, buf.Length));
            Assert.Equal(Data, buf);
            byte[] back = new byte[Data.Length];
            accepted.SendData(buf, 0, buf.Length);
            Within(() => client.Receive(back, 0, back.Length));
            Assert.Equal(Data, back);
        }

        [Fact]
        public void uzCTcpListenerAsyncDeliversAMessageSentInTwoPieces()
        {
            uzCTcpListenerAsync listener = new uzCTcpListenerAsync();
            int port = listener.Open(0);
            uzCTcpClientAsync accepted = null;
            ManualResetEvent acceptDone = new ManualResetEvent(false);
            // The callback hands over the accepted client later, so the event lets the test wait
            // for it.
            listener.BeginAcceptTcpClient(c => { accepted = (uzCTcpClientAsync)c; acceptDone.Set(); });

            uzCTcpClientAsync client = new uzCTcpClientAsync();
            client.ConnectToServer(Address, port);
            Assert.True(acceptDone.WaitOne(TimeoutMs));

            byte[] buf = new byte[Data.Length];
            ManualResetEvent received = new ManualResetEvent(false);
            object given = null;
            // The last argument reaches the callback unchanged, checked below.
            accepted.BeginReceive(buf, 0, buf.Length, p => { given = p; received.Set(); }, "param");
            client.BeginSend(Data, 0, 2);
            // After 2 of 6 bytes the callback must not fire; 200 ms gives those bytes time to
            // arrive.
            Assert.False(received.WaitOne(200));
            client.BeginSend(Data, 2, Data.Length - 2);
            // The remaining 4 bytes complete the buffer and fire the callback.
            Assert.True(received.WaitOne(TimeoutMs));
            Assert.Equal(Data, buf);
            Assert.Equal("param", given);

            // A peer sends a message and 2 more bytes, then closes: a receive started inside the
            // callback gets the 2 bytes, and one made after the close is not reissued for ever.
            acceptDone.Reset();
            listener.BeginAcceptTcpClient(c => { accepted = (uzCTcpClientAsync)c; acceptDone.Set(); });
            TcpClient peer = new TcpClient(Address, port);
            Assert.True(acceptDone.WaitOne(TimeoutMs));
            ManualResetEvent nextDone = new ManualResetEvent(false);
            // The second receive is begun inside the first one's callback, asking for the 2 bytes
            // after the six-byte message.
            accepted.BeginReceive(buf, 0, buf.Length, p => accepted.BeginReceive(buf, 0, 2, q => nextDone.Set(), null), null);
            peer.GetStream().Write(Data, 0, Data.Length);
            peer.GetStream().Write(Data, 0, 2);
            peer.Close();
            Assert.True(nextDone.WaitOne(TimeoutMs));
            // Its callback does nothing, so only the process's processor time shows whether the
            // read keeps being reissued.
            accepted.BeginReceive(buf, 0, buf.Length, p => { }, null);
            AssertNotSpinning();
        }

        [Fact]
        public void CTcpClientReadsWholeMessagesSyncAndAsync()
        {
            // A plain TcpListener accepts, so CTcpClient wraps both ends of a real connection.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient native = new TcpClient();
            native.Connect(Address, ((IPEndPoint)listener.LocalEndpoint).Port);
            CTcpClient a = new CTcpClient(native);
            CTcpClient b = new CTcpClient(Within(() => listener.AcceptTcpClient()));

            byte[] buf = new byte[Data.Length];
            a.Write(Data, 0, 2);
            // Read runs on a task while the rest arrives 100 ms later, so it must wait across two
            // writes to fill its buffer.
            System.Threading.Tasks.Task read = System.Threading.Tasks.Task.Run(() => b.Read(buf, 0, buf.Length));
            Thread.Sleep(100);
            a.Write(Data, 2, Data.Length - 2);
            Assert.True(read.Wait(TimeoutMs));
            Assert.Equal(Data, buf);

            byte[] back = new byte[Data.Length];
            ManualResetEvent wrote = new ManualResetEvent(false), readDone = new ManualResetEvent(false);
            a.BeginRead(back, 0, back.Length, ar => readDone.Set());
            // The read is begun before the write, so readDone is set only once the bytes arrive.
            b.BeginWrite(buf, 0, buf.Length, ar => wrote.Set());
            Assert.True(wrote.WaitOne(TimeoutMs));
            Assert.True(readDone.WaitOne(TimeoutMs));
            Assert.Equal(Data, back);

            // The peer closes mid-message: Read ends with EndOfStreamException, and BeginRead is
            // not reissued for ever.
            a.Write(Data, 0, 2);
            // Closing the native client ends a's side with just two bytes sent.
            native.Close();
            Assert.Throws<EndOfStreamException>(() => Within(() => b.Read(buf, 0, buf.Length)));
            b.BeginRead(buf, 0, buf.Length, ar => { });
            AssertNotSpinning();
        }
    }
}
