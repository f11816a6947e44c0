/*
 * Describes one entry of a folder filter list: a label plus an optional folder key and full path,
 * both of which the constructor accepts as null. FromFolder fills all three from a FolderRecord,
 * taking the label from the last path segment.
 */
using System;
using PstViewer.Domain;

namespace PstViewer.Models;

/// <summary>
/// Represents an option in the indexed folder filter dropdown.
/// </summary>
public sealed class SearchFolderOption
{
    public SearchFolderOption(string displayName, string? folderKey = null, string? fullPath = null)
    {
        DisplayName = displayName;
        FolderKey = folderKey;
        FullPath = fullPath;
    }

    public string DisplayName { get; }
    public string? FolderKey { get; }
    public string? FullPath { get; }

    public static SearchFolderOption FromFolder(FolderRecord folder)
    {
        if (folder is null)
        {
            throw new ArgumentNullException(nameof(folder));
        }

        return new SearchFolderOption(
            displayName: LastPathPart(folder.FolderPath),
            folderKey: folder.LocalKey,
            fullPath: folder.FolderPath);
    }

    public override string ToString() => DisplayName ?? string.Empty;

    /// <summary>
    /// Trims spaces and trailing separators, then cuts after whichever of \ or / comes last, so
    /// "Top\Inbox\" gives "Inbox" and "Mail/Sent" gives "Sent". A path made only of separators ends
    /// up as an empty string, not "Unnamed folder".
    /// </summary>
    private static string LastPathPart(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "Unnamed folder";
        }

        var normalized = path.Trim().TrimEnd('\\', '/');
        var slash = Math.Max(normalized.LastIndexOf('\\'), normalized.LastIndexOf('/'));
        return slash >= 0 && slash < normalized.Length - 1
            ? normalized.Substring(slash + 1)
            : normalized;
    }
}
