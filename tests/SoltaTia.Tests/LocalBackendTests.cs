using System.Runtime.InteropServices;
using SkiaSharp;
using SoltaTia.Platform;
using Xunit;

namespace SoltaTia.Tests;

/// <summary>LocalBackend on X11 (xvfb-run): frame packets as ViewerSession.OnBinary reads them; input seen by a second connection.</summary>
public sealed class LocalBackendTests : IDisposable
{
    private const string X = "libX11.so.6";
    // Never closed.
    private static readonly nint _d = XOpenDisplay(0), _root = XDefaultRootWindow(_d);
    private readonly LocalBackend _b = new(ownsInput: false);
    private readonly MonitorInfo _m;
    private nint _win;

    /// <summary>
    /// Under xvfb-run there is exactly one monitor.
    /// </summary>
    public LocalBackendTests() => _m = Assert.Single(_b.Monitors());

    public void Dispose()
    {
        // Each test makes at most one window; removing it gives the next test the bare root.
        if (_win != 0) XDestroyWindow(_d, _win);
        XSync(_d, 0);
    }

    private void Window(int x, int y, int w, int h, uint rgb, nint events = 0)
    {
        _win = XCreateSimpleWindow(_d, _root, x, y, (uint)w, (uint)h, 0, 0, rgb);
        XSelectInput(_d, _win, events);
        XMapWindow(_d, _win);
        // Sync so the window is mapped before anything captures or sends input.
        XSync(_d, 0);
    }

    /// <summary>
    /// Layout: byte 0 = 1, u32 seq at 1, u16 width at 5, height at 7, tile count at 9, tiles from
    /// 11. Each tile is u16 x, y, w, h, an int32 length at 8, then that many image bytes, so a
    /// 3000-byte image takes 3012.
    /// </summary>
    private static (int W, int H, List<(int X, int Y, SKBitmap Bmp)> Tiles) Decode(byte[]? p)
    {
        Assert.NotNull(p);
        Assert.Equal(1, p[0]);
        int U16(int o) => BitConverter.ToUInt16(p, o);
        var tiles = new List<(int, int, SKBitmap)>();
        int o = 11;
        for (int i = 0; i < U16(9); i++)
        {
            var len = BitConverter.ToInt32(p, o + 8);
            var bmp = SKBitmap.Decode(p[(o + 12)..(o + 12 + len)]);
            Assert.Equal((U16(o + 4), U16(o + 6)), (bmp.Width, bmp.Height));
            tiles.Add((U16(o), U16(o + 2), bmp));
            o += 12 + len;
        }
        // No bytes may follow the last tile.
        Assert.Equal(p.Length, o);
        return (U16(5), U16(7), tiles);
    }

    /// <summary>
    /// Allows up to 15 per channel for JPEG loss.
    /// </summary>
    private static void Near(uint rgb, SKColor c) =>
        Assert.True(Math.Abs(c.Red - (int)(rgb >> 16)) < 16 && Math.Abs(c.Green - (int)(rgb >> 8 & 0xFF)) < 16 && Math.Abs(c.Blue - (int)(rgb & 0xFF)) < 16, $"{c} != {rgb:X6}");

