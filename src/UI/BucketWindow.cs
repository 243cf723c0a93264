/*
 * Shows one bucket as a borderless, always-on-top 96×96 tile. It displays the bucket icon, an
 * operation badge in the top-right corner and a status strip along the bottom. Dropped files,
 * double-clicks, right-clicks and moves are passed to AppController, which does the work. The
 * controller in turn calls SetOperation, ClearOperation and ShowInfo to show progress. Info text
 * hides itself after four seconds, while operation progress stays until cleared.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZENBEVIK.Ingest.Models;
using ZENBEVIK.Ingest.Services;

namespace ZENBEVIK.Ingest.UI
{
    public sealed class BucketWindow : Window
    {
        private const int IconSize = 96;
        private const int OperationIconSize = 32;

        private readonly AppController _controller;
        private readonly string _baseDirectory;
        private readonly Image _icon;
        private readonly Image _operationIcon;
        private readonly TextBlock _status;
        private readonly DispatcherTimer _infoTimer;

        public BucketWindow(AppController controller, BucketSettings bucket, string baseDirectory, bool showInTaskbar)
        {
            _controller = controller;
            Bucket = bucket;
            _baseDirectory = baseDirectory;

            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            // Alpha 1 instead of fully transparent keeps the whole square hit-testable in a
            // layered window, so clicks and drops land anywhere on it instead of passing through.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = showInTaskbar;
            Width = IconSize;
            Height = IconSize;
            AllowDrop = true;

            _icon = new Image { Width = IconSize, Height = IconSize };
            _operationIcon = new Image
            {
                Width = OperationIconSize,
                Height = OperationIconSize,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            // The strip overlays the bottom of the icon on a semi-transparent dark background and
            // starts hidden.
            _status = new TextBlock
            {
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Bottom,
                Visibility = Visibility.Collapsed
            };

            // A Grid with no rows or columns stacks its children in the order added, so the badge
            // and the status strip draw over the icon.
            var root = new Grid();
            root.Children.Add(_icon);
            root.Children.Add(_operationIcon);
            root.Children.Add(_status);
            Content = root;

            _infoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // Works as a one-shot timer: the first tick stops it and hides the status.
            _infoTimer.Tick += (_, __) =>
            {
                _infoTimer.Stop();
                _status.Visibility = Visibility.Collapsed;
            };

            DragOver += (_, e) =>
            {
                // Only file drops are accepted, and they are shown as a copy.
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            Drop += (_, e) =>
            {
                // Data that isn't a file list is ignored.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
                {
                    _controller.CopyDroppedFiles(Bucket, paths);
                }
            };
            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseRightButtonUp += (_, e) =>
            {
                // Marked handled so the right-click goes no further than this menu.
                e.Handled = true;
                _controller.ShowBucketMenu(Bucket);
            };

            Refresh();
        }

        public BucketSettings Bucket { get; }

        public void Refresh()
        {
            // Reloads the icon and tooltip from the bucket's current settings; call it again after
            // those settings change.
            _icon.Source = ResourceImageService.LoadBucketIcon(_baseDirectory, Bucket.IconPath, IconSize);
            ToolTip = Bucket.Name;
        }

        public void SetOperation(BucketOperationKind operation, int percent, string message)
        {
            // Stopping the info timer keeps a pending timeout from hiding the progress text. A
            // message "M" at 35 shows "M 35%".
            _infoTimer.Stop();
            _operationIcon.Source = ResourceImageService.LoadOperationIcon(operation, OperationIconSize);
            ShowStatus(message + " " + percent + "%");
        }

        public void ClearOperation()
        {
            _operationIcon.Source = null;
            // While an info message is still inside its four seconds, the strip stays until the
            // timer hides it.
            if (!_infoTimer.IsEnabled)
            {
                _status.Visibility = Visibility.Collapsed;
            }
        }

        public void ShowInfo(string text)
        {
            ShowStatus(text);
            // Stop then Start restarts the countdown, so each new message gets the full four
            // seconds.
            _infoTimer.Stop();
            _infoTimer.Start();
        }

        private void ShowStatus(string text)
        {
            _status.Text = text;
            _status.Visibility = Visibility.Visible;
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The second click of a double-click opens the bucket folder instead of starting a
            // move.
            if (e.ClickCount == 2)
            {
                _controller.OpenBucketDirectory(Bucket);
                return;
            }

            double left = Left;
            double top = Top;
            // DragMove returns only when the button is released. Comparing positions afterwards
            // means a click without movement saves nothing.
            DragMove();
            if (left != Left || top != Top)
            {
                _controller.SaveBucketPosition(Bucket, Left, Top);
            }
        }
    }
}
