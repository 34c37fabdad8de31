/*
 * Reads a Windows session's connection state through the WTS API and returns it as an
 * InteractiveSession. Locked is always reported false, so only SessionId and Active carry probed
 * facts. A session id of 0 or below, or a failed query, is reported inactive.
 */
using System.Runtime.InteropServices;

namespace MidaZa.Core;

/// <summary>
/// WTS session facts for interactive install branching (not foreground SYSTEM spam).
/// </summary>
public static class InteractiveSessionProbe
{
    private const int WtsConnectState = 8;
    private const int WtsActive = 0;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(
        IntPtr server,
        int sessionId,
        int infoClass,
        out IntPtr buffer,
        out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    public static InteractiveSession Query(int sessionId)
    {
        // Session 0 and negative ids skip the native call; InteractiveSessionRules rejects them as
        // well.
        if (sessionId <= 0)
        {
            return new InteractiveSession(sessionId, false, false);
        }

        if (!WTSQuerySessionInformation(
                IntPtr.Zero,
                sessionId,
                WtsConnectState,
                out var buffer,
                out _))
        {
            return new InteractiveSession(sessionId, false, false);
        }

        try
        {
            // The buffer holds the connect state as a 32-bit value, and only the active state (0)
            // counts as active.
            var connectState = Marshal.ReadInt32(buffer);
            var active = connectState == WtsActive;
            return new InteractiveSession(sessionId, active, false);
        }
        finally
        {
            // WTS allocates the buffer, so it is freed in finally even if reading it throws.
            WTSFreeMemory(buffer);
        }
    }
}
