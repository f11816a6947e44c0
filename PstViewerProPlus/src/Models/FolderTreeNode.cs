/*
 * Holds one node of a bindable folder tree: a name, a source id, an optional FolderRecord and an
 * observable list of child nodes. The count, label, tooltip and icon are recomputed from these on
 * each read, and the icon comes first from keywords in the name, then from the folder type, then a
 * default.
 */
using System;
using System.Collections.ObjectModel;
using PstViewer.Domain;
using PstViewer.Mvvm;

namespace PstViewer.Models;

/// <summary>
/// Represents a node in the folder tree.
/// </summary>
public sealed class FolderTreeNode : ViewModelBase
{
    public FolderTreeNode(string name, string sourceId, FolderRecord? folder = null)
    {
        Name = name;
        SourceId = sourceId;
        Folder = folder;
    }

    public string Name { get; }
    public string SourceId { get; }
    public FolderRecord? Folder { get; }

    public ObservableCollection<FolderTreeNode> Children { get; } = new();

    /// <summary>
    /// With a folder record its ItemCount wins, even when it is zero. Without one, the count is the
    /// number of direct children rather than their items, so a node with no record and three child
    /// folders shows 3.
    /// </summary>
    public int ItemCount => Folder?.ItemCount ?? Children.Count;

    /// <summary>
    /// A zero count shows the bare name, while "Inbox" with 12 items gives "Inbox (12)".
    /// </summary>
    public string DisplayName => ItemCount > 0
        ? $"{Name} ({ItemCount})"
        : Name;

    /// <summary>
    /// N0 adds culture group separators and no decimals, so 1234 reads "1,234 items" under en-US. A
    /// missing or empty path falls back to Name.
    /// </summary>
    public string TooltipText => string.IsNullOrEmpty(Folder?.FolderPath)
        ? $"{Name} ({ItemCount:N0} items)"
        : $"{Folder!.FolderPath} ({ItemCount:N0} items)";

    public string IconGlyph => ResolveIconGlyph(Name, Folder?.FolderType);

    /// <summary>
    /// Name keywords are substring matches tested in this order, and the first hit wins: "Deleted
    /// Inbox" gets the deleted glyph and "Unsent" gets the sent glyph. The folder type is checked
    /// only when no keyword matches, and it must equal the type word exactly, ignoring case and
    /// outer spaces.
    /// </summary>
    private static string ResolveIconGlyph(string? name, string? folderType)
    {
        var normalizedName = (name ?? string.Empty).Trim().ToLowerInvariant();
        if (normalizedName.Contains("deleted") || normalizedName.Contains("trash") || normalizedName.Contains("recycle"))
        {
            return "\uE74D";
        }

        if (normalizedName.Contains("calendar"))
        {
            return "\uE787";
        }

        if (normalizedName.Contains("contact") || normalizedName.Contains("people"))
        {
            return "\uE77B";
        }

        if (normalizedName.Contains("draft"))
        {
            return "\uE70F";
        }

        if (normalizedName.Contains("inbox"))
        {
            return "\uE715";
        }

        if (normalizedName.Contains("journal"))
        {
            return "\uE8A5";
        }

        if (normalizedName.Contains("junk") || normalizedName.Contains("spam"))
        {
            return "\uE783";
        }

        if (normalizedName.Contains("note"))
        {
            return "\uE70B";
        }

        if (normalizedName.Contains("outbox") || normalizedName.Contains("sent"))
        {
            return "\uE724";
        }

        if (normalizedName.Contains("task") || normalizedName.Contains("to-do") || normalizedName.Contains("todo"))
        {
            return "\uE73E";
        }

        var normalizedType = (folderType ?? string.Empty).Trim();
        if (normalizedType.Equals("Calendar", StringComparison.OrdinalIgnoreCase))
        {
            return "\uE787";
        }

        if (normalizedType.Equals("Contacts", StringComparison.OrdinalIgnoreCase))
        {
            return "\uE77B";
        }

        if (normalizedType.Equals("Tasks", StringComparison.OrdinalIgnoreCase))
        {
            return "\uE73E";
        }

        if (normalizedType.Equals("Notes", StringComparison.OrdinalIgnoreCase))
        {
            return "\uE70B";
        }

        return "\uE8B7";
    }
}
