/*
 * Opens a URL in the browser inside a given interactive session. It uses the caller's own token
 * when it can; otherwise it uses a primary token copied from that session's explorer process.
 * TryLaunch first asks InteractiveBrowserPlan for the executable and arguments and picks the path
 * with LaunchWithCurrentToken. On the token path it opens explorer's process and token, duplicates
 * the token, then tries CreateProcessWithTokenW and falls back to CreateProcessAsUser. Nested
 * finally blocks close every handle opened along the way in reverse order, and failures append
 * only a Win32 error number to the bootstrapper log.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MidaZa.Core;

/// <summary>
/// Launch the default browser in the signed-in user's session from SYSTEM (spawn explorer token).
/// </summary>
public static class UserSessionBrowser
{
    /// <summary>
    /// These access masks and flags are passed to the Win32 calls below; the token rights are
    /// combined when the explorer token is opened and duplicated.
    /// </summary>
    private const uint ProcessQuery = 0x1400;
    private const uint TokenDuplicate = 0x0002;
    private const uint TokenQuery = 0x0008;
    private const uint TokenAssignPrimary = 0x0001;
    private const uint TokenAdjustDefault = 0x0080;
    private const uint TokenAdjustSession = 0x0100;
    /// <summary>
    /// SecurityImpersonation and TokenPrimary are passed to DuplicateTokenEx so the copy can start
    /// a process, and TokenElevationClass selects the elevation query in GetTokenInformation.
    /// </summary>
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const int TokenElevationClass = 20;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNoWindow = 0x08000000;
    private const uint LogonWithProfile = 0x00000001;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcess(
        string? application,
        string commandLine,
        IntPtr processAttributes,
        IntPtr threadAttributes,
        bool inheritHandles,
        uint flags,
        IntPtr environment,
        string? directory,
        ref StartupInfo startup,
        out ProcessInformation information);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr token,
        int infoClass,
        out TokenElevationData elevation,
        int length,
        out int returned);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(
        IntPtr existing,
        uint access,
        IntPtr attributes,
        int impersonation,
        int tokenType,
        out IntPtr primary);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessWithTokenW(
        IntPtr token,
        uint logonFlags,
        string? application,
        string commandLine,
        uint flags,
        IntPtr environment,
        string? directory,
        ref StartupInfo startup,
        out ProcessInformation information);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        IntPtr token,
        string? application,
        string commandLine,
        IntPtr processAttributes,
        IntPtr threadAttributes,
        bool inheritHandles,
        uint flags,
        IntPtr environment,
        string? directory,
        ref StartupInfo startup,
        out ProcessInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    public static int? FindExplorerPid(int sessionId)
    {
        // Zero and negative session ids return null without enumerating, so session 0 never yields
        // a target.
        if (sessionId <= 0)
        {
            return null;
        }
        foreach (var process in Process.GetProcessesByName("explorer"))
        {
            try
            {
                // The first explorer found in the session wins. Its Id is read before the finally
                // block disposes the Process object, and a process that exits mid-loop is skipped.
                if (process.SessionId == sessionId)
                {
                    return process.Id;
                }
            }
            catch
            {
                // may exit during enumeration
            }
            finally
            {
                process.Dispose();
            }
        }
        return null;
    }

    /// <summary>True when not elevated and already in the target user session (no token duplicate needed).</summary>
    public static bool LaunchWithCurrentToken(bool elevated, int currentSessionId, int targetSessionId)
    {
        // For example, not elevated with current session 2 and target 2 gives true. The same with
        // target 0, or any elevated caller, gives false and takes the token path.
        return !elevated && targetSessionId > 0 && currentSessionId == targetSessionId;
    }

    public static bool TryLaunch(int sessionId, string url)
    {
        // Without a browser command nothing is started and nothing is logged.
        if (!InteractiveBrowserPlan.TryBuildCommand(url, out var fileName, out var arguments))
        {
            return false;
        }

        if (LaunchWithCurrentToken(RunningElevated(), Process.GetCurrentProcess().SessionId, sessionId))
        {
            return StartCurrentUser(fileName, arguments);
        }

        var pid = FindExplorerPid(sessionId);
        if (pid is null)
        {
            // A session with no explorer is logged with error 0, since no Win32 call has failed
            // yet.
            NoteLaunchFailure(0);
            return false;
        }
        return StartWithProcessToken(pid.Value, fileName, arguments);
    }

    private static bool StartCurrentUser(string fileName, string arguments)
    {
        // Only the file name is quoted; the arguments are appended unchanged, so their quoting
        // comes from InteractiveBrowserPlan.
        var commandLine = $"\"{fileName}\" {arguments}";
        // The desktop is set to the interactive winsta0\default desktop, and cb is set to the
        // marshaled struct size.
        var startup = new StartupInfo
        {
            cb = Marshal.SizeOf<StartupInfo>(),
            lpDesktop = "winsta0\\default",
        };
        if (!CreateProcess(
            null,
            commandLine,
            IntPtr.Zero,
            IntPtr.Zero,
            false,
            CreateNoWindow | CreateUnicodeEnvironment,
            IntPtr.Zero,
            null,
            ref startup,
            out var info))
        {
            NoteLaunchFailure(Marshal.GetLastWin32Error());
            return false;
        }
        // The child is not waited on, so both returned handles are closed at once rather than
        // held.
        if (info.hProcess != IntPtr.Zero)
        {
            CloseHandle(info.hProcess);
        }
        if (info.hThread != IntPtr.Zero)
        {
            CloseHandle(info.hThread);
        }
        return true;
    }

    private static bool RunningElevated()
    {
        // If the token or its elevation cannot be read, the process is treated as elevated, which
        // sends TryLaunch down the explorer-token path instead of launching directly.
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token))
        {
            return true;
        }
        try
        {
            if (!GetTokenInformation(
                token,
                TokenElevationClass,
                out var elevation,
                Marshal.SizeOf<TokenElevationData>(),
                out _))
            {
                return true;
            }
            return elevation.TokenIsElevated != 0;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>Record failure code only (never tokens, PINs, or URLs).</summary>
    private static void NoteLaunchFailure(int error)
    {
        try
        {
            // Builds the same BrasaRix base folder as BrasaRixPaths.InstallDirectory inline, then
            // a logs folder, created if absent.
            var logs = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BrasaRix",
                "logs");
            Directory.CreateDirectory(logs);
            // Each entry is one line: a round-trip UTC timestamp, the fixed event name and the
            // error number.
            var line =
                $"{DateTime.UtcNow:o} browser_launch_failed {error}{Environment.NewLine}";
            File.AppendAllText(Path.Combine(logs, "bootstrapper.log"), line);
        }
        catch
        {
            // diagnostics only
        }
    }

    /// <summary>
    /// Mirrors the single integer that the elevation query fills; non-zero means elevated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TokenElevationData
    {
        public int TokenIsElevated;
    }

    private static bool StartWithProcessToken(int processId, string fileName, string arguments)
    {
        // The process handle is opened with query rights only and is used just to open its token.
        var process = OpenProcess(ProcessQuery, false, processId);
        if (process == IntPtr.Zero)
        {
            NoteLaunchFailure(Marshal.GetLastWin32Error());
            return false;
        }
        try
        {
            if (!OpenProcessToken(process, TokenDuplicate | TokenQuery, out var processToken))
            {
                NoteLaunchFailure(Marshal.GetLastWin32Error());
                return false;
            }
            try
            {
                // The duplicate gets AssignPrimary so it can start a process as the user; the
                // adjust rights are also requested on the copy.
                var rights = TokenAssignPrimary | TokenDuplicate | TokenQuery | TokenAdjustDefault | TokenAdjustSession;
                if (!DuplicateTokenEx(
                    processToken,
                    rights,
                    IntPtr.Zero,
                    SecurityImpersonation,
                    TokenPrimary,
                    out var primary))
                {
                    NoteLaunchFailure(Marshal.GetLastWin32Error());
                    return false;
                }
                try
                {
                    var commandLine = $"\"{fileName}\" {arguments}";
                    var startup = new StartupInfo
                    {
                        cb = Marshal.SizeOf<StartupInfo>(),
                        lpDesktop = "winsta0\\default",
                    };
                    var flags = CreateUnicodeEnvironment;
                    // The first attempt logs on with the user's profile; its flags leave out
                    // CreateNoWindow, unlike the current-token path.
                    if (!CreateProcessWithTokenW(
                        primary,
                        LogonWithProfile,
                        null,
                        commandLine,
                        flags,
                        IntPtr.Zero,
                        null,
                        ref startup,
                        out var info))
                    {
                        // The startup struct is passed by ref, so it is rebuilt before the
                        // fallback. Only the fallback's error is logged; the first call's error is
                        // dropped.
                        startup = new StartupInfo
                        {
                            cb = Marshal.SizeOf<StartupInfo>(),
                            lpDesktop = "winsta0\\default",
                        };
                        if (!CreateProcessAsUser(
                            primary,
                            null,
                            commandLine,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            false,
                            flags,
                            IntPtr.Zero,
                            null,
                            ref startup,
                            out info))
                        {
                            NoteLaunchFailure(Marshal.GetLastWin32Error());
                            return false;
                        }
                    }
                    if (info.hProcess != IntPtr.Zero)
                    {
                        CloseHandle(info.hProcess);
                    }
                    if (info.hThread != IntPtr.Zero)
                    {
                        CloseHandle(info.hThread);
                    }
                    return true;
                }
                finally
                {
                    CloseHandle(primary);
                }
            }
            finally
            {
                CloseHandle(processToken);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>
    /// Sequential Unicode layout matching the Win32 startup structure; only cb and lpDesktop are
    /// set here, and the rest stay zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    /// <summary>
    /// Filled by the create calls. The caller closes both handles, and the ids are not read.
    /// </summary>
    private struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }
}
