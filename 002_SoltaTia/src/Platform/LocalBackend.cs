using System.Buffers.Binary;
using SkiaSharp;

namespace SoltaTia.Platform;

/// <summary>Bu makinenin ekranı ve girdisi: monitörler, değişen karoların JPEG paketi, uzaktan gelen fare/klavye.
/// İşletim sistemine özgü kısım <see cref="IOs"/>: X11, Windows (GDI, SendInput), macOS (CoreGraphics).</summary>
public sealed partial class LocalBackend
{
    private const int Tile = 128;
    private readonly IOs _os;
    private readonly bool _owns;
    private readonly object _frameGate = new();
    private byte[]? _prev;
    private int _pw, _ph, _wx, _wy;

    public LocalBackend(bool ownsInput) => (_owns, _os) = (ownsInput,
        OperatingSystem.IsWindows() ? new WinOs(ownsInput) : OperatingSystem.IsMacOS() ? new MacOs() : new X11Os());

    public List<MonitorInfo> Monitors() => _os.Monitors();

    /// <summary>Monitörü yakalar, en çok maxW genişliğe küçültür ve yalnız değişen karoları (force: hepsini) paketler.</summary>
    public FrameResult Capture(int monitor, int quality, int maxW, bool force, uint seq)
    {
        lock (_frameGate)
        {
            var desk = _os.Sync();
            // Default dışındaki masaüstünü (oturum açma / UAC) yalnız ona geçen aracı yakalar: burada kare yok, yalnız adı gider.
            if (!_owns && !desk.Equals("Default", StringComparison.OrdinalIgnoreCase)) return new FrameResult(null, desk, default);
            var m = Pick(monitor);
            var grab = _os.Grab(m);
            var bmp = grab;
            if (maxW > 0 && grab.Width > maxW)
            {
                bmp = grab.Resize(new SKImageInfo(maxW, Math.Max(1, grab.Height * maxW / grab.Width), SKColorType.Bgra8888, SKAlphaType.Opaque),
                    SKFilterQuality.Medium);
                grab.Dispose();
            }
            using (bmp)
            {
                var (cx, cy, vis) = _os.Cursor();
                var cursor = new CursorState(Scale(cx - m.X, m.Width), Scale(cy - m.Y, m.Height),
                    vis && cx >= m.X && cy >= m.Y && cx < m.X + m.Width && cy < m.Y + m.Height);
                return new FrameResult(Pack(bmp, quality, force, seq), desk, cursor);
            }
        }
    }

    private static int Scale(int v, int size) => (int)Math.Clamp(v * 65535L / Math.Max(1, size - 1), 0, 65535);

