/*
 * Checks the single-instance handover: arguments sent over a named pipe reach a listening instance
 * intact and parse back into a bucket id and paths.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace ZENBEVIK.Ingest.Tests
{
    public class SendToTests
    {
        [Fact]
        public async Task ArgumentsHandedOverThePipeReachTheRunningInstance()
        {
            // A fresh GUID in the pipe name keeps parallel or repeated test runs from reaching
            // each other's listeners.
            string pipeName = "zenbevik-tests-" + Guid.NewGuid().ToString("N");
            var arguments = new[] { "--bucket", "0123abcd", "/home/user/отчёт 1.txt", "/home/user/папка" };
            // With no listener yet, the handover must report failure rather than block, which is
            // what lets a first instance start up normally.
            Assert.False(Program.HandOverToRunningInstance(pipeName, arguments));

            var received = new TaskCompletionSource<string[]>();
            _ = Program.ListenForArguments(pipeName, args => received.TrySetResult(args));

            Assert.True(Program.HandOverToRunningInstance(pipeName, arguments));
            // Waiting on WhenAny with a 10-second delay makes a lost message fail the test instead
            // of hanging it. The listener task is discarded because it keeps running.
            Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(10000)));
            Assert.True(Program.TryParseBucketArguments(await received.Task, out var bucketId, out var paths));
            Assert.Equal("0123abcd", bucketId);
            // Paths with non-ASCII characters and a space must arrive unchanged, without being
            // split or re-encoded.
            Assert.Equal(new[] { "/home/user/отчёт 1.txt", "/home/user/папка" }, paths);
        }
    }
}
