using System.Runtime.InteropServices;
using System.Text;

namespace Destek.Client.Windows.Services.Native;

internal static class Win32
{
    public static string? InputDesktopName()
    {
        var h = OpenInputDesktop(0, false, 1);
        if (h == IntPtr.Zero)
            return null;
        try
        {
            return DesktopName(h);
        }
        finally
        {
            CloseDesktop(h);
        }
    }

    public static string? DesktopName(IntPtr desk)
    {
        var sb = new StringBuilder(256);
        if (!GetUserObjectInformation(desk, UOI_NAME, sb, sb.Capacity * 2, out _))
            return null;
        return sb.ToString();
    }

    /// <summary>
    /// Surecin token'i yukseltilmis mi. Surec ya da token acilamazsa yukseltilmis sayilir.
    /// </summary>
    public static bool IsProcessElevated(uint pid)
    {
        var p = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (p == IntPtr.Zero)
            return true;
        try
        {
            if (!OpenProcessToken(p, TOKEN_QUERY, out var t))
                return true;
            try
            {
                return !GetTokenInformation(t, TokenElevation, out int v, 4, out _) || v != 0;
            }
            finally
            {
                CloseHandle(t);
            }
        }
        finally
        {
            CloseHandle(p);
        }
    }

    public static bool IsCurrentProcessElevated()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, out var t))
            return false;
        try
        {
            return GetTokenInformation(t, TokenElevation, out int v, 4, out _) && v != 0;
        }
        finally
        {
            CloseHandle(t);
        }
    }

    public static string? SessionUser(uint sessionId)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSUserName, out var buf, out _))
            return null;
        try
        {
            var u = Marshal.PtrToStringUni(buf);
            return string.IsNullOrEmpty(u) ? null : u;
        }
        finally
        {
            WTSFreeMemory(buf);
        }
    }

    public static List<(uint Id, string? Name, WtsState State, string? User)> Sessions()
    {
        var list = new List<(uint, string?, WtsState, string?)>();
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buf, out int count))
            return list;
        try
        {
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int i = 0; i < count; i++)
            {
                var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(buf + i * size);
                list.Add((s.SessionId, s.pWinStationName, s.State, SessionUser(s.SessionId)));
            }
        }
        finally
        {
            WTSFreeMemory(buf);
        }
        return list;
    }

    public static string? KnownFolder(Guid id, IntPtr userToken)
    {
        if (SHGetKnownFolderPath(ref id, 0, userToken, out var path) != 0)
            return null;
        try
        {
            return Marshal.PtrToStringUni(path);
        }
        finally
        {
            Marshal.FreeCoTaskMem(path);
        }
    }

    // --- tokens / sessions -------------------------------------------------
    public const uint MAXIMUM_ALLOWED = 0x02000000;
    public const int UOI_NAME = 2;

    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;

    public const uint TOKEN_QUERY = 0x0008;
    public const uint TOKEN_DUPLICATE = 0x0002;
    public const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
    public const uint TOKEN_ADJUST_DEFAULT = 0x0080;
    public const uint TOKEN_ADJUST_SESSIONID = 0x0100;
    public const int TokenElevation = 20;
    public const int TokenSessionId = 12;
    public const uint INVALID_SESSION = 0xFFFFFFFF;
    public const int WTSUserName = 5;
    public const uint CREATE_UNICODE_ENVIRONMENT = 0x0400;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetThreadDesktop(IntPtr desktop);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool CloseDesktop(IntPtr desktop);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool GetUserObjectInformation(IntPtr obj, int index, StringBuilder info, int length, out int needed);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll")]
    public static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(IntPtr token, int cls, out int info, int length, out int returned);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetTokenInformation(IntPtr token, int cls, ref uint info, int length);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DuplicateTokenEx(IntPtr existing, uint access, IntPtr attrs, int impersonationLevel, int tokenType,
        out IntPtr newToken);

    [DllImport("kernel32.dll")]
    public static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr info, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    public static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcessAsUser(IntPtr token, string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit,
        uint flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool DestroyEnvironmentBlock(IntPtr env);

    // --- girdi (SendInput) ---------------------------------------------------
    public const uint INPUT_MOUSE = 0;
    public const uint INPUT_KEYBOARD = 1;
    public const uint MOUSEEVENTF_MOVE = 0x0001;
    public const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
    public const uint MOUSEEVENTF_LEFTUP = 0x0004;
    public const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
    public const uint MOUSEEVENTF_RIGHTUP = 0x0010;
    public const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
    public const uint MOUSEEVENTF_MIDDLEUP = 0x0040;
    public const uint MOUSEEVENTF_WHEEL = 0x0800;
    public const uint MOUSEEVENTF_ABSOLUTE = 0x8000;
    public const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    public const uint KEYEVENTF_KEYUP = 0x0002;

    /// <summary>Fare/klavye olaylarini girdi akisina ekler; eklenen olay sayisini dondurur (0 = basarisiz).</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint count, INPUT[] inputs, int size);

    /// <summary>Secure Attention Sequence (Ctrl+Alt+Del) gonderir.</summary>
    [DllImport("sas.dll")]
    public static extern void SendSAS(bool asUser);

    public static readonly Guid FolderDesktop = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");

    public static readonly Guid FolderDocuments = new("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
    public static readonly Guid FolderDownloads = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public INPUTUNION u;
    }

    /// <summary>
    /// mi/ki ayni yerde baslar. dwExtraInfo isaretci oldugundan x64'te birlik 8 bayta hizalanir:
    /// INPUT x64'te 40, x86'da 28 bayt (Marshal.SizeOf ile verilir).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct INPUTUNION
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public string? pWinStationName;
        public WtsState State;
    }

    public enum WtsState
    {
        Active,
        Connected,
        ConnectQuery,
        Shadow,
        Disconnected,
        Idle,
        Listen,
        Reset,
        Down,
        Init,
    }
}
