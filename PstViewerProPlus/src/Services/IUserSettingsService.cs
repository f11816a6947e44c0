using System.Collections.Generic;

namespace PstViewer.Services;

/// <summary>
/// Abstraction over persisted user settings such as the theme, recent cases and last used folders.
/// </summary>
public interface IUserSettingsService
{
    /// <summary>Selected theme name.</summary>
    string Theme { get; set; }

    string? LastOutputBaseFolder { get; set; }

    string? LastSelectedLocation { get; set; }

    string? LastPstFolder { get; set; }

    /// <summary>
    /// Ordering and duplicate handling are left to the implementation.
    /// </summary>
    List<string> RecentCases { get; }

    void AddRecentCase(string path);

    void RemoveRecentCase(string path);

    /// <summary>Persists current state.</summary>
    void Save();
}
