namespace PstViewer.Services;

/// <summary>
/// Abstracts dialog interactions for testability and MVVM separation.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Opens a folder picker to select a case folder.
    /// </summary>
    /// <param name="initialFolder">Optional initial folder to show.</param>
    /// <returns>Selected path, or null if cancelled.</returns>
    string? PickCaseFolder(string? initialFolder = null);

    /// <summary>
    /// Opens a file picker to select a PST file.
    /// </summary>
    /// <param name="initialFolder">Optional initial folder to show.</param>
    /// <returns>Selected file path, or null if cancelled.</returns>
    string? PickPstFile(string? initialFolder = null);

    /// <summary>
    /// Opens a file picker allowing multiple PST file selection.
    /// </summary>
    /// <param name="initialFolder">Optional initial folder to show.</param>
    /// <returns>Selected file paths.</returns>
    string[] PickPstFiles(string? initialFolder = null);

    /// <summary>
    /// Opens a save file dialog for export operations.
    /// </summary>
    /// <param name="title">Dialog title.</param>
    /// <param name="filter">File type filter (e.g., "CSV Files (*.csv)|*.csv").</param>
    /// <param name="suggestedFileName">Default file name.</param>
    /// <param name="initialFolder">Optional initial folder.</param>
    /// <returns>Selected save path, or null if cancelled.</returns>
    string? PickSavePath(string title, string filter, string suggestedFileName, string? initialFolder = null);

    /// <summary>
    /// Opens a folder picker for general folder selection.
    /// </summary>
    /// <param name="description">Dialog description/prompt.</param>
    /// <param name="initialFolder">Optional initial folder.</param>
    /// <returns>Selected folder path, or null if cancelled.</returns>
    string? PickFolder(string description, string? initialFolder = null);

    /// <summary>
    /// Shows a confirmation dialog.
    /// </summary>
    /// <param name="message">Message to display.</param>
    /// <param name="title">Dialog title.</param>
    /// <param name="destructive">If true, the action being confirmed is destructive.</param>
    /// <returns>True if user confirmed, false otherwise.</returns>
    bool Confirm(string message, string title, bool destructive = false);

    /// <summary>
    /// Shows an upgrade prompt for a locked feature.
    /// </summary>
    /// <param name="featureName">Display name of the locked feature.</param>
    /// <returns>True if the user chose to upgrade.</returns>
    bool ConfirmUpgrade(string featureName);

    /// <summary>
    /// Shows an information message dialog.
    /// </summary>
    /// <param name="message">Message to display.</param>
    /// <param name="title">Dialog title (defaults to "PST Viewer Pro+").</param>
    void ShowInfo(string message, string title = "PST Viewer Pro+");

    /// <summary>
    /// Shows an information message dialog together with a link to a folder.
    /// </summary>
    /// <param name="message">Message to display.</param>
    /// <param name="folderPath">Folder to link to.</param>
    /// <param name="title">Dialog title (defaults to "PST Viewer Pro+").</param>
    void ShowInfoWithFolder(string message, string folderPath, string title = "PST Viewer Pro+");

    /// <summary>
    /// Shows an error message dialog.
    /// </summary>
    /// <param name="message">Error message to display.</param>
    /// <param name="title">Dialog title (defaults to "PST Viewer Pro+").</param>
    void ShowError(string message, string title = "PST Viewer Pro+");
}
