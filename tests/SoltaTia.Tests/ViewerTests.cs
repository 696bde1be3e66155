using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SkiaSharp;
using SoltaTia.Core;
using SoltaTia.Remote;
using SoltaTia.Views;
using Xunit;

namespace SoltaTia.Tests;

/// <summary>Viewing a remote device: AppCore.Connect routed through the stand-in to a host, and ViewerSession's rules.</summary>
public sealed class ViewerTests
{
    private static AppSettings S => AppCore.Settings;

    private static byte[] Tile(int x, int y, int w, int h, SKColor c, int? len = null)
    {
        using var bmp = new SKBitmap(w, h);
        bmp.Erase(c);
        var jpg = bmp.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
        // A 12-byte header of u16 x, y, w, h and an int32 length; len lets a tile claim more bytes
        // than it holds.
        var t = new byte[12 + jpg.Length];
        foreach (var (o, v) in new[] { (0, x), (2, y), (4, w), (6, h) }) BitConverter.TryWriteBytes(t.AsSpan(o), (ushort)v);
        BitConverter.TryWriteBytes(t.AsSpan(8), len ?? jpg.Length);
        jpg.CopyTo(t, 12);
        return t;
    }

    private static byte[] Packet(uint seq, int w, int h, params byte[][] tiles)
    {
        var p = new byte[11];
        p[0] = 1;
        BitConverter.TryWriteBytes(p.AsSpan(1), seq);
        BitConverter.TryWriteBytes(p.AsSpan(5), (ushort)w);
        BitConverter.TryWriteBytes(p.AsSpan(7), (ushort)h);
        BitConverter.TryWriteBytes(p.AsSpan(9), (ushort)tiles.Length);
        return [.. p, .. tiles.SelectMany(t => t)];
    }

    // The dominant channel of a frame pixel: 'r', 'g', 'b', or '-' for an untouched (black) pixel.
    private static char Px(ViewerSession v, int x, int y)
    {
        using var fb = v.Frame!.Lock();
        // Pixels are 4 bytes with byte 2 red and byte 0 blue.
        var c = BitConverter.GetBytes(System.Runtime.InteropServices.Marshal.ReadInt32(fb.Address + y * fb.RowBytes + x * 4));
        return c[2] > 128 ? 'r' : c[1] > 128 ? 'g' : c[0] > 128 ? 'b' : '-';
    }

    [AvaloniaFact]
    public async Task Viewing_ConnectRingAcceptFramesInputEnd_ThroughPeerHost()
    {
        await TestEnv.EnsureCore();
        using var host = await Peer.Join();
        var v = AppCore.Connect(host.Code, null);
        var inc = await host.Recv();
        Assert.Equal(("incoming", S.DeviceCode), ((string?)inc["type"], (string?)inc["fromCode"]));
        var sid = Guid.Parse((string)inc["sid"]!);
        // The sid is known only once the call is ringing.
        await TestEnv.Until(() => v.Sid == sid);
        Assert.Equal(ViewerState.Ringing, v.State);

        await host.Send(new { type = "accept", sid, perms = new { input = true, clipboard = true } });
        await TestEnv.Until(() => v.State == ViewerState.Active);
        // The host's name and platform come from its hello.
        Assert.Contains(S.Recents, r => r.Code == host.Code && r.Name == "Peer" && r.Platform == "Windows");

        await host.Send(new { type = "relay", sid, d = new { k = "info", name = "Uzak", monitor = 1, monitors = new[] {
            new { i = 0, name = "Ekran 1", w = 64, h = 32, primary = true }, new { i = 1, name = "Ekran 2", w = 64, h = 32, primary = false } } } });
        await TestEnv.Until(() => v.Monitors.Count == 2);
        Assert.Equal(("Uzak", 1, "Ekran 2"), (v.HostName, v.Monitor, v.Monitors[1].ToString()));

        await host.SendBinary(sid, Packet(7, 64, 32, Tile(0, 0, 32, 32, SKColors.Red), Tile(32, 0, 32, 32, SKColors.Blue)));
        // The viewer acknowledges each frame by its seq.
        Assert.Equal(7, (int)(await host.RecvRelay("ack"))["seq"]!);
        await TestEnv.Until(() => v.FramesIn == 1);
        Assert.Equal(('r', 'b'), (Px(v, 5, 5), Px(v, 60, 30)));

        // Moves closer than 15 ms are coalesced into the last one; clicks carry 0..65535 coordinates.
        await Task.Delay(20);
        v.Move(0.1, 0.1); v.Move(0.2, 0.2); v.Move(0.3, 0.3);
        // 0.1 × 65535 = 6553.5, sent as 6553; the 0.2 move is dropped and 0.3 gives 19660.
        Assert.Equal(6553, (int)(await host.RecvRelay("mm"))["x"]!);
        Assert.Equal(19660, (int)(await host.RecvRelay("mm"))["x"]!);
        v.Button(0.5, 1.0, 1, true);
        var mb = await host.RecvRelay("mb");
        Assert.Equal((32767, 65535, 1, true), ((int)mb["x"]!, (int)mb["y"]!, (int)mb["b"]!, (bool)mb["d"]!));

        // Once the host takes input and clipboard away, keys and clipboard are not sent any more.
        await host.Send(new { type = "relay", sid, d = new { k = "perm", input = false, clipboard = false } });
        await TestEnv.Until(() => !v.InputAllowed && !v.ClipboardAllowed);
        v.Key("KeyA", true); v.TypeText("x"); v.SendClipboard("gizli");
        v.Refresh();
        // Recv, not RecvRelay: refresh must be the very next message, proving the key, text and
        // clipboard calls sent nothing.
        Assert.Equal("refresh", (string?)(await host.Recv())["d"]!["t"]);

        await host.Send(new { type = "end", sid, reason = "closed" });
        await TestEnv.Until(() => v.State == ViewerState.Ended);
        Assert.Equal("closed", v.EndReason);
    }

