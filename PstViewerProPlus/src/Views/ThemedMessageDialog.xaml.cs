/*
 * Shows a modal themed message box through static helpers that all call one private Show method.
 * Show builds the dialog, whose constructor fills in default title, button text, icon glyph and
 * accent brushes and writes them into the named controls. It then makes the active application
 * window, or else the main window, the owner and blocks in ShowDialog. The button handlers set
 * DialogResult, which Confirm and ConfirmUpgrade turn into true only when the confirm button was
 * pressed.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PstViewer.Views;

public partial class ThemedMessageDialog : Window
{
    /// <summary>
    /// InitializeComponent must run first, since the named controls and the FindResource lookups
    /// depend on the loaded XAML. Destructive or error dialogs get the "!" glyph and error brushes;
    /// other confirmations show "?" and plain messages "i", both with success brushes. Example:
    /// confirmation true with no confirmText gives "Yes", while false gives "OK".
    /// </summary>
    private ThemedMessageDialog(string message, string title, bool confirmation, bool destructive, bool error, string folderPath = null, string confirmText = null)
    {
        InitializeComponent();
        MessageText = message ?? string.Empty;
        TitleText = string.IsNullOrWhiteSpace(title) ? "PST Viewer Pro+" : title;
        IsConfirmation = confirmation;
        IsDestructive = destructive;
        ConfirmText = string.IsNullOrWhiteSpace(confirmText) ? (confirmation ? "Yes" : "OK") : confirmText;
        IconText = destructive || error ? "!" : (confirmation ? "?" : "i");
        // FindResource throws if a brush key is not found in the resource lookup chain.
        AccentBackground = destructive || error ? (Brush)FindResource("ErrorSoftBrush") : (Brush)FindResource("SuccessSoftBrush");
        AccentForeground = destructive || error ? (Brush)FindResource("ErrorBrush") : (Brush)FindResource("SuccessBrush");
        FolderPath = folderPath;

        DialogTitleText.Text = TitleText;
        DialogMessageText.Text = MessageText;
        DialogIconText.Text = IconText;
        DialogIconText.Foreground = AccentForeground;
        DialogIconBorder.Background = AccentBackground;
        ConfirmButton.Content = ConfirmText;
        CancelButton.Visibility = IsConfirmation ? Visibility.Visible : Visibility.Collapsed;
        OpenFolderButton.Content = FolderPath;
        OpenFolderButton.Visibility = HasFolderPath ? Visibility.Visible : Visibility.Collapsed;
        // DataContext is also set, so XAML bindings to these properties resolve as well as the
        // direct assignments above.
        DataContext = this;
    }

    public string MessageText { get; }

    public string TitleText { get; }

    public bool IsConfirmation { get; }

    public bool IsDestructive { get; }

    public string ConfirmText { get; }

    public string IconText { get; }

    public Brush AccentBackground { get; }

    public Brush AccentForeground { get; }

    public string FolderPath { get; }

    /// <summary>
    /// Evaluated on every read, so the click handler sees a folder deleted after the dialog was
    /// built.
    /// </summary>
    public bool HasFolderPath => !string.IsNullOrWhiteSpace(FolderPath) && Directory.Exists(FolderPath);

    public static void ShowInfo(string message, string title)
    {
        Show(message, title, confirmation: false, destructive: false, error: false, folderPath: null, confirmText: null);
    }

	    public static void ShowInfoWithFolder(string message, string folderPath, string title) {
        Show(message, title, confirmation: false, destructive: false, error: false, folderPath: folderPath, confirmText: null);
    }

    public static void ShowError(string message, string title)
    {
        Show(message, title, confirmation: false, destructive: false, error: true, folderPath: null, confirmText: null);
    }

    public static bool Confirm(string message, string title, bool destructive)
    {
        // Error styling follows destructive, so a destructive confirmation looks like an error.
        // Any ShowDialog result other than true, such as closing the window without a button,
        // counts as declined.
        return Show(message, title, confirmation: true, destructive: destructive, error: destructive, folderPath: null, confirmText: null) == true;
    }

    public static bool ConfirmUpgrade(string featureName)
    {
        // A null or blank name becomes "This feature" in the message.
        var feature = string.IsNullOrWhiteSpace(featureName) ? "This feature" : featureName;
        return Show(
            feature + " requires an active PST Viewer Pro+ licence. Upgrade now to unlock this feature?",
            "Upgrade required",
            confirmation: true,
            destructive: false,
            error: false,
            folderPath: null,
            confirmText: "Upgrade") == true;
    }

    private static bool? Show(string message, string title, bool confirmation, bool destructive, bool error, string folderPath = null, string confirmText = null)
    {
        var dialog = new ThemedMessageDialog(message, title, confirmation, destructive, error, folderPath, confirmText);
        var ownerWindow = System.Windows.Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(window => window.IsActive)
            ?? System.Windows.Application.Current?.MainWindow;

        // Keeps the new dialog from being made its own owner, which WPF rejects.
        if (ownerWindow != null && !ReferenceEquals(ownerWindow, dialog))
        {
            dialog.Owner = ownerWindow;
        }

        return dialog.ShowDialog();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // On a window opened with ShowDialog, setting DialogResult closes it and becomes
        // ShowDialog's return value.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

	    private void OpenFolder_Click(object sender, RoutedEventArgs e) {
        // Checks the path again, because the folder may have gone since the button was shown.
        if (!HasFolderPath) {
            return;
        }
        try {
            if (Directory.Exists(FolderPath)) {
                // The path is quoted so that spaces in it reach Explorer as one argument.
                Process.Start("explorer.exe", "\"" + FolderPath + "\"");
            } else if (File.Exists(FolderPath)) {
                Process.Start("explorer.exe", "/select,\"" + FolderPath + "\"");
            }
        } catch {
            // The success dialog remains visible if Explorer cannot be opened.
        }
	    }
}
