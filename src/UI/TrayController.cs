/*
 * Puts a WinForms NotifyIcon in the tray, with an icon and a menu that come from delegates
 * supplied by the caller. Start must run before the other members do anything. RebuildMenu swaps
 * in a freshly built menu, and ShowNotification shows a balloon tip. Dispose removes the icon, and
 * calling it again does nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using ZENBEVIK.Ingest.Services;

namespace ZENBEVIK.Ingest.UI
{
    public sealed class TrayController : IDisposable
    {
        private readonly Func<Icon> _loadIcon;
        private readonly Func<ContextMenuStrip> _buildMenu;
        private readonly Action _onClick;
        /// <summary>
        /// Null before Start and after Dispose; every member checks it.
        /// </summary>
        private NotifyIcon _notifyIcon;

        public TrayController(Func<Icon> loadIcon, Func<ContextMenuStrip> buildMenu, Action onClick)
        {
            _loadIcon = loadIcon;
            _buildMenu = buildMenu;
            _onClick = onClick;
        }

        public void Start()
        {
            // The icon and menu delegates are each called once here; later menus come from
            // RebuildMenu.
            _notifyIcon = new NotifyIcon
            {
                Icon = _loadIcon(),
                Text = "ZENBEVIK-Ingest",
                ContextMenuStrip = _buildMenu(),
                Visible = true
            };
            _notifyIcon.MouseClick += (_, e) =>
            {
                // Only a left click runs the callback, through ErrorReporter; right clicks are
                // left to open the context menu.
                if (e.Button == MouseButtons.Left)
                {
                    ErrorReporter.Run(_onClick);
                }
            };
        }

        public void RebuildMenu()
        {
            // Does nothing before Start, so early menu changes are not kept.
            if (_notifyIcon == null)
            {
                return;
            }

            ContextMenuStrip oldMenu = _notifyIcon.ContextMenuStrip;
            _notifyIcon.ContextMenuStrip = _buildMenu();
            if (oldMenu != null)
            {
                // The old menu may still be running the click that asked for this rebuild.
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(oldMenu.Dispose), DispatcherPriority.ApplicationIdle);
            }
        }

        public void ShowNotification(string title, string message)
        {
            // Shows the balloon for 3000 ms; before Start or after Dispose the call is ignored.
            _notifyIcon?.ShowBalloonTip(3000, title, message, ToolTipIcon.Info);
        }

        public void Dispose()
        {
            if (_notifyIcon == null)
            {
                return;
            }

            // The icon is hidden before disposal so it leaves the tray at once.
            _notifyIcon.Visible = false;
            _notifyIcon.ContextMenuStrip?.Dispose();
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }
    }
}
