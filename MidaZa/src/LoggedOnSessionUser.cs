using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MidaZa;

/// <summary>
/// Resolves the SID of the user logged on to the current (or active console)
/// session via the Win32 session APIs; any failure yields null.
/// </summary>
internal static class LoggedOnSessionUser
{
    /// <summary>
    /// Info-class selectors passed to WTSQuerySessionInformation; they choose whether QueryString
    /// returns the session's user name or its domain name.
    /// </summary>
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(
        nint server,
        int sessionId,
        int infoClass,
        out nint buffer,
        out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupAccountName(
        string? system,
        string account,
        byte[] sid,
        ref int sidSize,
        [Out] char[] referencedDomain,
        ref int domainSize,
        out int use);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertSidToStringSid(byte[] sid, out nint stringSid);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    public static string? TrySid()
    {
        // Session 0 is the non-interactive services session, so a process running there (for
        // example as a service) falls back to the console session instead.
        var sessionId = Process.GetCurrentProcess().SessionId;
        if (sessionId <= 0)
            sessionId = (int)WTSGetActiveConsoleSessionId();
        // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no console session is attached;
        // cast to int that is -1, which this check rejects along with session 0.
        if (sessionId <= 0)
            return null;

        var userName = QueryString(sessionId, WtsUserName);
        var domain = QueryString(sessionId, WtsDomainName);
        if (string.IsNullOrWhiteSpace(userName))
            return null;

        var account = string.IsNullOrWhiteSpace(domain) ? userName : domain + "\\" + userName;
        return LookupSid(account);
    }

    private static string? LookupSid(string account)
    {
        // Fixed buffers: sidSize and domainSize pass their capacities in, and a lookup that needs
        // more space makes the call fail, which ends in null.
        var sid = new byte[184];
        var sidSize = sid.Length;
        var domain = new char[256];
        var domainSize = domain.Length;
        if (!LookupAccountName(null, account, sid, ref sidSize, domain, ref domainSize, out _))
            return null;

        // ConvertSidToStringSid allocates the string with LocalAlloc, so it must be released with
        // LocalFree after it is copied into a managed string.
        if (!ConvertSidToStringSid(sid, out var stringPtr) || stringPtr == IntPtr.Zero)
            return null;

        try
        {
            return Marshal.PtrToStringUni(stringPtr);
        }
        finally
        {
            LocalFree(stringPtr);
        }
    }

    private static string? QueryString(int sessionId, int infoClass)
    {
        // The WTS buffer belongs to the API and must go back through WTSFreeMemory, even when
        // reading it throws.
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
            return null;

        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }
}
