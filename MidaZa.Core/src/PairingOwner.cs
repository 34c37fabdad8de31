namespace MidaZa.Core;

/// <summary>
/// Highest-authority owning interactive identity, separate from resume receipts.
/// </summary>
public static class PairingOwner
{
    public const string Ok = "pair_owner_ok";
    public const string Missing = "pair_owner_missing";
    public const string Unreadable = "pair_owner_unreadable";
    public const string Invalid = "pair_owner_invalid";
    public const string Mismatch = "pair_owner_mismatch";

    /// <summary>
    /// Returns "" unless the value is "S-1-" followed by digits and dashes, 8 to 184 characters
    /// long. Valid values are upper-cased.
    /// </summary>
    public static string Normalize(string? sid)
    {
        var value = (sid ?? "").Trim();
        if (value.Length < 8 || value.Length > 184)
        {
            return "";
        }

        if (!value.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        for (var i = 4; i < value.Length; i++)
        {
            var ch = value[i];
            if (ch != '-' && (ch < '0' || ch > '9'))
            {
                return "";
            }
        }

        return value.ToUpperInvariant();
    }

    /// <summary>
    /// Session NoLogonSIDs and unreadable owner placeholders are not user identities.
    /// A same-PC session must resume, never preempt itself with a foreign-user reset.
    /// </summary>
    public static string AccountSid(string? sid)
    {
        var value = Normalize(sid);
        // S-1-5-5-X-Y is a logon-session SID, so it is treated like no identity at all.
        if (value.StartsWith("S-1-5-5-", StringComparison.Ordinal))
        {
            return "";
        }

        return value;
    }

    /// <summary>
    /// Checks run in a fixed order: file missing, file unreadable, invalid owner, mismatch. An
    /// unusable current SID counts as a mismatch, not as invalid.
    /// </summary>
    public static string Decide(bool fileExists, bool unreadable, string? ownerSid, string? currentSid)
    {
        if (!fileExists)
        {
            return Missing;
        }

        if (unreadable)
        {
            return Unreadable;
        }

        var owner = AccountSid(ownerSid);
        if (owner.Length == 0)
        {
            return Invalid;
        }

        var current = AccountSid(currentSid);
        if (!string.Equals(owner, current, StringComparison.Ordinal))
        {
            return Mismatch;
        }

        return Ok;
    }

    /// <summary>
    /// First-writer-wins. SYSTEM may create it, but never replaces a different valid owner.
    /// </summary>
    public static bool TryPersist(string path, string? sid)
    {
        var value = AccountSid(sid);
        if (value.Length == 0 || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // A bare file name has no directory part and is refused.
        var parent = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(parent))
        {
            return false;
        }

        Directory.CreateDirectory(parent);
        if (File.Exists(path))
        {
            string existing;
            try
            {
                existing = AccountSid(File.ReadAllText(path));
            }
            catch (Exception)
            {
                return false;
            }

            // A valid existing owner is never overwritten. The result is true only when it already
            // equals this SID.
            if (existing.Length > 0)
            {
                return string.Equals(existing, value, StringComparison.Ordinal);
            }
        }

        // Writes to a side file first so a failed write cannot leave the owner file partly
        // written.
        var temporary = path + ".new";
        try
        {
            File.WriteAllText(temporary, value);
            if (File.Exists(path))
            {
                // Only an existing file that holds no account SID reaches this replace. A file
                // created between the check and the move makes File.Move throw, and false is returned.
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temporary); } catch (Exception) { }
            return false;
        }

        return true;
    }
}
