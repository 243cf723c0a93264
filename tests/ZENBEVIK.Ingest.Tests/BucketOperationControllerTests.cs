/*
 * Checks that BucketOperationController tracks cancellation and busy state for each bucket.
 * Cancelling one bucket leaves another bucket's token alone, and a cancelled bucket stays busy
 * until End is called for it.
 */
using Xunit;
using ZENBEVIK.Ingest.Models;
using ZENBEVIK.Ingest.UI;

namespace ZENBEVIK.Ingest.Tests
{
    public class BucketOperationControllerTests
    {
        [Fact]
        public void CancelledOperationKeepsTheBucketBusyUntilItEnds()
        {
            var operations = new BucketOperationController();
            var bucket = new BucketSettings();
            var other = new BucketSettings();

            var cancellation = operations.Begin(bucket);
            operations.Cancel(other);
            Assert.False(cancellation.IsCancellationRequested);

            operations.Cancel(bucket);
            Assert.True(cancellation.Token.IsCancellationRequested);
            // Cancel only signals the token. The bucket is released only by End, so a second
            // operation cannot start while a cancelled one is still unwinding.
            Assert.True(operations.IsBusy(bucket));
            Assert.False(operations.IsBusy(other));

            operations.End(bucket);
            Assert.False(operations.IsBusy(bucket));
        }
    }
}
