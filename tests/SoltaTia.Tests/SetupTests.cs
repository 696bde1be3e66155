using Avalonia.Headless.XUnit;
using SoltaTia.Setup;
using Xunit;

namespace SoltaTia.Tests;

/// <summary>Kurulum sihirbazı: geçici kurulum ve payload klasörleriyle uçtan uca.</summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// Unique per test instance, so each test installs into its own folders.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "st-setup-" + Guid.NewGuid().ToString("N"));

    public SetupTests()
    {
        // Installer's folders are static, which is workable only because tests run one at a time.
        Installer.InstallDir = Path.Combine(_root, "app");
        Installer.PayloadDir = Path.Combine(_root, "payload");
    }

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

    private static void Payload()
    {
        Directory.CreateDirectory(Path.Combine(Installer.PayloadDir, "runtimes"));
        File.WriteAllText(Path.Combine(Installer.PayloadDir, "SoltaTia.dll"), "istemci");
        File.WriteAllText(Path.Combine(Installer.PayloadDir, "runtimes", "native.so"), "yerel");
    }

    // Hoş geldiniz → Lisans (kabul) → Seçenekler; kısayol/hizmet kapalı (makineye dokunmaz).
    private static async Task<SetupViewModel> ToOptions()
    {
        var vm = new SetupViewModel { DesktopShortcut = false, InstallService = false };
        await vm.NextCommand.ExecuteAsync(null);
        vm.AcceptLicense = true;
        await vm.NextCommand.ExecuteAsync(null);
        return vm;
    }

    [AvaloniaFact]
    public async Task Install_copies_payload_and_records_version()
    {
        Payload();
        var vm = await ToOptions();
        Assert.Equal("Kur", vm.NextText);
        await vm.NextCommand.ExecuteAsync(null);

        Assert.Null(vm.Error);
        // Step 4 is the finished page.
        Assert.Equal(4, vm.Step);
        Assert.Equal(100, vm.Progress);
        Assert.Equal("Kurulum tamamlandı", vm.Status);
        Assert.Equal("yerel", File.ReadAllText(Path.Combine(Installer.InstallDir, "runtimes", "native.so")));
        Assert.True(File.Exists(Path.Combine(Installer.InstallDir, "SoltaTia.dll")));
        Assert.Equal(Installer.Version, Installer.InstalledVersion());
    }

    [AvaloniaFact]
    public async Task Licence_gate_and_back_next_rules()
    {
        var vm = new SetupViewModel();
        Assert.False(vm.CanBack);
        await vm.NextCommand.ExecuteAsync(null);
        Assert.Equal(1, vm.Step);
        // Until the licence is accepted, Next is disabled and running it stays on step 1.
        Assert.False(vm.CanNext);
        await vm.NextCommand.ExecuteAsync(null);
        Assert.Equal(1, vm.Step);

        vm.AcceptLicense = true;
        Assert.True(vm.CanNext);
        await vm.NextCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.Step);
        vm.BackCommand.Execute(null);
        vm.BackCommand.Execute(null);
        Assert.Equal(0, vm.Step);
        // Back on the first step stays there.
        vm.BackCommand.Execute(null);
        Assert.Equal(0, vm.Step);
    }

    [AvaloniaFact]
    public void Existing_install_is_repair_or_update()
    {
        Assert.False(new SetupViewModel().IsReinstall);
        Directory.CreateDirectory(Installer.InstallDir);
        var file = Path.Combine(Installer.InstallDir, "version.txt");

        // Same version means repair; an older one means update, naming the old version.
        File.WriteAllText(file, Installer.Version);
        var vm = new SetupViewModel();
        Assert.Equal("SoltaTia onarılacak", vm.WelcomeTitle);

        File.WriteAllText(file, "0.9.0");
        vm = new SetupViewModel();
        Assert.Equal("SoltaTia güncellenecek", vm.WelcomeTitle);
        Assert.Contains("0.9.0", vm.WelcomeText);
    }

    [AvaloniaFact]
    public async Task Missing_payload_shows_error_then_retry_installs()
    {
        var vm = await ToOptions();
        await vm.NextCommand.ExecuteAsync(null);
        Assert.StartsWith("Kurulum dosyaları bulunamadı", vm.Error);
        // The error keeps the options step and leaves Busy off, so Retry can run; nothing is
        // recorded as installed.
        Assert.Equal(3, vm.Step);
        Assert.False(vm.Busy);
        Assert.Null(Installer.InstalledVersion());

        Payload();
        await vm.RetryCommand.ExecuteAsync(null);
        Assert.Null(vm.Error);
        Assert.Equal(4, vm.Step);
        Assert.Equal(Installer.Version, Installer.InstalledVersion());
    }
}