    private byte[]? Pack(SKBitmap bmp, int quality, bool force, uint seq)
    {
        int w = bmp.Width, h = bmp.Height, rb = bmp.RowBytes;
        var cur = bmp.GetPixelSpan();
        var all = force || _prev == null || w != _pw || h != _ph;
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)1); bw.Write(seq); bw.Write((ushort)w); bw.Write((ushort)h); bw.Write((ushort)0);
        ushort n = 0;
        using var pm = bmp.PeekPixels();
        for (int y = 0; y < h; y += Tile)
            for (int x = 0; x < w; x += Tile)
            {
                int tw = Math.Min(Tile, w - x), th = Math.Min(Tile, h - y);
                if (!all && Same(cur, _prev!, rb, x, y, tw, th)) continue;
                using var sub = pm.ExtractSubset(new SKRectI(x, y, x + tw, y + th));
                using var jpg = sub.Encode(SKEncodedImageFormat.Jpeg, quality);
                bw.Write((ushort)x); bw.Write((ushort)y); bw.Write((ushort)tw); bw.Write((ushort)th);
                bw.Write((uint)jpg.Size); bw.Write(jpg.AsSpan());
                n++;
            }
        if (_prev?.Length != cur.Length) _prev = new byte[cur.Length];
        cur.CopyTo(_prev);
        (_pw, _ph) = (w, h);
        if (n == 0) return null;
        bw.Flush();
        var pkt = ms.ToArray();
        BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(9), n);
        return pkt;
    }

    private static bool Same(ReadOnlySpan<byte> a, byte[] b, int rb, int x, int y, int tw, int th)
    {
        for (int r = y; r < y + th; r++)
            if (!a.Slice(r * rb + x * 4, tw * 4).SequenceEqual(b.AsSpan(r * rb + x * 4, tw * 4))) return false;
        return true;
    }

    private MonitorInfo Pick(int monitor)
    {
        var all = _os.Monitors();
        return all[Math.Clamp(monitor, 0, all.Count - 1)];
    }

    /// <summary>Uzaktan gelen girdi: mm, mb, wh, key, txt. x/y monitörün dikdörtgeninde 0..65535.</summary>
    public void Input(InputEvent e, int monitor)
    {
        _os.Sync();
        switch (e.K)
        {
            case "mm": Move(e, monitor); break;
            case "mb": Move(e, monitor); _os.Button(e.B, e.D); break;
            case "wh":
                // 120 = bir çentik; kalan bir sonraki olaya aktarılır (hassas dokunmatik yüzeyler)
                _wx += e.Dx; _wy += e.Dy;
                if (_wx / 120 != 0 || _wy / 120 != 0) _os.Wheel(_wx / 120, _wy / 120);
                _wx %= 120; _wy %= 120;
                break;
            case "key":
                if (e.C == null || !Keys.TryGetValue(e.C, out var k)) break;
                _os.Key(k, e.D);
                break;
            case "txt":
                var lines = (e.Text ?? "").Replace("\r", "").Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0) { _os.Key(Keys["Enter"], true); _os.Key(Keys["Enter"], false); }
                    if (lines[i].Length > 0) _os.Text(lines[i]);
                }
                break;
        }
    }

    private void Move(InputEvent e, int monitor)
    {
        var m = Pick(monitor);
        _os.Move(m.X + (int)(Math.Clamp(e.X, 0, 65535) * (long)(m.Width - 1) / 65535),
                 m.Y + (int)(Math.Clamp(e.Y, 0, 65535) * (long)(m.Height - 1) / 65535));
    }

    /// <summary>BGRA satırlarını (stride) kendi bitmap'ine kopyalar.</summary>
    private static SKBitmap Copy(nint px, int w, int h, int stride)
    {
        var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque);
        var bmp = new SKBitmap(info);
        using var src = new SKPixmap(info, px, stride);
        src.ReadPixels(info, bmp.GetPixels(), bmp.RowBytes);
        return bmp;
    }

    private readonly record struct Key(int X11, int Scan, int Mac);

    /// <summary>Tuş tablosu (onaltılık): Avalonia PhysicalKey adı (ABD yerleşimindeki konum), X11 tuş kodu (evdev + 8),
    /// PC set-1 tarama kodu (E0xx = genişletilmiş), macOS sanal tuş kodu.</summary>
    private static readonly Dictionary<string, Key> Keys = """
        A 26 1E 00  B 38 30 0B  C 36 2E 08  D 28 20 02  E 1A 12 0E  F 29 21 03  G 2A 22 05  H 2B 23 04  I 1F 17 22
        J 2C 24 26  K 2D 25 28  L 2E 26 25  M 3A 32 2E  N 39 31 2D  O 20 18 1F  P 21 19 23  Q 18 10 0C  R 1B 13 0F
        S 27 1F 01  T 1C 14 11  U 1E 16 20  V 37 2F 09  W 19 11 0D  X 35 2D 07  Y 1D 15 10  Z 34 2C 06
        Digit1 0A 02 12  Digit2 0B 03 13  Digit3 0C 04 14  Digit4 0D 05 15  Digit5 0E 06 17  Digit6 0F 07 16
        Digit7 10 08 1A  Digit8 11 09 1C  Digit9 12 0A 19  Digit0 13 0B 1D  Minus 14 0C 1B  Equal 15 0D 18
        BracketLeft 22 1A 21  BracketRight 23 1B 1E  Backslash 33 2B 2A  Semicolon 2F 27 29  Quote 30 28 27
        Backquote 31 29 32  Comma 3B 33 2B  Period 3C 34 2F  Slash 3D 35 2C  IntlBackslash 5E 56 0A  Space 41 39 31
        Enter 24 1C 24  Escape 09 01 35  Backspace 16 0E 33  Tab 17 0F 30  CapsLock 42 3A 39
        ShiftLeft 32 2A 38  ShiftRight 3E 36 3C  ControlLeft 25 1D 3B  ControlRight 69 E01D 3E
        AltLeft 40 38 3A  AltRight 6C E038 3D  MetaLeft 85 E05B 37  MetaRight 86 E05C 36
        ContextMenu 87 E05D 6E  Insert 76 E052 72  Delete 77 E053 75  Home 6E E047 73  End 73 E04F 77
        PageUp 70 E049 74  PageDown 75 E051 79  ArrowUp 6F E048 7E  ArrowDown 74 E050 7D
        ArrowLeft 71 E04B 7B  ArrowRight 72 E04D 7C  F1 43 3B 7A  F2 44 3C 78  F3 45 3D 63  F4 46 3E 76
        F5 47 3F 60  F6 48 40 61  F7 49 41 62  F8 4A 42 64  F9 4B 43 65  F10 4C 44 6D  F11 5F 57 67
        F12 60 58 6F  NumLock 4D E045 47  NumPadDivide 6A E035 4B  NumPadMultiply 3F 37 43
        NumPadSubtract 52 4A 4E  NumPadAdd 56 4E 45  NumPadEnter 68 E01C 4C  NumPadDecimal 5B 53 41
        NumPad0 5A 52 52  NumPad1 57 4F 53  NumPad2 58 50 54  NumPad3 59 51 55  NumPad4 53 4B 56
        NumPad5 54 4C 57  NumPad6 55 4D 58  NumPad7 4F 47 59  NumPad8 50 48 5B  NumPad9 51 49 5C
        """.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Chunk(4)
        .ToDictionary(f => f[0], f => new Key(Convert.ToInt32(f[1], 16), Convert.ToInt32(f[2], 16), Convert.ToInt32(f[3], 16)));

    /// <summary>İşletim sistemine özgü yakalama ve girdi. Koordinatlar monitör dikdörtgenleriyle aynı uzayda.</summary>
    private interface IOs
    {
        string Sync(); // girdi masaüstünü izler (Windows, ownsInput) ve adını verir
        List<MonitorInfo> Monitors();
        SKBitmap Grab(MonitorInfo m);
        (int X, int Y, bool Visible) Cursor();
        void Move(int x, int y);
        void Button(int b, bool down); // 0 sol, 1 sağ, 2 orta
        void Wheel(int dx, int dy);    // çentik; pozitif dy yukarı, pozitif dx sola (Avalonia Delta)
        void Key(Key k, bool down);
        void Text(string s);           // satır sonu içermez
    }
}
