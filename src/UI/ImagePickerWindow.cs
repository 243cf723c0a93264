/*
 * A modal dialog that shows the standard icons and then the user images found under a base
 * directory as a wrapping grid of thumbnails. Each tile keeps its reference string in Tag. OK or a
 * double-click copies the chosen tile's reference to SelectedImagePath and closes the window with
 * true. The window's size on closing is kept in SavedWidth and SavedHeight.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZENBEVIK.Ingest.Services;

namespace ZENBEVIK.Ingest.UI
{
    public sealed class ImagePickerWindow : Window
    {
        /// <summary>
        /// Thumbnail edge in pixels; each tile is 24 wider, 88 in all, to give the caption room.
        /// </summary>
        private const int PreviewSize = 64;
        private readonly ListBox _images;

        public ImagePickerWindow(string baseDirectory, string iconPath, double width, double height)
        {
            Title = "ZENBEVIK-Ingest — выбор изображения";
            Width = width;
            Height = height;
            SavedWidth = width;
            SavedHeight = height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            _images = new ListBox { Margin = new Thickness(10) };
            // A WrapPanel with the horizontal scrollbar turned off makes the tiles flow into rows
            // that reflow when the window is resized.
            _images.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
            ScrollViewer.SetHorizontalScrollBarVisibility(_images, ScrollBarVisibility.Disabled);
            // A double-click anywhere in the list accepts the current selection, the same as OK.
            _images.MouseDoubleClick += (_, __) => Accept();

            foreach (string name in ResourceImageService.GetStandardIconNames())
            {
                // Standard icons are stored as references built by ResourceImageService, not as
                // file paths.
                AddImage(ResourceImageService.CreateStandardIconReference(name), name, ResourceImageService.LoadStandardIcon(name, PreviewSize), iconPath);
            }

            foreach (string path in ResourceImageService.FindUserImages(baseDirectory))
            {
                AddImage(path, Path.GetFileName(path), ResourceImageService.LoadFileImage(path, PreviewSize), iconPath);
            }

            // Enter triggers OK; the Cancel button's IsCancel closes the dialog without setting
            // SelectedImagePath.
            var ok = new Button { Content = "OK", Width = 86, Margin = new Thickness(4), IsDefault = true };
            ok.Click += (_, __) => Accept();
            var cancel = new Button { Content = "Отмена", Width = 86, Margin = new Thickness(4), IsCancel = true };

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(6)
            };
            buttonPanel.Children.Add(ok);
            buttonPanel.Children.Add(cancel);

            var root = new DockPanel();
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            root.Children.Add(buttonPanel);
            root.Children.Add(_images);
            Content = root;

            // Captures the actual size on every close, including Cancel, so SavedWidth and
            // SavedHeight can differ from the size that was asked for.
            Closing += (_, __) =>
            {
                SavedWidth = ActualWidth;
                SavedHeight = ActualHeight;
            };
        }

        public string SelectedImagePath { get; private set; }

        public double SavedWidth { get; private set; }

        public double SavedHeight { get; private set; }

        private void AddImage(string reference, string name, ImageSource image, string iconPath)
        {
            var panel = new StackPanel { Width = PreviewSize + 24, Margin = new Thickness(4) };
            panel.Children.Add(new Image { Source = image, Width = PreviewSize, Height = PreviewSize });
            panel.Children.Add(new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center });
            var item = new ListBoxItem { Content = panel, Tag = reference, ToolTip = name };
            _images.Items.Add(item);
            // Preselects the tile whose reference matches the current icon, ignoring case; if
            // several match, the last one added stays selected.
            if (string.Equals(reference, iconPath, StringComparison.OrdinalIgnoreCase))
            {
                _images.SelectedItem = item;
            }
        }

        private void Accept()
        {
            var selected = _images.SelectedItem as ListBoxItem;
            // With nothing selected, OK and double-click leave the window open.
            if (selected == null)
            {
                return;
            }

            SelectedImagePath = (string)selected.Tag;
            // Setting DialogResult closes a window opened with ShowDialog, which then returns
            // true.
            DialogResult = true;
        }
    }
}
