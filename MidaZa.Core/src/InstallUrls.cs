/*
 * Builds install endpoint URLs from a base URL, falling back to a default read from assembly
 * metadata when the base is blank. DefaultBaseUrl is set in the static initializer, so a missing
 * metadata key surfaces as a TypeInitializationException on first use of the class.
 */
using System.Reflection;

namespace MidaZa.Core;

/// <summary>
/// Builds install HTTP URLs. Base default is compile-time (no environment variables).
/// </summary>
public static class InstallUrls
{
    /// <summary>Default app host, read from the assembly metadata.</summary>
    public static readonly string DefaultBaseUrl = ReadCompiledDefault();

    private static string ReadCompiledDefault()
    {
        foreach (var attr in typeof(InstallUrls).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (attr.Key == "BrasaRixDefaultBaseUrl" && !string.IsNullOrWhiteSpace(attr.Value))
            {
                return attr.Value.Trim().TrimEnd('/');
            }
        }

        throw new InvalidOperationException(
            "BrasaRixDefaultBaseUrl was not compiled into this assembly.");
    }

    public static string NormalizeBaseUrl(string? raw)
    {
        var trimmed = (raw ?? "").Trim().TrimEnd('/');
        return string.IsNullOrEmpty(trimmed) ? DefaultBaseUrl : trimmed;
    }

    /// <summary>
    /// The token is appended unescaped, so it must already be URL-safe.
    /// </summary>
    public static string Bootstrap(string baseUrl, string token)
    {
        return NormalizeBaseUrl(baseUrl) + "/install/" + token;
    }

    public static string BootstrapMeta(string baseUrl, string token)
    {
        return NormalizeBaseUrl(baseUrl) + "/install/" + token + "/bootstrap-meta";
    }

    public static string InstallerStarted(string baseUrl, string token)
    {
        return NormalizeBaseUrl(baseUrl) + "/install/" + token + "/installer-started";
    }
}
