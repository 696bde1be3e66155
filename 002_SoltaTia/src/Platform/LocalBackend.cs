using System.Buffers.Binary;
using SkiaSharp;

namespace SoltaTia.Platform;

/// <summary>Bu makinenin ekranı ve girdisi: monitörler, değişen karoların JPEG paketi, uzaktan gelen fare/klavye.
/// İşletim sistemine özgü kısım <see cref="IOs"/>: X11, Windows (GDI, SendInput), macOS (CoreGraphics).</summary>
public sealed partial class LocalBackend : IDisposable
{
    private const int Tile = 128;
    private readonly IOs _os;
    private readonly object _frameGate = new();
    private byte[]? _prev;
    private int _pw, _ph, _wx, _wy;
    private readonly HashSet<string> _keys = [];
    private readonly HashSet<int> _buttons = [];

    public LocalBackend(bool ownsInput) =>
        _os = OperatingSystem.IsWindows() ? new WinOs(ownsInput) : OperatingSystem.IsMacOS() ? new MacOs() : new X11Os();

    public List<MonitorInfo> Monitors() => _os.Monitors();

    /// <summary>Monitörü yakalar, en çok maxW genişliğe küçültür ve yalnız değişen karoları (force: hepsini) paketler.</summary>
    public FrameResult Capture(int monitor, int quality, int maxW, bool force, uint seq)
    {
        lock (_frameGate)
        {
            var desk = _os.Sync();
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
            case "mb":
                Move(e, monitor); _os.Button(e.B, e.D);
                _ = e.D ? _buttons.Add(e.B) : _buttons.Remove(e.B);
                break;
            case "wh":
                // 120 = bir çentik; kalan bir sonraki olaya aktarılır (hassas dokunmatik yüzeyler)
                _wx += e.Dx; _wy += e.Dy;
                if (_wx / 120 != 0 || _wy / 120 != 0) _os.Wheel(_wx / 120, _wy / 120);
                _wx %= 120; _wy %= 120;
                break;
            case "key":
                if (e.C == null || !Keys.TryGetValue(e.C, out var k)) break;
                _os.Key(k, e.D);
                _ = e.D ? _keys.Add(e.C) : _keys.Remove(e.C);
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

    /// <summary>Uzaktan basılı kalan tuş ve düğmeleri bırakır: bağlantı koparsa bırakma olayı hiç gelmez.
    /// Girdiyle aynı anda çağrılmamalı (oturum, girdi thread'i durduktan sonra çağırır).</summary>
    public void Dispose()
    {
        _os.Sync();
        foreach (var c in _keys) _os.Key(Keys[c], false);
        foreach (var b in _buttons) _os.Button(b, false);
        _keys.Clear();
        _buttons.Clear();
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

    private readonly record struct Key(int Sym, int Scan, int Mac);

    /// <summary>Tuş tablosu (onaltılık): Avalonia PhysicalKey adı (ABD yerleşimindeki konum), X11 keysym,
    /// PC set-1 tarama kodu (E0xx = genişletilmiş), macOS sanal tuş kodu.</summary>
    private static readonly Dictionary<string, Key> Keys = """
        A 61 1E 00  B 62 30 0B  C 63 2E 08  D 64 20 02  E 65 12 0E  F 66 21 03  G 67 22 05  H 68 23 04  I 69 17 22
        J 6A 24 26  K 6B 25 28  L 6C 26 25  M 6D 32 2E  N 6E 31 2D  O 6F 18 1F  P 70 19 23  Q 71 10 0C  R 72 13 0F
        S 73 1F 01  T 74 14 11  U 75 16 20  V 76 2F 09  W 77 11 0D  X 78 2D 07  Y 79 15 10  Z 7A 2C 06
        Digit1 31 02 12  Digit2 32 03 13  Digit3 33 04 14  Digit4 34 05 15  Digit5 35 06 17  Digit6 36 07 16
        Digit7 37 08 1A  Digit8 38 09 1C  Digit9 39 0A 19  Digit0 30 0B 1D  Minus 2D 0C 1B  Equal 3D 0D 18
        BracketLeft 5B 1A 21  BracketRight 5D 1B 1E  Backslash 5C 2B 2A  Semicolon 3B 27 29  Quote 27 28 27
        Backquote 60 29 32  Comma 2C 33 2B  Period 2E 34 2F  Slash 2F 35 2C  IntlBackslash 3C 56 0A  Space 20 39 31
        Enter FF0D 1C 24  Escape FF1B 01 35  Backspace FF08 0E 33  Tab FF09 0F 30  CapsLock FFE5 3A 39
        ShiftLeft FFE1 2A 38  ShiftRight FFE2 36 3C  ControlLeft FFE3 1D 3B  ControlRight FFE4 E01D 3E
        AltLeft FFE9 38 3A  AltRight FFEA E038 3D  MetaLeft FFEB E05B 37  MetaRight FFEC E05C 36
        ContextMenu FF67 E05D 6E  Insert FF63 E052 72  Delete FFFF E053 75  Home FF50 E047 73  End FF57 E04F 77
        PageUp FF55 E049 74  PageDown FF56 E051 79  ArrowUp FF52 E048 7E  ArrowDown FF54 E050 7D
        ArrowLeft FF51 E04B 7B  ArrowRight FF53 E04D 7C  F1 FFBE 3B 7A  F2 FFBF 3C 78  F3 FFC0 3D 63  F4 FFC1 3E 76
        F5 FFC2 3F 60  F6 FFC3 40 61  F7 FFC4 41 62  F8 FFC5 42 64  F9 FFC6 43 65  F10 FFC7 44 6D  F11 FFC8 57 67
        F12 FFC9 58 6F  NumLock FF7F E045 47  NumPadDivide FFAF E035 4B  NumPadMultiply FFAA 37 43
        NumPadSubtract FFAD 4A 4E  NumPadAdd FFAB 4E 45  NumPadEnter FF8D E01C 4C  NumPadDecimal FFAE 53 41
        NumPad0 FFB0 52 52  NumPad1 FFB1 4F 53  NumPad2 FFB2 50 54  NumPad3 FFB3 51 55  NumPad4 FFB4 4B 56
        NumPad5 FFB5 4C 57  NumPad6 FFB6 4D 58  NumPad7 FFB7 47 59  NumPad8 FFB8 48 5B  NumPad9 FFB9 49 5C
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
