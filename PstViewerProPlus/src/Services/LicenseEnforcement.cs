namespace PstViewer.Services;

/// <summary>
/// License enforcement is always enabled.
/// </summary>
internal static class LicenseEnforcement
{
    /// <summary>
    /// This is a constant, so enforcement cannot be switched off through this class.
    /// </summary>
    public static bool IsEnabled => true;
}
