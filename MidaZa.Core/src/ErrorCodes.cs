/*
 * Holds the failure codes as string constants; UserUx.ForError switches on these exact values to
 * choose the screen shown to the user, and several codes share one screen.
 */
namespace MidaZa.Core;

public static class ErrorCodes
{
    public const string TokenMissing = "TOKEN_MISSING";
    public const string TokenInvalid = "TOKEN_INVALID";
    public const string HostDenied = "HOST_DENIED";
    public const string DownloadFailed = "DOWNLOAD_FAILED";
    public const string HashMismatch = "HASH_MISMATCH";
    public const string ElevationDenied = "ELEVATION_DENIED";
    public const string InstallScriptFailed = "INSTALL_SCRIPT_FAILED";
    public const string ServiceNotRunning = "SERVICE_NOT_RUNNING";
    /// <summary>
    /// DiskFull has no case in UserUx.ForError, so it shows the generic failure screen.
    /// </summary>
    public const string DiskFull = "DISK_FULL";
    public const string NetworkError = "NETWORK_ERROR";
    public const string ServerUnavailable = "SERVER_UNAVAILABLE";
    /// <summary>
    /// The only code ForError maps to an AlreadyInProgress screen rather than a failure.
    /// </summary>
    public const string InstallAlreadyRunning = "INSTALL_ALREADY_RUNNING";

    /// <summary>Pairing did not complete.</summary>
    public const string PairingFailed = "PAIRING_FAILED";

    /// <summary>The pairing session expired.</summary>
    public const string PairingExpired = "PAIRING_EXPIRED";

    /// <summary>The pairing request was denied.</summary>
    public const string PairingDenied = "PAIRING_DENIED";

    /// <summary>The token handoff timed out.</summary>
    public const string HandoffTimeout = "HANDOFF_TIMEOUT";
}
