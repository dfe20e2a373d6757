using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// AssertNotSpinning measures the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace velririo.Tests
{
    // Free loopback ports and bounded waits for the tests.
    static class Loopback
    {
        public const string Address = "127.0.0.1";
        public const int TimeoutMs = 5000;

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static T Within<T>(Func<T> f)
        {
            Task<T> t = Task.Run(f);
            Assert.True(0 == Task.WaitAny(new Task[] { t }, TimeoutMs), "timed out");
            return t.GetAwaiter().GetResult();
        }

        public static void Within(Action a)
        {
            Within(() => { a(); return 0; });
        }

        // Fails when the process keeps a core busy, as a read that is reissued for ever does: a
        // burst of other work may fill one of three windows, a spinning read fills them all.
        public static void AssertNotSpinning()
        {
            double least = double.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                TimeSpan before = Process.GetCurrentProcess().TotalProcessorTime;
                System.Threading.Thread.Sleep(200);
                least = Math.Min(least, (Process.GetCurrentProcess().TotalProcessorTime - before).TotalMilliseconds);
            }
            Assert.True(least < 50, "busy");
        }

        public static T PollUntil<T>(Func<T> f) where T : class
        {
            DateTime end = DateTime.Now.AddMilliseconds(TimeoutMs);
            T r;
            while (null == (r = f()) && DateTime.Now < end) System.Threading.Thread.Sleep(10);
            return r;
        }
    }
}
