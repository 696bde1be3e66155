using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;

namespace SoltaTia.Core;

/// <summary>Metin panosu (Avalonia'nın panosu üzerinden).</summary>
public static class AppClipboard
{
    private static IClipboard? Board =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault()?.Clipboard;

    public static async Task<string?> GetAsync()
    {
        try { return Board is { } c ? await c.TryGetTextAsync() : null; }
        catch (Exception e) { Log.Write("Pano okunamadı: " + e.Message); return null; }
    }

    public static async Task SetAsync(string text)
    {
        try { if (Board is { } c) await c.SetTextAsync(text); }
        catch (Exception e) { Log.Write("Pano yazılamadı: " + e.Message); }
    }
}
