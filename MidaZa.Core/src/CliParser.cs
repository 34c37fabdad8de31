/*
 * Turns command-line arguments into a CliOptions record in a single left-to-right pass, matching
 * flags without regard to case. A token comes from --token, --token=, or the first bare argument
 * seen while no token is set. The base URL starts at InstallUrls.DefaultBaseUrl and is always
 * passed through NormalizeBaseUrl. Unknown dash arguments are ignored.
 */
using System;

namespace MidaZa.Core;

public sealed record CliOptions(
    string? Token,
    string BaseUrl,
    bool Quiet = false,
    bool Uninstall = false,
    bool KeepLogs = false,
    bool DeferUserPairing = false,
    bool PairOnly = false,
    // Faux quand --base-url n'a pas ete fourni explicitement.
    bool BaseUrlExplicit = false
);

public static class CliParser
{
    public static CliOptions Parse(string[] args)
    {
        string? token = null;
        var baseUrl = InstallUrls.DefaultBaseUrl;
        var quiet = false;
        var uninstall = false;
        var keepLogs = false;
        var deferUserPairing = false;
        var pairOnly = false;
        var baseUrlExplicit = false;

        // A null args array is read as empty and gives all defaults.
        for (var index = 0; index < (args?.Length ?? 0); index++)
        {
            var arg = args![index];
            if (string.Equals(arg, "--token", StringComparison.OrdinalIgnoreCase))
            {
                // A trailing --token with no value leaves the token as it was; a later --token
                // overrides an earlier one.
                if (index + 1 < args.Length) token = args[++index];
                continue;
            }
            if (arg.StartsWith("--token=", StringComparison.OrdinalIgnoreCase))
            {
                token = arg["--token=".Length..];
                continue;
            }
            if (string.Equals(arg, "--base-url", StringComparison.OrdinalIgnoreCase))
            {
                // A trailing --base-url still marks the URL as explicit, even though the default
                // is kept.
                if (index + 1 < args.Length) baseUrl = args[++index];
                baseUrlExplicit = true;
                continue;
            }
            if (arg.StartsWith("--base-url=", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = arg["--base-url=".Length..];
                baseUrlExplicit = true;
                continue;
            }
            if (string.Equals(arg, "--quiet", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, "/quiet", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, "/S", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, "-q", StringComparison.OrdinalIgnoreCase))
            {
                quiet = true;
                continue;
            }
            if (string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, "/uninstall", StringComparison.OrdinalIgnoreCase))
            {
                uninstall = true;
                continue;
            }
            if (string.Equals(arg, "--keep-logs", StringComparison.OrdinalIgnoreCase))
            {
                keepLogs = true;
                continue;
            }
            if (string.Equals(arg, "--defer-user-pairing", StringComparison.OrdinalIgnoreCase))
            {
                deferUserPairing = true;
                continue;
            }
            if (string.Equals(arg, "--pair-only", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, "--resume", StringComparison.OrdinalIgnoreCase))
            {
                pairOnly = true;
                continue;
            }
            // A bare argument is taken only while no token is set: "abc --token xyz" ends with
            // xyz, but "--token xyz abc" keeps xyz.
            if (!arg.StartsWith("-", StringComparison.Ordinal) && token is null)
            {
                token = arg;
            }
        }

        // The default URL is normalized too, so BaseUrl is always in normalized form.
        return new CliOptions(
            Token: token,
            BaseUrl: InstallUrls.NormalizeBaseUrl(baseUrl),
            Quiet: quiet,
            Uninstall: uninstall,
            KeepLogs: keepLogs,
            DeferUserPairing: deferUserPairing,
            PairOnly: pairOnly,
            BaseUrlExplicit: baseUrlExplicit);
    }
}
