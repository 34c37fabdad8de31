namespace MidaZa.Core;

/// <summary>
/// Release truth: agent ARP present, ProductVersion matches bundle, service Running.
/// </summary>
public readonly record struct InstallFacts(
    bool AgentPresent,
    bool ServiceRunning,
    string? ArpVersion);

public static class InstallReadiness
{
    /// <returns>0 = ready, 30 = VERIFY, 40 = START.</returns>
    public static int ExitCode(InstallFacts facts, string expectedVersion)
    {
        // An empty expected version can never match, so it always yields 30.
        var expected = (expectedVersion ?? "").Trim();
        var arp = (facts.ArpVersion ?? "").Trim();
        if (!facts.AgentPresent
            || expected.Length == 0
            || !string.Equals(arp, expected, StringComparison.Ordinal))
        {
            return QuietExitCodes.InstallFail;
        }

        // The service state is checked only after presence and version pass, so 40 always implies
        // the version matched.
        if (!facts.ServiceRunning)
        {
            return QuietExitCodes.ServiceFail;
        }

        return QuietExitCodes.Success;
    }
}
