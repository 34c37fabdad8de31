/*
 * Reads the text output of a service query and decides, by substring matching only, whether the
 * agent service exists and whether it is running.
 */
namespace MidaZa.Core;

public static class ServiceProbe
{
    public const string AgentServiceName = "BrasaRix-Inside";

    public static bool Exists(string scQueryOutput)
    {
        if (string.IsNullOrWhiteSpace(scQueryOutput))
        {
            return false;
        }
        // Missing service: FAILED 1060 — treat as absent.
        if (scQueryOutput.Contains("1060", StringComparison.Ordinal)
            && scQueryOutput.Contains("FAILED", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Any other output counts as present if it mentions SERVICE_NAME or STATE, in any case.
        return scQueryOutput.Contains("SERVICE_NAME", StringComparison.OrdinalIgnoreCase)
            || scQueryOutput.Contains("STATE", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsRunning(string scQueryOutput)
    {
        // RUNNING anywhere in the text, in any case, counts as running; empty or whitespace output
        // does not.
        return !string.IsNullOrWhiteSpace(scQueryOutput)
            && scQueryOutput.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }
}
