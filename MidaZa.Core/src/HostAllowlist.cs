namespace MidaZa.Core;

/// <summary>
/// Allowed install hosts.
/// </summary>
public static class HostAllowlist
{
    public static readonly string[] AllowedHosts =
    {
        "vendor.example",
        "www.vendor.example",
        "app.vendor-it.example",
        "dev.vendor.example",
        "dev-app.vendor-it.example",
        "localhost",
        "127.0.0.1",
    };

    public static bool IsLoopback(string host)
    {
        return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
               || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsAllowedHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // A port is dropped before the comparison, so "localhost:5000" matches "localhost".
        var hostname = host.Split(':')[0].Trim();
        return AllowedHosts.Any(allowed =>
            string.Equals(allowed, hostname, StringComparison.OrdinalIgnoreCase));
    }

    public static bool TryValidate(string url, out Uri? uri, out string errorCode)
    {
        uri = null;
        // errorCode stays HostDenied on every rejection and becomes empty only on success, which
        // callers test by its length.
        errorCode = ErrorCodes.HostDenied;
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed) || parsed is null)
        {
            return false;
        }

        var loopback = IsLoopback(parsed.Host);
        var https = parsed.Scheme == Uri.UriSchemeHttps;
        var httpLocal = parsed.Scheme == Uri.UriSchemeHttp && loopback;
        if (!https && !httpLocal)
        {
            return false;
        }

        if (!IsAllowedHost(parsed.Host))
        {
            return false;
        }

        uri = parsed;
        errorCode = "";
        return true;
    }
}
