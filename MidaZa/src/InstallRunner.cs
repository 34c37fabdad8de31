using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using MidaZa.Core;

namespace MidaZa;

/// <summary>
/// One install run: the agent's install script, checked against its SHA-256 (or taken from the
/// offline bundle when user pairing is deferred), the token handed to the agent's context, the
/// script run, the setup registered in the programs list, then readiness judged.
/// Every failure is a BootstrapperException carrying an ErrorCodes value.
/// </summary>
internal sealed class InstallRunner
{
    /// <summary>Name of the install script, as served and as held in the offline bundle.</summary>
    private const string ScriptName = "install.ps1";

    /// <returns>
    /// QuietExitCodes.Success, or QuietExitCodes.PairingDeferred once a deferred user pairing is
    /// armed.
    /// </returns>
    public async Task<int> RunAsync(
        string token,
        string baseUrl,
        IProgress<InstallProgress>? progress,
        CancellationToken ct,
        bool silent,
        bool deferPairing)
    {
        BootstrapperLog.WriteEvent(LogEvents.InstallerStarted, token, silent ? "quiet" : "window");
        progress?.Report(new InstallProgress(InstallPhase.Prepare, 5, ""));
        var work = Path.Combine(Path.GetTempPath(), "BrasaRix-Setup-" + Guid.NewGuid().ToString("N"));
        try
        {
            string script;
            if (deferPairing)
            {
                script = Path.Combine(OfflinePayload.ExtractTo(work), ScriptName);
            }
            else
            {
                script = await DownloadAsync(token, baseUrl, work, progress, ct).ConfigureAwait(false);
                HandOff(token, baseUrl);
            }

            ct.ThrowIfCancellationRequested();
            // From here on the window no longer cancels the run.
            progress?.Report(new InstallProgress(InstallPhase.Install, 50, ""));
            BootstrapperLog.WriteEvent(LogEvents.PowershellStarted, token, null);
            var (exitCode, _) = await Task.Run(() => RunTool(
                "powershell.exe", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script)).ConfigureAwait(false);
            BootstrapperLog.WriteEvent(LogEvents.PowershellExitCode, token, exitCode.ToString());
            if (exitCode != 0)
                throw new BootstrapperException(ErrorCodes.InstallScriptFailed, "exit=" + exitCode);
        }
        catch (Exception ex) when (DiskFull.Is(ex))
        {
            throw new BootstrapperException(ErrorCodes.DiskFull, ex.GetType().Name);
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch (Exception) { }
        }

        progress?.Report(new InstallProgress(InstallPhase.Service, 85, ""));
        RegisterAndVerify();
        if (deferPairing)
            return ArmDeferredPairing();
        BootstrapperLog.WriteEvent(LogEvents.InstallerCompleted, token, null);
        return QuietExitCodes.Success;
    }

