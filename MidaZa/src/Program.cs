using System.Windows.Forms;
using MidaZa.Core;

namespace MidaZa;

/// <summary>
/// Start of the setup. Uninstall and the pairing resume run without the setup mutex; an install,
/// silent or in the window, holds it so a second setup only reports that one is running.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The setup's own file, which carries the token in its name. Under Mono the process path is
    /// the runtime, so the program's assembly gives it.
    /// </summary>
    internal static string SetupPath => typeof(Program).Assembly.Location;

    [STAThread]
    internal static int Main(string[] args)
    {
        var options = CliParser.Parse(args);
        if (options.Uninstall)
            return Uninstall(options.KeepLogs);
        if (options.PairOnly)
            return WindowsPairingHost.RunAsync(options.BaseUrl, options.BaseUrlExplicit, CancellationToken.None)
                .GetAwaiter().GetResult();

        using var mutex = new Mutex(true, SetupSingleton.MutexName, out var owned);
        try
        {
            if (options.Quiet)
                return owned ? RunQuiet(args, options) : QuietExitCodes.AlreadyRunning;

            Application.EnableVisualStyles();
            Application.Run(owned ? new MainForm(args, SetupPath) : MainForm.AlreadyRunning());
            return QuietExitCodes.Success;
        }
        finally
        {
            if (owned)
                mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Silent install: no window, and always an exit code from QuietExitCodes.
    /// </summary>
    private static int RunQuiet(string[] args, CliOptions options)
    {
        if (!TokenParser.TryResolveWithSource(args, SetupPath, out var token, out var source, out var tokenError))
        {
            // An unattended deployment with deferred user pairing has no token to check.
            if (tokenError != ErrorCodes.TokenMissing || !options.DeferUserPairing)
                return QuietExitCodes.FromErrorCode(tokenError);
            token = DeferPairing.OfflineDeferred;
        }

        BootstrapperLog.WriteEvent(LogEvents.TokenSource, null, source);
        if (!HostAllowlist.TryValidate(options.BaseUrl, out _, out var hostError) || hostError.Length > 0)
            return QuietExitCodes.FromErrorCode(ErrorCodes.HostDenied);

        try
        {
            return new InstallRunner()
                .RunAsync(token, options.BaseUrl, null, CancellationToken.None, true, DeferPairing.IsActive(options, token))
                .GetAwaiter().GetResult();
        }
        catch (BootstrapperException ex)
        {
            BootstrapperLog.WriteEvent(LogEvents.InstallerFailed, token, ex.ErrorCode + " " + ex.Message);
            return QuietExitCodes.FromErrorCode(ex.ErrorCode);
        }
        catch (Exception ex)
        {
            BootstrapperLog.WriteEvent(LogEvents.InstallerFailed, token, ex.GetType().Name);
            return DiskFull.Is(ex) ? QuietExitCodes.DiskFull : QuietExitCodes.FromErrorCode("");
        }
    }

    /// <summary>
    /// Removes what the setup put in place: the agent service, the resume task, the programs-list
    /// entry and the files under the BrasaRix folder (logs/ kept on request). A file in use, such
    /// as the running setup, stays.
    /// </summary>
    private static int Uninstall(bool keepLogs)
    {
        InstallRunner.RunTool("sc.exe", "stop", ServiceProbe.AgentServiceName);
        InstallRunner.RunTool("sc.exe", "delete", ServiceProbe.AgentServiceName);
        ResumeTaskControl.TryDelete();
        ArpRegistration.Remove();

        var root = BrasaRixPaths.InstallDirectory();
        var logs = Path.Combine(root, "logs");
        if (!Directory.Exists(root))
            return QuietExitCodes.Success;
        foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            if (keepLogs && file.StartsWith(logs + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;
            try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // Deepest folders first, so each is empty when its turn comes; a folder still holding a
        // file stays.
        foreach (var dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories)
                     .Append(root).OrderByDescending(d => d.Length))
        {
            try { Directory.Delete(dir); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        return QuietExitCodes.Success;
    }
}
