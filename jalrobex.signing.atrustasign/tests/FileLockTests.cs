/*
 * Checks FileLock between tasks of one process that share a lock name. A second holder blocks
 * until the first releases. A timed wait fails while the lock is held, and a new lock succeeds
 * once the first is disposed.
 */
using System.Threading.Tasks;
using Xunit;

namespace jalrobex.signing.tests
{
    public class FileLockTests
    {
        [Fact]
        public async Task ASecondHolderWaitsUntilTheFirstReleases()
        {
            var first = new FileLock("jalrobex.signing.tests.lock");
            Assert.True(first.WaitOne(1000));
            var second = Task.Run(() =>
            {
                using (var other = new FileLock("jalrobex.signing.tests.lock"))
                {
                    return other.WaitOne(10000);
                }
            });
            // Half a second later the second holder must still be waiting inside WaitOne.
            await Task.Delay(500);
            Assert.False(second.IsCompleted);
            first.Release();
            Assert.True(await second);
        }

        [Fact]
        public async Task WaitOneReturnsFalseWhenTheLockStaysTaken()
        {
            using (var first = new FileLock("jalrobex.signing.tests.lock"))
            {
                Assert.True(first.WaitOne(1000));
                Assert.False(await Task.Run(() => new FileLock("jalrobex.signing.tests.lock").WaitOne(300)));
            }
            using (var again = new FileLock("jalrobex.signing.tests.lock"))
            {
                Assert.True(again.WaitOne(1000));
            }
        }
    }
}
