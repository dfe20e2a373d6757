using System.Text;
using Xunit;
using static velririo.Tests.Loopback;

namespace velririo.Tests
{
    // These run through stubs/libInklude.so, the stand-in for Inklude.dll.
    public class InkludeTests
    {
        static readonly byte[] Data = { 9, 8, 7, 6 };

        [Fact]
        public void CSharedMemorySharesBytesBetweenInstancesOfOneName()
        {
            string name = "velririo-test-CSharedMemory";
            CSharedMemory writer = new CSharedMemory(ref name, 64);
            CSharedMemory reader = new CSharedMemory(ref name, 64);

            Assert.True(writer.WriteMemory(Data, (uint)Data.Length, 10));
            Assert.False(writer.IsNewlyWritten());
            Assert.True(reader.IsNewlyWritten());
            byte[] buf = new byte[Data.Length];
            Assert.True(reader.ReadMemory(buf, (uint)buf.Length, 10));
            Assert.Equal(Data, buf);
            Assert.False(reader.IsNewlyWritten());
        }

        [Fact]
        public void uzCSharedMemorySharesBytesBetweenInstancesOfOneName()
        {
            string name = "velririo-test-uzCSharedMemory";
            uzCSharedMemory writer = new uzCSharedMemory(ref name, 64);
            uzCSharedMemory reader = new uzCSharedMemory(ref name, 64);

            Assert.True(writer.WriteMemory(Data, (uint)Data.Length, 10));
            Assert.False(writer.IsNewlyWritten());
            Assert.True(reader.IsNewlyWritten());
            byte[] buf = new byte[Data.Length];
            Assert.True(reader.ReadMemory(buf, (uint)buf.Length, 10));
            Assert.Equal(Data, buf);
            Assert.False(reader.IsNewlyWritten());
        }

        [Fact]
        public void uzCTcpClientPairExchangesBytesBothWays()
        {
            int portA = FreePort(), portB = FreePort();
            uzCTcpClient a = new uzCTcpClient(), b = new uzCTcpClient();
            a.Initialize((uint)portA);
            b.Initialize((uint)portB);
            a.SetDestination(Address, (uint)portB);
            b.SetDestination(Address, (uint)portA);

            byte[] ping = Encoding.ASCII.GetBytes("ping"), pong = Encoding.ASCII.GetBytes("pong");
            byte[] buf = new byte[16];
            Assert.Equal((uint)ping.Length, a.Send(ping, (uint)ping.Length));
            Assert.Equal((uint)ping.Length, Within(() => b.Receive(buf, (uint)buf.Length)));
            Assert.Equal("ping", Encoding.ASCII.GetString(buf, 0, ping.Length));

            Assert.Equal((uint)pong.Length, b.Send(pong, (uint)pong.Length));
            Assert.Equal((uint)pong.Length, Within(() => a.Receive(buf, (uint)buf.Length)));
            Assert.Equal("pong", Encoding.ASCII.GetString(buf, 0, pong.Length));
        }
    }
}
