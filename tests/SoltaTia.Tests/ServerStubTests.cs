using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using SoltaTia.Server;
using Xunit;

namespace SoltaTia.Tests;

/// <summary>The server stand-in's routing and account rules (DESIGN.md "Protocol"), hosted in-process.</summary>
public sealed class ServerStubTests : IAsyncLifetime
{
    WebApplication? _app;
    string _url = "";
    readonly List<Peer> _peers = new();

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync()
    {
        foreach (var p in _peers) p.Dispose();
        if (_app is not null) await _app.DisposeAsync();
    }

    async Task Start(string ringSeconds = "60")
    {
        _app = await TestEnv.StartServer("--RingTimeoutSeconds", ringSeconds);
        _url = _app.Urls.Single();
    }

    async Task<Peer> Hello(string? code = null, string name = "host", string? token = null)
    {
        var p = await Peer.Join(code, name, token, _url);
        _peers.Add(p);
        return p;
    }

    // the whole message must be exactly `expected` (property order aside)
    static void Same(object expected, JsonNode actual) =>
        Assert.True(JsonNode.DeepEquals(JsonSerializer.SerializeToNode(expected), actual), actual.ToJsonString());

    static Guid Sid(JsonObject m) => Guid.Parse((string)m["sid"]!);

    static async Task<Guid> Ring(Peer viewer, Peer host)
    {
        await viewer.Send(new { type = "connect", code = host.Code, password = "", reqId = "r1" });
        var sid = Sid(await viewer.Recv());
        Assert.Equal(sid, Sid(await host.Recv()));
        return sid;
    }

    [Fact]
    public async Task AskedFreeCodeIsKept_TakenOrInvalidGetsNewCode()
    {
        await Start();
        Assert.Equal("123456789", (await Hello("123456789")).Code);
        var taken = (await Hello("123456789")).Code;
        Assert.NotEqual("123456789", taken);
        foreach (var c in new[] { taken, (await Hello("12345678x")).Code }) Assert.Matches("^[1-9][0-9]{8}$", c);
    }

    [Fact]
    public async Task Connect_RingsViewerAndTellsHostWithPassword()
    {
        await Start();
        var token = (string)(await Login("a@b.c", "pw1", true)).Body["token"]!;
        var host = await Hello();
        var viewer = await Hello(name: "viewer", token: token);
        await viewer.Send(new { type = "connect", code = host.Code, password = "sifre", reqId = "r7" });
        var ring = await viewer.Recv();
        Same(new { type = "ringing", reqId = "r7", sid = Sid(ring), hostName = "host", platform = "Windows" }, ring);
        Same(new { type = "incoming", sid = Sid(ring), fromCode = viewer.Code, fromName = "viewer", fromEmail = "a@b.c", fromPlatform = "Windows", password = "sifre" },
            await host.Recv());
    }

    [Fact]
    public async Task Accepted_RelaysJsonAndBinaryBySid()
    {
        await Start();
        var host = await Hello();
        var viewer = await Hello();
        var sid = await Ring(viewer, host);
        var (perms, d) = (new { input = true, clipboard = false }, new { t = "mm", x = 10, y = 20 });
        await host.Send(new { type = "accept", sid, perms });
        Same(new { type = "accepted", sid, hostName = "host", platform = "Windows", perms }, await viewer.Recv());
        await viewer.Send(new { type = "relay", sid, d });
        Same(new { type = "relay", sid, d }, await host.Recv());
        byte[] packet = [1, 2, 3, 4];
        await host.SendBinary(sid, packet);
        var (type, data) = await viewer.RecvRaw();
        Assert.Equal(WebSocketMessageType.Binary, type);
        Assert.Equal(sid.ToByteArray().Concat(packet), data);
    }

    [Fact]
    public async Task RejectAndEnd_ReachTheOtherEnd()
    {
        await Start();
        var host = await Hello();
        var viewer = await Hello();
        var sid = await Ring(viewer, host);
        await host.Send(new { type = "reject", sid, reason = "badpass" });
        Same(new { type = "end", sid, reason = "badpass" }, await viewer.Recv());
        sid = await Ring(viewer, host);
        await viewer.Send(new { type = "end", sid, reason = "closed" });
        Same(new { type = "end", sid, reason = "closed" }, await host.Recv());
    }

