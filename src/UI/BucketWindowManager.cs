/*
 * Keeps at most one BucketWindow per bucket Id and shows, hides, closes or updates it on request
 * from the rest of the UI. Show creates a window the first time it is asked for and reuses it
 * afterwards. Hide keeps the window alive and copies its position into the bucket settings. A
 * window that leaves by a user close drops out of the map and has its state saved through
 * AppController. ForceClose and Dispose remove the entry first, so that closing path skips the
 * save. The status methods return false when there is no visible window to draw on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZENBEVIK.Ingest.Models;
using ZENBEVIK.Ingest.Services;

namespace ZENBEVIK.Ingest.UI
{
    /// <summary>
    /// Owns the bucket windows it creates and closes them on Dispose.
    /// </summary>
    public sealed class BucketWindowManager : IDisposable
    {
        private readonly AppController _controller;
        private readonly string _baseDirectory;
        private readonly bool _showInTaskbar;
        /// <summary>
        /// Keys are bucket Ids compared case-insensitively, so "Inbox" and "INBOX" share one
        /// window.
        /// </summary>
        private readonly Dictionary<string, BucketWindow> _windows = new Dictionary<string, BucketWindow>(StringComparer.OrdinalIgnoreCase);

        public BucketWindowManager(AppController controller, string baseDirectory, bool showInTaskbar)
        {
            _controller = controller;
            _baseDirectory = baseDirectory;
            _showInTaskbar = showInTaskbar;
        }

        /// <summary>
        /// A new window goes to the stored position, or to the screen centre when the bucket has
        /// none; an existing window keeps wherever it is.
        /// </summary>
        public void Show(BucketSettings bucket)
        {
            if (!_windows.TryGetValue(bucket.Id, out var window))
            {
                window = new BucketWindow(_controller, bucket, _baseDirectory, _showInTaskbar);
                if (bucket.HasPosition)
                {
                    window.Left = bucket.Left;
                    window.Top = bucket.Top;
                }
                else
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // Lets OnClosed remove the entry, so a later Show builds a fresh window instead of
                // reusing a closed one.
                window.Closed += (_, __) => OnClosed(window);
                _windows[bucket.Id] = window;
            }

            window.Show();
            // The flag is set on every call, including when the window was already open.
            bucket.IsVisible = true;
        }

        public void Hide(BucketSettings bucket)
        {
            // Position is read only from a window still on screen, so hiding an already hidden
            // window does not overwrite the saved coordinates.
            if (_windows.TryGetValue(bucket.Id, out var window) && window.IsVisible)
            {
                bucket.Left = window.Left;
                bucket.Top = window.Top;
                bucket.HasPosition = true;
                window.Hide();
            }

            // Cleared even when no window was ever created for this bucket.
            bucket.IsVisible = false;
        }

        public void ForceClose(BucketSettings bucket)
        {
            // The entry is removed before Close, so OnClosed finds nothing to detach and saves no
            // state.
            if (Detach(bucket.Id, out var window))
            {
                window.Close();
            }
        }

        public void Refresh(BucketSettings bucket)
        {
            if (_windows.TryGetValue(bucket.Id, out var window))
            {
                window.Refresh();
            }
        }

        public bool SetOperation(BucketSettings bucket, BucketOperationKind operation, int percent, string message)
        {
            // Returns false without storing anything when the window is missing or hidden, so the
            // caller can report progress another way.
            return WithVisibleWindow(bucket, window => window.SetOperation(operation, percent, message));
        }

        public void ClearOperation(BucketSettings bucket)
        {
            if (_windows.TryGetValue(bucket.Id, out var window))
            {
                window.ClearOperation();
            }
        }

        public bool ShowAddedCount(BucketSettings bucket, int addedCount)
        {
            // Negative counts are clamped to zero: -3 shows "+0" and 5 shows "+5".
            return WithVisibleWindow(bucket, window => window.ShowInfo("+" + Math.Max(0, addedCount)));
        }

        public bool ShowOperationInfo(BucketSettings bucket, string title, string message)
        {
            return WithVisibleWindow(bucket, window => window.ShowInfo(title + Environment.NewLine + message));
        }

        public void CaptureAllStatesForShutdown()
        {
            // The values are copied with ToList before the loop so the map is not read live while
            // state is saved.
            foreach (BucketWindow window in _windows.Values.ToList())
            {
                _controller.SaveBucketWindowState(window.Bucket, window.Left, window.Top, window.IsVisible);
            }
        }

        public void Dispose()
        {
            // Keys are copied first because Detach removes entries from the map during the loop.
            foreach (string bucketId in _windows.Keys.ToList())
            {
                if (Detach(bucketId, out var window))
                {
                    window.Close();
                }
            }
        }

        private bool WithVisibleWindow(BucketSettings bucket, Action<BucketWindow> action)
        {
            if (!_windows.TryGetValue(bucket.Id, out var window) || !window.IsVisible)
            {
                return false;
            }

            action(window);
            return true;
        }

        private bool Detach(string bucketId, out BucketWindow window)
        {
            // True only when the Id was present and its entry was removed; otherwise window is
            // null.
            return _windows.TryGetValue(bucketId, out window) && _windows.Remove(bucketId);
        }

        private void OnClosed(BucketWindow window)
        {
            // Nothing is saved for a window already removed by ForceClose or Dispose, or while the
            // controller is shutting down.
            if (!Detach(window.Bucket.Id, out _) || _controller.IsShuttingDown)
            {
                return;
            }

            // A window closed by the user counts as hidden, so the saved state has visibility
            // false with its last position.
            _controller.SaveBucketWindowState(window.Bucket, window.Left, window.Top, false);
        }
    }
}
