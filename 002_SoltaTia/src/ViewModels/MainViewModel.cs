/*
 * Backs the main Avalonia window by mirroring AppCore's settings, signal state and license status
 * into observable properties, and exposes commands for connecting, managing recent connections,
 * signing in, redeeming keys and editing settings. The constructor subscribes Refresh to
 * AppCore.StatusChanged, so each status change rewrites the connection, account and license
 * fields, and most commands end with Refresh or LoadRecents. Recents is a display copy of the
 * settings' recent list and is rebuilt from settings after changes. The login, account and
 * settings panels are plain flags whose change hooks keep AnyOverlay current.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoltaTia.Core;
using SoltaTia.Platform.Windows;
using SoltaTia.Remote;
using SoltaTia.Views;

namespace SoltaTia.ViewModels;

/// <summary>
/// Avalonia istemcisinin ana görünüm modeli. Sunucu adresi/oturum gibi iş mantığı
/// AppCore’da; burada sadece durum + komutlar
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Shorthand for the shared settings object; all reads and writes in this class go through
    /// AppCore.Settings.
    /// </summary>
    private AppSettings S => AppCore.Settings;

    // ---------------------------------------------------------------- cihaz / bağlantı
    [ObservableProperty] private string _deviceCode = "— — —";
    [ObservableProperty] private string _hostname = DeviceInfo.Hostname;
    [ObservableProperty] private string _signalText = "Sunucuya bağlanılıyor…";
    [ObservableProperty] private IBrush _signalBrush = Brushes.Orange;
    [ObservableProperty] private bool _isOnline;

    [ObservableProperty] private string _licenseTitle = "Lisans bilgisi alınıyor";
    [ObservableProperty] private string _licenseSub = "";
    [ObservableProperty] private bool _licenseActive;
    [ObservableProperty] private double _licenseProgress;   // progress bar için 0..1 (kalan gün / 30)
    [ObservableProperty] private string _seatText = "";

    [ObservableProperty] private bool _isLoggedIn;
    [ObservableProperty] private string _userEmail = "";
    [ObservableProperty] private string _userInitial = "";

    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string? _connectError;
    public ObservableCollection<RecentVm> Recents { get; } = new();
    [ObservableProperty] private bool _hasRecents;

    // ---------------------------------------------------------------- oturum paneli
    [ObservableProperty] private bool _showLogin;
    [ObservableProperty] private bool _showAccount;
    [ObservableProperty] private bool _showSettings;
    [ObservableProperty] private bool _isRegister;
    [ObservableProperty] private string _loginEmail = "";
    [ObservableProperty] private string _loginPassword = "";
    [ObservableProperty] private string _loginName = "";
    [ObservableProperty] private string? _loginError;
    [ObservableProperty] private bool _busy;

    // ---------------------------------------------------------------- hesap
    [ObservableProperty] private string _redeemKey = "";
    [ObservableProperty] private string? _accountMessage;

    // ---------------------------------------------------------------- ayarlar
    [ObservableProperty] private string _serverUrl = "";
    [ObservableProperty] private bool _unattendedEnabled;
    [ObservableProperty] private string _unattendedPassword = "";
    [ObservableProperty] private bool _startWithOs;
    [ObservableProperty] private int _qualityIndex = 1;
    [ObservableProperty] private string _serviceText = "";
    [ObservableProperty] private bool _serviceOk;
    [ObservableProperty] private string? _settingsMessage;

    /// <summary>
    /// Both start true so permission warnings stay hidden until OpenSettings reads the real macOS
    /// permission state.
    /// </summary>
    [ObservableProperty] private bool _macScreenOk = true;
    [ObservableProperty] private bool _macAccessOk = true;

    public bool AnyOverlay => ShowLogin || ShowAccount || ShowSettings;
    public string LoginTitle => IsRegister ? "SoltaTia hesabı oluştur" : "SoltaTia'e giriş yap";
    public string LoginButton => IsRegister ? "Kayıt ol ve 1 ay ücretsiz dene" : "Giriş yap";
    public bool IsMac => OperatingSystem.IsMacOS();
    public bool IsWindows => OperatingSystem.IsWindows();
    public string Version => "Sürüm " + DeviceInfo.Version;

    public MainViewModel()
    {
        // Refresh runs again whenever AppCore raises StatusChanged; the direct call below fills
        // the fields before the first event arrives.
        AppCore.StatusChanged += Refresh;
        Refresh();
        LoadRecents();
    }

    // ---------------------------------------------------------------- ekranı doldur

    public void Refresh()
    {
        DeviceCode = S.DeviceCode is { } c ? Log.Code(c) : "— — —";

        // A null Signal makes IsOnline false and falls to the offline arms of the switch; the last
        // error text is appended only when AppCore.LastError is set.
        IsOnline = AppCore.Signal?.State == SignalState.Online;
        (SignalText, SignalBrush) = AppCore.Signal?.State switch
        {
            SignalState.Connecting => ("Sunucuya bağlanılıyor…", new SolidColorBrush(Color.Parse("#F59E0B"))),
            SignalState.Online => ("SoltaTia bağlantıya hazır", new SolidColorBrush(Color.Parse("#12B76A"))),
            _ when AppCore.LastError is not null => ("Çevrimdışı — " + AppCore.LastError, new SolidColorBrush(Color.Parse("#E5484D"))),
            _ => ("Çevrimdışı", new SolidColorBrush(Color.Parse("#E5484D"))),
        };

        var status = AppCore.Status;
        // Signed-in state is judged only by a stored user token, not by the status reply.
        IsLoggedIn = S.UserToken is not null;
        // The email saved with the session wins over the one in the last status reply.
        UserEmail = S.UserEmail ?? status?.Email ?? "";
        // First character of the email, upper-cased, e.g. "user@…" gives "U"; empty when no email
        // is known.
        UserInitial = string.IsNullOrEmpty(UserEmail) ? "" : UserEmail[..1].ToUpperInvariant();

        // Before the first status reply arrives, the license area shows placeholder text and an
        // empty bar.
        if (status is null)
        {
            LicenseTitle = "Lisans bilgisi alınıyor";
            LicenseSub = "";
            LicenseActive = false;
            LicenseProgress = 0;
            SeatText = "";
            return;
        }

        LicenseActive = status.License.Active;
        if (status.License.Active)
        {
            LicenseTitle = status.License.IsTrial ? "Deneme sürümü" : status.License.Name ?? "Lisanslı";
            LicenseSub = $"{status.License.DaysLeft} gün kaldı · {status.License.ExpiresAt?.ToLocalTime():dd.MM.yyyy}";
            // Deneme süresi 30 gün kabul edilip ilerleme çubuğu buna oranlanıyor
            double total = status.License.IsTrial ? 30 : Math.Max(30, status.License.DaysLeft);
            // A trial with 12 days left gives 12/30 = 0.4. A paid license with 90 days gives 90/90
            // = 1, and one with 10 days gives 10/30 ≈ 0.33. The 0.02 floor keeps a sliver visible
            // at 0 days.
            LicenseProgress = Math.Clamp(status.License.DaysLeft / total, 0.02, 1);
            SeatText = $"{status.License.SeatsUsed} / {status.License.Seats} cihaz";
        }
        else
        {
            // An inactive license reads "license required" for a signed-in user and "unlicensed"
            // otherwise, with the server's message underneath.
            LicenseTitle = IsLoggedIn ? "Lisans gerekli" : "Lisanssız";
            LicenseSub = status.Message;
            LicenseProgress = 0;
            SeatText = "";
        }
    }

    /// <summary>
    /// Rebuilds the whole list from settings, so it can follow any change to S.Recents; HasRecents
    /// tracks whether any entry exists.
    /// </summary>
    public void LoadRecents()
    {
        Recents.Clear();
        foreach (var r in S.Recents) Recents.Add(new RecentVm(r));
        HasRecents = Recents.Count > 0;
    }

    // ---------------------------------------------------------------- bağlantı

    [RelayCommand]
    private void Connect() => ConnectTo(Address);

    /// <summary>
    /// Validates in order: nine digits, not this device, signal online, outgoing connections
    /// allowed. It stops at the first failure with ConnectError set, and opens a session window
    /// only after all four checks pass.
    /// </summary>
    public void ConnectTo(string address, string? password = null)
    {
        // Keeps only digits, so "123 456 789" and "123-456-789" both become "123456789".
        string code = new(address.Where(char.IsDigit).ToArray());
        ConnectError = null;
        if (code.Length != 9) { ConnectError = "9 haneli SoltaTia adresini girin"; return; }
        if (code == S.DeviceCode) { ConnectError = "Bu, kendi cihazınızın adresi"; return; }
        if (AppCore.Signal.State != SignalState.Online)
        {
            ConnectError = "Sunucuya bağlı değil — internet bağlantınızı kontrol edin";
            return;
        }
        // When the status forbids outgoing connections, the server's message is shown and a
        // signed-out user gets the login panel in sign-in mode.
        if (AppCore.Status is { CanConnectOut: false } s)
        {
            ConnectError = s.Message;
            if (!IsLoggedIn) { IsRegister = false; ShowLogin = true; }
            return;
        }

        var session = AppCore.Connect(code, password);
        new SessionWindow(session).Show();
        // Once the session becomes active, the recent list is reloaded from settings.
        session.StateChanged += () =>
        {
            if (session.State == ViewerState.Active) LoadRecents();
        };
    }

    [RelayCommand]
    private void ConnectRecent(RecentVm r) => ConnectTo(r.Code);

    [RelayCommand]
    private void RemoveRecent(RecentVm r)
    {
        // The entry is removed from both the settings list and the displayed collection, with a
        // save in between, so no full reload is needed.
        S.Recents.Remove(r.Model);
        S.Save();
        Recents.Remove(r);
        HasRecents = Recents.Count > 0;
    }

    [RelayCommand]
    private void ToggleFavorite(RecentVm r)
    {
        r.Model.Favorite = !r.Model.Favorite;
        r.Favorite = r.Model.Favorite;
        // Re-sorts with favorites first and then the most recent LastAt, and rebuilds the
        // displayed list so the toggled entry moves to its new place.
        S.Recents = S.Recents.OrderByDescending(x => x.Favorite).ThenByDescending(x => x.LastAt).ToList();
        S.Save();
        LoadRecents();
    }

    [RelayCommand]
    private async Task CopyCode()
    {
        // Does nothing until the device has a code.
        if (S.DeviceCode is { } code) await AppClipboard.SetAsync(code);
    }

    // ---------------------------------------------------------------- oturum

    [RelayCommand]
    private void AccountButton()
    {
        // Opens the account panel for a signed-in user and the login panel otherwise, clearing
        // that panel's old message first.
        if (IsLoggedIn)
        {
            AccountMessage = null;
            ShowAccount = true;
        }
        else
        {
            LoginError = null;
            ShowLogin = true;
        }
    }

    [RelayCommand]
    private void OpenRegister() { IsRegister = true; ShowLogin = true; }

    [RelayCommand]
    private void ToggleRegister() => IsRegister = !IsRegister;

    /// <summary>
    /// AnyOverlay has no field of its own, so each panel flag's generated change hook raises its
    /// notification.
    /// </summary>
    partial void OnShowLoginChanged(bool value) => OnPropertyChanged(nameof(AnyOverlay));
    partial void OnShowAccountChanged(bool value) => OnPropertyChanged(nameof(AnyOverlay));
    partial void OnShowSettingsChanged(bool value) => OnPropertyChanged(nameof(AnyOverlay));

    /// <summary>
    /// Switching between sign-in and register updates the dependent title and button texts and
    /// clears an error left from the other mode.
    /// </summary>
    partial void OnIsRegisterChanged(bool value)
    {
        OnPropertyChanged(nameof(LoginTitle));
        OnPropertyChanged(nameof(LoginButton));
        LoginError = null;
    }

    [RelayCommand]
    private async Task Login()
    {
        LoginError = null;
        // The email must be non-blank and the password non-empty, so a whitespace-only password
        // passes this check.
        if (string.IsNullOrWhiteSpace(LoginEmail) || string.IsNullOrEmpty(LoginPassword))
        {
            LoginError = "E-posta ve şifre girin";
            return;
        }

        Busy = true;
        try
        {
            // The login reply becomes AppCore's status, and the name is sent only when
            // registering. On success the password is cleared, the panel is closed, the view
            // refreshes locally and the status is fetched again.
            AppCore.SetStatus(await AppCore.Api.LoginAsync(LoginEmail.Trim(), LoginPassword, IsRegister,
                IsRegister ? LoginName : null));
            LoginPassword = "";
            ShowLogin = false;
            Refresh();
            await AppCore.RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            // Any failure keeps the panel open and shows the exception's message.
            LoginError = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task Logout()
    {
        Busy = true;
        try
        {
            // The finally block closes the account panel and refreshes whether or not the logout
            // call succeeds.
            AppCore.SetStatus(await AppCore.Api.LogoutAsync());
        }
        finally
        {
            Busy = false;
            ShowAccount = false;
            Refresh();
        }
    }

    [RelayCommand]
    private async Task Redeem()
    {
        // A blank key is ignored without a message.
        if (string.IsNullOrWhiteSpace(RedeemKey)) return;
        Busy = true;
        try
        {
            // The key is trimmed before sending. The success message and the cleared key follow
            // only after both the redeem and the status refresh complete.
            AppCore.SetStatus(await AppCore.Api.RedeemAsync(RedeemKey.Trim()));
            await AppCore.RefreshStatusAsync();
            AccountMessage = "Lisans hesabınıza eklendi";
            RedeemKey = "";
        }
        catch (Exception ex)
        {
            AccountMessage = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshLicense()
    {
        // The confirmation is set only after the refresh completes.
        await AppCore.RefreshStatusAsync();
        AccountMessage = "Lisans bilgisi yenilendi";
    }

    [RelayCommand]
    private void OpenPortal()
    {
        // Opens the server address through the shell so the system's default handler takes it; any
        // launch failure is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(S.Server) { UseShellExecute = true }); }
        catch { }
    }

    // ---------------------------------------------------------------- ayarlar

    [RelayCommand]
    private void OpenSettings()
    {
        // Copies saved settings into editable fields so edits stay local until SaveSettings. The
        // password box starts empty, and leaving it empty on save keeps the existing unattended
        // password.
        ServerUrl = S.Server;
        UnattendedEnabled = S.UnattendedEnabled;
        UnattendedPassword = "";
        StartWithOs = S.StartWithOs;
        QualityIndex = S.Quality;
        SettingsMessage = null;

        // Service state is checked only on Windows; elsewhere ServiceText and ServiceOk keep their
        // previous values.
        if (OperatingSystem.IsWindows())
        {
            ServiceOk = Elevation.ServiceRunning();
            ServiceText = ServiceOk
                ? "SoltaTia hizmeti çalışıyor — yönetici modu, UAC ve kilit ekranı desteği etkin"
                : Elevation.ServiceInstalled()
                    ? "SoltaTia hizmeti kurulu ama çalışmıyor"
                    : "Hizmet kurulu değil (taşınabilir mod) — yönetici modu için kurulum gerekir";
        }

        MacScreenOk = MacPermissions.Screen;
        MacAccessOk = MacPermissions.Accessibility;
        ShowSettings = true;
    }

    [RelayCommand]
    private async Task SaveSettings()
    {
        SettingsMessage = null;

        // When enabled, a new password of 8 or more characters goes to S.SetUnattendedPassword,
        // while an empty box keeps the stored hash or fails if none exists. When disabled, the
        // flag is cleared. A failure returns before anything is saved and leaves the panel open.
        if (UnattendedEnabled)
        {
            if (!string.IsNullOrEmpty(UnattendedPassword))
            {
                if (UnattendedPassword.Length < 8) { SettingsMessage = "Gözetimsiz erişim parolası en az 8 karakter olmalı"; return; }
                S.SetUnattendedPassword(UnattendedPassword);
            }
            else if (S.UnattendedHash is null) { SettingsMessage = "Gözetimsiz erişim için parola belirleyin"; return; }
            else S.UnattendedEnabled = true;
        }
        else S.UnattendedEnabled = false;

        // These values are saved before any server change, so they persist regardless of how the
        // switch goes.
        S.StartWithOs = StartWithOs;
        S.Quality = QualityIndex;
        S.Save();
        Autostart.Apply(StartWithOs);

        // Sunucu adresi farklıysa değiştir
        var url = ServerUrl.Trim().TrimEnd('/');
        // The panel closes before the server switch is awaited.
        ShowSettings = false;
        if (!string.IsNullOrEmpty(url) && url != S.Server)
        {
            if (!url.StartsWith("http://") && !url.StartsWith("https://")) url = "https://" + url;
            await AppCore.ChangeServerAsync(url);
            Refresh();
        }
    }

    [RelayCommand]
    private void OpenMacScreen() => MacPermissions.OpenScreen();

    [RelayCommand]
    private void OpenMacAccess() => MacPermissions.OpenAccessibility();

    /// <summary>
    /// The chained assignment sets all three flags false, and each one fires its own change hook
    /// and AnyOverlay notification.
    /// </summary>
    [RelayCommand]
    private void CloseOverlay()
        => ShowLogin = ShowAccount = ShowSettings = false;
}
