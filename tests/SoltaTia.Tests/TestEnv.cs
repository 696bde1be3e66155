using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using SoltaTia.Core;
using SoltaTia.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoltaTia.Tests;

/// <summary>The client tests' world: one server stand-in in-process and AppCore started against it,
/// its settings in a temporary XDG_CONFIG_HOME.</summary>
public static class TestEnv
{
    public static string Url { get; private set; } = "";
    public static string ConfigDir { get; private set; } = "";

    public static async Task EnsureCore()
    {
        // Set up once per process; later calls only wait for the connection.
        if (AppCore.Signal is not { })
        {
            ConfigDir = Directory.CreateTempSubdirectory("soltatia-").FullName;
            // Must be set before settings are saved or AppCore starts, so that both use the
            // temporary folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
            // Port 0 takes a free port; the bound URL is read back below.
            var server = StubServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
            await server.StartAsync();
            Url = server.Urls.Single();
            // Saved before Start so AppCore finds this server.
            new AppSettings { Server = Url }.Save();
            AppCore.Start();
        }
        await Until(() => AppCore.Signal.State == SignalState.Online && AppCore.Status != null);
    }

    public static async Task Until(Func<bool> cond, int ms = 10000)
    {
        // Polls every 20 ms and throws after ms (10 s by default).
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !cond(); await Task.Delay(20))
            if (DateTime.UtcNow > end) throw new TimeoutException("Koşul gerçekleşmedi");
    }
}

/// <summary>A raw WebSocket client of the stand-in that plays the other end of a session.</summary>
public sealed class Peer : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    public string Code { get; private set; } = "";

    /// <summary>Joins the client tests' stand-in with hello → welcome.</summary>
    public static async Task<Peer> Join()
    {
        var p = new Peer();
        await p._ws.ConnectAsync(new Uri(TestEnv.Url.Replace("http", "ws") + "/ws"), default);
        await p.Send(new { type = "hello", name = "Peer", platform = "Windows", os = "Test", version = "1" });
        // The welcome reply carries this peer's device code.
        p.Code = (string)(await p.Recv())["code"]!;
        return p;
    }

    public Task Send(object m) => _ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(m), WebSocketMessageType.Text, true, default);
    /// <summary>
    /// The 16 bytes of the session id, then the packet.
    /// </summary>
    public Task SendBinary(Guid sid, byte[] packet) => _ws.SendAsync(sid.ToByteArray().Concat(packet).ToArray(), WebSocketMessageType.Binary, true, default);

    public async Task<(WebSocketMessageType Type, byte[] Data)> RecvRaw(int ms = 5000)
    {
        // Messages over 1 MiB are read in pieces; no message within ms cancels the read.
        var buf = new byte[1 << 20];
        using var ms2 = new MemoryStream();
        using var cts = new CancellationTokenSource(ms);
        ValueWebSocketReceiveResult r;
        do { r = await _ws.ReceiveAsync(buf.AsMemory(), cts.Token); ms2.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
        return (r.MessageType, ms2.ToArray());
    }

    public async Task<JsonObject> Recv(int ms = 5000) => JsonNode.Parse((await RecvRaw(ms)).Data)!.AsObject();

    /// <summary>Next relayed `d` whose t (or k) is <paramref name="t"/>, skipping others (acks, cursor...).</summary>
    public async Task<JsonObject> RecvRelay(string t)
    {
        while (true)
        {
            var (type, data) = await RecvRaw();
            if (type != WebSocketMessageType.Text) continue;
            var m = JsonNode.Parse(data)!.AsObject();
            if (m["d"] is JsonObject d && ((string?)d["t"] ?? (string?)d["k"]) == t) return d;
        }
    }

    public void Dispose() => _ws.Dispose();
}
