using System.Runtime.InteropServices;
using SkiaSharp;

namespace SoltaTia.Platform;

public sealed partial class LocalBackend
{
    /// <summary>Linux/X11: kök pencerenin görüntüsü (XGetImage), imleç (XQueryPointer) ve XTest ile girdi.
    /// Süreç başına tek Display bağlantısı, hiç kapatılmaz; yakalama ve girdi farklı thread'lerden gelebildiği için kilit altında.</summary>
    private sealed class X11Os : IOs
    {
        private const string X = "libX11.so.6", Xt = "libXtst.so.6";
        private static readonly object _gate = new();
        private static nint _d, _root;

        public X11Os()
        {
            lock (_gate)
            {
                if (_d != 0) return;
                XInitThreads();
                if ((_d = XOpenDisplay(0)) == 0) throw new InvalidOperationException("X ekranına bağlanılamadı (DISPLAY)");
                _root = XDefaultRootWindow(_d);
            }
        }

        public string Sync() => "Default";

        public List<MonitorInfo> Monitors()
        {
            lock (_gate)
            {
                var s = XDefaultScreen(_d);
                return [new MonitorInfo(0, "Ekran 1", 0, 0, XDisplayWidth(_d, s), XDisplayHeight(_d, s), true)];
            }
        }

        public SKBitmap Grab(MonitorInfo m)
        {
            lock (_gate)
            {
                var p = XGetImage(_d, _root, m.X, m.Y, (uint)m.Width, (uint)m.Height, nuint.MaxValue, 2 /* ZPixmap */);
                if (p == 0) throw new InvalidOperationException("Ekran görüntüsü alınamadı");
                try
                {
                    var img = Marshal.PtrToStructure<XImage>(p);
                    // 24/32 bit derinlikte piksel bellekte B,G,R,dolgu sırasındadır
                    if (img.Bpp != 32) throw new NotSupportedException("Yalnız 24/32 bit renk derinliği desteklenir");
                    return Copy(img.Data, img.Width, img.Height, img.Bpl);
                }
                finally { XDestroyImage(p); }
            }
        }

        public (int X, int Y, bool Visible) Cursor()
        {
            lock (_gate)
            {
                var same = XQueryPointer(_d, _root, out _, out _, out var x, out var y, out _, out _, out _);
                return (x, y, same != 0);
            }
        }

        public void Move(int x, int y) => Do(() => XTestFakeMotionEvent(_d, -1, x, y, 0));

        public void Button(int b, bool down) => Do(() => XTestFakeButtonEvent(_d, b == 1 ? 3u : b == 2 ? 2u : 1u, down ? 1 : 0, 0));

        public void Wheel(int dx, int dy) => Do(() =>
        {
            // X11 tekerleği düğmedir: 4 yukarı, 5 aşağı, 6 sola, 7 sağa
            for (int i = 0; i < Math.Abs(dy); i++) Click(dy > 0 ? 4u : 5u);
            for (int i = 0; i < Math.Abs(dx); i++) Click(dx > 0 ? 6u : 7u);
        });

        private static void Click(uint b) { XTestFakeButtonEvent(_d, b, 1, 0); XTestFakeButtonEvent(_d, b, 0, 0); }

        // Tuş, yerleşimden bağımsız olarak konumuyla (X tuş kodu) basılır; karakteri ana makinenin düzeni belirler.
        public void Key(Key k, bool down) => Do(() => XTestFakeKeyEvent(_d, (uint)k.X11, down ? 1 : 0, 0));

        public void Text(string s) => Do(() =>
        {
            var shift = XKeysymToKeycode(_d, 0xFFE1);
            foreach (var r in s.EnumerateRunes())
            {
                // Keysym: denetim karakterleri 0xFF00|c (Tab, BackSpace…), Latin-1 kendi kodu, diğerleri 0x01000000|kod.
                var c = r.Value;
                var sym = (nuint)(c < 0x20 ? 0xFF00 | c : c < 0x100 ? c : 0x01000000 | c);
                var kc = XKeysymToKeycode(_d, sym);
                if (kc == 0) { Remapped(sym); continue; }
                var up = XkbKeycodeToKeysym(_d, kc, 0, 0) != sym; // ikinci düzeyde (büyük harf, !…) → Shift
                if (up) XTestFakeKeyEvent(_d, shift, 1, 0);
                XTestFakeKeyEvent(_d, kc, 1, 0);
                XTestFakeKeyEvent(_d, kc, 0, 0);
                if (up) XTestFakeKeyEvent(_d, shift, 0, 0);
            }
        });

        /// <summary>Klavye düzeninde olmayan karakter (ör. ş, ğ): boş bir tuş kodu geçici olarak ona eşlenip basılır,
        /// alıcı yeni eşlemeyi okuyana dek beklenir, sonra eşleme geri alınır.</summary>
        private static void Remapped(nuint sym)
        {
            XDisplayKeycodes(_d, out _, out var max);
            var kc = (byte)max; // en yüksek tuş kodu olağan düzenlerde boştur
            XChangeKeyboardMapping(_d, kc, 2, [sym, sym], 1); // iki düzeyde de aynı (büyük harf Shift istemez)
            XSync(_d, 0);
            Thread.Sleep(30);
            XTestFakeKeyEvent(_d, kc, 1, 0);
            XTestFakeKeyEvent(_d, kc, 0, 0);
            XSync(_d, 0);
            Thread.Sleep(30);
            XChangeKeyboardMapping(_d, kc, 2, [0, 0], 1);
        }

        /// <summary>Girdiyi kilit altında gönderir; XSync ile sunucu işleyene dek bekler.</summary>
        private static void Do(Action a)
        {
            lock (_gate) { a(); XSync(_d, 0); }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XImage { public int Width, Height, XOffset, Format; public nint Data; public int ByteOrder, Unit, BitOrder, Pad, Depth, Bpl, Bpp; }

        [DllImport(X)] static extern int XInitThreads();
        [DllImport(X)] static extern nint XOpenDisplay(nint name);
        [DllImport(X)] static extern nint XDefaultRootWindow(nint d);
        [DllImport(X)] static extern int XDefaultScreen(nint d);
        [DllImport(X)] static extern int XDisplayWidth(nint d, int screen);
        [DllImport(X)] static extern int XDisplayHeight(nint d, int screen);
        [DllImport(X)] static extern nint XGetImage(nint d, nint drawable, int x, int y, uint w, uint h, nuint planes, int format);
        [DllImport(X)] static extern int XDestroyImage(nint img);
        [DllImport(X)] static extern int XQueryPointer(nint d, nint w, out nint root, out nint child, out int rx, out int ry, out int wx, out int wy, out uint mask);
        [DllImport(X)] static extern byte XKeysymToKeycode(nint d, nuint sym);
        [DllImport(X)] static extern nuint XkbKeycodeToKeysym(nint d, byte kc, int group, int level);
        [DllImport(X)] static extern int XSync(nint d, int discard);
        [DllImport(X)] static extern int XDisplayKeycodes(nint d, out int min, out int max);
        [DllImport(X)] static extern int XChangeKeyboardMapping(nint d, int first, int perCode, nuint[] syms, int count);
        [DllImport(Xt)] static extern int XTestFakeMotionEvent(nint d, int screen, int x, int y, nuint delay);
        [DllImport(Xt)] static extern int XTestFakeButtonEvent(nint d, uint button, int press, nuint delay);
        [DllImport(Xt)] static extern int XTestFakeKeyEvent(nint d, uint keycode, int press, nuint delay);
    }
}
