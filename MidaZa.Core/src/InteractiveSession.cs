namespace MidaZa.Core;

/// <summary>
/// Pure rules for whether an interactive Windows session may open a browser or keep waiting.
/// </summary>
public readonly record struct InteractiveSession(int SessionId, bool Active, bool Locked);

public static class InteractiveSessionRules
{
    /// <summary>Session 0 (services) is not interactive for human browsing.</summary>
    public static bool AllowsBrowser(InteractiveSession session)
    {
        // Session 0 and negative ids never allow a browser.
        if (session.SessionId <= 0)
        {
            return false;
        }

        return session.Active && !session.Locked;
    }
}
