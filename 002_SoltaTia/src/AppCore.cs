using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using SoltaTia.Core;
using SoltaTia.Remote;
using SoltaTia.Views;

namespace SoltaTia;

/// <summary>
/// İstemcinin çekirdeği: ayarlar, sunucu bağlantısı, hesap durumu; gelen iletileri görüntüleyici ve host
/// oturumlarına dağıtır, gelen istekleri yanıtlar ve son bağlantıları tutar.
/// </summary>
public static class AppCore
{
    public static AppSettings Settings { get; private set; } = null!;
    public static SignalClient Signal { get; private set; } = null!;
    public static ApiClient Api { get; private set; } = null!;
    public static AccountStatus? Status { get; private set; }
    public static string? LastError => Signal?.LastError;

    /// <summary>Bağlantı veya hesap durumu değişti (UI iş parçacığında).</summary>
    public static event Action? StatusChanged;

    private static readonly ConcurrentDictionary<string, ViewerSession> Pending = new();   // reqId → oturum (sid gelene dek)
    private static readonly ConcurrentDictionary<Guid, ViewerSession> Viewers = new();
    private static readonly Dictionary<Guid, HostSession> Hosts = new();
    private static readonly Dictionary<Guid, IncomingWindow> Incoming = new();

    public static void Start()
    {
        Settings = AppSettings.Load();
        Api = new ApiClient(Settings);
        Signal = new SignalClient(Settings);
        Signal.StateChanged += () =>
        {
            if (Signal.State == SignalState.Online) _ = RefreshStatusAsync();
            StatusChanged?.Invoke();
        };
        Signal.Message += OnMessage;
        Signal.Binary += (sid, data) => { if (Viewers.TryGetValue(sid, out var v)) v.OnBinary(data); };
        Signal.Disconnected += () =>
        {
            foreach (var v in Viewers.Values.Concat(Pending.Values).ToList()) v.End("offline");
            foreach (var h in Hosts.Values.ToList()) h.End("offline", false);
            foreach (var w in Incoming.Values.ToList()) w.Cancelled();
        };
        Signal.Start();
        _ = RefreshStatusAsync();
    }

    public static string Reason(string? reason) => reason switch
    {
        "closed" => "Bağlantı kapatıldı.",
        "offline" => "Uzak cihaz çevrimdışı ya da bağlantı koptu.",
        "rejected" => "Uzak kullanıcı bağlantı isteğini reddetti.",
        "timeout" => "Uzak kullanıcı zamanında yanıt vermedi.",
        "badpass" => "Parola hatalı ya da uzak cihazda gözetimsiz erişim kapalı.",
        _ => "Bağlantı sona erdi.",
    };

    public static void SetStatus(AccountStatus? status)
    {
        Status = status;
        if (Dispatcher.UIThread.CheckAccess()) StatusChanged?.Invoke();
        else Dispatcher.UIThread.Post(() => StatusChanged?.Invoke());
    }

    public static async Task RefreshStatusAsync()
    {
        try { SetStatus(await Api.StatusAsync()); }
        catch (Exception e) { Log.Write("Hesap durumu alınamadı: " + e.Message); }
    }

    /// <summary>Yeni sunucu adresini kaydeder, bağlantıyı yeniden kurar ve hesap durumunu yeniler.</summary>
    public static async Task ChangeServerAsync(string url)
    {
        Settings.Server = url;
        Settings.Save();
        SetStatus(null);
        Signal.Restart();
        await RefreshStatusAsync();
    }

    // ---------------------------------------------------------------- görüntüleyici

    public static ViewerSession Connect(string code, string? password)
    {
        var s = new ViewerSession(Signal, code, password!, Settings.Recents.FirstOrDefault(r => r.Code == code)?.Name);
        Pending[s.ReqId] = s;
        s.StateChanged += () =>
        {
            if (s.State == ViewerState.Active) Remember(s);
            else if (s.State == ViewerState.Ended) { Pending.TryRemove(s.ReqId, out _); Viewers.TryRemove(s.Sid, out _); }
        };
        _ = s.SendConnectAsync();
        return s;
    }

