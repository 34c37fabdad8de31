/*
 * Reports whether the zip bundle is embedded in the executing assembly and unpacks it into a
 * directory. ExtractTo recreates each entry's relative folders under the destination and
 * overwrites existing files. It throws InvalidOperationException when the resource is absent, so
 * callers can check IsEmbedded first.
 */
using System.IO.Compression;
using System.Reflection;

namespace MidaZa;

/// <summary>
/// Offline install bundle, embedded as a manifest resource
/// (MidaZa.OfflinePayload.bundle.zip).
/// </summary>
internal static class OfflinePayload
{
    public const string BundleResourceName = "MidaZa.OfflinePayload.bundle.zip";

    public static bool IsEmbedded()
    {
        var names = Assembly.GetExecutingAssembly().GetManifestResourceNames();
        // Ordinal comparison: the resource name must match exactly, including case.
        return names.Any(n => string.Equals(n, BundleResourceName, StringComparison.Ordinal));
    }

    /// <summary>Extracts the bundle under <paramref name="destDir"/> and returns it.</summary>
    public static string ExtractTo(string destDir)
    {
        Directory.CreateDirectory(destDir);
        using var stream = Assembly.GetExecutingAssembly()
                               .GetManifestResourceStream(BundleResourceName)
                           ?? throw new InvalidOperationException("offline payload bundle not embedded");
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            // Zip directory entries have an empty Name (the part after the last slash), and
            // folders are created from file paths anyway.
            if (string.IsNullOrEmpty(entry.Name)) continue; // directory
            // Zip paths use '/'; for example, an entry "bin/app.dll" becomes destDir\bin\app.dll
            // on Windows.
            var full = Path.Combine(destDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
            // Parent folders are created per file because an archive need not contain explicit
            // directory entries.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            entry.ExtractToFile(full, overwrite: true);
        }

        return destDir;
    }
}
