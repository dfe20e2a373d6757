/*
 * Runs a CThread subclass whose registered method bumps a counter and sleeps 1 ms. The test checks
 * that Start makes it run repeatedly and that after Stop the count stops changing.
 */
using System.Threading;
using Xunit;
using static velririo.Tests.Loopback;

namespace velririo.Tests
{
    public class ThreadTests
    {
        class Counter : CThread
        {
            public int Count;

            public Counter() { RegisterThreadMethod(Tick, null); }

            object Tick(object obj)
            {
                Interlocked.Increment(ref Count);
                Thread.Sleep(1);
                return null;
            }
        }

        [Fact]
        public void CThreadRunsTheMethodUntilStopped()
        {
            Counter counter = new Counter();
            // Within fails the test if Start blocks.
            Within(() => counter.Start());
            try
            {
                Assert.NotNull(PollUntil(() => counter.Count > 1 ? "" : null));
            }
            finally { counter.Stop(); }

            // The first pause lets a call already in progress finish before the count is taken.
            Thread.Sleep(100);
            int stopped = counter.Count;
            Thread.Sleep(100);
            Assert.Equal(stopped, counter.Count);
        }
    }
}
