using Avalonia;

namespace SoltaTia.Setup;

internal static class Program
{
    /// <summary>`--dir YOL` kurulum konumunu değiştirir (denemeler ve testler geçici klasör kullanır).</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var i = Array.IndexOf(args, "--dir");
        if (i >= 0 && i + 1 < args.Length) Installer.InstallDir = Path.GetFullPath(args[i + 1]);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
