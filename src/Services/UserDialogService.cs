/*
 * Shows message boxes and a small text prompt window, moving each call onto the WPF UI thread
 * through the dispatcher when it comes from another thread. The message boxes share one caption,
 * and confirmations turn the button result into a bool. PromptInt builds on PromptText by parsing
 * the entered text.
 */
namespace ZENBEVIK.Ingest.Services;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public sealed class UserDialogService
{
    /// <summary>
    /// Shared instance. The class keeps no state, so one is enough.
    /// </summary>
    public static readonly UserDialogService Default = new();

    public void ShowInformation(string message)
    {
        Show(message, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public void ShowWarning(string message)
    {
        Show(message, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public void ShowError(string message)
    {
        Show(message, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public bool Confirm(string message, MessageBoxImage image)
    {
        return Show(message, MessageBoxButton.YesNo, image) == MessageBoxResult.Yes;
    }

    public MessageBoxResult ConfirmWithCancel(string message, MessageBoxImage image)
    {
        return Show(message, MessageBoxButton.YesNoCancel, image);
    }

    public string? PromptText(string prompt, string defaultValue)
    {
        var app = Application.Current;
        // Invoke blocks the calling thread until the dialog closes and returns its result. Without
        // an application or dispatcher, the dialog opens on the current thread.
        if (app?.Dispatcher is not null && !app.Dispatcher.CheckAccess())
        {
            return app.Dispatcher.Invoke(() => PromptTextOnUiThread(prompt, defaultValue));
        }

        return PromptTextOnUiThread(prompt, defaultValue);
    }

    /// <summary>
    /// Returns false on a blank or cancelled answer, leaving value at currentValue. For text that
    /// is not a number, TryParse returns false and sets value to 0.
    /// </summary>
    public bool PromptInt(string prompt, int currentValue, out int value)
    {
        value = currentValue;
        var answer = PromptText(prompt, currentValue.ToString());
        if (string.IsNullOrWhiteSpace(answer))
        {
            return false;
        }

        return int.TryParse(answer, out value);
    }

    private static MessageBoxResult Show(string message, MessageBoxButton buttons, MessageBoxImage image)
    {
        var app = Application.Current;
        if (app?.Dispatcher is not null && !app.Dispatcher.CheckAccess())
        {
            return app.Dispatcher.Invoke(() => MessageBox.Show(message, "ZENBEVIK-Ingest", buttons, image));
        }

        return MessageBox.Show(message, "ZENBEVIK-Ingest", buttons, image);
    }

    private static string? PromptTextOnUiThread(string prompt, string defaultValue)
    {
        var dialog = new PromptDialog(prompt, defaultValue ?? string.Empty);

        // Null means the dialog was cancelled or closed without OK.
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    private sealed class PromptDialog : Window
    {
        private readonly TextBox _textBox;

        public PromptDialog(string prompt, string defaultValue)
        {
            Title = "ZENBEVIK-Ingest";
            Width = 420;
            Height = 160;
            MinWidth = 360;
            MinHeight = 150;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            FontFamily = SystemFonts.MessageFontFamily;
            FontSize = SystemFonts.MessageFontSize;

            var promptText = new TextBlock
            {
                Text = prompt ?? string.Empty,
                Margin = new Thickness(10, 10, 10, 6),
                TextWrapping = TextWrapping.Wrap
            };

            _textBox = new TextBox
            {
                Text = defaultValue ?? string.Empty,
                Margin = new Thickness(10, 0, 10, 8),
                MinWidth = 360
            };
            // Enter in the text box accepts the dialog and is marked handled so it goes no
            // further.
            _textBox.KeyDown += (_, args) =>
            {
                if (args.Key != Key.Enter) return;
                Accept();
                args.Handled = true;
            };

            var ok = new Button { Content = "OK", Width = 86, Margin = new Thickness(4), IsDefault = true };
            ok.Click += (_, _) => Accept();

            // IsCancel lets Escape close the dialog with a false result, leaving Value unset.
            var cancel = new Button { Content = "Отмена", Width = 86, Margin = new Thickness(4), IsCancel = true };

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(6)
            };
            buttonPanel.Children.Add(ok);
            buttonPanel.Children.Add(cancel);

            // DockPanel gives the remaining space to its last child, so the text box, added last,
            // fills the area between the prompt and the buttons.
            var root = new DockPanel();
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            root.Children.Add(buttonPanel);
            root.Children.Add(promptText);
            DockPanel.SetDock(promptText, Dock.Top);
            root.Children.Add(_textBox);
            Content = root;

            // Focusing and selecting the default text on load lets the user type over it at once.
            Loaded += (_, _) =>
            {
                _textBox.Focus();
                _textBox.SelectAll();
            };
        }

        public string Value { get; private set; }

        private void Accept()
        {
            Value = _textBox.Text;
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }
    }
}
