/*
 * Normalises the SID through PairingOwner.AccountSid and skips the grant when the result is empty
 * or the directory is absent. Otherwise it runs icacls.exe with no window, waits up to 8 seconds
 * and logs a failure event when the process did not start or exited non-zero. If icacls is still
 * running after the wait, reading ExitCode throws, and the catch logs the exception type.
 */
using System.Diagnostics;
using MidaZa.Core;

namespace MidaZa;

/// <summary>
/// Grants the paired owner Modify on the data directory tree (inherited by
/// subfolders and files). Best-effort; logs on failure.
/// </summary>
internal static class OwnerDataAccess
{
    public static void TryGrant(string dataDirectory, string sid)
    {
        var account = PairingOwner.AccountSid(sid);
        if (account.Length == 0 || string.IsNullOrWhiteSpace(dataDirectory)
            || !Directory.Exists(dataDirectory))
            return;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "icacls.exe",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList quotes each argument separately, so a directory path containing spaces
            // still reaches icacls as a single argument.
            psi.ArgumentList.Add(dataDirectory);
            psi.ArgumentList.Add("/grant");
            // The leading * tells icacls the name is a SID; a SID S gives "*S:(OI)(CI)M", which
            // grants Modify to files and subfolders through inheritance.
            psi.ArgumentList.Add($"*{account}:(OI)(CI)M");
            using var p = Process.Start(psi);
            p?.WaitForExit(8000);
            if (p is null || p.ExitCode != 0)
                BootstrapperLog.WriteEvent(LogEvents.InstallerFailed, null, "pair_owner_data_acl");
        }
        catch (Exception ex)
        {
            BootstrapperLog.WriteEvent(LogEvents.InstallerFailed, null, $"pair_owner_data_acl {ex.GetType().Name}");
        }
    }
}
