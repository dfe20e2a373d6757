using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace velririo.Tests
{
    // Free loopback ports and bounded waits for the tests.
    static class Loopback
    {
        public const string Address = "127.0.0.1";
        const int TimeoutMs = 5000;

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
            Assert.True(t.Wait(TimeoutMs), "timed out");
            return t.Result;
        }

        public static void Within(Action a)
        {
            Within(() => { a(); return 0; });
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
