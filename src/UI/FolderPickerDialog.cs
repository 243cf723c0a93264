/*
 * Wraps the WinForms folder browser so a selection comes back as true plus the chosen path.
 */
using System.IO;
using System.Windows.Forms;

namespace ZENBEVIK.Ingest.UI
{
    public sealed class FolderPickerDialog
    {
        public bool TrySelectFolder(string title, string currentPath, out string selectedPath)
        {
            selectedPath = string.Empty;
            using (var dialog = new FolderBrowserDialog { Description = title, ShowNewFolderButton = true })
            {
                // A missing or empty starting path is not passed on, so the dialog opens at its
                // own default.
                if (Directory.Exists(currentPath))
                {
                    dialog.SelectedPath = currentPath;
                }

                // An OK with a blank path counts the same as a cancel, and selectedPath stays
                // empty.
                if (dialog.ShowDialog() != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    return false;
                }

                selectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
