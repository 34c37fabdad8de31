/*
 * Builds every fixed path the installer and pairing code share, all rooted at the machine-wide
 * application data folder under BrasaRix. Each method recombines from InstallDirectory on every
 * call, and none of them creates or checks anything on disk.
 */
namespace MidaZa.Core;

public static class BrasaRixPaths
{
    public static string InstallDirectory()
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(common, "BrasaRix");
    }

    public static string DataDirectory() => Path.Combine(InstallDirectory(), "data");

    public static string ContextPath() => Path.Combine(DataDirectory(), "bootstrap_context.json");

    public static string OwnerPath() => Path.Combine(InstallDirectory(), "pairing-owner.sid");

    public static string PairingStateDirectory() =>
        Path.Combine(InstallDirectory(), "pairing-state");

    public static string AttemptPath() => Path.Combine(PairingStateDirectory(), "attempt.txt");

    public static string PairExePath() => Path.Combine(InstallDirectory(), "BrasaRix-Pair.exe");
}
