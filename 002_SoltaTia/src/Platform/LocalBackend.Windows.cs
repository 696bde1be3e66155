using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using SkiaSharp;
using static SoltaTia.Platform.Windows.Win32;

namespace SoltaTia.Platform;

public sealed partial class LocalBackend
{
    /// <summary>Windows: GDI ile monitör yakalama, SendInput ile girdi. ownsInput (SYSTEM aracısı): her çağrıdan önce
    /// çağıran thread girdi masaüstüne (Default / Winlogon / UAC) geçirilir.</summary>
    [SupportedOSPlatform("windows")]
    private sealed class WinOs : IOs
    {
        private readonly bool _owns;
        [ThreadStatic] private static IntPtr _desk;
        [ThreadStatic] private static string? _deskName;

        public WinOs(bool ownsInput)
        {
            _owns = ownsInput;
            SetProcessDpiAwarenessContext(-4); // PER_MONITOR_AWARE_V2: fiziksel pikseller (zaten ayarlıysa etkisiz)
        }

        public string Sync()
        {
            var h = OpenInputDesktop(0, false, MAXIMUM_ALLOWED);
            // Kullanıcı süreci yalnız güvenli masaüstünü (oturum açma / UAC) açamaz
            if (h == IntPtr.Zero) return "Winlogon";
            var sb = new StringBuilder(256);
            GetUserObjectInformation(h, 2 /* UOI_NAME */, sb, sb.Capacity * 2, out _);
            var name = sb.ToString();
            // Thread'in kullandığı masaüstü tanıtıcısı, thread başka masaüstüne geçene dek kapatılamaz
            if (_owns && name != _deskName && SetThreadDesktop(h))
            {
                if (_desk != IntPtr.Zero) CloseDesktop(_desk);
                (_desk, _deskName) = (h, name);
            }
            else CloseDesktop(h);
            return name;
        }

        public List<MonitorInfo> Monitors()
        {
            var list = new List<MonitorInfo>();
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (hm, _, _, _) =>
            {
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (GetMonitorInfo(hm, ref mi))
                {
                    var r = mi.rcMonitor;
                    list.Add(new MonitorInfo(list.Count, $"Ekran {list.Count + 1}", r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                        (mi.dwFlags & 1) != 0 /* MONITORINFOF_PRIMARY */));
                }
                return true;
            }, IntPtr.Zero);
            return list;
        }

        public SKBitmap Grab(MonitorInfo m)
        {
            var screen = GetDC(IntPtr.Zero);
            var mem = CreateCompatibleDC(screen);
            var bi = new BITMAPINFOHEADER { biSize = 40, biWidth = m.Width, biHeight = -m.Height, biPlanes = 1, biBitCount = 32 };
            var dib = CreateDIBSection(screen, ref bi, 0, out var bits, IntPtr.Zero, 0);
            var old = SelectObject(mem, dib);
            try
            {
                // CAPTUREBLT katmanlı (saydam) pencereleri de alır
                if (!BitBlt(mem, 0, 0, m.Width, m.Height, screen, m.X, m.Y, SRCCOPY | CAPTUREBLT))
                    throw new InvalidOperationException("Ekran görüntüsü alınamadı");
                return Copy(bits, m.Width, m.Height, m.Width * 4);
            }
            finally { SelectObject(mem, old); DeleteObject(dib); DeleteDC(mem); ReleaseDC(IntPtr.Zero, screen); }
        }

        public (int X, int Y, bool Visible) Cursor()
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            return GetCursorInfo(ref ci) ? (ci.x, ci.y, (ci.flags & 1) != 0 /* CURSOR_SHOWING */) : (0, 0, false);
        }

        public void Move(int x, int y)
        {
            // Mutlak koordinatlar sanal masaüstünün 0..65535'i; yukarı yuvarlama, Windows'un geri çevirdiği pikseli tutturur
            static int Norm(int v, int o, int size) => (int)Math.Min(65535, ((v - o) * 65536L + size - 1) / Math.Max(1, size));
            Mouse(Norm(x, GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_CXVIRTUALSCREEN)),
                Norm(y, GetSystemMetrics(SM_YVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN)), 0, MOUSEEVENTF_ABSMOVE);
        }

        public void Button(int b, bool down) => Mouse(0, 0, 0, b switch
        {
            1 => down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP,
            2 => down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP,
            _ => down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP,
        });

        public void Wheel(int dx, int dy)
        {
            if (dy != 0) Mouse(0, 0, dy * 120, MOUSEEVENTF_WHEEL);
            // Windows'ta pozitif yatay tekerlek sağa; Avalonia'da pozitif dx sola
            if (dx != 0) Mouse(0, 0, -dx * 120, MOUSEEVENTF_HWHEEL);
        }

        public void Key(Key k, bool down) => Send(Kbd((ushort)(k.Scan & 0xFF),
            KEYEVENTF_SCANCODE | (k.Scan > 0xFF ? KEYEVENTF_EXTENDEDKEY : 0) | (down ? 0 : KEYEVENTF_KEYUP)));

        public void Text(string s) =>
            Send(s.SelectMany(c => new[] { Kbd(c, KEYEVENTF_UNICODE), Kbd(c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP) }).ToArray());

        private static void Mouse(int dx, int dy, int data, uint flags) =>
            Send(new INPUT { type = 0 /* MOUSE */, u = new INPUTUNION { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = unchecked((uint)data), dwFlags = flags } } });

        private static INPUT Kbd(ushort scan, uint flags) =>
            new() { type = 1 /* KEYBOARD */, u = new INPUTUNION { ki = new KEYBDINPUT { wScan = scan, dwFlags = flags } } };

        private static void Send(params INPUT[] inputs) => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }
}
