using System.Diagnostics;
using MidaZa.Core;

namespace MidaZa;

/// <summary>
/// Install without a token: browser pairing through DevicePairing, with the browser opened in
/// this process's session as the pairing host opens it, and the exchanged token returned.
/// </summary>
internal sealed class AssociationRunner
{
    public async Task<string> ResolveInstallTokenAsync(
        string baseUrl,
        IProgress<InstallProgress>? progress,
        CancellationToken ct)
    {
        var sessionId = Process.GetCurrentProcess().SessionId;
        using var http = DevicePairing.CreateHttp();
        // Same poll interval (ms) and timeout (minutes) as WindowsPairingHost.
        var result = await DevicePairing.RunAsync(
            http,
            baseUrl,
            url => UserSessionBrowser.TryLaunch(sessionId, url),
            message => progress?.Report(new InstallProgress(InstallPhase.Prepare, 10, message)),
            (evt, detail) => BootstrapperLog.WriteEvent(evt, null, detail),
            1500,
            15,
            ct).ConfigureAwait(false);
        if (!result.Ok || string.IsNullOrEmpty(result.Token))
            throw new BootstrapperException(result.ErrorCode ?? ErrorCodes.PairingFailed, result.Detail ?? "");
        return result.Token!;
    }
}
