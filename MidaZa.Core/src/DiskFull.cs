using System.ComponentModel;

namespace MidaZa.Core;

/// <summary>
/// Detect Windows ERROR_DISK_FULL (112) and ERROR_HANDLE_DISK_FULL (39)
/// in any exception in the chain, including wrapped IOException.
/// </summary>
public static class DiskFull
{
    /// <summary>
    /// Walks the InnerException chain so a disk-full error wrapped inside other exceptions is still
    /// found.
    /// </summary>
    public static bool Is(Exception? error)
    {
        for (var cur = error; cur is not null; cur = cur.InnerException)
        {
            // The low 16 bits of an HRESULT carry the Win32 code. For example, 0x80070070 & 0xFFFF
            // = 0x70 = 112.
            if (cur is IOException io && IsCode(io.HResult & 0xFFFF)) return true;
            if (cur is Win32Exception w32 && IsCode(w32.NativeErrorCode)) return true;
        }
        return false;
    }

    private static bool IsCode(int code) => code == 39 || code == 112;
}
