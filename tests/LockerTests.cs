/*
 * Checks TemporaryCommandTimeout on a minimal ICommandTimeout: the timeout is 5000 inside the
 * using block, and disposing restores 100. The assembly attribute runs test classes one at a time,
 * since SerialLine uses fixed link names in the working directory.
 */
using LORRIVEX.Comms.Locker;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LORRIVEX.Comms.Tests
{
    public class LockerTests
    {
        private class Timeout : ICommandTimeout
        {
            public uint CommandTimeout { get; set; }
        }

        [Fact]
        public void TemporaryCommandTimeout_RestoresTheValueWhenDisposed()
        {
            var timeout = new Timeout { CommandTimeout = 100 };
            using (new TemporaryCommandTimeout(timeout, 5000))
            {
                Assert.Equal(5000u, timeout.CommandTimeout);
            }
            Assert.Equal(100u, timeout.CommandTimeout);
        }
    }
}
