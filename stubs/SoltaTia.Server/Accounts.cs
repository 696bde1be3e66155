// Stand-in for the SoltaTia server's accounts, in memory with bearer tokens; its licence side always refuses.
using System.Security.Cryptography;

namespace SoltaTia.Server;

sealed record LoginRequest(string? Email, string? Password, bool Register);   // the name sent on register isn't kept

sealed class Accounts
{
    readonly object _lock = new();
    readonly Dictionary<string, string> _passwords = new(StringComparer.OrdinalIgnoreCase);   // e-mail → password
    readonly Dictionary<string, string> _tokens = new();   // token → e-mail

    public string? EmailOf(string? token)
    {
        lock (_lock) return token is null ? null : _tokens.GetValueOrDefault(token);
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/api/login", (LoginRequest r) =>
        {
            var email = r.Email!.Trim();
            string token;
            lock (_lock)
            {
                if (r.Register && !_passwords.TryAdd(email, r.Password!)) return Refuse(409, "Bu e-posta ile bir hesap zaten var");
                if (!r.Register && _passwords.GetValueOrDefault(email) != r.Password) return Refuse(401, "E-posta veya şifre hatalı");
                token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                _tokens[token] = email;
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
}
