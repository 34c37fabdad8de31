using System.Diagnostics;

namespace MidaZa.Core;

/// <summary>
/// Environment.TickCount64 for net48: milliseconds since boot, read from the monotonic
/// high-resolution counter, which does not wrap after 24.9 days as Environment.TickCount does.
/// </summary>
internal static class EnvironmentTickCount
{
    extension(Environment)
    {
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }
}