    private static async Task<string> DownloadAsync(
        string token,
        string baseUrl,
        string work,
        IProgress<InstallProgress>? progress,
        CancellationToken ct)
    {
        progress?.Report(new InstallProgress(InstallPhase.Download, 15, ""));
        BootstrapperLog.WriteEvent(LogEvents.BootstrapDownloadStarted, token, null);
        using var http = DevicePairing.CreateHttp();
        using var meta = JsonDocument.Parse(await GetAsync(http, InstallUrls.BootstrapMeta(baseUrl, token), ct).ConfigureAwait(false));
        var sha256 = meta.RootElement.TryGetProperty("sha256", out var value) ? value.GetString() ?? "" : "";
        var content = await GetAsync(http, InstallUrls.Bootstrap(baseUrl, token), ct).ConfigureAwait(false);
        if (!Integrity.HashesEqual(sha256, content))
            throw new BootstrapperException(ErrorCodes.HashMismatch, "bootstrap_sha256");
        BootstrapperLog.WriteEvent(LogEvents.BootstrapDownloadCompleted, token, null);

        // The server is told the installer started; it has just served the script, so a failed
        // notice is only logged.
        try
        {
            using var notice = await http.PostAsync(InstallUrls.InstallerStarted(baseUrl, token), new StringContent(""), ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            BootstrapperLog.Write("installer_started notice failed " + ex.GetType().Name, token);
        }

        Directory.CreateDirectory(work);
        var script = Path.Combine(work, ScriptName);
        File.WriteAllBytes(script, content);
        return script;
    }

    /// <summary>
    /// A refused status maps through InstallHttpErrors; a transport failure or a request timeout
    /// is NETWORK_ERROR, while a cancellation of the run propagates.
    /// </summary>
    private static async Task<byte[]> GetAsync(HttpClient http, string url, CancellationToken ct)
    {
        try
        {
            using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
                throw new BootstrapperException(InstallHttpErrors.FromStatusCode(status), "status=" + status);
            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new BootstrapperException(ErrorCodes.NetworkError, ex.GetType().Name);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new BootstrapperException(ErrorCodes.NetworkError, "timeout");
        }
    }

    /// <summary>
    /// Hands the token to the agent through its context file. A context already bound to a real
    /// token keeps it, as BootstrapContextToken never replaces one: the PC is already installed.
    /// </summary>
    private static void HandOff(string token, string baseUrl)
    {
        BootstrapperLog.WriteEvent(LogEvents.HandoffStarted, token, null);
        var context = BrasaRixPaths.ContextPath();
        if (BootstrapContextToken.TryApply(context, baseUrl, token))
        {
            BootstrapperLog.WriteEvent(LogEvents.HandoffSucceeded, token, null);
            return;
        }

        if (BootstrapContextToken.IsBound(context))
        {
            BootstrapperLog.WriteEvent(LogEvents.AlreadyInstalled, token, null);
            return;
        }

        BootstrapperLog.WriteEvent(LogEvents.HandoffFailed, token, null);
        throw new BootstrapperException(ErrorCodes.HandoffTimeout, "context_not_written");
    }

    /// <summary>
    /// Registers the setup in the programs list, then judges the uninstall key, its version and
    /// the agent service as InstallReadiness does.
    /// </summary>
    private static void RegisterAndVerify()
    {
        var version = ArpRegistration.ReadVersion(typeof(InstallRunner).Assembly);
        ArpRegistration.Install(Program.SetupPath, version);

        var (_, query) = RunTool("sc.exe", "query", ServiceProbe.AgentServiceName);
        var running = ServiceProbe.IsRunning(query);
        BootstrapperLog.WriteEvent(LogEvents.ServiceStatus, null,
            running ? "running" : ServiceProbe.Exists(query) ? "stopped" : "absent");

        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(ArpRegistration.UninstallSubKey);
        var facts = new InstallFacts(key is not null, running, key?.GetValue("DisplayVersion") as string);
        switch (InstallReadiness.ExitCode(facts, version))
        {
            case QuietExitCodes.InstallFail:
                throw new BootstrapperException(ErrorCodes.InstallScriptFailed, "verify");
            case QuietExitCodes.ServiceFail:
                throw new BootstrapperException(ErrorCodes.ServiceNotRunning, "service");
        }
    }

    /// <summary>
    /// The deferred-pairing rules, in their order: another account's owner file is reset, so it
    /// never counts as this user's pairing; an identity already on the PC is kept; otherwise the
    /// pairing is armed for the session user, to resume at their logon.
    /// </summary>
    private static int ArmDeferredPairing()
    {
        var ownerPath = BrasaRixPaths.OwnerPath();
        var recordedOwner = File.Exists(ownerPath) ? File.ReadAllText(ownerPath) : null;
        // Without a recorded owner there is nothing to reset, so the session user is looked up
        // only against one, or to arm the pairing.
        string? sessionUser = null;
        var reset = recordedOwner is not null
            && ForeignIdentity.ShouldReset(true, recordedOwner, sessionUser = LoggedOnSessionUser.TrySid());
        if (reset)
        {
            File.Delete(ownerPath);
            BootstrapperLog.Write("pair_owner_reset", null);
        }

        var preserve = !reset && BoundReinstall.PreserveIdentity(
            true,
            BootstrapContextToken.IsBound(BrasaRixPaths.ContextPath()),
            AgentIdentity.Present(BrasaRixPaths.InstallDirectory()));
        if (!BoundReinstall.ArmPairing(true, preserve))
        {
            BootstrapperLog.WriteEvent(LogEvents.InstallerCompleted, null, BoundReinstall.CompletionDetail);
            return QuietExitCodes.Success;
        }

        var sid = sessionUser ?? LoggedOnSessionUser.TrySid() ?? "";
        PairingOwner.TryPersist(ownerPath, sid);
        OwnerDataAccess.TryGrant(BrasaRixPaths.DataDirectory(), sid);
        var pairExe = BrasaRixPaths.PairExePath();
        File.Copy(Program.SetupPath, pairExe, overwrite: true);
        var xmlPath = Path.Combine(Path.GetTempPath(), ResumeTaskSpec.TaskName + ".xml");
        File.WriteAllText(xmlPath, ResumeTaskSpec.BuildXml(pairExe, DateTimeOffset.UtcNow.AddMinutes(1), sid), Encoding.Unicode);
        var (exitCode, _) = RunTool("schtasks.exe", "/Create", "/TN", ResumeTaskSpec.TaskName, "/XML", xmlPath, "/F");
        File.Delete(xmlPath);
        BootstrapperLog.WriteEvent(LogEvents.InstallerCompleted, null, "pairing_deferred schtasks=" + exitCode);
        return QuietExitCodes.PairingDeferred;
    }

    /// <summary>Runs a Windows command without a window; returns its exit code and output.</summary>
    internal static (int ExitCode, string Output) RunTool(string fileName, params string[] arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        foreach (var argument in arguments)
            psi.ArgumentList.Add(argument);
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
