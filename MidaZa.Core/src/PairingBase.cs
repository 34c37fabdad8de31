/*
 * Chooses the API base for resume and pairing, and vets browser URLs sent by the server. Resolve
 * prefers an explicit allowlisted CLI URL, then an allowlisted stored URL, and only then the
 * compiled default. BrowserUrl accepts a server link only on the API host under /link-device.
 */
namespace MidaZa.Core;

/// <summary>
/// Resume/pairing API base — must never fall back to compiled production when a
/// dev install recorded a dev/localhost install_server_url.
/// </summary>
public static class PairingBase
{
    public static string Resolve(bool explicitUrl, string cliUrl, string storedUrl)
    {
        if (explicitUrl && Allowed(cliUrl))
        {
            return InstallUrls.NormalizeBaseUrl(cliUrl);
        }

        // The stored URL is trimmed of slashes here instead of going through NormalizeBaseUrl; a
        // blank one falls through to the default.
        var stored = (storedUrl ?? "").Trim().TrimEnd('/');
        if (stored.Length > 0 && Allowed(stored))
        {
            return stored;
        }

        return InstallUrls.DefaultBaseUrl;
    }

    public static string? BrowserUrl(string root, string? serverUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return null;
        }

        if (!Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out var browser)
            || !Uri.TryCreate(InstallUrls.NormalizeBaseUrl(root), UriKind.Absolute, out var api))
        {
            return null;
        }

        if (!string.Equals(browser.Host, api.Host, StringComparison.OrdinalIgnoreCase)
            || !browser.AbsolutePath.StartsWith("/link-device", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return serverUrl.Trim();
    }

    private static bool Allowed(string url)
    {
        return HostAllowlist.TryValidate(url, out _, out var deny) && deny.Length == 0;
    }
}
