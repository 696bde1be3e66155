// Small stand-in for the SoltaTia server (the real one can't be had), for local runs and tests:
// accounts in memory with bearer tokens; the licence side always refuses (no licence can become active).
using System.Security.Cryptography;

namespace SoltaTia.Server;

sealed record LoginRequest(string? Email, string? Password, bool Register);   // the name sent on register isn't kept

sealed class Accounts
{
    sealed record Account(string Email, byte[] Salt, byte[] Hash);

    readonly object _lock = new();
    readonly Dictionary<string, Account> _byEmail = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> _tokens = new();   // token → e-mail

    public string? EmailOf(string? token)
    {
        lock (_lock) return token is null ? null : _tokens.GetValueOrDefault(token);
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/api/login", (LoginRequest r) =>
        {
            var email = r.Email?.Trim();
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(r.Password)) return Refuse(400, "E-posta ve şifre gerekli");
            string token;
            lock (_lock)
            {
                if (r.Register)
                {
                    if (_byEmail.ContainsKey(email)) return Refuse(409, "Bu e-posta ile bir hesap zaten var");
                    var salt = RandomNumberGenerator.GetBytes(16);
                    _byEmail[email] = new(email, salt, Hash(r.Password, salt));
                }
                else if (!_byEmail.TryGetValue(email, out var a) || !CryptographicOperations.FixedTimeEquals(a.Hash, Hash(r.Password, a.Salt)))
                    return Refuse(401, "E-posta veya şifre hatalı");
                token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                _tokens[token] = email = _byEmail[email].Email;
            }
            return Results.Json(new { token, status = Status(email) });
        });
        app.MapPost("/api/logout", (HttpRequest req) =>
        {
            if (Bearer(req) is { } t) lock (_lock) _tokens.Remove(t);
            return Results.Json(Status(null));
        });
        app.MapGet("/api/status", (HttpRequest req) => Results.Json(Status(EmailOf(Bearer(req)))));
        app.MapPost("/api/redeem", (HttpRequest req) =>
            EmailOf(Bearer(req)) is null ? Refuse(401, "Giriş yapın") : Refuse(400, "Lisans anahtarı geçersiz"));
    }

    static object Status(string? email) => new
    {
        email,
        message = email is null ? "Bağlanmak için giriş yapın ve lisans edinin" : "Bu hesapta etkin lisans yok — bağlanmak için lisans gerekli",
        canConnectOut = false,
        license = new { active = false, isTrial = false, name = (string?)null, daysLeft = 0, expiresAt = (DateTime?)null, seatsUsed = 0, seats = 0 },
    };

    static IResult Refuse(int code, string message) => Results.Json(new { message }, statusCode: code);

    static string? Bearer(HttpRequest req) =>
        req.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;

    static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
