/*
 * Removes the scheduled pairing task, found by the shared ResumeTaskSpec.TaskName, through
 * schtasks.exe and ignores every failure.
 */
using System.Diagnostics;

namespace MidaZa.Core;

public static class ResumeTaskControl
{
    public static void TryDelete()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "schtasks.exe",
                Arguments = $"/Delete /TN \"{ResumeTaskSpec.TaskName}\" /F",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            // Waits at most five seconds and never reads the exit code, so a missing task or a
            // slow schtasks run still returns normally.
            p?.WaitForExit(5000);
        }
        catch
        {
        }
    }
}
