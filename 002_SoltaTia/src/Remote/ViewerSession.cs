/*
 * Runs one viewer-side connection through its life, from sending the connect request and recording
 * the host's ringing and acceptance to ending. It reacts to relayed JSON messages and binary frame
 * packets, and sends input, clipboard, monitor, quality and elevation commands back through the
 * signal client keyed by Sid. State moves from Connecting to Active on acceptance and to Ended
 * once. Pointer, key, text and clipboard sends do nothing unless the session is Active and the
 * matching permission is set. Frame packets are decoded into a WriteableBitmap that is replaced on
 * the UI thread when the size changes, and _bmpGate keeps that replacement apart from pixel
 * writing.
 */
using System.Buffers.Binary;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SoltaTia.Core;
using SkiaSharp;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace SoltaTia.Remote;

/// <summary>
/// Egy <b>megtekintői</b> kapcsolat a vezérlőoldalon: kapcsolódás (connect), elfogadás (+perms), képkocka-fogadás + <c>ack</c>,
/// bemenet küldése, vágólap szinkron, képernyőváltás (<c>mon</c>), minőségállítás, jogosultság-emelés kérése és zárás (<c>end</c>).
/// </summary>
public sealed class ViewerSession
{
    private readonly SignalClient _sig;
    /// <summary>
    /// Time of the last move that went out, either sent at once or flushed after coalescing.
    /// </summary>
    private DateTime _lastMove;
    /// <summary>
    /// Latest coalesced move waiting for the delayed flush, which takes it and sets it to null in
    /// one atomic swap.
    /// </summary>
    private InputPending? _pendingMove;
    public Guid Sid { get; set; }
    /// <summary>
    /// Random 32-hex-digit id sent with the connect request.
    /// </summary>
    public string ReqId { get; } = Guid.NewGuid().ToString("N");
    public string Code { get; }
    public string Password { get; }
    public string HostName { get; set; }
    public string? Platform { get; set; }
    public string? HostOs { get; set; }
    public ViewerState State { get; private set; } = ViewerState.Connecting;
    public string? EndReason { get; private set; }
    public bool InputAllowed { get; private set; } = true;

    public bool ClipboardAllowed { get; private set; } = true;

    public bool Elevated { get; private set; }

    public bool ServiceAvailable { get; private set; }

    public string DesktopName { get; private set; } = "Default";

    public bool SecureDesktop { get; private set; }

    public int Monitor { get; private set; }
    public List<RemoteMonitor> Monitors { get; private set; } = new();
    public WriteableBitmap? Frame { get; private set; }
    public PixelSize FrameSize { get; private set; }

    // a viewer-bitkép mérete
    public (double X, double Y, bool Visible) Cursor { get; private set; }

    public DateTime StartedAt { get; private set; }
    public long BytesIn { get; private set; }
    public int FramesIn { get; private set; }
    public string? LastClipboard { get; set; }       // visszhang-gátló

    public event Action? StateChanged, FrameUpdated, CursorMoved, InfoChanged;
    public event Action<bool, string>? ElevationResult;
    public event Action<string>? ClipboardReceived;

    // a képkocka-író szál és a bitkép cseréje (UI-szál) közti zár
    private readonly object _bmpGate = new();

    public ViewerSession(SignalClient sig, string code, string password, string? knownName)
    {
        _sig = sig;
        Code = code;
        Password = password;
        // Without a known name, the host name starts as Log.Code's result for the code until
        // ringing, acceptance or info supplies a real one.
        HostName = knownName ?? Log.Code(code);
    }

    public Task SendConnectAsync() => _sig.SendJsonAsync(new { type = "connect", code = Code, password = Password, reqId = ReqId });
    /// <summary>
    /// Stores the sid that every later relay call needs, keeping the previous name or platform when
    /// the host omits them, and leaves State unchanged.
    /// </summary>
    public void OnRinging(Guid sid, string? hostName, string? platform)
    {
        Sid = sid;
        if (!string.IsNullOrEmpty(hostName)) HostName = hostName;
        Platform = platform ?? Platform;
        StateChanged?.Invoke();
    }

