/*
 * Checks the wrappers over the native library. Two shared memory objects opened under one name see
 * each other's bytes. A write counts as new only for the other instance, and a read clears that.
 * Two uzCTcpClient objects, each initialized on its own free port and pointed at the other's,
 * exchange one message each way.
 */
using System;
using System.Text;
using Xunit;
using static velririo.Tests.Loopback;

namespace velririo.Tests
{
    // These run through stubs/libInklude.so, the stand-in for Inklude.dll.
    public class InkludeTests
    {
        static readonly byte[] Data = { 9, 8, 7, 6 };

        // One instance writes, the other sees it as newly written and reads the same bytes.
        static void SharesBytes(Func<byte[], uint, uint, bool> write, Func<bool> writerIsNew, Func<bool> readerIsNew, Func<byte[], uint, uint, bool> read)
        {
            // Write and read both get 10 as their third argument.
            Assert.True(write(Data, (uint)Data.Length, 10));
            // The writer's own write is not new to it, only to the other instance of that name.
            Assert.False(writerIsNew());
            Assert.True(readerIsNew());
            byte[] buf = new byte[Data.Length];
            Assert.True(read(buf, (uint)buf.Length, 10));
            Assert.Equal(Data, buf);
            // Reading clears the reader's flag, so without another write the check stays false.
            Assert.False(readerIsNew());
        }

        [Fact]
        public void CSharedMemorySharesBytesBetweenInstancesOfOneName()
        {
            // A name apart from the other test's keeps the two classes from seeing each other's
            // bytes or flags.
            string name = "velririo-test-CSharedMemory";
            CSharedMemory writer = new CSharedMemory(ref name, 64), reader = new CSharedMemory(ref name, 64);
            SharesBytes(writer.WriteMemory, writer.IsNewlyWritten, reader.IsNewlyWritten, reader.ReadMemory);
        }

        [Fact]
        public void uzCSharedMemorySharesBytesBetweenInstancesOfOneName()
        {
            string name = "velririo-test-uzCSharedMemory";
            uzCSharedMemory writer = new uzCSharedMemory(ref name, 64), reader = new uzCSharedMemory(ref name, 64);
            SharesBytes(writer.WriteMemory, writer.IsNewlyWritten, reader.IsNewlyWritten, reader.ReadMemory);
        }

        [Fact]
        public void uzCTcpClientPairExchangesBytesBothWays()
        {
            // FreePort releases each port before returning it, so Initialize can bind it.
            int portA = FreePort(), portB = FreePort();
            uzCTcpClient a = new uzCTcpClient(), b = new uzCTcpClient();
            a.Initialize((uint)portA);
            b.Initialize((uint)portB);
            a.SetDestination(Address, (uint)portB);
            b.SetDestination(Address, (uint)portA);

            byte[] ping = Encoding.ASCII.GetBytes("ping"), pong = Encoding.ASCII.GetBytes("pong");
            byte[] buf = new byte[16];
            // Send returns the number of bytes it sent.
            Assert.Equal((uint)ping.Length, a.Send(ping, (uint)ping.Length));
            // The 16-byte buffer is larger than the message, so the result is the count that
            // arrived, and Within fails the test after TimeoutMs instead of hanging.
            Assert.Equal((uint)ping.Length, Within(() => b.Receive(buf, (uint)buf.Length)));
            Assert.Equal("ping", Encoding.ASCII.GetString(buf, 0, ping.Length));

            // Same exchange in the other direction, reusing the buffer.
            Assert.Equal((uint)pong.Length, b.Send(pong, (uint)pong.Length));
            Assert.Equal((uint)pong.Length, Within(() => a.Receive(buf, (uint)buf.Length)));
            Assert.Equal("pong", Encoding.ASCII.GetString(buf, 0, pong.Length));
        }
    }
}
