using System.Runtime.InteropServices;

namespace SoltaTia.Core;

/// <summary>İşletim sistemi açılınca başlatma: Windows Run anahtarı, macOS LaunchAgent, Linux XDG autostart.</summary>
public static class Autostart
{
    private static string Exe => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SoltaTia");

    // "dotnet SoltaTia.dll" ile çalışırken dll de komuta eklenir.
    private static string[] Command => Path.GetFileNameWithoutExtension(Exe) == "dotnet"
        ? new[] { Exe, typeof(Autostart).Assembly.Location } : new[] { Exe };

    public static void Apply(bool on)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                if (on) key.SetValue("SoltaTia", string.Join(" ", Command.Select(c => $"\"{c}\"")));
                else key.DeleteValue("SoltaTia", false);
                return;
            }
            var file = OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/LaunchAgents/com.soltatia.client.plist")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "autostart/soltatia.desktop");
            if (!on) { if (File.Exists(file)) File.Delete(file); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, OperatingSystem.IsMacOS()
                ? "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict><key>Label</key><string>com.soltatia.client</string>" +
                  $"<key>ProgramArguments</key><array>{string.Concat(Command.Select(c => $"<string>{System.Security.SecurityElement.Escape(c)}</string>"))}</array>" +
                  "<key>RunAtLoad</key><true/></dict></plist>\n"
                : $"[Desktop Entry]\nType=Application\nName=SoltaTia\nExec={string.Join(" ", Command.Select(c => $"\"{c}\""))}\nX-GNOME-Autostart-enabled=true\n");
        }
        catch (Exception e) { Log.Write("Otomatik başlatma ayarlanamadı: " + e.Message); }
    }
}

/// <summary>macOS ekran kaydı ve erişilebilirlik izinleri (diğer sistemlerde her zaman var sayılır).</summary>
public static class MacPermissions
{
    public static bool Screen => !OperatingSystem.IsMacOS() || CGPreflightScreenCaptureAccess();
    public static bool Accessibility => !OperatingSystem.IsMacOS() || AXIsProcessTrusted();
    public static void OpenScreen() => Open("Privacy_ScreenCapture");
    public static void OpenAccessibility() => Open("Privacy_Accessibility");

    private static void Open(string pane)
    {
        if (!OperatingSystem.IsMacOS()) return;
        try { System.Diagnostics.Process.Start("open", "x-apple.systempreferences:com.apple.preference.security?" + pane); }
        catch (Exception e) { Log.Write("Ayarlar açılamadı: " + e.Message); }
    }

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern bool CGPreflightScreenCaptureAccess();

    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
    private static extern bool AXIsProcessTrusted();
}