    [AvaloniaFact]
    public async Task Connect_RejectedWrongPasswordAndOfflineEndWithReason()
    {
        await TestEnv.EnsureCore();
        using var host = await Peer.Join();
        var v = AppCore.Connect(host.Code, "parola-1");
        var w = new SessionWindow(v);
        w.Show();
        var inc = await host.Recv();
        Assert.Equal("parola-1", (string?)inc["password"]);
        await host.Send(new { type = "reject", sid = (string)inc["sid"]!, reason = "badpass" });
        await TestEnv.Until(() => v.State == ViewerState.Ended);
        Assert.Equal(("Bağlantı kurulamadı", "Parola hatalı ya da uzak cihazda gözetimsiz erişim kapalı."),
            (w.FindControl<TextBlock>("StatusTitle")!.Text, w.FindControl<TextBlock>("StatusText")!.Text));
        w.Close();

        // A code with no device online ends as offline.
        var off = AppCore.Connect("100000001", null);
        await TestEnv.Until(() => off.State == ViewerState.Ended);
        Assert.Equal("offline", off.EndReason);
    }

    [AvaloniaFact]
    public async Task OnBinary_SkipsOverflowingTiles_StopsAtTruncated_ReplacesBitmapOnResize()
    {
        await TestEnv.EnsureCore();
        var v = new ViewerSession(AppCore.Signal, "123456789", null!, null);
        // Kind byte 2 is not a frame, so it counts nothing.
        v.OnBinary(new byte[] { 2, 0, 0, 0, 0, 64, 0, 32, 0, 0, 0 });
        Assert.Equal(0, v.FramesIn);

        // The tile at x 60 with width 16 passes the 64-pixel edge and is skipped, yet the lime
        // tile after it is drawn. The 100000-byte claim runs past the packet, so parsing stops and
        // x 32..47 stays black.
        v.OnBinary(Packet(1, 64, 32, Tile(0, 0, 16, 16, SKColors.Red), Tile(60, 0, 16, 16, SKColors.Blue),
            Tile(16, 0, 16, 16, SKColors.Lime), Tile(32, 0, 16, 16, SKColors.Blue, len: 100_000)));
        Assert.Equal(('r', 'g', '-', '-'), (Px(v, 4, 4), Px(v, 20, 4), Px(v, 36, 4), Px(v, 62, 4)));

        var first = v.Frame;
        v.OnBinary(Packet(2, 32, 16, Tile(0, 0, 32, 16, SKColors.Blue)));
        Assert.NotSame(first, v.Frame);
        Assert.Equal((32, 16, 'b'), (v.FrameSize.Width, v.FrameSize.Height, Px(v, 31, 15)));
    }

    [AvaloniaFact]
    public async Task Viewing_RealHostProcess_ShowsItsScreen()
    {
        await TestEnv.EnsureCore();
        var dir = Directory.CreateTempSubdirectory("soltatia-host-").FullName;
        var hs = new AppSettings { Server = TestEnv.Url, DeviceCode = "555666777" };
        hs.SetUnattendedPassword("host-parola");
        Directory.CreateDirectory(Path.Combine(dir, "SoltaTia"));
        File.WriteAllText(Path.Combine(dir, "SoltaTia", "settings.json"), JsonSerializer.Serialize(hs, ApiClient.Json));
        // The child process reads its own settings folder through XDG_CONFIG_HOME.
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "SoltaTia.dll")) { Environment = { ["XDG_CONFIG_HOME"] = dir } };
        using var proc = Process.Start(psi)!;
        try
        {
            ViewerSession v;
            var until = DateTime.UtcNow.AddSeconds(40);
            // Retries for up to 40 s while the host is not yet registered and calls end as
            // offline.
            do
            {
                await Task.Delay(500);
                v = AppCore.Connect("555666777", "host-parola");
                // The busy UI thread lets the host's first frames arrive before "ringing" is handled: none may be lost.
                Thread.Sleep(3000);
                await TestEnv.Until(() => v.State != ViewerState.Connecting);
            } while (v.EndReason == "offline" && DateTime.UtcNow < until);
            Assert.Equal(ViewerState.Active, v.State);
            await TestEnv.Until(() => v.Frame != null && v.Monitors.Count > 0);
            Assert.Equal((v.Monitors[0].W, v.Monitors[0].H), (v.FrameSize.Width, v.FrameSize.Height));
            v.Close();
        }
        finally { proc.Kill(true); proc.WaitForExit(); }
    }
}
