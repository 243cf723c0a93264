/*
 * Asks the user a fixed series of questions to build the settings for a new bucket. The questions
 * are name, folder, icon, whether to archive and an optional split size. Cancelling the name or
 * the folder aborts with false. The other steps only fall back to defaults. The image picker's
 * final size is returned as well, so the caller can keep it.
 */
using System;
using System.Windows;
using ZENBEVIK.Ingest.Models;
using ZENBEVIK.Ingest.Services;

namespace ZENBEVIK.Ingest.UI
{
    public sealed class FirstRunSetupWizard
    {
        private const double DefaultImagePickerWidth = 720;
        private const double DefaultImagePickerHeight = 460;

        private readonly ArchiverCatalog _archivers;
        private readonly UserDialogService _dialogs;
        private readonly FolderPickerDialog _folderPicker;
        /// <summary>
        /// Takes the width and height for a new picker window; the defaults below are passed in.
        /// </summary>
        private readonly Func<double, double, ImagePickerWindow> _imagePickerFactory;
        /// <summary>
        /// Takes a prompt text and a default value and returns the number entered.
        /// </summary>
        private readonly Func<string, int, int> _promptInt;

        public FirstRunSetupWizard(
            ArchiverCatalog archivers,
            UserDialogService dialogs,
            FolderPickerDialog folderPicker,
            Func<double, double, ImagePickerWindow> imagePickerFactory,
            Func<string, int, int> promptInt)
        {
            _archivers = archivers;
            _dialogs = dialogs;
            _folderPicker = folderPicker;
            _imagePickerFactory = imagePickerFactory;
            _promptInt = promptInt;
        }

        public bool TryCreateBucket(out BucketSettings bucket, out double imagePickerWidth, out double imagePickerHeight)
        {
            bucket = null;
            imagePickerWidth = 0;
            imagePickerHeight = 0;

            var name = _dialogs.PromptText("Имя новой корзины:", "ZENBEVIK-Ingest");
            // Only null counts as a cancel here; an empty name goes on.
            if (name == null)
            {
                return false;
            }

            if (!_folderPicker.TrySelectFolder("Выберите директорию корзины", string.Empty, out var path))
            {
                return false;
            }

            var created = new BucketSettings { Name = name, Path = path };
            var picker = _imagePickerFactory(DefaultImagePickerWidth, DefaultImagePickerHeight);
            // Cancelling the picker, or accepting with nothing chosen, leaves IconPath at its
            // default.
            if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedImagePath))
            {
                created.IconPath = picker.SelectedImagePath;
            }

            // The sizes are read even when the picker was cancelled, since the window records them
            // on Closing.
            imagePickerWidth = picker.SavedWidth;
            imagePickerHeight = picker.SavedHeight;

            created.Archive.Enabled = _dialogs.Confirm("Включить архивирование для этой корзины?", MessageBoxImage.Question);
            if (created.Archive.Enabled)
            {
                // Uses the first available Zip archiver, and the split question is asked only when
                // that archiver supports splitting.
                created.Archive.Archiver = _archivers.FirstAvailableForType(ArchiveType.Zip);
                if (_archivers.Get(created.Archive.Archiver).SupportsSplit
                    && _dialogs.Confirm("Дробить архив на части по размеру?", MessageBoxImage.Question))
                {
                    // The prompt starts at the current SplitSizeMb; zero or a negative answer
                    // leaves the split mode unchanged.
                    var sizeMb = _promptInt("Размер части в МБ:", created.Archive.SplitSizeMb);
                    if (sizeMb > 0)
                    {
                        created.Archive.SplitMode = SplitMode.BySize;
                        created.Archive.SplitSizeMb = sizeMb;
                    }
                }
            }

            created.IsVisible = true;
            // Normalize runs last, after every answer has been applied.
            created.Normalize();
            bucket = created;
            return true;
        }
    }
}