    public void OnAccepted(JsonObject m)
    {
        State = ViewerState.Active;
        StartedAt = DateTime.Now;
        HostName = (string?)m["hostName"] ?? HostName;
        Platform = (string?)m["platform"] ?? Platform;
        // A missing perms object or field grants the permission, so both default to true.
        InputAllowed = (bool?)m["perms"]?["input"] ?? true;
        ClipboardAllowed = (bool?)m["perms"]?["clipboard"] ?? true;
        StateChanged?.Invoke();
    }

    public void End(string reason)
    {
        // Idempotent: a second call returns here, so EndReason keeps the first reason and
        // StateChanged fires only once.
        if (State == ViewerState.Ended) return;
        State = ViewerState.Ended;
        EndReason = reason;
        StateChanged?.Invoke();
    }

    public void Close()
    {
        // The end message is sent only if the host ever assigned a sid and the session has not
        // already ended, and it is not awaited.
        if (State != ViewerState.Ended && Sid != Guid.Empty)
            _ = _sig.SendJsonAsync(new { type = "end", sid = Sid, reason = "closed" });
        End("closed");
    }

    // ── adat becsomagolás ───────────────────────────────────

    /// <summary>A host relay-üzeneteinek kezelése (k: info, perm, cur, desk, elevres, clip).</summary>
    public void OnRelay(JsonObject d)
    {
        // Messages with an unknown or missing "k" are ignored.
        switch ((string?)d["k"])
        {
            case "info":
                HostName = (string?)d["name"] ?? HostName;
                Platform = (string?)d["platform"] ?? Platform;
                HostOs = (string?)d["os"];
                // Elevated and ServiceAvailable reset to false when absent, while input and
                // clipboard keep their previous values.
                Elevated = (bool?)d["elevated"] ?? false;
                ServiceAvailable = (bool?)d["service"] ?? false;
                InputAllowed = (bool?)d["input"] ?? InputAllowed;
                ClipboardAllowed = (bool?)d["clipboard"] ?? ClipboardAllowed;
                Monitor = (int?)d["monitor"] ?? 0;
                // A missing monitors array gives an empty list, and missing monitor fields default
                // to 0, "" or false.
                Monitors = (d["monitors"] as JsonArray)?.Select(x => new RemoteMonitor((int?)x?["i"] ?? 0, (string?)x?["name"] ?? "",
                        (int?)x?["w"] ?? 0, (int?)x?["h"] ?? 0, (bool?)x?["primary"] ?? false)).ToList() ?? new();
                InfoChanged?.Invoke();
                break;
            case "perm":
                InputAllowed = (bool?)d["input"] ?? InputAllowed;
                ClipboardAllowed = (bool?)d["clipboard"] ?? ClipboardAllowed;
                InfoChanged?.Invoke(); break;
            case "cur":
                // Host coordinates are scaled from 0..65535 to 0..1; for example, x=32767 gives
                // about 0.5. An absent "v" hides the cursor.
                Cursor = (((int?)d["x"] ?? 0) / 65535.0, ((int?)d["y"] ?? 0) / 65535.0, (bool?)d["v"] ?? false);
                CursorMoved?.Invoke(); break;
            case "desk":
                DesktopName = (string?)d["name"] ?? "Default";
                SecureDesktop = (bool?)d["secure"] ?? false;
                Elevated = (bool?)d["elevated"] ?? Elevated;
                InfoChanged?.Invoke(); break;
            case "elevres":
                bool ok = (bool?)d["ok"] ?? false;
                // Only a success changes Elevated; a failure leaves it as it was but still raises
                // both events.
                if (ok) Elevated = true;
                ElevationResult?.Invoke(ok, (string?)d["msg"] ?? ""); InfoChanged?.Invoke(); break;
            case "clip":
                var t = (string?)d["text"];
                // Storing the text before the event makes SendClipboard skip the same text, so it
                // is not echoed back to the host.
                if (t != null) { LastClipboard = t; ClipboardReceived?.Invoke(t); }
                break;
        }
    }

