using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using SoltaTia.Core;
using SoltaTia.Platform;
using SoltaTia.Platform.Windows;
using SoltaTia.Views;

namespace SoltaTia.Remote;

/// <summary>
/// Bu cihazın ekranını bir izleyiciyle paylaşan oturum: info, ack ile akış denetimli kare döngüsü, imleç/masaüstü
/// bildirimi, sıralı girdi kuyruğu, pano eşitleme ve (Windows) aracı üzerinden yönetici modu.
/// </summary>
public sealed class HostSession(SignalClient sig, IncomingRequest req, bool allowInput, bool allowClipboard)
{
    private const int MaxInFlight = 2; // onaylanmamış (ack bekleyen) en fazla kare
    private const string OnlyWindows = "Yönetici yetkisi yalnızca Windows cihazlarda kullanılabilir";
    private const string NoService = "SoltaTia hizmeti çalışmıyor — yönetici modu için kurulum gerekir";

    // Guards the frame-loop state below; Monitor.PulseAll wakes the loop on ack, q, refresh, mon and End.
    private readonly object _gate = new();
    private readonly BlockingCollection<Action> _inputQ = new();
    private readonly SemaphoreSlim _pipeLock = new(1, 1);
    private DispatcherTimer? _clipTimer;
    private LocalBackend? _backend;
    private NamedPipeClientStream? _agent; // set once elevated: capture and input go through the agent
    private string? _ticket, _clip, _desk;
    private bool _clipSeen, _ended, _force = true, _needInfo = true;
    private int _mon, _q = 65, _maxW = 1920, _fps = 25, _inflight;
    private uint _seq;
    private CursorState _cur;

    public Guid Sid { get; } = req.Sid;
    public string? ViewerName { get; } = req.FromName;
    public string ViewerCode { get; } = req.FromCode;
    public string? ViewerEmail { get; } = req.FromEmail;
    public bool AllowInput { get; private set; } = allowInput;
    public bool AllowClipboard { get; private set; } = allowClipboard;
    public bool Elevated { get; private set; }
    public DateTime StartedAt { get; private set; }
    public event Action? Changed;
    public event Action<string>? Ended;

