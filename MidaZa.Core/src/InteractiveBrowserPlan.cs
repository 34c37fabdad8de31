namespace MidaZa.Core;

/// <summary>
/// Pure validation for opening the desktop browser as the interactive user (not SYSTEM).
/// </summary>
public static class InteractiveBrowserPlan
{
    /// <summary>
    /// Build a rundll32 FileProtocolHandler command for the Windows console session.
    /// </summary>
    public static bool TryBuildCommand(string? url, out string fileName, out string arguments)
    {
        fileName = "";
        arguments = "";
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // Quotes and line breaks are refused because the URL is appended raw to a command line.
        if (url.Contains('"', StringComparison.Ordinal)
            || url.Contains('\r', StringComparison.Ordinal)
            || url.Contains('\n', StringComparison.Ordinal))
        {
            return false;
        }

        // Refuses any URL that mentions a bootstrap or install token, even when host and path
        // would pass.
        if (url.Contains("install_token", StringComparison.OrdinalIgnoreCase)
            || url.Contains("install_credential", StringComparison.OrdinalIgnoreCase)
            || url.Contains("--token", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri is null)
        {
            return false;
        }

        if (!HostAllowlist.TryValidate(url, out _, out _))
        {
            return false;
        }

        // Only the device-pairing page may be opened, never bootstrap tokens.
        if (!uri.AbsolutePath.Equals("/link-device", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        fileName = Path.Combine(Environment.SystemDirectory, "rundll32.exe");
        arguments = "url.dll,FileProtocolHandler " + url;
        return true;
    }
}
