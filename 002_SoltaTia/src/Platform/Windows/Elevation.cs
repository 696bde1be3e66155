using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using SoltaTia.Core;

namespace SoltaTia.Platform.Windows;

/// <summary>
/// UAC yükseltmesi (Windows):
/// Servis (SYSTEM, oturum 0) aktif konsol oturumunda Aracı'yı başlatır.
///   İstemci → Aracı : SoltaTia.Agent.{N} (hello, kimlik bilgisiyle yükseltme, onay, ekran/giriş)
///   Aracı   → Servis: SoltaTia.Service   (Ctrl+Alt+Del)
/// Çerçeve: [u32 uzunluk (op+veri)][u8 op][veri]
/// </summary>
[SupportedOSPlatform("windows")]
public static class Elevation
{
    public const string ServiceName = "SoltaTia";
    public const string ServicePipe = "SoltaTia.Service";
    public static string AgentPipe(int session) => $"SoltaTia.Agent.{session}";

    // op kodları
    public const byte OpHello = 1;        // → {session,pid,user}
    public const byte OpElevCred = 2;     // istek {user,pass,domain?} → cevap {ok,msg,ticket?}
    public const byte OpCapture = 10;     // [i32 monitor][i32 kalite][i32 maxW][u8 force][u32 seq] → PackFrame
    public const byte OpInput = 11;       // {e: InputEvent, m: monitör}
    public const byte OpSas = 12;         // Ctrl+Alt+Del (servis üzerinden)
    public const byte OpMonitors = 13;    // → List<MonitorInfo>
    public const byte OpTicket = 5;       // {ticket} → {ok} — bilet geçerli mi
    public const byte OpRevoke = 6;       // {ticket} — bileti iptal et
    public const byte OpConsentReq = 3;   // {nonce} → {ok} — onay isteğini kaydeder
    public const byte OpConsentGrant = 4; // {nonce} → {ok} — onay verildi, bilet üretilir
    public const byte OpConsentPoll = 7;  // {nonce} → {ok,ticket?} — onay sonucunu yokla