    [Fact]
    public async Task UnknownCode_IsOffline()
    {
        await Start();
        var viewer = await Hello();
        await viewer.Send(new { type = "connect", code = "000000000", password = "", reqId = "r9" });
        Same(new { type = "end", reqId = "r9", reason = "offline" }, await viewer.Recv());
    }

    [Fact]
    public async Task DroppedClient_EndsItsSessionsOfflineAndFreesItsCode()
    {
        await Start();
        var host = await Hello();
        var viewer = await Hello();
        var sid = await Ring(viewer, host);
        host.Dispose();
        Same(new { type = "end", sid, reason = "offline" }, await viewer.Recv());
        Assert.Equal(host.Code, (await Hello(host.Code)).Code);
    }

    [Fact]
    public async Task UnansweredRing_TimesOutOnBothEnds()
    {
        await Start("0.3");
        var host = await Hello();
        var viewer = await Hello();
        var sid = await Ring(viewer, host);
        Same(new { type = "end", sid, reason = "timeout" }, await viewer.Recv());
        Same(new { type = "end", sid, reason = "timeout" }, await host.Recv());
    }

    Task<(int Code, JsonObject Body)> Login(string email, string password, bool register) =>
        Call("POST", "/api/login", null, new { email, password, register, name = "Ali" });

    async Task<(int Code, JsonObject Body)> Call(string method, string path, string? token, object? body = null)
    {
        using var http = new HttpClient();
        using var req = new HttpRequestMessage(new(method), _url + path) { Content = body is null ? null : JsonContent.Create(body) };
        if (token is not null) req.Headers.Authorization = new("Bearer", token);
        using var res = await http.SendAsync(req);
        return ((int)res.StatusCode, JsonNode.Parse(await res.Content.ReadAsStringAsync())!.AsObject());
    }

    static async Task<(int, string?)> Refusal(Task<(int Code, JsonObject Body)> call)
    {
        var (code, body) = await call;
        return (code, (string?)body["message"]);
    }

    [Fact]
    public async Task Accounts_RegisterLoginLogout()
    {
        await Start();
        Assert.Equal("ali@ornek.com", (string?)(await Login("ali@ornek.com", "gizli", true)).Body["status"]!["email"]);
        Assert.Equal((409, "Bu e-posta ile bir hesap zaten var"), await Refusal(Login("ALI@ornek.com", "x", true)));
        Assert.Equal((401, "E-posta veya şifre hatalı"), await Refusal(Login("ali@ornek.com", "yanlis", false)));
        Assert.Equal((400, "E-posta ve şifre gerekli"), await Refusal(Login("", "", false)));
        var token = (string)(await Login("ali@ornek.com", "gizli", false)).Body["token"]!;
        Assert.Equal("ali@ornek.com", (string?)(await Call("GET", "/api/status", token)).Body["email"]);
        Assert.Null((string?)(await Call("POST", "/api/logout", token)).Body["email"]);
        Assert.Null((string?)(await Call("GET", "/api/status", token)).Body["email"]);
    }

    [Fact]
    public async Task Licence_IsAlwaysRefused()
    {
        await Start();
        Assert.Equal((401, "Giriş yapın"), await Refusal(Call("POST", "/api/redeem", null, new { key = "A1" })));
        var token = (string)(await Login("ali@ornek.com", "gizli", true)).Body["token"]!;
        Assert.Equal((400, "Lisans anahtarı geçersiz"), await Refusal(Call("POST", "/api/redeem", token, new { key = "A1" })));
        var st = (await Call("GET", "/api/status", token)).Body;
        Assert.False((bool)st["canConnectOut"]! || (bool)st["license"]!["active"]!);
        Assert.Equal("Bu hesapta etkin lisans yok — bağlanmak için lisans gerekli", (string?)st["message"]);
    }
}
