using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace SoltaTia.Platform.Windows;

/// <summary>Windows API çağrıları: token/süreç (Elevation) ile ekran yakalama, masaüstü ve girdi (LocalBackend).</summary>
[SupportedOSPlatform("windows")]
internal static class Win32
{
    private const string K = "kernel32.dll", A = "advapi32.dll", U = "user32.dll", G = "gdi32.dll";

    // ---- token / süreç ----
    public const int LOGON32_PROVIDER_DEFAULT = 0;
    public const int TokenSessionId = 12, TokenLinkedToken = 19;
    public const int SecurityImpersonation = 2, TokenPrimary = 1;
    public const uint MAXIMUM_ALLOWED = 0x02000000, TOKEN_QUERY = 0x0008, PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const uint CREATE_NO_WINDOW = 0x08000000, CREATE_UNICODE_ENVIRONMENT = 0x00000400;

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
    public struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport(A, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool LogonUser(string user, string? domain, string password, int logonType, int provider, out IntPtr token);
    [DllImport(A, SetLastError = true)]
    public static extern bool GetTokenInformation(IntPtr token, int cls, out int info, int len, out int retLen);
    [DllImport(A, SetLastError = true)]
    public static extern bool GetTokenInformation(IntPtr token, int cls, out IntPtr info, int len, out int retLen);
    [DllImport(A, SetLastError = true)]
    public static extern bool SetTokenInformation(IntPtr token, int cls, ref uint info, int len);
    [DllImport(A, SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport(A, SetLastError = true)]
    public static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attrs, int level, int type, out IntPtr newToken);
    [DllImport(A, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CreateProcessAsUser(IntPtr token, string? app, StringBuilder cmd, IntPtr procAttrs, IntPtr threadAttrs,
        bool inherit, uint flags, IntPtr env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport(K, SetLastError = true)] public static extern bool CloseHandle(IntPtr h);
    [DllImport(K)] public static extern uint WTSGetActiveConsoleSessionId();
    [DllImport(K)] public static extern IntPtr GetCurrentProcess();
    [DllImport(K, SetLastError = true)] public static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport(K, SetLastError = true)] public static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);
    [DllImport(K, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
    [DllImport("sas.dll")] public static extern void SendSAS(bool asUser);

    // ---- masaüstü / ekran ----
    public const uint SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;
    public const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;

    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] public struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
    [StructLayout(LayoutKind.Sequential)] public struct CURSORINFO { public int cbSize, flags; public IntPtr hCursor; public int x, y; }
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight; public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }
    public delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

    [DllImport(U)] public static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);
    [DllImport(U)] public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
    [DllImport(U, CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO mi);
    [DllImport(U)] public static extern bool GetCursorInfo(ref CURSORINFO ci);
    [DllImport(U)] public static extern int GetSystemMetrics(int index);
    [DllImport(U)] public static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport(U)] public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
    [DllImport(U, SetLastError = true)] public static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport(U, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetUserObjectInformation(IntPtr obj, int index, StringBuilder info, int len, out int needed);
    [DllImport(U, SetLastError = true)] public static extern bool SetThreadDesktop(IntPtr desk);
    [DllImport(U)] public static extern bool CloseDesktop(IntPtr desk);
    [DllImport(G)] public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport(G)] public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bi, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport(G)] public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport(G)] public static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, uint rop);
    [DllImport(G)] public static extern bool DeleteObject(IntPtr obj);
    [DllImport(G)] public static extern bool DeleteDC(IntPtr hdc);

    // ---- girdi ----
    public const uint MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4, MOUSEEVENTF_RIGHTDOWN = 0x8, MOUSEEVENTF_RIGHTUP = 0x10,
        MOUSEEVENTF_MIDDLEDOWN = 0x20, MOUSEEVENTF_MIDDLEUP = 0x40;
    public const uint MOUSEEVENTF_WHEEL = 0x800, MOUSEEVENTF_HWHEEL = 0x1000, MOUSEEVENTF_ABSMOVE = 0xC001; // MOVE|VIRTUALDESK|ABSOLUTE
    public const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4, KEYEVENTF_SCANCODE = 0x8;

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
    [StructLayout(LayoutKind.Explicit)]
    public struct INPUTUNION { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT { public uint type; public INPUTUNION u; }

    [DllImport(U, SetLastError = true)] public static extern uint SendInput(uint count, INPUT[] inputs, int size);
}
