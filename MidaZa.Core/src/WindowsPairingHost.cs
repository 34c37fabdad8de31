using System.Diagnostics;
using System.IO;

namespace MidaZa.Core;

/// <summary>
/// Shared-mode browser-pairing host. It runs in the user's interactive session,
/// carries the Base URL into the device-pairing flow and, once ownership is
/// verified, applies the approved token to the context file or hands it to the
/// tray over the named pipe. A second instance yields on a mutex, so a relaunch
/// while one is running is a silent no-op.
/// </summary>
/// <remarks>
/// Only a short event name is logged: the Base URL and pairing token are never
/// written to the log.
/// </remarks>
public static class WindowsPairingHost
{
    public const string MutexName = @"Global\BrasaRixPairing";

    /// <summary>
    /// Runs one pairing session. Always returns 0, for a completed session as well
    /// as for a skipped or failed one, so the caller never fails visibly.
    /// </summary>
    public static async Task<int> RunAsync(string baseUrl, bool baseUrlExplicit, CancellationToken cancellationToken)
    {
        // The Global namespace lets one mutex span all sessions. If it cannot be opened, the Local
        // namespace confines exclusivity to this session.
        Mutex mutex;
        try
        {
            mutex = new Mutex(false, MutexName);
        }
        catch (UnauthorizedAccessException)
        {
            mutex = new Mutex(false, @"Local\BrasaRixPairing");
        }

        using (mutex)
        {
            bool acquired;
            try
            {
                // A zero timeout means a second instance returns at once and never waits for the
                // first one.
                acquired = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still owned by this thread, so the run continues as if the
                // mutex had been acquired normally.
                acquired = true;
            }

            if (!acquired)
            {
                return 0;
            }

            try
            {
                // Runs to the end on this thread: only the thread that acquired a Mutex can release it.
                return RunHoldingMutexAsync(baseUrl, baseUrlExplicit, cancellationToken).GetAwaiter().GetResult();
            }
            finally
            {
                // ReleaseMutex throws ApplicationException if the mutex is not owned, and that is
                // ignored here so the finally block cannot replace the result.
                try
                {
                    mutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }
            }
        }
    }

    private static async Task<int> RunHoldingMutexAsync(string baseUrl, bool baseUrlExplicit, CancellationToken cancellationToken)
    {
        string contextPath = BrasaRixPaths.ContextPath();
        // If the context is already bound, there is nothing to pair. The resume task is removed so
        // it stops relaunching this host.
        if (BootstrapContextToken.IsBound(contextPath))
        {
            ResumeTaskControl.TryDelete();
            return 0;
        }

        var sessionId = Process.GetCurrentProcess().SessionId;
        // Without an interactive session that can show a browser, the host exits quietly. The
        // resume task is kept so a later logon can try again.
        if (!InteractiveSessionRules.AllowsBrowser(InteractiveSessionProbe.Query(sessionId)))
        {
            return 0;
        }

        var (exists, ownerUnreadable, owner) = ReadOwner();
        var ownerOutcome = PairingOwner.Decide(exists, ownerUnreadable, owner, CurrentSid());
        // Any owner outcome other than "pair_owner_ok" is logged and stops pairing, which includes
        // a missing SID or an unreadable owner file.
        if (ownerOutcome != PairingOwner.Ok)
        {
            NoteOwnerRefusal(ownerOutcome);
            return 0;
        }

        // One attempt per logon session, so a refused/expired code or a user
        // leaving the page open cannot re-open a browser on every sign-in.
        var attemptFile = BrasaRixPaths.AttemptPath();
        var attemptKey = PairingResume.AttemptKey(PairingResume.BootBucket(), sessionId);
        var priorAttempt = File.Exists(attemptFile) ? File.ReadAllText(attemptFile).Trim() : "";
        if (!PairingResume.MayOpen(priorAttempt, attemptKey))
        {
            return 0;
        }
        // The attempt key is written before the browser opens. A crash or cancel during the flow
        // therefore still uses up this session's attempt.
        Directory.CreateDirectory(BrasaRixPaths.PairingStateDirectory());
        File.WriteAllText(attemptFile, attemptKey);

        // Bootstrap may have written the bound credential just before relaunching us;
        // a valid binding pins its Base URL over whatever a stale arg carried.
        var pairingUrl = PairingBase.Resolve(
            baseUrlExplicit,
            baseUrl,
            BootstrapContextToken.ReadSite(contextPath));

        using var http = DevicePairing.CreateHttp();
        // The 1500 and 15 arguments are passed through to DevicePairing. Their meaning is defined
        // there.
        var result = await DevicePairing.RunAsync(
            http,
            pairingUrl,
            url => UserSessionBrowser.TryLaunch(sessionId, url),
            null,
            NoteEvent,
            1500,
            15,
            cancellationToken).ConfigureAwait(false);

        if (!result.Ok || string.IsNullOrEmpty(result.Token))
        {
            return 0;
        }

        // The token is applied to the context file first. The pipe to the tray is tried only if
        // that fails, and if both fail the failure is logged.
        if (!BootstrapContextToken.TryApply(contextPath, pairingUrl, result.Token) &&
            !PairingPipeClient.TrySend(result.Token))
        {
            NoteOwnerRefusal("pairing_handoff_failed");
            return 0;
        }

        ResumeTaskControl.TryDelete();
        return 0;
    }

    /// <summary>
    /// Reads the pairing owner file. A read failure collapses to
    /// (exists=true, unreadable) so the decision is always fail-closed.
    /// </summary>
    private static (bool Exists, bool OwnerUnreadable, string? Owner) ReadOwner()
    {
        var path = BrasaRixPaths.OwnerPath();
        if (!File.Exists(path))
        {
            return (false, false, null);
        }

        try
        {
            return (true, false, File.ReadAllText(path));
        }
        catch (Exception)
        {
            return (true, true, null);
        }
    }

    /// <summary>
    /// Records why pairing was refused or why the token handoff failed.
    /// </summary>
    private static void NoteOwnerRefusal(string reason)
    {
        NoteEvent(LogEvents.PairingExchangeFailed, reason);
    }

    /// <summary>
    /// Writes one short event line. Only the event name and a short reason are
    /// emitted, and the reason is redacted and clamped in case a caller passes free text.
    /// </summary>
    private static void NoteEvent(string evt, string? detail)
    {
        try
        {
            // A null detail becomes empty, so only the event name is written.
            var safe = detail ?? "";
            // A detail that mentions a token or credential is replaced entirely rather than partly
            // masked.
            if (safe.Contains("token", StringComparison.OrdinalIgnoreCase) ||
                safe.Contains("credential", StringComparison.OrdinalIgnoreCase))
            {
                safe = "redacted";
            }

            // Newlines are flattened so one event always stays on one log line. The 80-character
            // limit applies after trimming.
            safe = safe.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (safe.Length > 80)
            {
                safe = safe.Substring(0, 80);
            }

            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BrasaRix",
                "logs");
            Directory.CreateDirectory(dir);
            var line = DateTime.UtcNow.ToString("o") + " " + evt;
            if (safe.Length > 0)
            {
                line += " " + safe;
            }

            File.AppendAllText(Path.Combine(dir, "bootstrapper.log"), line + Environment.NewLine);
        }
        catch (Exception)
        {
            // Logging is best-effort and must never break the pairing flow.
        }
    }

    private static string? CurrentSid()
    {
        try
        {
            // Null is returned when the user SID is unavailable, and the owner decision then
            // receives null.
            return System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