    [Fact]
    public void Capture_SendsChangedTilesOnly_AllOnForce_ScaledToMaxW()
    {
        XSetWindowBackground(_d, _root, 0x2050A0);
        XClearWindow(_d, _root);
        XSync(_d, 0);
        // 128-pixel tiles, with partial edge tiles counted: 1024×768 gives 8×6 = 48.
        var all = (_m.Width + 127) / 128 * ((_m.Height + 127) / 128);
        var full = _b.Capture(0, 90, 0, true, 7);
        Assert.Equal(7u, BitConverter.ToUInt32(full.Packet!, 1));
        var (w, h, tiles) = Decode(full.Packet);
        Assert.Equal((_m.Width, _m.Height, all), (w, h, tiles.Count));
        Near(0x2050A0, tiles[^1].Bmp.GetPixel(5, 5));
        // With no change and no force, no packet is sent.
        Assert.Null(_b.Capture(0, 90, 0, false, 8).Packet);

        // x 300..400, y 200..250 spans tile columns at 256 and 384 in the row at 128.
        Window(300, 200, 100, 50, 0xE02010);
        (_, _, tiles) = Decode(_b.Capture(0, 90, 0, false, 9).Packet);
        Assert.Equal([(256, 128), (384, 128)], tiles.Select(t => (t.X, t.Y)));
        Near(0xE02010, tiles[0].Bmp.GetPixel(350 - 256, 225 - 128));
        // Local x 120 in the tile at 384 is screen x 504, right of the window, so it shows
        // background.
        Near(0x2050A0, tiles[1].Bmp.GetPixel(120, 5));

        Assert.Equal(all, Decode(_b.Capture(0, 90, 0, true, 10).Packet).Tiles.Count);
        (w, h, tiles) = Decode(_b.Capture(0, 90, _m.Width / 2, false, 11).Packet);
        Assert.Equal((_m.Width / 2, _m.Height / 2), (w, h));
        Near(0xE02010, tiles.Single(t => t.X == 128 && t.Y == 0).Bmp.GetPixel(175 - 128, 112));
    }

    // Held buttons: Button1 0x100, Button2 0x200, Button3 0x400.
    private static uint State()
    {
        XQueryPointer(_d, _root, out _, out _, out _, out _, out _, out _, out var state);
        return state;
    }

    [Fact]
    public void Input_MovesPointerAndPressesButtons_CursorInCapture()
    {
        // 0..65535 maps onto 0..size-1: X 32767 gives (W-1)/2, Y 65535 gives H-1.
        _b.Input(new InputEvent { K = "mm", X = 32767, Y = 65535 }, 0);
        XQueryPointer(_d, _root, out _, out _, out var x, out var y, out _, out _, out _);
        Assert.Equal(((_m.Width - 1) / 2, _m.Height - 1), (x, y));
        var fr = _b.Capture(0, 50, 0, false, 1);
        Assert.Equal("Default", fr.Desktop);
        Assert.True(fr.Cursor.Visible);
        Assert.Equal(65535, fr.Cursor.Y);
        // The cursor mapped back to 0..65535 may round below 32767.
        Assert.InRange(fr.Cursor.X, 32700, 32767);
        // b 1 is X Button3 (0x400) and b 2 is Button2 (0x200).
        foreach (var (b, mask) in new[] { (0, 0x100u), (1, 0x400u), (2, 0x200u) })
            foreach (var down in new[] { true, false })
            {
                _b.Input(new InputEvent { K = "mb", X = 100, Y = 100, B = b, D = down }, 0);
                Assert.Equal(down ? mask : 0, State());
            }
    }

    [Fact]
    public void Input_KeysPressedByPosition_NotByTheHostLayoutsCharacter()
    {
        int[] Held()
        {
            var map = new byte[32];
            XQueryKeymap(_d, map);
            // Bit k%8 of byte k/8 is keycode k.
            return Enumerable.Range(0, 256).Where(k => (map[k / 8] >> (k % 8) & 1) != 0).ToArray();
        }
        // An AZERTY-like host: the US "Q" position (key code 24) types 'a', the "A" position (38) types 'q'.
        XChangeKeyboardMapping(_d, 24, 2, [0x61, 0x41], 1);
        XChangeKeyboardMapping(_d, 38, 2, [0x71, 0x51], 1);
        XSync(_d, 0);
        try
        {
            // "Q" must press keycode 24 even though that key now types 'a'; an unknown name
            // presses nothing.
            foreach (var (n, kc) in new[] { ("Q", 24), ("ShiftRight", 62), ("NoSuchKey", 0) })
            {
                _b.Input(new InputEvent { K = "key", C = n, D = true }, 0);
                Assert.Equal(kc == 0 ? [] : [kc], Held());
                _b.Input(new InputEvent { K = "key", C = n, D = false }, 0);
                Assert.Empty(Held());
            }
        }
        finally
        {
            // Put the US mapping back whether the test passed or not, since the display is shared.
            XChangeKeyboardMapping(_d, 24, 2, [0x71, 0x51], 1);
            XChangeKeyboardMapping(_d, 38, 2, [0x61, 0x41], 1);
            XSync(_d, 0);
        }
    }

