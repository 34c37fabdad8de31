/*
 * Finds and checks an install token, first from the parsed command line and otherwise from the
 * running executable's file name, and masks tokens for logging. TryResolveWithSource drives the
 * flow. A CLI token wins and never falls back to the file name. The file-name path strips the
 * fixed prefix and the .exe suffix, then peels browser copy suffixes until a token shape matches.
 * IsValid accepts four shapes after trimming, and TryValidate returns the trimmed value it
 * checked.
 */
using System.Text.RegularExpressions;

namespace MidaZa.Core;

public static class TokenParser
{
    public const string FilenamePrefix = "BrasaRix-Setup-";

    /// <summary>
    /// The accepted shapes are exactly 8 letters, digits, _ or -; 9 to 64 letters, digits or _ with
    /// no hyphen; a hyphenated UUID; or 32 bare hex digits.
    /// </summary>
    private static readonly Regex ShortToken = new("^[A-Za-z0-9_-]{8}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex LongUrlSafeToken = new("^[A-Za-z0-9_]{9,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex UuidHyphen = new("^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex UuidBare = new("^[0-9a-fA-F]{32}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex ChromeCopySuffix = new(@"^(.+) \((\d+)\)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex FirefoxCopySuffix = new(@"^(.+)-(\d+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsValid(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var value = token.Trim();
        return ShortToken.IsMatch(value)
            || LongUrlSafeToken.IsMatch(value)
            || UuidHyphen.IsMatch(value)
            || UuidBare.IsMatch(value);
    }

    public static bool TryValidate(string? raw, out string token)
    {
        // Null becomes an empty string, which IsValid rejects.
        token = (raw ?? "").Trim();
        return IsValid(token);
    }

    /// <summary>
    /// Extract from downloaded filename: BrasaRix-Setup-[token].exe (browser copy suffixes tolerated).
    /// </summary>
    public static bool TryFromFilename(string? path, out string token)
    {
        token = "";
        if (!TryExtractFilenameInner(path, out var inner))
        {
            return false;
        }
        return TryParseFilenameToken(inner, out token);
    }

    private static bool TryExtractFilenameInner(string? path, out string inner)
    {
        inner = "";
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        // Only the file name is checked, case-insensitively, e.g.
        // "C:\dl\BrasaRix-Setup-abcd1234.exe" gives inner "abcd1234". The trailing 4 removed is
        // ".exe".
        var name = Path.GetFileName(path.Trim());
        if (!name.StartsWith(FilenamePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        inner = name.Substring(FilenamePrefix.Length, name.Length - FilenamePrefix.Length - 4);
        return true;
    }

    private static bool TryParseFilenameToken(string? inner, out string token)
    {
        var stripped = (inner ?? "").Trim();
        if (TryValidate(stripped, out token))
        {
            return true;
        }

        // Repeated Chrome duplicates: "Name (1).exe", "Name (2).exe", …
        while (ChromeCopySuffix.Match(stripped) is { Success: true } chrome)
        {
            // Each pass drops one trailing " (n)", so "abcd1234 (1) (2)" is tried as "abcd1234
            // (1)" and then as "abcd1234".
            stripped = chrome.Groups[1].Value.Trim();
            if (TryValidate(stripped, out token))
            {
                return true;
            }
        }

        // Firefox: "Name-1.exe"
        if (FirefoxCopySuffix.Match(stripped) is { Success: true } firefox
            && TryValidate(firefox.Groups[1].Value, out token))
        {
            return true;
        }

        token = "";
        return false;
    }

    /// <summary>
    /// Resolve install token: CLI paste first, then downloaded filename.
    /// </summary>
    public static bool TryResolve(string[] args, string processPath, out string token, out string errorCode)
    {
        return TryResolveWithSource(args, processPath, out token, out _, out errorCode);
    }

    /// <summary>
    /// source is "cli", "filename", or "missing" (safe to log).
    /// </summary>
    public static bool TryResolveWithSource(
        string[] args,
        string processPath,
        out string token,
        out string source,
        out string errorCode)
    {
        var options = CliParser.Parse(args);
        // A non-blank CLI token decides the result on its own: an invalid one fails with
        // TokenInvalid and the file name is not tried.
        if (!string.IsNullOrWhiteSpace(options.Token))
        {
            if (TryValidate(options.Token, out token))
            {
                source = InstallContextSource.Cli;
                errorCode = "";
                return true;
            }
            token = "";
            source = InstallContextSource.Cli;
            errorCode = ErrorCodes.TokenInvalid;
            return false;
        }
        if (TryFromFilename(processPath, out token))
        {
            source = InstallContextSource.Filename;
            errorCode = "";
            return true;
        }
        token = "";
        source = InstallContextSource.Missing;
        // A file name with the setup prefix and .exe suffix but no valid token reports
        // TokenInvalid, and any other name reports TokenMissing; source stays Missing in both
        // cases.
        errorCode = TryExtractFilenameInner(processPath, out _) ? ErrorCodes.TokenInvalid : ErrorCodes.TokenMissing;
        return false;
    }

    public static string TruncateForLog(string? token)
    {
        var value = (token ?? "").Trim();
        // Keeps only the first four characters, e.g. "abcd1234" becomes "abcd****"; four or fewer
        // characters, null included, give just "****".
        if (value.Length <= 4)
        {
            return "****";
        }
        return value[..4] + "****";
    }
}
