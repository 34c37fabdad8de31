/*
 * Registers the setup program in the Windows uninstall list, under the 64-bit machine registry
 * view. Install first copies the running executable into a folder named after KeyName in the
 * common application data folder, unless it already runs from there. It then builds the uninstall
 * entry with BuildValues, using the copy's full path, and writes that entry with
 * WriteUninstallKey. Install and Remove both end by deleting any same-named entry under
 * WOW6432Node, so the program is listed at most once. ReadVersion supplies the version string that
 * callers pass to Install.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.Versioning;

namespace MidaZa.Core;

/// <summary>
/// Holds the values that WriteUninstallKey stores one by one under the uninstall key; NoModify and
/// NoRepair are written as DWORDs and the rest as strings.
/// </summary>
public sealed class ArpValues
{
    public required string DisplayName { get; init; }
    public required string DisplayVersion { get; init; }
    public required string Publisher { get; init; }
    public required string InstallLocation { get; init; }
    public required string DisplayIcon { get; init; }
    public required string UninstallString { get; init; }
    public required string QuietUninstallString { get; init; }
    public required int NoModify { get; init; }
    public required int NoRepair { get; init; }
    public required string UrlInfoAbout { get; init; }
    public required string HelpLink { get; init; }
    public required string InstallDate { get; init; }
}

public static class ArpRegistration
{
    /// <summary>
    /// The same name serves as the uninstall subkey, the display name, the publisher and the
    /// install folder name.
    /// </summary>
    public const string KeyName = "BrasaRix";
    public const string SetupFileName = "BrasaRix-Setup.exe";
    /// <summary>
    /// Remove builds this same path from the parent Uninstall key plus KeyName, so both must name
    /// the same subkey.
    /// </summary>
    public const string UninstallSubKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BrasaRix";

    public static string InstallDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), KeyName);

    /// <summary>
    /// A null directory falls back to the common application data folder, giving for example
    /// ...\BrasaRix\BrasaRix-Setup.exe.
    /// </summary>
    public static string LocalSetupPath(string? installDirectory = null) =>
        Path.Combine(installDirectory ?? InstallDirectory(), SetupFileName);

    /// <summary>
    /// Version reelle de l'installeur. On prefere la metadonnee d'assemblage
    /// <c>MidaZaVersion</c> de l'assembly d'entree, puis de l'assembly de repli. Sans elle,
    /// on retombe sur Major.Minor.Build de l'assembly de repli ou de l'assembly courant.
    /// </summary>
    public static string ReadVersion(Assembly? fallback = null)
    {
        // The entry assembly is checked before the fallback; a null entry, such as when none is
        // given, is skipped.
        foreach (var assembly in new[] { Assembly.GetEntryAssembly(), fallback })
        {
            if (assembly is null) continue;
            var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(
                a => string.Equals(a.Key, "MidaZaVersion", StringComparison.Ordinal));
            // Metadata that is blank or whitespace does not count, so the loop moves on to the
            // next assembly or falls through to the numeric version.
            if (!string.IsNullOrWhiteSpace(metadata?.Value)) return metadata.Value.Trim();
        }

        // When neither assembly carries the metadata, the numeric version of the fallback is used,
        // or of this assembly if no fallback is given.
        var version = (fallback ?? Assembly.GetExecutingAssembly()).GetName().Version;
        if (version is null) return "0.0.0";
        return $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }

    public static ArpValues BuildValues(string version, string setupExePath, string installLocation, string installDate)
    {
        // Only the version and setup path are checked; installLocation and installDate are stored
        // as given.
        if (string.IsNullOrWhiteSpace(version)) throw new ArgumentException("setup version required", nameof(version));
        if (string.IsNullOrWhiteSpace(setupExePath)) throw new ArgumentException("setup path required", nameof(setupExePath));

        // Quoting keeps a path with spaces as one argument, e.g.
        // "C:\ProgramData\BrasaRix\BrasaRix-Setup.exe" --uninstall.
        var quoted = "\"" + setupExePath + "\"";
        return new ArpValues
        {
            DisplayName = KeyName,
            DisplayVersion = version.Trim(),
            Publisher = KeyName,
            InstallLocation = installLocation,
            DisplayIcon = setupExePath,
            UninstallString = quoted + " --uninstall",
            QuietUninstallString = quoted + " --uninstall --quiet",
            NoModify = 1,
            NoRepair = 1,
            UrlInfoAbout = "https://vendor.example/",
            HelpLink = "https://vendor.example/",
            InstallDate = installDate
        };
    }

    [SupportedOSPlatform("windows")]
    public static void Install(string processPath, string version)
    {
        // Fails before any folder or registry change is made, so a missing executable leaves the
        // machine untouched.
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
            throw new InvalidOperationException("setup exe missing");

        var installDirectory = InstallDirectory();
        Directory.CreateDirectory(installDirectory);

        var localSetup = LocalSetupPath(installDirectory);
        var full = Path.GetFullPath(processPath);
        // Full paths are compared case-insensitively because a copy is needed only when running
        // from elsewhere, and copying the local setup onto itself would fail.
        if (!string.Equals(full, Path.GetFullPath(localSetup), StringComparison.OrdinalIgnoreCase))
            File.Copy(full, localSetup, overwrite: true);

        // The uninstall strings point at the local copy, not the original process path, so
        // uninstall still works after the original file is gone; InstallDate is the local date as
        // eight digits, year, month, day.
        WriteUninstallKey(BuildValues(version, Path.GetFullPath(localSetup), installDirectory, DateTime.Now.ToString("yyyyMMdd")));
        // Runs after the 64-bit entry is written, so a leftover 32-bit-view entry with the same
        // name is not shown beside it.
        RemoveWowNode();
    }

    [SupportedOSPlatform("windows")]
    public static void Remove()
    {
        // The 64-bit view is requested explicitly so that a 32-bit process writes the native key
        // rather than being redirected to WOW6432Node.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var uninstall = hklm.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", writable: true);
        // A missing parent key gives null and a missing subkey is ignored, so repeated removal
        // does nothing further.
        uninstall?.DeleteSubKeyTree(KeyName, throwOnMissingSubKey: false);
        RemoveWowNode();
    }

    [SupportedOSPlatform("windows")]
    private static void WriteUninstallKey(ArpValues values)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // CreateSubKey also opens an existing key, so a reinstall overwrites each value in place.
        using var key = hklm.CreateSubKey(UninstallSubKey, writable: true)
                        ?? throw new InvalidOperationException("uninstall key not created");

        key.SetValue("DisplayName", values.DisplayName, RegistryValueKind.String);
        key.SetValue("DisplayVersion", values.DisplayVersion, RegistryValueKind.String);
        key.SetValue("Publisher", values.Publisher, RegistryValueKind.String);
        key.SetValue("InstallLocation", values.InstallLocation, RegistryValueKind.String);
        key.SetValue("DisplayIcon", values.DisplayIcon, RegistryValueKind.String);
        key.SetValue("UninstallString", values.UninstallString, RegistryValueKind.String);
        key.SetValue("QuietUninstallString", values.QuietUninstallString, RegistryValueKind.String);
        key.SetValue("NoModify", values.NoModify, RegistryValueKind.DWord);
        key.SetValue("NoRepair", values.NoRepair, RegistryValueKind.DWord);
        key.SetValue("URLInfoAbout", values.UrlInfoAbout, RegistryValueKind.String);
        key.SetValue("HelpLink", values.HelpLink, RegistryValueKind.String);
        key.SetValue("InstallDate", values.InstallDate, RegistryValueKind.String);
    }

    [SupportedOSPlatform("windows")]
    private static void RemoveWowNode()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var wow = hklm.OpenSubKey("Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", writable: true);
        wow?.DeleteSubKeyTree(KeyName, throwOnMissingSubKey: false);
    }
}
