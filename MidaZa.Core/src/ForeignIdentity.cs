namespace MidaZa.Core;

/// <summary>
/// Whether bootstrap-meta refers to another interactive user on the same PC.
/// </summary>
public static class ForeignIdentity
{
    /// <summary>
    /// Recorded pair_owner must match the interactive session user. A different
    /// SID is another account's install — never treat that as
    /// "this user already paired".
    /// </summary>
    public static bool ShouldReset(bool defer, string? recordedOwner, string? sessionUser)
    {
        // Without defer, an owner mismatch never causes a reset.
        if (!defer)
        {
            return false;
        }

        var owner = PairingOwner.AccountSid(recordedOwner);
        var session = PairingOwner.AccountSid(sessionUser);
        if (owner.Length == 0 || session.Length == 0)
        {
            // Missing or unusable identity: never reset on that alone.
            return false;
        }

        // Both SIDs are already upper-cased by Normalize, so an ordinal compare is exact.
        return !string.Equals(owner, session, StringComparison.Ordinal);
    }
}