    /// <summary>
    /// If the process path is unknown, this falls back to SoltaTia.exe in the base directory.
    /// ClientIsElevatedSelf compares client paths against this value.
    /// </summary>
    public static string ExePath => Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "SoltaTia.exe");

    public static bool ServiceInstalled()
    {
        // Reading Status throws when the service is not registered, so any exception means the
        // service is not installed.
        try { using var sc = new System.ServiceProcess.ServiceController(ServiceName); _ = sc.Status; return true; }
        catch { return false; }
    }

    public static bool ServiceRunning()
    {
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(ServiceName);
            return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
        }
        catch { return false; }
    }

    // ---------------- Çerçeve ----------------

    public static async Task WriteAsync(Stream s, byte op, ReadOnlyMemory<byte> payload,
                                        CancellationToken ct = default)
    {
        var hdr = new byte[5];
        // The length covers the op byte plus the payload. An empty payload writes 1 and nothing
        // after the header.
        BinaryPrimitives.WriteInt32LittleEndian(hdr, payload.Length + 1);
        hdr[4] = op;
        await s.WriteAsync(hdr, ct);
        if (payload.Length > 0) await s.WriteAsync(payload, ct);
        await s.FlushAsync(ct);
    }

    public static async Task<(byte op, byte[] data)?> ReadAsync(Stream s, CancellationToken ct = default)
    {
        var hdr = new byte[5];
        if (!await ReadExact(s, hdr, ct)) return null;
        var len = BinaryPrimitives.ReadInt32LittleEndian(hdr) - 1;
        // A negative length, or one over 64 MiB, ends the read as if the stream had closed, so no
        // oversized buffer is allocated from a bad header.
        if (len < 0 || len > 64 * 1024 * 1024) return null;
        var data = new byte[len];
        // A stream that ends partway through the header or payload returns null, never a partial
        // frame.
        if (len > 0 && !await ReadExact(s, data, ct)) return null;
        return (hdr[4], data);
    }

    private static async Task<bool> ReadExact(Stream s, byte[] buf, CancellationToken ct)
    {
        var got = 0;
        while (got < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(got), ct);
            // ReadAsync returns 0 only at end of stream. A short read just loops again.
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    public static byte[] J(object o) => JsonSerializer.SerializeToUtf8Bytes(o, ApiClient.Json);

    // ---------------- Kimlik bilgisiyle giriş + yönetici doğrulaması ----------------

    /// <summary>
    /// "Kullanıcı": DOMAIN\user, user@domain, .\user, user.
    /// Etkileşimli oturum açma (LOGON32_LOGON_INTERACTIVE) ile token alınır;
    /// token yalnız kimlik/grup üyeliği denetimi için kullanılır.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static (bool ok, string msg) ValidateAdmin(string user, string? domain, string password)
    {
        user = user.Trim();
        domain = string.IsNullOrWhiteSpace(domain) ? null : domain.Trim();
        if (user.Contains('\\'))
        {
            var p = user.Split('\\', 2);
            domain = p[0]; user = p[1];
        }
        else if (user.Contains('@')) domain = null; // UPN — domain sütunu kullanılmaz
        else domain ??= ".";
        // "localhost" is turned into "." so both name the local account database.
        if (domain == "." || domain == "localhost") domain = ".";

        if (!Win32.LogonUser(user, domain, password,
                2 /* LOGON32_LOGON_INTERACTIVE */, Win32.LOGON32_PROVIDER_DEFAULT, out var tok))
        {
            int err = Marshal.GetLastWin32Error();
            string why = err switch
            {
                1326 => "Kullanıcı adı veya şifre hatalı",
                1327 => "Hesap kısıtlaması (boş şifre veya saat kısıtı)",
                1330 => "Şifrenin süresi dolmuş",
                1331 => "Hesap devre dışı",
                1909 => "Hesap kilitli",
                1311 => "Domain denetleyicisine ulaşılamıyor",
                1385 => "Bu hesabın bu bilgisayarda oturum açma izni yok",
                _ => $"Oturum açılamadı (hata {err})",
            };
            return (false, why);
        }
        var check = tok;
        IntPtr linked = IntPtr.Zero;
        try
        {
            // UAC filtreli token ise bağlantılı (yükseltilmiş) token'a bak
            if (Win32.GetTokenInformation(tok, 18 /* TokenElevationType */, out int elevType, 4, out _) &&
                elevType == 3 /* TokenElevationTypeLimited */ &&
                Win32.GetTokenInformation(tok, Win32.TokenLinkedToken, out linked, IntPtr.Size, out _) &&
                linked != IntPtr.Zero)
                check = linked;

            using var wi = new WindowsIdentity(check);
            var isAdmin = new WindowsPrincipal(wi).IsInRole(WindowsBuiltInRole.Administrator)
                          || (wi.Groups?.Any(g => g.Value == "S-1-5-32-544") ?? false);
            return isAdmin
                ? (true, (domain is null or "." ? "" : domain + "\\") + user + " ile yönetici yetkisi verildi")
                : (false, "Bu hesap bu bilgisayarda yönetici değil");
        }
        finally
        {
            // The linked token is a separate handle that GetTokenInformation returns, so it is
            // closed along with the logon token.
            if (linked != IntPtr.Zero) Win32.CloseHandle(linked);
            Win32.CloseHandle(tok);
        }
    }

    // ================= SERVİS (SYSTEM, oturum 0) =================

    public static void RunService()
    {
        System.ServiceProcess.ServiceBase.Run(new ZentevoService());
    }

    [SupportedOSPlatform("windows")]
    private sealed class ZentevoService : System.ServiceProcess.ServiceBase
    {
        private CancellationTokenSource? _cts;
        private Process? _agent;
        private uint _agentSession = uint.MaxValue;

        public ZentevoService()
        {
            ServiceName = Elevation.ServiceName;
            CanStop = true;
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            new Thread(() => Watch(ct)) { IsBackground = true, Name = "agent-watch" }.Start();
            _ = Task.Run(() => SasPipe(ct));
            Log.Write("Servis başladı");
        }

        protected override void OnStop()
        {
            _cts?.Cancel();
            try { _agent?.Kill(); } catch { }
            Log.Write("Servis durdu");
        }

        protected override void OnSessionChange(System.ServiceProcess.SessionChangeDescription d)
        {
            try
            {
                // Konsol bağlantısı koparsa aracıyı öldür; Watch yenisini başlatır
                if (_agent is { HasExited: false } &&
                    d.Reason == System.ServiceProcess.SessionChangeReason.ConsoleDisconnect)
                    _agent.Kill();
            }
            catch { }
        }

        /// <summary>Aktif konsol oturumunu izle, aracıyı doğru oturumda tut.</summary>
        private void Watch(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var session = Win32.WTSGetActiveConsoleSessionId();
                    var alive = _agent is { HasExited: false };
                    // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached,
                    // which is the same value as uint.MaxValue. In that case the current agent is
                    // left as it is. Otherwise the agent is restarted when it has exited or the
                    // console moved to another session.
                    if (session != uint.MaxValue && (!alive || session != _agentSession))
                    {
                        if (alive) { try { _agent!.Kill(); } catch { } }
                        _agent?.Dispose();
                        _agent = LaunchAgent(session);
                        _agentSession = session;
                    }
                }
                catch (Exception e)
                {
                    Log.Write("Aracı başlatılamadı: " + e.Message);
                }
                // This polls every 2 seconds and wakes early when the service is stopped.
                ct.WaitHandle.WaitOne(2000);
            }
        }

        /// <summary>Aracıyı servisin (SYSTEM) token'ının kopyasıyla verilen oturumda çalıştırır.</summary>
        private static Process? LaunchAgent(uint session)
        {
            // The agent runs with a copy of the service's SYSTEM token. Only the session ID of the
            // copy is changed, so the agent runs as SYSTEM but on the user's interactive desktop.
            if (!Win32.OpenProcessToken(Win32.GetCurrentProcess(),
                    0xF01FF /* TOKEN_ALL_ACCESS */, out var primary)) return null;
            try
            {
                if (!Win32.DuplicateTokenEx(primary, Win32.MAXIMUM_ALLOWED, IntPtr.Zero,
                        Win32.SecurityImpersonation, Win32.TokenPrimary, out var dup)) return null;
                try
                {
                    // Changing the token's session ID requires the caller to hold the TCB
                    // privilege, which the SYSTEM service has.
                    if (!Win32.SetTokenInformation(dup, Win32.TokenSessionId, ref session, 4)) return null;

                    // Setting winsta0\default puts the agent on the interactive user desktop
                    // instead of the service's non-interactive desktop.
                    var si = new Win32.STARTUPINFO { cb = Marshal.SizeOf<Win32.STARTUPINFO>(), lpDesktop = @"winsta0\default" };
                    var cmd = new StringBuilder($"\"{Elevation.ExePath}\" --agent");
                    if (!Win32.CreateProcessAsUser(dup, null, cmd, IntPtr.Zero, IntPtr.Zero, false,
                            Win32.CREATE_NO_WINDOW | Win32.CREATE_UNICODE_ENVIRONMENT, IntPtr.Zero,
                            Path.GetDirectoryName(Elevation.ExePath), ref si, out var pi))
                    {
                        Log.Write("CreateProcessAsUser hata " + Marshal.GetLastWin32Error());
                        return null;
                    }
                    Win32.CloseHandle(pi.hThread);
                    // Both native handles are closed here. The agent is then tracked through a
                    // separate Process object opened by its PID.
                    Win32.CloseHandle(pi.hProcess);
                    Log.Write($"Aracı başlatıldı: oturum {session}, pid {pi.dwProcessId}");
                    return Process.GetProcessById(pi.dwProcessId);
                }
                finally { Win32.CloseHandle(dup); }
            }
            finally { Win32.CloseHandle(primary); }
        }

        /// <summary>Aracıdan gelen Ctrl+Alt+Del isteklerini işler.</summary>
        private static async Task SasPipe(CancellationToken ct)
        {
            // Only LocalSystem is granted access, so only SYSTEM processes, such as the agent this
            // service launches, can request Ctrl+Alt+Del.
            var sec = new PipeSecurity();
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await using var pipe = NamedPipeServerStreamAcl.Create(
                        Elevation.ServicePipe, PipeDirection.InOut, 4,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, inBufferSize: 0, outBufferSize: 0, sec,
                        HandleInheritability.None);
                    await pipe.WaitForConnectionAsync(ct);
                    var msg = await ReadAsync(pipe, ct);
                    // Each connection handles exactly one message and is then disposed. Anything
                    // other than OpSas is ignored without a reply.
                    if (msg?.op == Elevation.OpSas)
                    {
                        try { Win32.SendSAS(false); }
                        catch (Exception e) { Log.Write("SendSAS: " + e.Message); }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception e)
                {
                    Log.Write("Servis kanalı: " + e.Message);
                    // ContinueWith swallows the cancellation from Delay, so the loop condition,
                    // not an exception, ends the loop after a stop request.
                    await Task.Delay(1000, ct).ContinueWith(_ => { });
                }
            }
        }
    }

    // ================= ARACI (kullanıcı oturumu, yükseltilmiş) =================

    /// <summary>İstemcilerden ekran/girdi isteklerini alan aracı süreci.</summary>
    public static void RunAgent()
    {
        var session = Process.GetCurrentProcess().SessionId;
        Log.Write($"Aracı çalışıyor (oturum {session}, kullanıcı {Environment.UserName})");
        new Agent(session).Run();
    }

    /// <summary>Capture sonucu istek kanalına paketlenmiş hali: [u8 hasPacket][u32 x][u32 y][u8 visible][u16 dLen][utf(desktop)][packet].</summary>
    public static byte[] PackFrame(FrameResult fr)
    {
        var desk = Encoding.UTF8.GetBytes(fr.Desktop ?? "");
        var pkt = fr.Packet ?? [];
        // The 12-byte header is hasPacket(1), x(4), y(4), visible(1) and dLen(2). For example,
        // desktop "Default" with a 100-byte packet gives 12+7+100 = 119 bytes.
        var b = new byte[1 + 4 + 4 + 1 + 2 + desk.Length + pkt.Length];
        b[0] = fr.Packet != null ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(1), fr.Cursor.X);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(5), fr.Cursor.Y);
        b[9] = fr.Cursor.Visible ? (byte)1 : (byte)0;
        // The desktop name length is stored as u16. UnpackFrame relies on this field to find where
        // the packet starts.
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(10), (ushort)desk.Length);
        desk.CopyTo(b, 12);
        pkt.CopyTo(b, 12 + desk.Length);
        return b;
    }

    public static FrameResult UnpackFrame(byte[] b)
    {
        var cx = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(1));
        var cy = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(5));
        var vis = b[9] != 0;
        var dLen = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(10));
        var desk = Encoding.UTF8.GetString(b, 12, dLen);
        // When hasPacket is 0, the packet is null even though the bytes after the desktop name are
        // read as empty.
        var pkt = b[0] == 1 ? b.AsSpan(12 + dLen).ToArray() : null;
        return new FrameResult(pkt, desk, new CursorState(cx, cy, vis));
    }

    /// <summary>Onayı (nonce) aracıya iletir: 0 = onaylandı, 2 = reddedildi, 1 = iletilemedi.</summary>
    public static int RunConsent(string nonce, int session)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", AgentPipe(session), PipeDirection.InOut);
            c.Connect(3000);
            WriteAsync(c, OpConsentGrant, J(new { nonce })).GetAwaiter().GetResult();
            var r = ReadAsync(c).GetAwaiter().GetResult();
            // An empty reply counts as a refusal (2), not as a failed delivery. Only exceptions,
            // such as a connect timeout after 3 seconds, return 1.
            if (r is null) return 2;
            using var doc = JsonDocument.Parse(r.Value.data);
            return doc.RootElement.GetProperty("ok").GetBoolean() ? 0 : 2;
        }
        catch (Exception e)
        {
            Log.Write("Onay iletilemedi: " + e.Message);
            return 1;
        }
    }

    /// <summary>Elevated agent: capture + input for one interactive session.</summary>
    [SupportedOSPlatform("windows")]
    private sealed class Agent
    {
        private readonly int _session;
        private readonly LocalBackend _backend = new(ownsInput: true);
        private readonly BlockingCollection<Action> _captureQ = new();
        private readonly BlockingCollection<Action> _inputQ = new();

        // Verilen biletler (oluşturulma zamanıyla)
        private readonly ConcurrentDictionary<string, DateTime> _tickets = new();
        // nonce → bilet (onay verilene dek null)
        private readonly ConcurrentDictionary<string, string> _consents = new();
        // son başarısız kimlik denemelerinin zamanları
        private readonly Queue<DateTime> _fails = new();

        public Agent(int session) => _session = session;

        public void Run()
        {
            // Yakalama işleri kendi thread'inde sırayla çalışır.
            new Thread(() => { foreach (var job in _captureQ.GetConsumingEnumerable()) job(); })
            { IsBackground = true, Name = "capture" }.Start();
            // input ayrı thread'de: tutunan capture olsa bile fare/klavye akar.
            new Thread(() => { foreach (var job in _inputQ.GetConsumingEnumerable()) { try { job(); } catch (Exception e) { Log.Write("Girdi uygulanamadı: " + e.Message); } } })
            { IsBackground = true, Name = "input" }.Start();

            // DACL: SYSTEM tam yetki; Yöneticiler ve etkileşimli kullanıcılar yalnız okuma/yazma.
            var sec = new PipeSecurity();
            // SYSTEM gets full control. Administrators and interactive users may only read and
            // write, so they can connect but cannot change the pipe's security.
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            while (true)
            {
                try
                {
                    // MaxAllowedServerInstances lets a new listening instance be created while
                    // earlier connections are still being served. Each accepted pipe is handed to
                    // its own Serve task, which disposes it.
                    var pipe = NamedPipeServerStreamAcl.Create(Elevation.AgentPipe(_session), PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                        inBufferSize: 1 << 20, outBufferSize: 1 << 20, sec, HandleInheritability.None);
                    // This blocks the thread that called Run until a client connects. The loop
                    // never ends, so Run never returns.
                    pipe.WaitForConnection();
                    _ = Task.Run(() => Serve(pipe));
                }
                catch (Exception e)
                {
                    Log.Write("Aracı kanalı: " + e.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>İşi verilen kuyruğun thread'inde çalıştırır ve sonucunu döndürür.</summary>
        private Task<T> OnThread<T>(BlockingCollection<Action> q, Func<T> f)
        {
            // Continuations run asynchronously so the awaiting pipe handler never resumes on the
            // capture or input thread, which would block that thread's queue.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            q.Add(() =>
            {
                // Exceptions are moved into the task so a failing job does not end the queue's
                // consumer thread.
                try { tcs.SetResult(f()); } catch (Exception e) { tcs.SetException(e); }
            });
            return tcs.Task;
        }

        private string NewTicket()
        {
            // 24 random bytes give a 48-character uppercase hex ticket. Tickets are stored with
            // their creation time, and only OpRevoke removes them.
            var t = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
            _tickets[t] = DateTime.UtcNow;
            return t;
        }

        private async Task Serve(NamedPipeServerStream p)
        {
            // bu bağlantı yükseltildi mi — bağlantı başına
            var elevated = false;
            try
            {
                await using (p)
                {
                while (p.IsConnected)
                {
                    var msg = await ReadAsync(p);
                    if (msg is null) break;
                    switch (msg.Value.op)
                    {
                        case Elevation.OpHello:
                            await WriteAsync(p, Elevation.OpHello, J(new { session = _session, pid = Environment.ProcessId, user = Environment.UserName }));
                            break;

                        case Elevation.OpElevCred:
                        {
                            var req = JsonDocument.Parse(msg.Value.data).RootElement;
                            var user = req.GetProperty("user").GetString() ?? "";
                            var pass = req.GetProperty("pass").GetString() ?? "";
                            string? domain = req.TryGetProperty("domain", out var dEl) ? dEl.GetString() : null;

                            bool limited; (bool ok, string msg) res = default;
                            lock (_fails)
                            {
                                // This drops failure timestamps older than five minutes, so the
                                // limit below works as a sliding window of at most five failures
                                // per five minutes, counted across all connections to this agent.
                                while (_fails.Count > 0 && DateTime.UtcNow - _fails.Peek() > TimeSpan.FromMinutes(5))
                                    _fails.Dequeue();
                                // Checking, validating and recording under one lock makes parallel
                                // attempts take turns, so each one sees the failures before it.
                                // Only failures are recorded. A success does not clear earlier
                                // failures.
                                limited = _fails.Count >= 5;
                                if (!limited) { res = Elevation.ValidateAdmin(user, domain, pass); if (!res.ok) _fails.Enqueue(DateTime.UtcNow); }
                            }
                            // While five recent failures are held, credentials are not checked at
                            // all, so even a correct password is refused until the oldest failure
                            // ages out.
                            if (limited)
                            {
                                await WriteAsync(p, Elevation.OpElevCred,
                                    J(new { ok = false, msg = "Çok fazla hatalı deneme. 5 dakika sonra tekrar deneyin.", ticket = (string?)null }));
                                break;
                            }
                            var (ok, msg2) = res;
                            Log.Write($"Kimlik bilgisiyle yükseltme: {(ok ? "başarılı" : "başarısız")} ({msg2})");
                            var ticket = ok ? NewTicket() : null;
                            // Elevation is per connection. The returned ticket is what lets a new
                            // connection elevate itself through OpTicket.
                            if (ok) elevated = true;  // aynı bağlantıda Capture/Input/SAS'a izin verilir
                            await WriteAsync(p, Elevation.OpElevCred, J(new { ok, msg = msg2, ticket }));
                            break;
                        }

                        case Elevation.OpConsentReq:
                        {
                            // Onay için kullanılacak nonce'u kaydeder.
                            var req = JsonDocument.Parse(msg.Value.data).RootElement;
                            var nonce = req.GetProperty("nonce").GetString() ?? "";
                            // Nonces shorter than 16 characters are rejected and not stored. A
                            // null value marks the request as pending until a grant fills it in.
                            if (nonce.Length >= 16) _consents[nonce] = null!;
                            await WriteAsync(p, Elevation.OpConsentReq, J(new { ok = nonce.Length >= 16 }));
                            break;
                        }

                        case Elevation.OpConsentPoll:
                        {
                            // Onay verildiyse bileti döndürür ve bu bağlantıyı yükseltir.
                            var req = JsonDocument.Parse(msg.Value.data).RootElement;
                            var nonce = req.GetProperty("nonce").GetString() ?? "";
                            var got = _consents.TryGetValue(nonce, out var t);
                            // A registered but ungranted nonce still reports ok = true with a null
                            // ticket, so callers must check the ticket rather than ok. Once the
                            // ticket is handed out the nonce is removed, so each grant elevates
                            // only one poller.
                            if (t != null) { _consents.TryRemove(nonce, out _); elevated = true; }
                            await WriteAsync(p, Elevation.OpConsentPoll, J(new { ok = got, ticket = t }));
                            break;
                        }

                        case Elevation.OpConsentGrant:
                        {
                            // Yalnız bu programın yükseltilmiş bir kopyası, kayıtlı bir nonce için onay verebilir.
                            var req = JsonDocument.Parse(msg.Value.data).RootElement;
                            var nonce = req.GetProperty("nonce").GetString() ?? "";
                            // The grant succeeds only when the calling process runs the same
                            // executable path as this program with an elevated token, and the
                            // nonce was already registered through OpConsentReq; an unknown nonce
                            // is refused, so a grant cannot create a consent entry.
                            bool ok = ClientIsElevatedSelf(p) && _consents.ContainsKey(nonce);
                            // Replacing the null placeholder with a ticket is what lets a later
                            // OpConsentPoll on any connection pick the ticket up and elevate that
                            // connection.
                            if (ok) _consents[nonce] = NewTicket();
                            Log.Write("UAC onayı: " + (ok ? "verildi" : "reddedildi"));
                            await WriteAsync(p, Elevation.OpConsentGrant, J(new { ok }));
                            break;
                        }

                        case Elevation.OpTicket:
                        {
                            var req = JsonDocument.Parse(msg.Value.data).RootElement;
                            var t = req.GetProperty("ticket").GetString() ?? "";
                            // This overwrites the connection state, so presenting an unknown
                            // ticket also drops elevation that an earlier message granted.
                            elevated = _tickets.ContainsKey(t);
                            await WriteAsync(p, Elevation.OpTicket, J(new { ok = elevated }));
                            break;
                        }

                        case Elevation.OpRevoke:
                        {
                            var req = JsonDocument.Parse(msg.Value.data).RootElement;
                            var t = req.GetProperty("ticket").GetString() ?? "";
                            _tickets.TryRemove(t, out _);
                            // Revoking clears elevation on this connection even if the ticket was
                            // never known. Other connections that already validated the ticket
                            // stay elevated, because they keep their own flag.
                            elevated = false;
                            break;
                        }

                        // The "when elevated" guards send requests from unelevated connections to
                        // the default branch, which replies with op 0 instead of the requested op.
                        case Elevation.OpMonitors when elevated:
                            var mons = await OnThread(_captureQ, () => _backend.Monitors().ToList());
                            await WriteAsync(p, Elevation.OpMonitors, J(mons));
                            break;

                        case Elevation.OpCapture when elevated:
                            var cd = msg.Value.data;
                            // The payload layout is [i32 monitor][i32 quality][i32 maxW][u8
                            // force][u32 seq], 17 bytes in all, little-endian. The last read
                            // starts at offset 13.
                            var monitor = BinaryPrimitives.ReadInt32LittleEndian(cd);
                            var qual = BinaryPrimitives.ReadInt32LittleEndian(cd.AsSpan(4));
                            var maxW = BinaryPrimitives.ReadInt32LittleEndian(cd.AsSpan(8));
                            var force = cd[12] != 0;
                            var seq = BinaryPrimitives.ReadUInt32LittleEndian(cd.AsSpan(13));
                            // Capture runs on the single capture thread, so captures from several
                            // connections are serialized and never touch the backend at the same
                            // time.
                            var fr = await OnThread(_captureQ, () => _backend.Capture(monitor, qual, maxW, force, seq));
                            await WriteAsync(p, Elevation.OpCapture, Elevation.PackFrame(fr));
                            break;

                        case Elevation.OpInput when elevated:
                            // {e: InputEvent, m: monitör}
                            var ev = JsonDocument.Parse(msg.Value.data).RootElement;
                            var input = JsonSerializer.Deserialize<InputEvent>(ev.GetProperty("e"), ApiClient.Json);
                            var mon = ev.GetProperty("m").GetInt32();
                            // Input is queued without waiting and sends no reply. Events from all
                            // connections run in order on the input thread, so a slow capture does
                            // not delay them.
                            _inputQ.Add(() => _backend.Input(input!, mon));
                            break;

                        case Elevation.OpSas when elevated:
                            // The SAS request is forwarded to the service, which runs as SYSTEM,
                            // and this side does not wait for the result. No reply is written to
                            // the client.
                            _ = Task.Run(SendSasViaService);
                            break;

                        default:
                            await WriteAsync(p, 0, J(new { ok = false, msg = "Yetkisiz" }));
                            break;
                    }
                }
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { /* istemci düştü */ }
            catch (Exception e) { Log.Write("Aracı istemcisi: " + e); }
        }

        private static async Task SendSasViaService()
        {
            try
            {
                using var c = new NamedPipeClientStream(".", Elevation.ServicePipe, PipeDirection.InOut);
                await c.ConnectAsync(1500);
                await WriteAsync(c, Elevation.OpSas, ReadOnlyMemory<byte>.Empty);
            }
            catch (Exception e) { Log.Write("SAS iletilemedi: " + e.Message); }
        }

        /// <summary>Çağıran süreç bu programın kendisi mi ve yükseltilmiş mi?
        /// Süreç yolu ExePath ile aynı olmalı ve token'ı yükseltilmiş olmalı.</summary>
        private static bool ClientIsElevatedSelf(NamedPipeServerStream p)
        {
            if (!Win32.GetNamedPipeClientProcessId(p.SafePipeHandle.DangerousGetHandle(), out uint cpid))
                return false;
            var h = Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION, false, cpid);
            if (h == IntPtr.Zero) return false;
            try
            {
                var sb = new System.Text.StringBuilder(1024); var sz = sb.Capacity;
                if (!Win32.QueryFullProcessImageName(h, 0, sb, ref sz)) return false;
                // Both paths are made absolute and compared case-insensitively, since Windows
                // paths are not case-sensitive.
                if (!string.Equals(System.IO.Path.GetFullPath(sb.ToString()), System.IO.Path.GetFullPath(Elevation.ExePath),
                        StringComparison.OrdinalIgnoreCase))
                    return false;
                // Yükseltilmiş olmalı
                if (!Win32.OpenProcessToken(h, Win32.TOKEN_QUERY, out var tok)) return false;
                try
                {
                    // 20 is TokenElevation. A nonzero value means the client's token is elevated.
                    return Win32.GetTokenInformation(tok, 20 /* TokenElevation */, out int e, 4, out _) && e != 0;
                }
                finally { Win32.CloseHandle(tok); }
            }
            finally { Win32.CloseHandle(h); }
        }
    }
}
