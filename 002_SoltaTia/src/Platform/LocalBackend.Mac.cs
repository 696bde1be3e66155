using System.Runtime.InteropServices;
using SkiaSharp;

namespace SoltaTia.Platform;

public sealed partial class LocalBackend
{
    /// <summary>macOS: CoreGraphics ile ekran görüntüsü ve CGEvent ile girdi. Monitör dikdörtgenleri nokta (point) cinsinden,
    /// görüntü piksel cinsindendir (Retina'da iki katı); ortak kod görüntüyü zaten ölçekler.</summary>
    private sealed class MacOs : IOs
    {
        private const string CG = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
        private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        private uint[] _ids = [];
        private double _x, _y;
        private int _held = -1, _lastB = -1, _clicks;
        private DateTime _lastDown;
        private ulong _flags;

        public string Sync() => "Default";

        public List<MonitorInfo> Monitors()
        {
            var ids = new uint[16];
            CGGetActiveDisplayList(16, ids, out var n);
            _ids = ids[..(int)n];
            var main = CGMainDisplayID();
            return _ids.Select((id, i) =>
            {
                var b = CGDisplayBounds(id);
                return new MonitorInfo(i, $"Ekran {i + 1}", (int)b.X, (int)b.Y, (int)b.W, (int)b.H, id == main);
            }).ToList();
        }

        public SKBitmap Grab(MonitorInfo m)
        {
            var img = CGDisplayCreateImage(_ids[m.Index]);
            if (img == 0) throw new InvalidOperationException("Ekran görüntüsü alınamadı (Ekran Kaydı izni gerekli)");
            var data = CGDataProviderCopyData(CGImageGetDataProvider(img));
            try
            {
                // Ekran görüntüsü 32 bit, küçük uçlu (little endian) BGRA
                return Copy(CFDataGetBytePtr(data), (int)CGImageGetWidth(img), (int)CGImageGetHeight(img), (int)CGImageGetBytesPerRow(img));
            }
            finally { CFRelease(data); CFRelease(img); }
        }

        public (int X, int Y, bool Visible) Cursor()
        {
            var ev = CGEventCreate(0);
            var p = CGEventGetLocation(ev);
            CFRelease(ev);
            return ((int)p.X, (int)p.Y, CGCursorIsVisible() != 0);
        }

        // Basılı düğmeyle hareket sürükleme olayıdır: 6 sol, 7 sağ, 27 diğer; yoksa 5 (kCGEventMouseMoved)
        public void Move(int x, int y)
        {
            (_x, _y) = (x, y);
            Mouse(_held switch { 0 => 6, 1 => 7, 2 => 27, _ => 5 }, Math.Max(_held, 0), 0);
        }

        public void Button(int b, bool down)
        {
            if (down)
            {
                // Çift tıklama: aynı düğme 0,5 sn içinde yeniden basılırsa tıklama sayısı artar
                _clicks = b == _lastB && DateTime.UtcNow - _lastDown < TimeSpan.FromMilliseconds(500) ? _clicks + 1 : 1;
                (_lastDown, _lastB, _held) = (DateTime.UtcNow, b, b);
            }
            else _held = -1;
            Mouse(b switch { 1 => down ? 3 : 4, 2 => down ? 25 : 26, _ => down ? 1 : 2 }, b, _clicks);
        }

        private void Mouse(int type, int button, long clicks)
        {
            var ev = CGEventCreateMouseEvent(0, type, new CGPoint(_x, _y), (uint)button);
            if (clicks > 0) CGEventSetIntegerValueField(ev, 1 /* kCGMouseEventClickState */, clicks);
            Post(ev, _flags);
        }

        public void Wheel(int dx, int dy) => Post(CGEventCreateScrollWheelEvent2(0, 1 /* satır */, 2, dy, dx, 0), _flags);

        public void Key(Key k, bool down)
        {
            // Değiştirici tuşların durumu sonraki olaylara bayrak olarak eklenir: Shift, Control, Option, Command
            var f = k.Mac switch { 0x38 or 0x3C => 0x20000UL, 0x3B or 0x3E => 0x40000UL, 0x3A or 0x3D => 0x80000UL, 0x37 or 0x36 => 0x100000UL, _ => 0UL };
            _flags = down ? _flags | f : _flags & ~f;
            Post(CGEventCreateKeyboardEvent(0, (ushort)k.Mac, down), _flags);
        }

        public void Text(string s)
        {
            foreach (var r in s.EnumerateRunes())
                foreach (var down in new[] { true, false })
                {
                    var ev = CGEventCreateKeyboardEvent(0, 0, down);
                    var u = r.ToString().ToCharArray();
                    CGEventKeyboardSetUnicodeString(ev, (nuint)u.Length, u);
                    Post(ev, 0);
                }
        }

        private static void Post(nint ev, ulong flags)
        {
            CGEventSetFlags(ev, flags);
            CGEventPost(0 /* kCGHIDEventTap */, ev);
            CFRelease(ev);
        }

        private readonly record struct CGPoint(double X, double Y);
        private readonly record struct CGRect(double X, double Y, double W, double H);

        [DllImport(CG)] static extern int CGGetActiveDisplayList(uint max, uint[] ids, out uint count);
        [DllImport(CG)] static extern uint CGMainDisplayID();
        [DllImport(CG)] static extern CGRect CGDisplayBounds(uint id);
        [DllImport(CG)] static extern nint CGDisplayCreateImage(uint id);
        [DllImport(CG)] static extern nint CGImageGetDataProvider(nint img);
        [DllImport(CG)] static extern nuint CGImageGetWidth(nint img);
        [DllImport(CG)] static extern nuint CGImageGetHeight(nint img);
        [DllImport(CG)] static extern nuint CGImageGetBytesPerRow(nint img);
        [DllImport(CG)] static extern nint CGDataProviderCopyData(nint provider);
        [DllImport(CG)] static extern int CGCursorIsVisible();
        [DllImport(CG)] static extern nint CGEventCreate(nint source);
        [DllImport(CG)] static extern CGPoint CGEventGetLocation(nint ev);
        [DllImport(CG)] static extern nint CGEventCreateMouseEvent(nint source, int type, CGPoint pos, uint button);
        [DllImport(CG)] static extern nint CGEventCreateScrollWheelEvent2(nint source, uint units, uint count, int w1, int w2, int w3);
        [DllImport(CG)] static extern nint CGEventCreateKeyboardEvent(nint source, ushort key, [MarshalAs(UnmanagedType.U1)] bool down);
        [DllImport(CG, CharSet = CharSet.Unicode)] static extern void CGEventKeyboardSetUnicodeString(nint ev, nuint len, char[] chars);
        [DllImport(CG)] static extern void CGEventSetIntegerValueField(nint ev, uint field, long value);
        [DllImport(CG)] static extern void CGEventSetFlags(nint ev, ulong flags);
        [DllImport(CG)] static extern void CGEventPost(uint tap, nint ev);
        [DllImport(CF)] static extern nint CFDataGetBytePtr(nint data);
        [DllImport(CF)] static extern void CFRelease(nint obj);
    }
}
