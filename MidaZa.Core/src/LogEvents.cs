namespace MidaZa.Core;

/// <summary>
/// These are event names written to log lines. Renaming one changes what existing log parsing will
/// match.
/// </summary>
public static class LogEvents
{
    public const string InstallerStarted = "installer_started";
    public const string TokenDetected = "token_detected";
    public const string TokenSource = "token_source";
    public const string BootstrapDownloadStarted = "bootstrap_download_started";
    public const string BootstrapDownloadCompleted = "bootstrap_download_completed";
    public const string PowershellStarted = "powershell_started";
    public const string PowershellExitCode = "powershell_exit_code";
    public const string ServiceStatus = "service_status";
    public const string InstallerCompleted = "installer_completed";
    public const string InstallerFailed = "installer_failed";
    public const string AlreadyInstalled = "already_installed";

    public const string HandoffStarted = "handoff_started";
    public const string HandoffSucceeded = "handoff_succeeded";
    public const string HandoffFailed = "handoff_failed";

    /// <summary>Browser-pairing device-code flow has been started.</summary>
    public const string PairingStarted = "pairing_started";

    /// <summary>The pairing request was approved.</summary>
    public const string PairingApproved = "pairing_approved";

    /// <summary>The approved pairing token was exchanged.</summary>
    public const string PairingExchangeSucceeded = "pairing_exchange_succeeded";

    /// <summary>The pairing exchange or handoff failed.</summary>
    public const string PairingExchangeFailed = "pairing_exchange_failed";

    /// <summary>
    /// The device-code flow is being abandoned for a fallback.
    /// </summary>
    public const string DeviceCodeFallback = "device_code_fallback";
}
