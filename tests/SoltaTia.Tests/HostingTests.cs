using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SoltaTia.Core;
using SoltaTia.Platform;
using SoltaTia.Views;
using Xunit;
using static SoltaTia.Platform.Windows.Elevation;

#pragma warning disable CA1416 // Elevation's framing is plain stream code

namespace SoltaTia.Tests;

/// <summary>Hosting: a Peer viewer calls AppCore; HostSession serves the Xvfb screen.</summary>
public sealed class HostingTests
{
    private const string Pass = "gozetimsiz-1";
    private static AppSettings S => AppCore.Settings;
    private static readonly List<Window> Shown = [];
    private static bool _hooked;

    // On the UI thread: touching Window before the headless platform is up breaks its dispatcher.
    private static async Task Ready()
    {
        await TestEnv.EnsureCore();
        // Registered once per run: Shown collects every window opened, and tests count only those
        // past an index they recorded.
        if (!_hooked) Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Shown.Add(w));
        _hooked = true;
    }

    private static async Task<(Peer P, Guid Sid)> Call(string? password)
    {
        var p = await Peer.Join();
        await p.Send(new { type = "connect", code = S.DeviceCode, password, reqId = "r" });
        return (p, Guid.Parse((string)(await p.Recv())["sid"]!));
    }

    private static async Task<(Peer P, Guid Sid, HostBanner Banner)> Hosted()
    {
        await Ready();
        S.SetUnattendedPassword(Pass);
        (S.AllowInputByDefault, S.AllowClipboardByDefault) = (true, false);
        // Taken before the call so Shows looks only at windows this call opens.
        var n = Shown.Count;
        var (p, sid) = await Call(Pass);
        var a = await p.Recv();
        // With the unattended password the host accepts without asking, and the perms echo the
        // defaults set just above.
        Assert.Equal("accepted {\"input\":true,\"clipboard\":false}", $"{a["type"]} {a["perms"]!.ToJsonString()}");
        return (p, sid, await Shows<HostBanner>(n));
    }

    private static async Task<T> Shows<T>(int n)
    {
        await TestEnv.Until(() => Shown.Count > n);
        return Assert.IsType<T>(Assert.Single(Shown.Skip(n)));
    }

    /// <summary>
    /// Flattens an event to "type sid reason", e.g. "end &lt;sid&gt; badpass".
    /// </summary>
    private static async Task<string> Next(Peer p) => await p.Recv() is var e ? $"{e["type"]} {e["sid"]} {e["reason"]}" : "";

    private static Task Send(Peer p, Guid sid, object d) => p.Send(new { type = "relay", sid, d });

    // Frames up to the next one (k null) or to the relay k; none coming times out.
    private static async Task<List<byte[]>> Read(Peer p, string? k = null)
    {
        var frames = new List<byte[]>();
        while (true)
        {
            var (t, d) = await p.RecvRaw();
            // Binary messages start with the 16 bytes of the session id (see Peer.SendBinary); the
            // rest is the frame packet.
            if (t == WebSocketMessageType.Binary) frames.Add(d[16..]);
            // With k null, return at the first frame; otherwise return at the relay whose d.k
            // matches, along with any frames before it.
            if (k == null ? frames.Count > 0 : t == WebSocketMessageType.Text && (string?)JsonNode.Parse(d)!["d"]?["k"] == k) return frames;
        }
    }

    // End here so the next test starts with no host session open.
    private static async Task Bye(Peer p, Guid sid, Window banner)
    {
        await p.Send(new { type = "end", sid, reason = "closed" });
        await TestEnv.Until(() => !banner.IsVisible);
        p.Dispose();
    }

    /// <summary>
    /// A small forced capture, used only to read the cursor position in 0..65535 units.
    /// </summary>
    private static CursorState Pointer() => new LocalBackend(false).Capture(0, 50, 64, true, 0).Cursor;

    [AvaloniaFact]
    public async Task Unattended_AcceptsAlone_Streams_TakesInput_EndsOnPeerEnd()
    {
        var (p, sid, banner) = await Hosted();
        var mon = (await p.RecvRelay("info"))["monitors"]![0]!;
        var f = (await Read(p))[0];
        // Packet byte 0 is 1 and bytes 5..8 hold width and height as u16; they must match the
        // monitor in info.
        Assert.Equal((1, (int)mon["w"]!, (int)mon["h"]!), (f[0], BitConverter.ToUInt16(f, 5), BitConverter.ToUInt16(f, 7)));
        await Send(p, sid, new { t = "ack" });

        await Send(p, sid, new { t = "mm", x = 45000, y = 20000 });
        // The 0..65535 position goes through pixel coordinates and back, so allow ±400 for
        // rounding.
        await TestEnv.Until(() => Pointer() is { X: > 44600 and < 45400, Y: > 19600 and < 20400 });
        await Bye(p, sid, banner);
    }

    [AvaloniaFact]
    public async Task WrongPasswordOrUnattendedOff_EndsBadpass()
    {
        await Ready();
        S.SetUnattendedPassword(Pass);
        var n = Shown.Count;
        // Wrong password with unattended on, and right password with unattended off, must both end
        // as badpass.
        foreach (var (pw, on) in new[] { ("yanlis-1", true), (Pass, false) })
        {
            S.UnattendedEnabled = on;
            var (p, sid) = await Call(pw);
            using (p) Assert.Equal($"end {sid} badpass", await Next(p));
        }
        // Neither refused call may open a window.
        Assert.Equal(n, Shown.Count);
    }

    [AvaloniaFact]
    public async Task InputOff_IgnoresInput_AtMostTwoFramesAwaitAck()
    {
        var (p, sid, banner) = await Hosted();
        // This frame is left unacknowledged on purpose.
        await Read(p);
        banner.FindControl<ToggleSwitch>("AllowInput")!.IsChecked = false;
        // Flipping the banner switch must reach the viewer as a perm relay.
        Assert.False((bool)(await p.RecvRelay("perm"))["input"]!);

        var before = Pointer();
        await Send(p, sid, new { t = "mm", x = 50000, y = 10000 });
        await Send(p, sid, new { t = "refresh" });
        await Read(p);
        // Two frames await acks: mon's info still goes out, its full frame waits (the next mon's info comes first).
        foreach (var _ in new[] { 1, 2 })
        {
            await Send(p, sid, new { t = "mon", i = 0 });
            Assert.Empty(await Read(p, "info"));
        }
        Assert.Equal(before, Pointer());
        await Send(p, sid, new { t = "ack" });
        await Read(p);
        await Bye(p, sid, banner);
    }

    [AvaloniaFact]
    public async Task NoPassword_AsksInWindow_CancelCloses_UnansweredRejects()
    {
        await Ready();
        foreach (var cancel in new[] { true, false })
        {
            var n = Shown.Count;
            var (p, sid) = await Call(null);
            using var _ = p;
            var w = await Shows<IncomingWindow>(n);
            // Closing the prompt without an answer ends the call as rejected.
            if (!cancel) { w.Close(); Assert.Equal($"end {sid} rejected", await Next(p)); continue; }
            // The stand-in drops the session here, hiding any stray reject.
            await p.Send(new { type = "end", sid, reason = "closed" });
            await TestEnv.Until(() => !w.IsVisible);
        }
    }

    [AvaloniaFact]
    public async Task AgentFraming_RoundTrips_DropsBadInput_ElevRefusedOffWindows()
    {
        FrameResult[] sent = [new([9, 8, 7], "Winlogon", new(100, 65535, false)), new(null, "Default", new(1, 2, true))];
        var ms = new MemoryStream();
        foreach (var f in sent) await WriteAsync(ms, OpCapture, PackFrame(f));
        await WriteAsync(ms, OpSas, default);
        ms.Position = 0;
        foreach (var f in sent)
        {
            var (op, data) = (await ReadAsync(ms))!.Value;
            var u = UnpackFrame(data);
            // Record equality compares the byte array by reference, so Packet is swapped in here
            // and its content is compared on the next line.
            Assert.Equal((OpCapture, f), (op, u with { Packet = f.Packet }));
            Assert.Equal(f.Packet, u.Packet);
        }
        // A message with no data round-trips as zero length.
        Assert.Equal((OpSas, 0), await ReadAsync(ms) is { } e ? (e.op, e.data.Length) : default);
        Assert.Null(await ReadAsync(ms));
        // A stream cut off mid-message reads as null.
        Assert.Null(await ReadAsync(new MemoryStream(ms.ToArray()[..20])));
        // A length prefix far beyond the bytes present reads as null.
        Assert.Null(await ReadAsync(new MemoryStream([.. BitConverter.GetBytes(int.MaxValue), 1, 0])));

        var h = await Hosted();
        // Off Windows, elevation is refused with a message naming Windows.
        await Send(h.P, h.Sid, new { t = "elev", mode = "ask" });
        var r = await h.P.RecvRelay("elevres");
        Assert.False((bool)r["ok"]!);
        Assert.Contains("Windows", (string?)r["msg"]);
        await Bye(h.P, h.Sid, h.Banner);
    }
}
