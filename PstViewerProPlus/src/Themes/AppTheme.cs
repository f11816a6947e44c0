namespace PstViewer.Themes;

/// <summary>
/// Selectable application themes.
/// </summary>
public enum AppTheme
{
    /// <summary>
    /// Light is the default value of this enum.
    /// </summary>
    Light,
    Dark
}
