namespace MidaZa.Core;

/// <summary>
/// Bound noisy resume attempts on one interactive console boot/session.
/// </summary>
public static class PairingResume
{
    /// <summary>Coarse current-boot bucket; reboot or restored-session gap changes it.</summary>
    public static long BootBucket()
    {
        // Boot time is approximated from uptime. Rounding to minutes absorbs small clock jitter,
        // though a clock change can move the bucket.
        var boot = DateTimeOffset.UtcNow.AddMilliseconds(-Environment.TickCount64);
        return boot.ToUnixTimeSeconds() / 60L;
    }

    public static string AttemptKey(long bootBucket, int sessionId)
    {
        return bootBucket.ToString(System.Globalization.CultureInfo.InvariantCulture)
               + ":" + sessionId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static bool MayOpen(string? storedKey, string currentKey)
    {
        if (string.IsNullOrWhiteSpace(currentKey))
        {
            return false;
        }

        // A blank stored key, or one from another boot or session, allows opening. The same key
        // blocks it.
        return string.IsNullOrWhiteSpace(storedKey)
               || !string.Equals(storedKey.Trim(), currentKey, StringComparison.Ordinal);
    }
}