    [Fact]
    public void Input_TextAndWheel_ReachFocusedWindow()
    {
        Window(100, 100, 200, 200, 0xFFFFFF, 1 | 4 /* KeyPressMask | ButtonPressMask */);
        XSetInputFocus(_d, _win, 2, 0);
        // Inverse of the mapping above: puts the pointer at pixel (200, 200), the window's centre.
        _b.Input(new InputEvent { K = "mm", X = 200 * 65535 / (_m.Width - 1), Y = 200 * 65535 / (_m.Height - 1) }, 0);
        _b.Input(new InputEvent { K = "txt", Text = "aB1!\r\nz" }, 0);
        foreach (var (dx, dy) in new[] { (0, 60), (0, 60), (-240, -120) })
            _b.Input(new InputEvent { K = "wh", Dx = dx, Dy = dy }, 0);
        XSync(_d, 0);
        var (text, buttons, ev, buf) = ("", "", new byte[192], new byte[8]);
        while (XPending(_d) > 0)
        {
            XNextEvent(_d, ev);
            // Type 2 is KeyPress and 4 is ButtonPress; offset 84 is XButtonEvent's button field in
            // the 64-bit layout that the 192-byte buffer assumes.
            if (ev[0] == 2) text += System.Text.Encoding.ASCII.GetString(buf, 0, XLookupString(ev, buf, 8, 0, 0));
            if (ev[0] == 4) buttons += ev[84];
        }
        // The "\r\n" pair arrives as a single Return.
        Assert.Equal("aB1!\rz", text);
        // Wheel deltas add up in 120-unit notches: the two 60s make one button 4, and (-240, -120)
        // makes one 5, then two 7s.
        Assert.Equal("4577", buttons);
    }

    [DllImport(X)] static extern nint XOpenDisplay(nint name);
    [DllImport(X)] static extern nint XDefaultRootWindow(nint d);
    [DllImport(X)] static extern int XSetWindowBackground(nint d, nint w, nuint pixel);
    [DllImport(X)] static extern int XClearWindow(nint d, nint w);
    [DllImport(X)] static extern nint XCreateSimpleWindow(nint d, nint parent, int x, int y, uint w, uint h, uint bw, nuint border, nuint bg);
    [DllImport(X)] static extern int XSelectInput(nint d, nint w, nint mask);
    [DllImport(X)] static extern int XMapWindow(nint d, nint w);
    [DllImport(X)] static extern int XDestroyWindow(nint d, nint w);
    [DllImport(X)] static extern int XSetInputFocus(nint d, nint w, int revert, nuint time);
    [DllImport(X)] static extern int XSync(nint d, int discard);
    [DllImport(X)] static extern int XPending(nint d);
    [DllImport(X)] static extern int XNextEvent(nint d, byte[] ev);
    [DllImport(X)] static extern int XLookupString(byte[] ev, byte[] buf, int len, nint sym, nint status);
    [DllImport(X)] static extern int XQueryKeymap(nint d, byte[] keys);
    [DllImport(X)] static extern int XChangeKeyboardMapping(nint d, int first, int perCode, nuint[] syms, int count);
    [DllImport(X)] static extern int XQueryPointer(nint d, nint w, out nint root, out nint child, out int rx, out int ry, out int wx, out int wy, out uint mask);
}