    private static void Remember(ViewerSession s)
    {
        var r = Settings.Recents.FirstOrDefault(x => x.Code == s.Code);
        if (r == null) Settings.Recents.Add(r = new RecentSession { Code = s.Code });
        r.Name = s.HostName;
        r.Platform = s.Platform;
        r.LastAt = DateTime.Now;
        Settings.Recents = Settings.Recents.OrderByDescending(x => x.Favorite).ThenByDescending(x => x.LastAt).ToList();
        Settings.Save();
    }

    private static void OnMessage(JsonObject m)
    {
        var sid = Guid.TryParse((string?)m["sid"], out var g) ? g : Guid.Empty;
        ViewerSession? v;
        switch ((string?)m["type"])
        {
            case "ringing":
                if (Pending.TryRemove((string?)m["reqId"] ?? "", out v))
                {
                    Viewers[sid] = v;
                    v.OnRinging(sid, (string?)m["hostName"], (string?)m["platform"]);
                }
                // Bağlanmadan vazgeçilmiş bir istek: karşı tarafın beklememesi için kapatılır.
                else _ = Signal.SendJsonAsync(new { type = "end", sid, reason = "closed" });
                break;
            case "accepted":
                if (Viewers.TryGetValue(sid, out v)) v.OnAccepted(m);
                break;
            case "relay":
                if (m["d"] is not JsonObject d) break;
                if (Viewers.TryGetValue(sid, out v)) v.OnRelay(d);
                else if (Hosts.TryGetValue(sid, out var h)) h.OnRelay(d);
                break;
            case "end":
                var reason = (string?)m["reason"] ?? "closed";
                if (Viewers.TryGetValue(sid, out v) || Pending.TryGetValue((string?)m["reqId"] ?? "", out v)) v.End(reason);
                else if (Hosts.TryGetValue(sid, out var host)) host.End(reason, false);
                else if (Incoming.Remove(sid, out var w)) w.Cancelled();
                break;
            case "incoming":
                OnIncoming(new IncomingRequest(sid, (string?)m["fromCode"] ?? "", (string?)m["fromName"],
                    (string?)m["fromEmail"], (string?)m["fromPlatform"]), (string?)m["password"]);
                break;
        }
    }

    // ---------------------------------------------------------------- host

    private static void OnIncoming(IncomingRequest r, string? password)
    {
        // Parolalı istek pencere açmadan yanıtlanır: gözetimsiz erişim açık ve parola doğruysa kabul.
        if (!string.IsNullOrEmpty(password))
        {
            if (Settings.UnattendedEnabled && Settings.CheckUnattendedPassword(password))
                Accept(r, Settings.AllowInputByDefault, Settings.AllowClipboardByDefault);
            else Reject(r, "badpass");
            return;
        }
        var w = new IncomingWindow(r);
        Incoming[r.Sid] = w;
        w.Closed += (_, _) => Incoming.Remove(r.Sid);
        w.Show();
    }

    public static void Accept(IncomingRequest r, bool input, bool clipboard)
    {
        Incoming.Remove(r.Sid);
        _ = Signal.SendJsonAsync(new { type = "accept", sid = r.Sid, perms = new { input, clipboard } });
        var h = new HostSession(Signal, r, input, clipboard);
        Hosts[r.Sid] = h;
        var banner = new HostBanner(h);
        h.Ended += _ => Dispatcher.UIThread.Post(() => { Hosts.Remove(r.Sid); banner.Close(); });
        h.Start();
        banner.Show();
    }

    public static void Reject(IncomingRequest r, string reason)
    {
        Incoming.Remove(r.Sid);
        _ = Signal.SendJsonAsync(new { type = "reject", sid = r.Sid, reason });
    }

    public static void EndHost(HostSession h, string reason) => h.End(reason, true);
}