    // Called on the UI thread. Info goes out first from the frame thread, which owns the backend.
    public void Start()
    {
        StartedAt = DateTime.Now;
        new Thread(FrameLoop) { IsBackground = true, Name = "host-frames" }.Start();
        _clipTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(1200), DispatcherPriority.Background,
            async (_, _) => await PollClipboardAsync());
    }

    private async Task PollClipboardAsync()
    {
        if (!AllowClipboard || _ended) return;
        var t = await AppClipboard.GetAsync();
        // The first read only records the text already there: the viewer's clipboard stays as it is.
        if (!_clipSeen) { _clipSeen = true; _clip = t; return; }
        if (t == null || t == _clip || _ended) return;
        _clip = t;
        _ = sig.RelayAsync(Sid, new { k = "clip", text = t });
    }

    /// <summary>İzleyicinin relay iletileri (UI thread'inde gelir; hiçbir iş burada beklemez).</summary>
    public void OnRelay(JsonObject d)
    {
        if (_ended) return;
        var t = (string?)d["t"];
        switch (t)
        {
            case "mm" or "mb" or "wh" or "key" or "txt":
                if (!AllowInput) return;
                var e = JsonSerializer.Deserialize<InputEvent>(d, ApiClient.Json)!;
                e.K = t;
                var mon = _mon; // the monitor the viewer saw when it sent this
                _inputQ.Add(() => ApplyInput(e, mon));
                break;
            case "clip":
                if (AllowClipboard && (string?)d["text"] is { } text) { _clip = text; _ = AppClipboard.SetAsync(text); }
                break;
            case "ack":
                lock (_gate) { if (_inflight > 0) _inflight--; Monitor.PulseAll(_gate); }
                break;
            case "q":
                lock (_gate) { _q = (int?)d["q"] ?? _q; _maxW = (int?)d["w"] ?? _maxW; _fps = Math.Clamp((int?)d["fps"] ?? _fps, 1, 60); }
                Kick(false);
                break;
            case "refresh": Kick(false); break;
            case "mon":
                lock (_gate) _mon = (int?)d["i"] ?? 0;
                Kick(true);
                break;
            case "cad":
                if (OperatingSystem.IsWindows() && _agent is { } p) QueueSas(p);
                break;
            case "elev":
                if (OperatingSystem.IsWindows()) OnElevationRequest(d);
                else ElevRes(false, OnlyWindows);
                break;
        }
    }

    /// <summary>Forces a full frame (and info when asked) and wakes the frame loop.</summary>
    private void Kick(bool info)
    {
        lock (_gate) { _force = true; _needInfo |= info; Monitor.PulseAll(_gate); }
    }

    public void SetPermissions(bool input, bool clipboard)
    {
        AllowInput = input;
        AllowClipboard = clipboard;
        _ = sig.RelayAsync(Sid, new { k = "perm", input, clipboard });
        Changed?.Invoke();
    }

    public void DenyElevation() => ElevRes(false, "Uzak kullanıcı yetki talebini reddetti");

    private void ElevRes(bool ok, string msg) => _ = sig.RelayAsync(Sid, new { k = "elevres", ok, msg });

    /// <summary>Idempotent; Ended fires once.</summary>
    public void End(string reason, bool notifyPeer)
    {
        NamedPipeClientStream? agent;
        lock (_gate)
        {
            if (_ended) return;
            _ended = true;
            agent = _agent;
            _agent = null;
            Monitor.PulseAll(_gate);
        }
        _clipTimer?.Stop();
        _inputQ.CompleteAdding();
        if (notifyPeer) _ = sig.SendJsonAsync(new { type = "end", sid = Sid, reason });
        if (agent != null && OperatingSystem.IsWindows()) Revoke(agent, _ticket);
        Ended?.Invoke(reason);
    }

    // Internal failures end the session on the UI thread, like every other End.
    private void Fail() => Dispatcher.UIThread.Post(() => End("closed", true));

    // ── kare döngüsü ────────────────────────────────────────

    private void FrameLoop()
    {
        try { _backend = new LocalBackend(ownsInput: false); }
        catch (Exception ex) { Log.Write("Ekran yakalama başlatılamadı: " + ex.Message); Fail(); return; }
        new Thread(InputLoop) { IsBackground = true, Name = "host-input" }.Start();
        int fails = 0;
        while (true)
        {
            int mon, q, w, fps;
            bool force, info;
            lock (_gate)
            {
                // At most MaxInFlight frames wait for their ack; ack, q, refresh, mon and End pulse the gate.
                while (!_ended && !_needInfo && _inflight >= MaxInFlight) Monitor.Wait(_gate);
                if (_ended) break;
                info = _needInfo;
                _needInfo = false;
                mon = _mon; q = _q; w = _maxW; fps = _fps; force = _force;
                if (!info) _force = false;
            }
            try
            {
                if (info) { SendInfo(mon); continue; }
                var t0 = Environment.TickCount64;
                var fr = Capture(mon, q, w, force, _seq++);
                fails = 0;
                if (_ended) break;
                if (fr.Packet != null)
                {
                    lock (_gate) _inflight++;
                    sig.SendBinaryAsync(Sid, fr.Packet).GetAwaiter().GetResult();
                }
                if (fr.Cursor != _cur)
                {
                    _cur = fr.Cursor;
                    _ = sig.RelayAsync(Sid, new { k = "cur", x = _cur.X, y = _cur.Y, v = _cur.Visible });
                }
                if (fr.Desktop != _desk)
                {
                    _desk = fr.Desktop;
                    _ = sig.RelayAsync(Sid, new { k = "desk", name = _desk,
                        secure = !_desk.Equals("Default", StringComparison.OrdinalIgnoreCase), elevated = Elevated });
                }
                // Paced to the viewer's fps.
                Thread.Sleep((int)Math.Max(0, 1000 / fps - (Environment.TickCount64 - t0)));
            }
            catch (Exception ex)
            {
                if (_ended) break;
                Log.Write("Ekran yakalanamadı: " + ex.Message);
                lock (_gate) { _force |= force; _needInfo |= info; }
                if (++fails >= 5) { Fail(); break; }
                Thread.Sleep(500);
            }
        }
    }

    private void InputLoop()
    {
        foreach (var job in _inputQ.GetConsumingEnumerable())
        {
            try { job(); }
            catch (Exception ex) { if (!_ended) Log.Write("Girdi uygulanamadı: " + ex.Message); }
        }
    }

    private void SendInfo(int mon)
    {
        IEnumerable<MonitorInfo> mons = OperatingSystem.IsWindows() && _agent is { } p ? AgentMonitors(p) : _backend!.Monitors();
        _ = sig.RelayAsync(Sid, new
        {
            k = "info", name = DeviceInfo.Hostname, platform = DeviceInfo.Platform, os = DeviceInfo.Os, elevated = Elevated,
            service = OperatingSystem.IsWindows() && Elevation.ServiceRunning(), input = AllowInput, clipboard = AllowClipboard,
            monitor = mon,
            monitors = mons.Select(m => new { i = m.Index, name = m.Name, w = m.Width, h = m.Height, primary = m.Primary }),
        });
    }

    private FrameResult Capture(int mon, int q, int w, bool force, uint seq) =>
        OperatingSystem.IsWindows() && _agent is { } p ? AgentCapture(p, mon, q, w, force, seq) : _backend!.Capture(mon, q, w, force, seq);

    private void ApplyInput(InputEvent e, int mon)
    {
        if (OperatingSystem.IsWindows() && _agent is { } p) AgentCall(p, Elevation.OpInput, Elevation.J(new { e, m = mon }), false);
        else _backend!.Input(e, mon);
    }

    // ── yönetici modu (Windows: aracı kanalı) ───────────────

    /// <summary>ElevationPrompt'taki "İzin ver": UAC ile bu programın yükseltilmiş kopyası aracıya onay verir.</summary>
    public Task ApproveElevationAsync()
    {
        if (OperatingSystem.IsWindows()) return Elevate(Consent);
        ElevRes(false, OnlyWindows);
        return Task.CompletedTask;
    }

    /// <summary>"ask": bu cihazdaki kullanıcıya sorulur; "cred": başarılı OpElevCred bu kanalı yükseltir ve bilet döndürür.</summary>
    [SupportedOSPlatform("windows")]
    private void OnElevationRequest(JsonObject d)
    {
        if ((string?)d["mode"] != "cred") { new ElevationPrompt(this).Show(); return; }
        var req = new { user = (string?)d["user"] ?? "", pass = (string?)d["pass"] ?? "", domain = (string?)d["domain"] };
        _ = Elevate(p =>
        {
            var r = Ask(p, Elevation.OpElevCred, req);
            return ((bool?)r?["ok"] == true ? (string?)r?["ticket"] : null, (string?)r?["msg"] ?? "Yönetici yetkisi alınamadı");
        });
    }

    [SupportedOSPlatform("windows")]
    private (string?, string) Consent(NamedPipeClientStream p)
    {
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        if ((bool?)Ask(p, Elevation.OpConsentReq, new { nonce })?["ok"] != true) return (null, "Yönetici onayı başlatılamadı");
        try
        {
            using var proc = Process.Start(new ProcessStartInfo(Elevation.ExePath, $"--consent {nonce} {Process.GetCurrentProcess().SessionId}")
            { UseShellExecute = true, Verb = "runas" });
            proc?.WaitForExit();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return (null, "Yönetici onayı (UAC) bu cihazda reddedildi"); }
        for (int i = 0; i < 5; i++, Thread.Sleep(300))
            if ((string?)Ask(p, Elevation.OpConsentPoll, new { nonce })?["ticket"] is { Length: > 0 } ticket)
                return (ticket, "Yönetici yetkisi verildi");
        return (null, "Yönetici onayı alınamadı");
    }

    /// <summary>Runs one elevation exchange off the UI thread on a new agent connection. With a ticket, that connection
    /// (now elevated on the agent's side) takes over capture and input; a session that ended meanwhile gives it back.</summary>
    [SupportedOSPlatform("windows")]
    private Task Elevate(Func<NamedPipeClientStream, (string?, string)> exchange) => Task.Run(() =>
    {
        NamedPipeClientStream? p = new(".", Elevation.AgentPipe(Process.GetCurrentProcess().SessionId), PipeDirection.InOut);
        try
        {
            try { p.Connect(3000); }
            catch (TimeoutException) { ElevRes(false, NoService); return; }
            var (ticket, msg) = exchange(p);
            if (ticket == null) { ElevRes(false, msg); return; }
            lock (_gate)
            {
                if (_ended) { Revoke(p, ticket); p = null; return; }
                _agent = p; _ticket = ticket; Elevated = true; _desk = null; // desk goes out again, elevated
                p = null;
            }
            Kick(true);
            Changed?.Invoke();
            ElevRes(true, msg);
        }
        catch (Exception ex)
        {
            Log.Write("Yönetici yetkisi: " + ex.Message);
            ElevRes(false, "Yönetici yetkisi alınamadı: " + ex.Message);
        }
        finally { p?.Dispose(); }
    });

    /// <summary>One request (and its reply) at a time on the pipe. Callers are off the UI thread.</summary>
    [SupportedOSPlatform("windows")]
    private byte[] AgentCall(NamedPipeClientStream p, byte op, byte[] payload, bool reply = true)
    {
        _pipeLock.Wait();
        try
        {
            Elevation.WriteAsync(p, op, payload).GetAwaiter().GetResult();
            if (!reply) return [];
            var r = Elevation.ReadAsync(p).GetAwaiter().GetResult() ?? throw new IOException("Aracı bağlantısı kapandı");
            // The agent answers op 0 ("Yetkisiz") to what this connection may not do.
            return r.op == op ? r.data : throw new IOException("Aracı isteği reddetti");
        }
        finally { _pipeLock.Release(); }
    }

    [SupportedOSPlatform("windows")]
    private JsonNode? Ask(NamedPipeClientStream p, byte op, object req) => JsonNode.Parse(AgentCall(p, op, Elevation.J(req)));

    // Ctrl+Alt+Del goes through the input queue so it keeps its place among the keys.
    [SupportedOSPlatform("windows")]
    private void QueueSas(NamedPipeClientStream p) => _inputQ.Add(() => AgentCall(p, Elevation.OpSas, [], false));

    [SupportedOSPlatform("windows")]
    private FrameResult AgentCapture(NamedPipeClientStream p, int mon, int q, int w, bool force, uint seq)
    {
        var b = new byte[17]; // [i32 monitor][i32 quality][i32 maxW][u8 force][u32 seq]
        BinaryPrimitives.WriteInt32LittleEndian(b, mon);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), q);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8), w);
        b[12] = (byte)(force ? 1 : 0);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(13), seq);
        return Elevation.UnpackFrame(AgentCall(p, Elevation.OpCapture, b));
    }

    [SupportedOSPlatform("windows")]
    private List<MonitorInfo> AgentMonitors(NamedPipeClientStream p) =>
        JsonSerializer.Deserialize<List<MonitorInfo>>(AgentCall(p, Elevation.OpMonitors, []), ApiClient.Json)!;

    [SupportedOSPlatform("windows")]
    private void Revoke(NamedPipeClientStream p, string? ticket) => Task.Run(() =>
    {
        try { if (ticket != null) AgentCall(p, Elevation.OpRevoke, Elevation.J(new { ticket }), false); }
        catch (Exception ex) { Log.Write("Bilet iptal edilemedi: " + ex.Message); }
        finally { p.Dispose(); }
    });
}