    /// <summary>Képkocka-csomag dekódolása: a JPEG-téglalapokat a bitképbe írja. Méretváltáskor a bitképet a UI-szálon
    /// cseréli, az írás zár alatt történik, végül ack megy a hostnak.</summary>
    public unsafe void OnBinary(ReadOnlyMemory<byte> mem)
    {
        ReadOnlySpan<byte> a = mem.Span;
        // Header is 11 bytes, all little-endian: byte 0 is type 1, bytes 1–4 are seq, 5–6 width,
        // 7–8 height, and 9–10 the rectangle count.
        if (a.Length < 11 || a[0] != 1) return; // csak képkocka-csomag
        var seq = BinaryPrimitives.ReadUInt32LittleEndian(a[1..]);
        int fw = BinaryPrimitives.ReadUInt16LittleEndian(a[5..]), fh = BinaryPrimitives.ReadUInt16LittleEndian(a[7..]);
        int n = BinaryPrimitives.ReadUInt16LittleEndian(a[9..]);
        BytesIn += mem.Length;
        FramesIn++;
        if (Frame == null || FrameSize.Width != fw || FrameSize.Height != fh)
        {
            // új méret: a bitképet a UI-szálon cseréljük
            Dispatcher.UIThread.Invoke(() =>
            {
                lock (_bmpGate)
                {
                    Frame = new WriteableBitmap(new PixelSize(fw, fh), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
                    FrameSize = new PixelSize(fw, fh);
                }
            });
        }
        int o = 11;
        lock (_bmpGate)
        using (var fb = Frame!.Lock())
        {
            // Each rectangle has a 12-byte header (x, y, w, h as ushort, then a uint32 JPEG
            // length), and the loop stops after n rectangles or when a header would run past the
            // packet end.
            for (int i = 0; i < n && o + 12 <= a.Length; i++)
            {
                int x = BinaryPrimitives.ReadUInt16LittleEndian(a[o..]), y = BinaryPrimitives.ReadUInt16LittleEndian(a[(o + 2)..]);
                int w = BinaryPrimitives.ReadUInt16LittleEndian(a[(o + 4)..]), h = BinaryPrimitives.ReadUInt16LittleEndian(a[(o + 6)..]);
                int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(a[(o + 8)..]);
                o += 12;
                // A truncated JPEG payload ends decoding, and the remaining rectangles are
                // dropped.
                if (o + len > a.Length) break;
                // A rectangle outside the frame is skipped but its bytes are still stepped over;
                // for example, with fw=1920, x=1800 and w=200 gives 2000 > 1920.
                if (x + w <= fw && y + h <= fh)
                    fixed (byte* jp = &a.Slice(o, len).GetPinnableReference())
                    {
                        using var data = SKData.Create((nint)jp, len);
                        using var codec = SKCodec.Create(data);
                        // Bytes that Skia cannot recognize as an image give a null codec and are
                        // skipped silently.
                        if (codec != null)
                        {
                            var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
                            // Decodes straight into the bitmap at base + y·RowBytes + x·4 (four
                            // bytes per Bgra8888 pixel); for example, x=10, y=2 and RowBytes=7680
                            // give an offset of 15400.
                            nint dst = fb.Address + y * fb.RowBytes + x * 4;
                            codec.GetPixels(info, dst, fb.RowBytes, SKCodecOptions.Default);
                        }
                    }
                o += len;
            }
        }
        // The ack goes out for every packet that passed the header check, even if rectangles were
        // skipped, and it is not awaited.
        _sig.RelayAsync(Sid, new { t = "ack", seq });
        FrameUpdated?.Invoke();
    }

    // ── bemenet küldése ─────────────────────────────────────

    public void Move(double nx, double ny)
    {
        if (State != ViewerState.Active || !InputAllowed) return;
        // Normalized 0..1 is clamped to 0..65535, and the int cast truncates, so 0.5 gives 32767.
        int x = (int)Math.Clamp(nx * 65535, 0, 65535), y = (int)Math.Clamp(ny * 65535, 0, 65535);
        // a 15 ms-on belül érkező mozgásokat összevonjuk: 16 ms múlva csak az utolsó megy ki
        var now = DateTime.UtcNow;
        // The first move within 15 ms schedules one flush after 16 ms; later moves only overwrite
        // _pendingMove, so the flush sends the newest position.
        if (now - _lastMove < TimeSpan.FromMilliseconds(15))
        {
            var first = _pendingMove == null;
            _pendingMove = new InputPending(x, y);
            if (first) _ = Task.Delay(16).ContinueWith(_ =>
            {
                var p = Interlocked.Exchange(ref _pendingMove, null);
                if (p != null) { _lastMove = DateTime.UtcNow; _ = _sig.RelayAsync(Sid, new { t = "mm", x = p.X, y = p.Y }); }
            });
            return;
        }
        // A move sent at once clears any pending move, so the scheduled flush finds null and sends
        // nothing stale.
        _pendingMove = null;
        _lastMove = now;
        _sig.RelayAsync(Sid, new { t = "mm", x, y });
    }

    public void Button(double nx, double ny, int b, bool down)
    {
        if (State != ViewerState.Active || !InputAllowed) return;
        // Dropping the queued move keeps it from arriving after the button event and moving the
        // pointer away from the click point.
        _pendingMove = null; // a kattintás biztos célpontot ad
        _sig.RelayAsync(Sid, new
        {
            t = "mb",
            x = (int)Math.Clamp(nx * 65535, 0, 65535),
            y = (int)Math.Clamp(ny * 65535, 0, 65535),
            b,
            d = down
        });
    }

    public void Wheel(int dx, int dy)
    {
        if (State != ViewerState.Active || !InputAllowed) return;
        // Wheel deltas are forwarded as given, without clamping.
        _sig.RelayAsync(Sid, new { t = "wh", dx, dy });
    }

    public void Key(string physical, bool down)
    {
        if (State != ViewerState.Active || !InputAllowed) return;
        _sig.RelayAsync(Sid, new { t = "key", c = physical, d = down });
    }

    /// <summary>Szöveg begépelése a hoston.</summary>
    public void TypeText(string text)
    {
        if (State != ViewerState.Active || !InputAllowed || string.IsNullOrEmpty(text)) return;
        _sig.RelayAsync(Sid, new { t = "txt", text });
    }

    /// <summary>Ctrl+Alt+Del kérése a hosttól.</summary>
    public void CtrlAltDel() => _sig.RelayAsync(Sid, new { t = "cad" });

    public void Refresh() => _sig.RelayAsync(Sid, new { t = "refresh" });
    /// <summary>
    /// Monitor changes locally before the host answers, and a later info message overwrites it.
    /// </summary>
    public void SelectMonitor(int i) { Monitor = i; _sig.RelayAsync(Sid, new { t = "mon", i }); }

    /// <summary>Képminőség 0=gyors · 1=kiegyensúlyozott · 2=jó: JPEG-minőség (45/65/85), szélesség (1366/1920/2560)
    /// és FPS (30/25/25); minden más érték a kiegyensúlyozott beállítás.</summary>
    public void SetQuality(int level)
    {
        var (q, w, fps) = level switch { 0 => (45, 1366, 30), 2 => (85, 2560, 25), _ => (65, 1920, 25) };
        _sig.RelayAsync(Sid, new { t = "q", q, w, fps });
    }

    // ── vágólap szinkron ────────────────────────────────────
    public void SendClipboard(string text)
    {
        // Skipped when the text equals LastClipboard, which holds both the text last received from
        // the host and the text last sent.
        if (State != ViewerState.Active || !ClipboardAllowed || text == LastClipboard) return;
        LastClipboard = text;
        _sig.RelayAsync(Sid, new { t = "clip", text });
    }

    public void RequestElevation(string mode, string? user = null, string? domain = null, string? pass = null)
        => _sig.RelayAsync(Sid, new { t = "elev", mode, user, domain, pass });

    /// <summary>
    /// An immutable pair, so the flush reads a matching X and Y taken by a single
    /// Interlocked.Exchange.
    /// </summary>
    private sealed record InputPending(int X, int Y);
}
