// Stand-in for the SoltaTia server's signalling: device codes, session routing, ring timeout, relay and binary frames.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SoltaTia.Server;

sealed class Client(WebSocket ws)
{
    readonly SemaphoreSlim _gate = new(1, 1);   // one send at a time per socket
    public string? Code, Name, Platform, Email;

    public Task SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type) => Locked(() => ws.SendAsync(data, type, true, default).AsTask());
    public Task SendJsonAsync(object msg) => SendAsync(JsonSerializer.SerializeToUtf8Bytes(msg, Hub.Json), WebSocketMessageType.Text);
    public Task CloseAsync() => Locked(() => ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default));

    async Task Locked(Func<Task> send)
    {
        await _gate.WaitAsync();
        try { await send(); }
        catch (Exception e) when (e is WebSocketException or InvalidOperationException or ObjectDisposedException) { }   // gone: its own loop cleans up
        finally { _gate.Release(); }
    }
}

sealed record Session(Guid Sid, Client Viewer, Client Host)
{
    public bool Accepted;
    public bool Has(Client c) => c == Viewer || c == Host;
    public Client Other(Client c) => c == Viewer ? Host : Viewer;
}

sealed class Hub(Accounts accounts)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly object _lock = new();
    readonly Dictionary<string, Client> _codes = new();
    readonly Dictionary<Guid, Session> _sessions = new();

    public async Task RunAsync(WebSocket ws)
    {
        var me = new Client(ws);
        var buf = new byte[64 * 1024];
        var msg = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buf.AsMemory(), default);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var data = msg.ToArray();
                msg.SetLength(0);
                if (r.MessageType == WebSocketMessageType.Binary) await ForwardAsync(me, data);
                else if (JsonNode.Parse(data) is JsonObject m) await OnMessageAsync(me, m);
            }
        }
        catch (Exception e) when (e is WebSocketException or InvalidOperationException) { }   // dropped
        List<Session> gone;
        lock (_lock)
        {
            if (me.Code is { } c && _codes.GetValueOrDefault(c) == me) _codes.Remove(c);
            gone = _sessions.Values.Where(s => s.Has(me)).ToList();
            foreach (var s in gone) _sessions.Remove(s.Sid);
        }
        foreach (var s in gone) await s.Other(me).SendJsonAsync(new { type = "end", sid = s.Sid, reason = "offline" });
        await me.CloseAsync();
    }

    async Task OnMessageAsync(Client me, JsonObject m)
    {
        var type = (string?)m["type"];
        if (type == "hello") { await me.SendJsonAsync(new { type = "welcome", code = Hello(me, m) }); return; }
        if (type == "connect") { await ConnectAsync(me, m); return; }
        if (!Guid.TryParse((string?)m["sid"], out var sid)) return;
        Session? s;
        lock (_lock) s = _sessions.GetValueOrDefault(sid);
        if (s is null) return;
        switch (type)
        {
            case "accept" when Take(s, remove: false):
                await s.Viewer.SendJsonAsync(new { type = "accepted", sid, hostName = me.Name, platform = me.Platform, perms = m["perms"] });
                break;
            case "reject" or "end" when Take(s, remove: true):
                await s.Other(me).SendJsonAsync(new { type = "end", sid, reason = (string?)m["reason"] ?? (type == "end" ? "closed" : "rejected") });
                break;
            case "relay":
                await s.Other(me).SendJsonAsync(new { type = "relay", sid, d = m["d"] });
                break;
        }
    }

    /// <summary>Accepting marks a ringing session answered; ending removes it. False when already done.</summary>
    bool Take(Session s, bool remove)
    {
        lock (_lock)
        {
            if (remove) return _sessions.Remove(s.Sid);
            if (s.Accepted || !_sessions.ContainsKey(s.Sid)) return false;
            return s.Accepted = true;
        }
    }

    string Hello(Client me, JsonObject m)
    {
        var asked = (string?)m["code"];
        lock (_lock)
        {
            var code = asked is { Length: 9 } && asked.All(char.IsAsciiDigit) ? asked : null;
            while (code is null || _codes.ContainsKey(code)) code = Random.Shared.Next(100_000_000, 1_000_000_000).ToString();
            (me.Code, me.Name, me.Platform, me.Email) = (code, (string?)m["name"], (string?)m["platform"], accounts.EmailOf((string?)m["token"]));
            _codes[code] = me;
            return code;
        }
    }

    async Task ConnectAsync(Client me, JsonObject m)
    {
        var reqId = (string?)m["reqId"];
        Session? s = null;
        lock (_lock)
            if (_codes.TryGetValue((string?)m["code"] ?? "", out var host)) _sessions.Add((s = new(Guid.NewGuid(), me, host)).Sid, s);
        if (s is null) { await me.SendJsonAsync(new { type = "end", reqId, reason = "offline" }); return; }
        var pw = (string?)m["password"];
        await me.SendJsonAsync(new { type = "ringing", reqId, sid = s.Sid, hostName = s.Host.Name, platform = s.Host.Platform });
        await s.Host.SendJsonAsync(new
        {
            type = "incoming", sid = s.Sid, fromCode = me.Code, fromName = me.Name, fromEmail = me.Email, fromPlatform = me.Platform,
            password = string.IsNullOrEmpty(pw) ? null : pw,
        });
        _ = RingAsync(s);
    }

    async Task RingAsync(Session s)
    {
        await Task.Delay(TimeSpan.FromSeconds(60));
        lock (_lock) if (s.Accepted || !_sessions.Remove(s.Sid)) return;
        var end = new { type = "end", sid = s.Sid, reason = "timeout" };
        await s.Viewer.SendJsonAsync(end);
        await s.Host.SendJsonAsync(end);
    }

    async Task ForwardAsync(Client me, byte[] data)
    {
        Session? s;
        lock (_lock) s = _sessions.GetValueOrDefault(new Guid(data.AsSpan(0, 16)));
        if (s is not null) await s.Other(me).SendAsync(data, WebSocketMessageType.Binary);
    }
}
