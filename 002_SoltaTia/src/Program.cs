using Avalonia;
using Avalonia.Controls;
using SoltaTia.Platform.Windows;

namespace SoltaTia;

public static class Program
{
    /// <summary>On Windows the same exe is also the service, its per-session agent and the consent helper (no window).</summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (OperatingSystem.IsWindows() && args.Length > 0)
        {
            switch (args[0])
            {
                case "--service": Elevation.RunService(); return 0;
                case "--agent": Elevation.RunAgent(); return 0;
                case "--consent" when args.Length > 2: return Elevation.RunConsent(args[1], int.Parse(args[2]));
            }
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
