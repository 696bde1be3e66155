using System.Security.Cryptography;
using System.Text.Json;

namespace SoltaTia.Core;

/// <summary>Son bağlanılan cihaz.</summary>
public sealed class RecentSession
{
    public string Code { get; set; } = "";
    public string? Name { get; set; }
    public string? Platform { get; set; }
    public DateTime LastAt { get; set; }
    public bool Favorite { get; set; }
}

/// <summary>İstemci ayarları: &lt;ApplicationData&gt;/SoltaTia/settings.json.</summary>
public sealed class AppSettings
{
    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoltaTia");
    private static string FilePath => Path.Combine(Dir, "settings.json");

    public string? DeviceCode { get; set; }
    public string? UserToken { get; set; }
    public string? UserEmail { get; set; }
    public List<RecentSession> Recents { get; set; } = new();
    public string Server { get; set; } = "https://soltatia.com";
    public bool UnattendedEnabled { get; set; }
    public string? UnattendedHash { get; set; }
    public bool StartWithOs { get; set; }
    public int Quality { get; set; } = 1;
    public bool AllowInputByDefault { get; set; } = true;
    public bool AllowClipboardByDefault { get; set; } = true;

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), ApiClient.Json) ?? new();
        }
        catch (Exception e) { Log.Write("Ayarlar okunamadı: " + e.Message); }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, ApiClient.Json));
        File.Move(tmp, FilePath, true);
    }

    /// <summary>Parolayı tuzlu PBKDF2 özeti olarak saklar ve gözetimsiz erişimi açar.</summary>
    public void SetUnattendedPassword(string p)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        UnattendedHash = Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Hash(p, salt));
        UnattendedEnabled = true;
    }

    public bool CheckUnattendedPassword(string p)
    {
        var parts = UnattendedHash?.Split(':');
        if (parts is not { Length: 2 }) return false;
        return CryptographicOperations.FixedTimeEquals(Hash(p, Convert.FromBase64String(parts[0])), Convert.FromBase64String(parts[1]));
    }

    private static byte[] Hash(string p, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(p, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
