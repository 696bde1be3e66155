using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;

namespace SoltaTia.Core;

public enum SignalState { Offline, Connecting, Online }

/// <summary>
/// Sunucuyla tek WebSocket (&lt;Server&gt;/ws): hello/welcome ile cihaz adresi, kopunca kendiliğinden yeniden bağlanma.
/// JSON iletileri UI iş parçacığında <see cref="Message"/> ile, ikili kareler [16 bayt sid][paket] alım
/// iş parçacığında <see cref="Binary"/> ile, sunucunun gönderdiği sırayla dağıtılır.
/// </summary>
public sealed class SignalClient
{
    private readonly AppSettings _s;
    private readonly SemaphoreSlim _send = new(1, 1);
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;

    public SignalState State { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>Durum değişti (UI iş parçacığında).</summary>
    public event Action? StateChanged;
    /// <summary>Bağlantı koptu (UI iş parçacığında): bu bağlantının oturumları sona erer.</summary>
    public event Action? Disconnected;
    public event Action<JsonObject>? Message;
    public event Action<Guid, ReadOnlyMemory<byte>>? Binary;

    public SignalClient(AppSettings s) => _s = s;

    public void Start()
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => Loop(ct));
    }

    /// <summary>Bağlantıyı kapatıp (ör. sunucu adresi değişince) yeniden kurar.</summary>
    public void Restart()
    {
        _cts?.Cancel();
        _ws?.Abort();
        if (State == SignalState.Online) Post(() => Disconnected?.Invoke());
        Start();
    }

    private async Task Loop(CancellationToken ct)
    {
        var wait = 1;
        while (!ct.IsCancellationRequested)
        {
            SetState(SignalState.Connecting);
            using var ws = new ClientWebSocket();
            try
            {
                using (var to = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    to.CancelAfter(TimeSpan.FromSeconds(10));
                    await ws.ConnectAsync(new Uri("ws" + _s.Server.TrimEnd('/')[4..] + "/ws"), to.Token);
                }
                _ws = ws;
                await SendJsonAsync(new { type = "hello", code = _s.DeviceCode, name = DeviceInfo.Hostname, platform = DeviceInfo.Platform,
                    os = DeviceInfo.Os, version = DeviceInfo.Version, token = _s.UserToken });
                await Receive(ws, ct);
                LastError = "Sunucu bağlantıyı kapattı";
                wait = 1;
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                LastError = "Sunucuya ulaşılamıyor";
                Log.Write($"Sinyal bağlantısı ({_s.Server}): {e.Message}");
            }
            catch (Exception) { /* yeniden başlatıldı: aşağıda kapanır */ }
            var wasOnline = State == SignalState.Online;
            Interlocked.CompareExchange(ref _ws, null, ws);
            if (ct.IsCancellationRequested) break; // Restart bildirir
            SetState(SignalState.Offline);
            if (wasOnline) Post(() => Disconnected?.Invoke());
            try { await Task.Delay(TimeSpan.FromSeconds(wait), ct); } catch (OperationCanceledException) { break; }
            wait = Math.Min(wait * 2, 15);
        }
    }

    private async Task Receive(ClientWebSocket ws, CancellationToken ct)
    {
        var buf = new byte[64 * 1024];
        var msg = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buf, ct);
            if (r.MessageType == WebSocketMessageType.Close) return;
            msg.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var data = msg.ToArray();
            msg.SetLength(0);
            if (r.MessageType == WebSocketMessageType.Binary)
            {
                if (data.Length >= 16) Binary?.Invoke(new Guid(data.AsSpan(0, 16)), data.AsMemory(16));
                continue;
            }
            if (JsonNode.Parse(data) is not JsonObject m) continue;
            if ((string?)m["type"] == "welcome")
            {
                _s.DeviceCode = (string?)m["code"];
                _s.Save();
                LastError = null;
                SetState(SignalState.Online);
            }
            // Sonraki kare, bu ileti (ör. ringing) UI'da işlenmeden okunmaz: bir bağlantının sırası korunur.
            else await Dispatcher.UIThread.InvokeAsync(() => Message?.Invoke(m));
        }
    }

    public Task SendJsonAsync(object obj) => Send(JsonSerializer.SerializeToUtf8Bytes(obj, ApiClient.Json), WebSocketMessageType.Text);

    public Task RelayAsync(Guid sid, object d) => SendJsonAsync(new { type = "relay", sid, d });

    public Task SendBinaryAsync(Guid sid, ReadOnlyMemory<byte> packet)
    {
        var b = new byte[16 + packet.Length];
        sid.TryWriteBytes(b);
        packet.CopyTo(b.AsMemory(16));
        return Send(b, WebSocketMessageType.Binary);
    }

    private async Task Send(byte[] data, WebSocketMessageType type)
    {
        var ws = _ws;
        if (ws is not { State: WebSocketState.Open }) return;
        await _send.WaitAsync();
        try { await ws.SendAsync(data, type, true, CancellationToken.None); }
        catch (Exception e) { Log.Write("Gönderilemedi: " + e.Message); }
        finally { _send.Release(); }
    }

    private void SetState(SignalState s)
    {
        if (State == s) return;
        State = s;
        Post(() => StateChanged?.Invoke());
    }

    private static void Post(Action a) => Dispatcher.UIThread.Post(a);
}
