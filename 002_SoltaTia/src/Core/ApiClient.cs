using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SoltaTia.Core;

/// <summary>Hesabın lisans bilgisi.</summary>
public sealed class LicenseInfo
{
    public bool Active { get; set; }
    public bool IsTrial { get; set; }
    public string? Name { get; set; }
    public int DaysLeft { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public int SeatsUsed { get; set; }
    public int Seats { get; set; }
}

/// <summary>Sunucunun bildirdiği hesap durumu.</summary>
public sealed class AccountStatus
{
    public string? Email { get; set; }
    public string Message { get; set; } = "";
    public bool CanConnectOut { get; set; }
    public LicenseInfo License { get; set; } = new();
}

/// <summary>Sunucunun HTTP arayüzü (Bearer UserToken). Ret yanıtı sunucunun mesajıyla istisna fırlatır.</summary>
public sealed class ApiClient
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record LoginResult(string Token, AccountStatus Status);

    private readonly AppSettings _s;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public ApiClient(AppSettings s) => _s = s;

    public async Task<AccountStatus> LoginAsync(string email, string password, bool register, string? name)
    {
        var r = await Call<LoginResult>(HttpMethod.Post, "/api/login", new { email, password, register, name }, null);
        _s.UserToken = r.Token;
        _s.UserEmail = email;
        _s.Save();
        return r.Status;
    }

    public async Task<AccountStatus> LogoutAsync()
    {
        var token = _s.UserToken;
        _s.UserToken = null;
        _s.UserEmail = null;
        _s.Save();
        return await Call<AccountStatus>(HttpMethod.Post, "/api/logout", null, token);
    }

    public Task<AccountStatus> RedeemAsync(string key) => Call<AccountStatus>(HttpMethod.Post, "/api/redeem", new { key }, _s.UserToken);

    public Task<AccountStatus> StatusAsync() => Call<AccountStatus>(HttpMethod.Get, "/api/status", null, _s.UserToken);

    private async Task<T> Call<T>(HttpMethod method, string path, object? body, string? token)
    {
        using var req = new HttpRequestMessage(method, _s.Server.TrimEnd('/') + path);
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = JsonContent.Create(body, body.GetType(), options: Json);
        HttpResponseMessage res;
        try { res = await _http.SendAsync(req); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException("Sunucuya ulaşılamıyor", e);
        }
        using (res)
        {
            if (res.IsSuccessStatusCode)
                return await res.Content.ReadFromJsonAsync<T>(Json) ?? throw new InvalidOperationException("Sunucudan boş yanıt geldi");
            string? msg = null;
            try { msg = (await res.Content.ReadFromJsonAsync<JsonElement>(Json)).GetProperty("message").GetString(); } catch { }
            throw new InvalidOperationException(msg ?? $"Sunucu isteği reddetti ({(int)res.StatusCode})");
        }
    }
}
