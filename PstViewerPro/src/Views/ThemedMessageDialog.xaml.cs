/*
 * Shows a modal themed message box for info, error, confirmation and upgrade prompts through
 * static helpers that all funnel into one private Show method. The constructor derives title,
 * button text, icon glyph and accent brushes from the flags, writes them straight into named
 * controls, and sets itself as DataContext. Show gives the dialog the active window, or else the
 * main window, as owner. The button handlers set DialogResult, which closes the dialog and becomes
 * Show's return value.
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
    /// Error and destructive both choose "!" and the error brushes; confirmation alone gives "?",
    /// otherwise "i". FindResource throws if a brush key is missing from the resources.
    /// </summary>
    private ThemedMessageDialog(
        string message,
        string title,
        bool confirmation,
        bool destructive,
        bool error,
        string? folderPath = null,
        string? confirmText = null)
    {
        InitializeComponent();
        MessageText = message ?? string.Empty;
        // A blank title falls back to a fixed application title.
        TitleText = string.IsNullOrWhiteSpace(title) ? "PST Viewer Pro" : title;
        IsConfirmation = confirmation;
        IsDestructive = destructive;
        // Confirmations default to "Yes" and plain messages to "OK"; a non-blank confirmText
        // overrides either.
        ConfirmText = string.IsNullOrWhiteSpace(confirmText) ? (confirmation ? "Yes" : "OK") : confirmText;
        IconText = error || destructive ? "!" : confirmation ? "?" : "i";
        AccentBackground = error || destructive
            ? (Brush)FindResource("ErrorSoftBrush")
            : (Brush)FindResource("SuccessSoftBrush");
        AccentForeground = error || destructive
            ? (Brush)FindResource("ErrorBrush")
            : (Brush)FindResource("SuccessBrush");
        FolderPath = folderPath;

        DialogTitleText.Text = TitleText;
        DialogMessageText.Text = MessageText;
        DialogIconText.Text = IconText;
        DialogIconText.Foreground = AccentForeground;
        DialogIconBorder.Background = AccentBackground;
        ConfirmButton.Content = ConfirmText;
        // Cancel appears only for confirmations, so plain messages offer a single button.
        CancelButton.Visibility = IsConfirmation ? Visibility.Visible : Visibility.Collapsed;
        // The folder button shows the path itself and is visible only when that directory exists
        // at construction time.
        OpenFolderButton.Content = FolderPath;
        OpenFolderButton.Visibility = HasFolderPath ? Visibility.Visible : Visibility.Collapsed;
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
    public string? FolderPath { get; }
    /// <summary>
    /// Checked again on click, so a folder removed after the dialog opens is skipped silently.
    /// </summary>
    public bool HasFolderPath => !string.IsNullOrWhiteSpace(FolderPath) && Directory.Exists(FolderPath);

    public static void ShowInfo(string message, string title)
    {
        Show(message, title, confirmation: false, destructive: false, error: false);
    }

    public static void ShowInfoWithFolder(string message, string folderPath, string title)
    {
        Show(message, title, confirmation: false, destructive: false, error: false, folderPath: folderPath);
    }

    public static void ShowError(string message, string title)
    {
        Show(message, title, confirmation: false, destructive: false, error: true);
    }

    public static bool Confirm(string message, string title, bool destructive)
    {
        // Destructive confirmations also take the error styling; only an explicit true counts as
        // confirmed, any other result returns false.
        return Show(message, title, confirmation: true, destructive: destructive, error: destructive) == true;
    }

    /// <summary>
    /// A blank feature name falls back to generic wording in the prompt.
    /// </summary>
    public static bool ConfirmUpgrade(string featureName)
    {
        return Show(
            $"{(string.IsNullOrWhiteSpace(featureName) ? "This feature" : featureName)} is available without this free-session limit in PST Viewer Pro Professional. Purchase Professional now?",
            "Purchase Professional",
            confirmation: true,
            destructive: false,
            error: false,
            confirmText: "Purchase Professional") == true;
    }

    private static bool? Show(
        string message,
        string title,
        bool confirmation,
        bool destructive,
        bool error,
        string? folderPath = null,
        string? confirmText = null)
    {
        var dialog = new ThemedMessageDialog(message, title, confirmation, destructive, error, folderPath, confirmText);
        // Prefers the active window so the dialog stacks over another open dialog, falls back to
        // the main window, and stays ownerless when there is no current application.
        var owner = System.Windows.Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(window => window.IsActive)
            ?? System.Windows.Application.Current?.MainWindow;
        // The reference check keeps the dialog from being set as its own owner.
        if (owner is not null && !ReferenceEquals(owner, dialog))
        {
            dialog.Owner = owner;
        }

        return dialog.ShowDialog();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal dialog and makes ShowDialog return this value.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
    /// <summary>
    /// The path is quoted so spaces survive as one Explorer argument; launch failures are swallowed
    /// so the dialog stays open.
    /// </summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!HasFolderPath) return;
        try
        {
            if (Directory.Exists(FolderPath))
            {
                Process.Start("explorer.exe", $"\"{FolderPath}\"");
                return;
            }

            if (File.Exists(FolderPath))
            {
                Process.Start("explorer.exe", $"/select,\"{FolderPath}\"");
            }
        }
        catch
        {
        }
    }

}
