namespace MidaZa.Core;

/// <summary>
/// Predicat pur de la reinstallation d'une machine deja pairee.
///
///   <c>defer</c>           pairage utilisateur differe
///                          (<see cref="DeferPairing.IsActive"/>).
///   <c>contextBound</c>    le contexte de l'agent porte deja un vrai jeton
///                          (<see cref="BootstrapContextToken.IsBound"/>).
///   <c>agentPresent</c>    une identite agent est presente sur le disque
///                          (<see cref="AgentIdentity.Present"/>).
///
/// Quand le pairage est differe et qu'une identite existe deja, on la preserve plutot que
/// de reseeder un jeton.
/// </summary>
public static class BoundReinstall
{
    public const string CompletionDetail = "already_bound_reinstall";

    /// <summary>
    /// Without defer nothing is preserved, whatever is on disk; with defer, either a bound context
    /// or an identity file alone is enough, and pairing is then not armed.
    /// </summary>
    public static bool PreserveIdentity(bool defer, bool contextBound, bool agentIdentityPresent)
        => defer && (contextBound || agentIdentityPresent);

    /// <summary>
    /// Le pairage differe n'est arme que si l'identite existante n'est pas preservee.
    /// </summary>
    public static bool ArmPairing(bool defer, bool preserveIdentity)
        => defer && !preserveIdentity;
}
