/*
 * Creates WinForms context menus and items whose click handlers are wrapped in ErrorReporter.Run
 * or, for async actions, ErrorReporter.RunAsync.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZENBEVIK.Ingest.Services;

namespace ZENBEVIK.Ingest.UI
{
    public sealed class BucketMenuBuilder
    {
        public ContextMenuStrip CreateContextMenu()
        {
            return new ContextMenuStrip();
        }

        public ToolStripMenuItem CreateMenuItem(string text, EventHandler onClick)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (sender, e) => ErrorReporter.Run(() => onClick(sender, e));
            return item;
        }

        public ToolStripMenuItem CreateAsyncMenuItem(string text, Func<Task> action)
        {
            var item = new ToolStripMenuItem(text);
            // The async action is awaited inside RunAsync, so everything after its first await
            // still runs under that wrapper.
            item.Click += async (_, __) => await ErrorReporter.RunAsync(action);
            return item;
        }
    }
}
