/*
 * Maps the string error codes from ErrorCodes onto numeric process exit codes, so a silent run can
 * report its outcome through its exit status alone. Several error codes share one exit code, and
 * any code not matched, including an empty string, falls back to InstallFail.
 */
namespace MidaZa.Core;

public static class QuietExitCodes
{
    public const int Success = 0;
    public const int Elevation = 10;
    public const int Integrity = 20;
    public const int InstallFail = 30;
    public const int ServiceFail = 40;
    public const int PairingDeferred = 50;
    public const int DiskFull = 112;
    public const int AlreadyRunning = 1618;
    public const int Network = 12029;

    /// <summary>
    /// TokenMissing and every pairing failure collapse to PairingDeferred (50), and
    /// ErrorCodes.DownloadFailed, for example, yields Network (12029).
    /// </summary>
    public static int FromErrorCode(string errorCode) => errorCode switch
    {
        ErrorCodes.ElevationDenied => Elevation,
        ErrorCodes.HashMismatch => Integrity,
        ErrorCodes.ServiceNotRunning => ServiceFail,
        ErrorCodes.TokenMissing => PairingDeferred,
        ErrorCodes.PairingFailed or ErrorCodes.PairingDenied or ErrorCodes.PairingExpired or ErrorCodes.HandoffTimeout => PairingDeferred,
        ErrorCodes.DiskFull => DiskFull,
        ErrorCodes.InstallAlreadyRunning => AlreadyRunning,
        ErrorCodes.NetworkError or ErrorCodes.DownloadFailed or ErrorCodes.ServerUnavailable => Network,
        ErrorCodes.TokenInvalid or ErrorCodes.InstallScriptFailed or ErrorCodes.HostDenied => InstallFail,
        _ => InstallFail,
    };
}
