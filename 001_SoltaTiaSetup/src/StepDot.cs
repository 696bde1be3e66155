/*
 * Runs a five-step setup wizard (welcome, license, options, install, done) as an observable view
 * model, with StepDot records feeding the progress bar. Next moves from step 0 to 2, then sets
 * step 3 and awaits Install, which runs the installer on the thread pool and reports progress back
 * into Progress and Status. A successful install moves to step 4; a failure stores the exception
 * message in Error, and Retry runs Install again. Every change to Step or Busy re-raises the
 * derived display flags through Raise. Finish and Cancel only raise CloseRequested and leave
 * closing to the subscriber.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SoltaTia.Setup;

/// <summary>Sihirbaz ilerleme noktası (Apple kurulum çubuğu).</summary>
public sealed record StepDot(string Title, bool Done, bool Current)
{
    /// <summary>
    /// Finished and current dots are fully opaque, and upcoming ones are dimmed.
    /// </summary>
    public double Opacity => Done || Current ? 1 : 0.45;
    /// <summary>
    /// The current dot widens from 6 to 26, so it reads as a pill among small dots.
    /// </summary>
    public double Width => Current ? 26 : 6;
}

/// <summary>Kurulum sihirbazının durumu ve eylemleri.</summary>
public sealed partial class SetupViewModel : ObservableObject
{
    public Avalonia.Media.Imaging.Bitmap Logo { get; } = new(
        Avalonia.Platform.AssetLoader.Open(
            new System.Uri("avares://SoltaTia-Setup/Assets/logo-256.png")));
    public string License { get; } = Res.Text("license.md");
    public string VersionText => "Sürüm " + Installer.Version;
    public string InstallDir => Installer.InstallDir;

    // Profil bulunan cihaz: kurulum ilk kurulum değil, geçiş/onarım.
    public string? InstalledVersion { get; } = Installer.InstalledVersion();
    /// <summary>
    /// The installer reporting any installed version makes this run an update or a repair.
    /// </summary>
    public bool IsReinstall => InstalledVersion is not null;
    /// <summary>
    /// Equal versions select the repair wording in WelcomeTitle, WelcomeText and NextText.
    /// </summary>
    private bool SameVersion => InstalledVersion == Installer.Version;
    public string WelcomeTitle => !IsReinstall ? "SoltaTia'e hoş geldiniz"
        : SameVersion ? "SoltaTia onarılacak" : "SoltaTia güncellenecek";
    public string WelcomeText => !IsReinstall
        ? "Windows ve macOS cihazlarınıza 9 haneli adresle saniyeler içinde bağlanın."
        : SameVersion
            ? $"SoltaTia {InstalledVersion} zaten kurulu. Dosyalar yeniden kurulacak; adresiniz ve ayarlarınız korunur."
            : $"Bilgisayarınızda SoltaTia {InstalledVersion} kurulu. Sürüm {Installer.Version}'a güncellenecek; adresiniz ve ayarlarınız korunur.";
    public string[] Features { get; } = {
        "Windows ↔ macOS arasında hızlı uzak bağlantı",
        "Yönetici modu: UAC pencereleri ve kilit ekranı kontrolü",
        "Domain / yerel yönetici kimlik bilgisiyle yetki yükseltme",
        "Gözetimsiz erişim, pano eşitleme, çoklu ekran"
    };

    // Sorulan işlemlerin tümü Seçenekler ekranında seçilebilir;
    // Kurulum ekranı gerçek kurulum sürecini gösterir.
    private readonly string[] _titles = { "Hoş geldiniz", "Lisans", "Seçenekler", "Kurulum", "Tamamlandı" };

    /// <summary>
    /// A new list is built on each read. With Step 2, dots 0 and 1 are Done, dot 2 is Current, and
    /// dots 3 and 4 are neither.
    /// </summary>
    public IReadOnlyList<StepDot> Steps => _titles
        .Select((t, i) => new StepDot(t, i < Step, i == Step)).ToList();

    [ObservableProperty] private int _step;
    [ObservableProperty] private bool _acceptLicense;
    [ObservableProperty] private bool _desktopShortcut = true;
    [ObservableProperty] private bool _installService = true;
    [ObservableProperty] private bool _launchAfter = true;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _busy;

    public event System.Action? CloseRequested;

    // Adım bayrakları burada düz bool olarak türetilir.
    public bool IsWelcome => Step == 0;
    public bool IsLicense => Step == 1;
    public bool IsOptions => Step == 2;
    public bool IsInstalling => Step == 3;
    public bool IsDone => Step == 4;
    public bool CanBack => Step is 1 or 2;
    public bool ShowNext => Step <= 2;

    // "İptal" yalnız kurulum (Step 3) yapılmıyorken görünür: dosya
    // kopyalama sırasında süreci bozup kısmi kurulum bırakmayı önler.
    public bool ShowCancel => Step <= 2 || (Step == 3 && !Busy);
    public string NextText => Step == 0 ? "İleri" : Step == 1 ? "Kabul ediyorum"
        : !IsReinstall ? "Kur" : SameVersion ? "Onar" : "Güncelle";
    /// <summary>
    /// Only the license step can block Next, and only until the license is accepted.
    /// </summary>
    public bool CanNext => Step != 1 || AcceptLicense;
    public string ProgressText => $"%{Progress:0}";

    private void Raise()
    {
        // These properties are computed from Step or Busy and have no setters of their own, so any
        // new property of that kind must be added here or the view will not refresh it.
        foreach (var p in new[] { nameof(Steps), nameof(IsWelcome), nameof(IsLicense), nameof(IsOptions), nameof(IsInstalling),
            nameof(IsDone), nameof(CanBack), nameof(ShowNext), nameof(ShowCancel), nameof(NextText), nameof(CanNext) })
            OnPropertyChanged(p);
    }
    partial void OnStepChanged(int value) => Raise();
    partial void OnAcceptLicenseChanged(bool value) => OnPropertyChanged(nameof(CanNext));
    partial void OnProgressChanged(double value) => OnPropertyChanged(nameof(ProgressText));
    /// <summary>
    /// ShowCancel depends on Busy, so the flags must be recomputed when an install starts or ends.
    /// </summary>
    partial void OnBusyChanged(bool value) => Raise();

    [RelayCommand]
    private async Task Next()
    {
        // This repeats the CanNext rule, so the command does nothing even if it is invoked without
        // the button.
        if (Step == 1 && !AcceptLicense) return;
        if (Step < 2) { Step = Step + 1; return; }
        // Step == 2: kurulumu başlat (hedef dizin gösterilir, seçimi yok).
        Step = 3;
        await Install();
    }

    [RelayCommand] private void Back() { if (CanBack) Step--; }
    /// <summary>
    /// Reruns with the current option values while Step stays at 3.
    /// </summary>
    [RelayCommand] private async Task Retry() => await Install();

    private async Task Install()
    {
        Busy = true; Error = null;
        try
        {
            // The Progress object is created on the calling thread, before Task.Run, so its
            // callbacks are posted to that thread's context instead of the worker.
            var progress = new System.Progress<(double p, string s)>(x => { Progress = x.p; Status = x.s; });
            var opt = new InstallOptions(DesktopShortcut, InstallService);
            await Task.Run(() => Installer.RunAsync(opt, progress));
            await Task.Delay(400); // tamam kartında an
            // This line is reached only on success. After a failure Step stays at 3 with Busy
            // false, which shows Cancel next to the error.
            Step = 4;
        }
        catch (System.Exception e) { Error = e.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void Finish()
    {
        // Launch runs before CloseRequested, so the app starts before the wizard closes.
        if (LaunchAfter) Installer.Launch();
        CloseRequested?.Invoke();
    }

    [RelayCommand] private void Cancel() => CloseRequested?.Invoke();
}
