using System;

namespace MidaZa.Core;

/// <summary>
/// Variante silencieuse hors ligne: un setup silencieux sans token ne peut pas verifier de jeton.
/// Le jeton resolu vaut alors <see cref="OfflineDeferred"/> et le pairage utilisateur est differe.
/// </summary>
public static class DeferPairing
{
    public const string OfflineDeferred = "OFFLINE-DEFERRED";

    /// <summary>
    /// Vrai seulement pour un setup silencieux avec --defer-user-pairing, hors desinstallation et
    /// hors pair seul, dont le jeton resolu est <see cref="OfflineDeferred"/>.
    /// </summary>
    public static bool IsActive(CliOptions opts, string? resolvedToken)
    {
        // Every condition must hold; uninstall or pair-only runs never defer, even with the
        // offline token.
        if (!opts.Quiet || !opts.DeferUserPairing || opts.Uninstall || opts.PairOnly) return false;
        // Ordinal, so a differently cased token does not activate deferral, although IsRealToken
        // rejects it in any casing.
        return string.Equals(resolvedToken, OfflineDeferred, StringComparison.Ordinal);
    }

}

/// <summary>
/// Issue d'un pair explicite: succes, jeton, code d'erreur et detail.
/// </summary>
public readonly record struct PairingOutcome(
    bool Ok,
    string? Token,
    string? ErrorCode,
    string? Detail);
