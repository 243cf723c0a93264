/*
 * Tracks operations per bucket id, ignoring case. Begin stores a CancellationTokenSource, Cancel
 * signals it, End removes and disposes it, and IsBusy is true between Begin and End. A separate
 * set flags buckets whose archive step is under way. Neither collection is locked, so all calls
 * must come from one thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZENBEVIK.Ingest.Models;

namespace ZENBEVIK.Ingest.UI
{
    public sealed class BucketOperationController : IDisposable
    {
        private readonly Dictionary<string, CancellationTokenSource> _operations = new Dictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _archivesInProgress = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public CancellationTokenSource Begin(BucketSettings bucket)
        {
            var cancellation = new CancellationTokenSource();
            // Replaces any source already stored for the same id.
            _operations[bucket.Id] = cancellation;
            return cancellation;
        }

        public void End(BucketSettings bucket)
        {
            if (_operations.TryGetValue(bucket.Id, out var cancellation))
            {
                _operations.Remove(bucket.Id);
                // Removed before disposing, so a later Cancel or IsBusy no longer finds it.
                cancellation.Dispose();
            }
        }

        public void Cancel(BucketSettings bucket)
        {
            if (_operations.TryGetValue(bucket.Id, out var cancellation))
            {
                cancellation.Cancel();
            }
        }

        public bool IsBusy(BucketSettings bucket)
        {
            return _operations.ContainsKey(bucket.Id);
        }

        public void MarkArchiveInProgress(BucketSettings bucket)
        {
            _archivesInProgress.Add(bucket.Id);
        }

        public void ClearArchiveInProgress(BucketSettings bucket)
        {
            _archivesInProgress.Remove(bucket.Id);
        }

        public bool IsArchiveInProgress(BucketSettings bucket)
        {
            return _archivesInProgress.Contains(bucket.Id);
        }

        public void Dispose()
        {
            // A ToList snapshot is taken first; every pending operation is cancelled and then
            // disposed. The archive-in-progress set is not cleared.
            foreach (CancellationTokenSource cancellation in _operations.Values.ToList())
            {
                cancellation.Cancel();
                cancellation.Dispose();
            }

            _operations.Clear();
        }
    }
}
