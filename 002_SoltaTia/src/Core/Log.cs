using System.Runtime.InteropServices;

namespace SoltaTia.Core;

/// <summary>Günlük dosyası (ayarların yanında) ve adres biçimi.</summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>"123456789" → "123 456 789"; 9 haneli olmayan değer olduğu gibi döner.</summary>
    public static string Code(string? code) =>
        code is { Length: 9 } ? $"{code[..3]} {code[3..6]} {code[6..]}" : code ?? "";

    public static void Write(string msg)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppSettings.Dir);
                File.AppendAllText(Path.Combine(AppSettings.Dir, "soltatia.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
            }
        }
        catch { /* günlük yazılamazsa program sürer */ }
    }
}

/// <summary>Bu cihazın adı, sürümü ve platformu (hello ve info iletilerinde gönderilir).</summary>
public static class DeviceInfo
{
    public static string Hostname => Environment.MachineName;
    public static string Version => typeof(DeviceInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    public static string Platform => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
    public static string Os => RuntimeInformation.OSDescription;
}
