/*
 * Keeps the viewer's user settings in a plain key=value text file under the local application data
 * folder. The constructor reads each value once, and every Save rewrites the whole file. Setting
 * the location and the recent-case methods call Save themselves, while Theme and
 * LastOutputBaseFolder reach disk only when some caller invokes Save. Reads swallow I/O errors and
 * fall back to defaults, so a missing or unreadable file gives a light theme, no output folder,
 * the user's Downloads folder if present and an empty recent list. Exceptions from Save itself
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PstViewer.Services;

public sealed class FileUserSettingsService : IUserSettingsService
{
    /// <summary>
    /// Cap on the recent case list: adding an eleventh entry drops the one that ends up at index
    /// 10.
    /// </summary>
    private const int MaxRecentCases = 10;
    private readonly string _settingsPath;
    /// <summary>
    /// Holds a full directory path or null, because file paths are reduced to their folder before
    /// being stored.
    /// </summary>
    private string? _lastSelectedLocation;

    public FileUserSettingsService()
    {
        _settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelnoTo",
            "PstViewer",
            "settings.txt");

        Theme = ReadValue("Theme") ?? "Light";
        // LastCasesRoot is accepted as a fallback key when LastOutputBaseFolder is absent from the
        // file.
        LastOutputBaseFolder = ReadValue("LastOutputBaseFolder") ?? ReadValue("LastCasesRoot");
        
        // LastPstFolder is the fallback key, and Save writes both keys with the same value.
        string? loaded = ReadValue("LastSelectedLocation") ?? ReadValue("LastPstFolder");
        if (!string.IsNullOrWhiteSpace(loaded))
        {
            try
            {
                // A stored file path is reduced to its containing folder, e.g. C:\Mail\a.pst
                // becomes C:\Mail, while a folder path is used as it is.
                string dir = File.Exists(loaded) ? Path.GetDirectoryName(loaded)! : loaded;
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                {
                    _lastSelectedLocation = Path.GetFullPath(dir);
                }
            }
            catch { }
        }

        // If nothing usable was stored or the stored folder no longer exists, the Downloads folder
        // under the user profile becomes the default; if that is missing too, the location stays
        // null.
        if (string.IsNullOrWhiteSpace(_lastSelectedLocation) || !Directory.Exists(_lastSelectedLocation))
        {
            try
            {
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (Directory.Exists(downloads))
                {
                    _lastSelectedLocation = downloads;
                }
            }
            catch { }
        }

        // Only entries whose folder still holds a CaseManifest.json survive loading, so stale
        // cases drop out of the list at the next start.
        RecentCases = ReadRecentCases();
    }

    public string Theme { get; set; }

    public string? LastOutputBaseFolder { get; set; }

    public string? LastSelectedLocation
    {
        get => _lastSelectedLocation;
        set
        {
            // Blank values and paths that don't resolve to an existing folder are ignored silently
            // and keep the previous location; a valid one is normalised to a full path and saved
            // at once.
            if (string.IsNullOrWhiteSpace(value)) return;
            try
            {
                string dir = File.Exists(value) ? Path.GetDirectoryName(value)! : value;
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                {
                    _lastSelectedLocation = Path.GetFullPath(dir);
                    Save();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Alias of LastSelectedLocation, so setting it gets the same validation and the same immediate
    /// save.
    /// </summary>
    public string? LastPstFolder
    {
        get => LastSelectedLocation;
        set => LastSelectedLocation = value;
    }

    public List<string> RecentCases { get; }

    /// <summary>
    /// Keeps a most-recent-first list after removing any case-insensitive duplicate, e.g. adding B
    /// to [A, B, C] gives [B, A, C].
    /// </summary>
    public void AddRecentCase(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        path = Path.GetFullPath(path);
        RecentCases.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentCases.Insert(0, path);
        while (RecentCases.Count > MaxRecentCases) RecentCases.RemoveAt(RecentCases.Count - 1);
        Save();
    }

    /// <summary>
    /// The path is compared as given, without being made absolute, so it must match the stored full
    /// path apart from letter case.
    /// </summary>
    public void RemoveRecentCase(string path)
    {
        RecentCases.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Save();
    }

    /// <summary>
    /// Rewrites the file with the four single-value keys first, then one RecentCase line per entry
    /// in list order, which ReadRecentCases reads back in the same order.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        var lines = new List<string>
        {
            "Theme=" + (Theme ?? "Light"),
            "LastOutputBaseFolder=" + (LastOutputBaseFolder ?? string.Empty),
            "LastSelectedLocation=" + (_lastSelectedLocation ?? string.Empty),
            "LastPstFolder=" + (_lastSelectedLocation ?? string.Empty)
        };
        lines.AddRange(RecentCases.Select(p => "RecentCase=" + p));
        File.WriteAllLines(_settingsPath, lines);
    }

    private List<string> ReadRecentCases()
    {
        var values = new List<string>();
        try
        {
            if (!File.Exists(_settingsPath)) return values;
            foreach (string line in File.ReadAllLines(_settingsPath))
            {
                int index = line.IndexOf('=');
                // Lines without '=' or with an empty key are skipped, and every RecentCase line is
                // collected, whereas ReadValue stops at the first match.
                if (index <= 0 || !string.Equals(line.Substring(0, index), "RecentCase", StringComparison.OrdinalIgnoreCase)) continue;
                string path = line.Substring(index + 1).Trim();
                if (File.Exists(Path.Combine(path, "CaseManifest.json"))) values.Add(path);
            }
        }
        catch { }
        return values;
    }

    /// <summary>
    /// Rereads the file for each key and returns the trimmed text after the first '=' on the first
    /// line whose key matches case-insensitively, or null when the file or key is missing or
    /// reading fails. A key with an empty value yields an empty string rather than null, so the
    /// constructor's ?? fallbacks don't apply to it.
    /// </summary>
    private string? ReadValue(string key)
    {
        try
        {
            if (!File.Exists(_settingsPath)) return null;
            foreach (string line in File.ReadAllLines(_settingsPath))
            {
                int index = line.IndexOf('=');
                if (index > 0 && string.Equals(line.Substring(0, index), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(index + 1).Trim();
            }
        }
        catch { }
        return null;
    }
}
