/*
 * Runs one remote desktop viewing session in a window. The constructor wires toolbar, password and
 * elevation controls to calls on the current ViewerSession, and Attach subscribes to that
 * session's events and redraws the UI through UpdateState and UpdateInfo. Three timers share the
 * window: clipboard polling every 1.2 s while active and focused, a once-a-second rate and time
 * readout, and a 4-second toast hide. Reconnect swaps in a new session from AppCore.Connect and
 * re-attaches. Elevation requests are limited to one pending request by a flag and a sequence
 * counter.
 */
using System;
using System.Threading;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using SoltaTia.Core;
using SoltaTia.Remote;

namespace SoltaTia.Views;

// Uzak masaüstü oturum penceresi: üst çubuk (monitör/kalite/imleç/pano/tam ekran/kes + uyarı rozetleri),
// RemoteScreen, çözünürlük sığdırma + gerçek boyut (kaydırma), şifre/durum katmanı, çift yönlü
// pano senkronu, UAC/yetki yükseltme paneli, Winlogon/UAC masaüstü uyarısı ve F11 tam ekran.
public partial class SessionWindow : Window
{
    /// <summary>
    /// Replaced on Reconnect; every handler reads the field when it runs, so it always acts on the
    /// current session.
    /// </summary>
    private ViewerSession _s;
    /// <summary>
    /// Holds the last text sent or received. The poll skips local text equal to it, so text written
    /// in from the remote side is not sent straight back.
    /// </summary>
    private string _lastClip;       // pano sonsuz döngü önleme (yereldesen)
    private bool _elevPending;      // yükseltme sonucu bekleniyor
    /// <summary>
    /// Bumped by each SendElevation; a timeout compares its captured number, so an older request's
    /// timeout cannot end a newer pending one.
    /// </summary>
    private int _elevReq;           // son yükseltme talebinin sırası (eski zaman aşımı yenisini bitirmesin)
    /// <summary>
    /// Set while UpdateInfo refills MonitorBox, so the resulting SelectionChanged does not send
    /// SelectMonitor back to the host.
    /// </summary>
    private bool _suppressCombo;    // ComboBox değişimini sessizce uygula (eyleme geri basma)
    /// <summary>
    /// BytesIn at the previous stats tick; reset to 0 on Attach so a new session's rate starts from
    /// zero.
    /// </summary>
    private long _lastBytes;
    private readonly DispatcherTimer _clipTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
    private readonly DispatcherTimer _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
    private readonly DispatcherTimer _statTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// True scales the remote screen to the window; false shows actual size inside the scroller.
    /// </summary>
    private bool _fit = true;

    public SessionWindow() : this(new ViewerSession(AppCore.Signal, "000000000", null, "Önizleme")) { }   // önizleme

    public SessionWindow(ViewerSession s)
    {
        _s = s;
        // Must run before Attach, which reads named controls such as Screen and StatusLayer.
        InitializeComponent();
        Attach(s);

        EndBtn.Click += delegate { Close(); };
        CancelBtn.Click += delegate { Close(); };
        CloseBtn.Click += delegate { Close(); };
        ReconnectBtn.Click += delegate { Reconnect(null); };
        // Empty text is ignored; a non-empty password starts a fresh connection with it.
        PasswordBtn.Click += delegate { if (!string.IsNullOrEmpty(PasswordBox.Text)) Reconnect(PasswordBox.Text); };
        PasswordBox.KeyDown += (_, e) => { if (e.Key == Key.Enter && !string.IsNullOrEmpty(PasswordBox.Text)) Reconnect(PasswordBox.Text); };

        CadBtn.Click += delegate {
            _s.CtrlAltDel();
            ShowToast("Ctrl+Alt+Del gönderildi" + (_s.Elevated ? "" : " (yönetici modu gerekebilir)"), true);
        };
        RefreshBtn.Click += delegate { _s.Refresh(); };
        FitBtn.Click += delegate {
            _fit = !_fit;
            Screen.SetFit(_fit);
            // In fit mode both bars are disabled, so the scroller hands the screen a bounded size;
            // Auto lets actual size scroll.
            Scroller.HorizontalScrollBarVisibility = Scroller.VerticalScrollBarVisibility =
                _fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        };
        CursorBtn.Click += delegate {
            Screen.ShowRemoteCursor = !Screen.ShowRemoteCursor;
            Screen.InvalidateVisual();
            ShowToast(Screen.ShowRemoteCursor ? "Uzak imleç gösteriliyor" : "Uzak imleç gizlendi", true);
        };
        // Sends local clipboard text as typed keystrokes through TypeText, separate from the
        // automatic clipboard sync below.
        ClipBtn.Click += async delegate {
            var txt = await AppClipboard.GetAsync();
            if (string.IsNullOrEmpty(txt)) { ShowToast("Panoda metin yok", false); return; }
            _s.TypeText(txt);
            ShowToast("Pano içeriği uzak cihaza yazıldı", true);
        };
        SwapBtn.IsCheckedChanged += delegate {
            Screen.SwapCtrlCmd = SwapBtn.IsChecked == true;
            Screen.Focus();
        };
        FullBtn.Click += delegate { ToggleFull(); };
        // Set before SelectionChanged is subscribed, so the initial value sends nothing;
        // UpdateState applies it when the session becomes Active.
        QualityBox.SelectedIndex = AppCore.Settings.Quality;
        QualityBox.SelectionChanged += delegate {
            if (QualityBox.SelectedIndex >= 0) _s.SetQuality(QualityBox.SelectedIndex);
            Screen.Focus();
        };
        MonitorBox.SelectionChanged += delegate {
            // The type pattern also returns on a null selection.
            if (_suppressCombo || MonitorBox.SelectedItem is not RemoteMonitor m) return;
            _s.SelectMonitor(m.Index);
            Screen.Focus();
        };
        ElevBtn.Click += delegate { OpenElevation(); };
        SecureElevBtn.Click += delegate { OpenElevation(); };
        ElevCloseBtn.Click += delegate { CloseElevation(); };
        ElevCancelBtn.Click += delegate { CloseElevation(); };
        ElevSendBtn.Click += delegate { SendElevation(); };
        ElevPass.KeyDown += (_, e) => { if (e.Key == Key.Enter) SendElevation(); };

        // Both scroll bars start disabled to match fit mode; the fit toggle switches both.
        Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;

        // Çift panolar arası senkron: yereldekini düzenli oku, değişirse ve istemci izin verirse gönder.
        _clipTimer.Tick += async (_, _) => {
            // Polls only when the session is Active, the session allows clipboard and this window
            // has focus.
            if (_s.State != ViewerState.Active || !_s.ClipboardAllowed || !IsActive) return;
            var t = await AppClipboard.GetAsync();
            // Null or unchanged text is not sent, so each distinct text goes out once.
            if (t == null || t == _lastClip) return;
            _lastClip = t;
            _s.SendClipboard(t);
        };
        _toastTimer.Tick += (_, _) => { Toast.IsVisible = false; _toastTimer.Stop(); };
        _statTimer.Tick += (_, _) => UpdateStats();

        // Tunnel: F11 is taken before RemoteScreen sends every key to the remote side.
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.F11) { ToggleFull(); e.Handled = true; } }, RoutingStrategies.Tunnel);
        // Keys are released before closing so nothing stays held on the remote side.
        Closed += (_, _) => { _clipTimer.Stop(); _statTimer.Stop(); Screen.ReleaseKeys(); _s.Close(); };
        Activated += (_, _) => { if (_s.State == ViewerState.Active) Screen.Focus(); };
        // Keys held while focus leaves the window would otherwise never get their key-up.
        Deactivated += (_, _) => Screen.ReleaseKeys();
    }

    private void Attach(ViewerSession s)
    {
        _s = s;
        _lastBytes = 0;
        Screen.Attach(s);
        s.StateChanged += UpdateState;
        s.InfoChanged += UpdateInfo;
        // Clears the pending flag. With the panel open, success closes it and failure shows the
        // message in red and re-enables sending; a toast is shown either way.
        s.ElevationResult += (ok, msg) => {
            _elevPending = false;
            if (ElevLayer.IsVisible)
            {
                if (ok) CloseElevation();
                else { ElevStatus.Text = msg; ElevStatus.Foreground = (IBrush)this.FindResource("GcDanger")!; ElevStatus.IsVisible = true;
                       ElevSendBtn.IsEnabled = true; }
            }
            ShowToast(msg, ok);
        };
        s.ClipboardReceived += async t => {
            // Set before writing, so the next poll reads identical text and skips it.
            _lastClip = t;                       // anında eko göndermemek için
            await AppClipboard.SetAsync(t);
        };
        UpdateState();
        UpdateInfo();
    }

    private void Reconnect(string password)
    {
        // An ended session is not closed again; a plain reconnect passes a null password and
        // reuses the same code.
        if (_s.State != ViewerState.Ended) _s.Close();
        Attach(AppCore.Connect(_s.Code, password));
        PasswordBox.Text = "";
    }

    private void UpdateState()
    {
        var s = _s;
        Title = s.HostName + " — SoltaTia";
        HostTitle.Text = s.HostName;
        HostSub.Text = Log.Code(s.Code);
        switch (s.State)
        {
            case ViewerState.Ringing:
                StatusLayer.IsVisible = true;
                // An empty Sid selects the connecting text; once set, the window waits for the
                // remote user's approval.
                StatusTitle.Text = s.Sid == Guid.Empty ? "Bağlanılıyor…" : "Onay bekleniyor";
                StatusText.Text = s.Sid == Guid.Empty ? Log.Code(s.Code) + " adresine bağlanılıyor"
                    : s.HostName + " cihazındaki kullanıcının bağlantıyı kabul etmesi bekleniyor.";
                StatusProgress.IsVisible = true;
                // The password field appears only after a Sid exists and no password has been
                // given yet.
                PasswordPanel.IsVisible = s.Sid != Guid.Empty && s.Password == null;
                EndedButtons.IsVisible = false; CancelBtn.IsVisible = true;
                StatusOrb.Background = (IBrush)this.FindResource("GcGradient")!;
                StatusIcon.Data = (Avalonia.Media.Geometry)this.FindResource("IcLan")!;
                Toolbar.IsEnabled = false;
                break;
            case ViewerState.Active:
                StatusLayer.IsVisible = false; Toolbar.IsEnabled = true;
                // Reapplied each time the state becomes Active, falling back to index 1 when
                // nothing is selected.
                s.SetQuality(QualityBox.SelectedIndex >= 0 ? QualityBox.SelectedIndex : 1);
                _clipTimer.Start(); _statTimer.Start();
                Screen.Focus();
                break;
            case ViewerState.Ended:
                _clipTimer.Stop(); _statTimer.Stop();
                StatusLayer.IsVisible = true; Toolbar.IsEnabled = false; ElevLayer.IsVisible = false;
                bool userClosed = s.EndReason == "closed";
                StatusTitle.Text = userClosed ? "Oturum sona erdi" : "Bağlantı kurulamadı";
                // After a session has started, "offline" also reads as ended: "offline" with
                // StartedAt set shows "Oturum sona erdi", without it "Bağlantı kurulamadı".
                if (s.StartedAt != default) StatusTitle.Text = s.EndReason is "closed" or "offline" ? "Oturum sona erdi" : StatusTitle.Text;
                StatusText.Text = AppCore.Reason(s.EndReason);
                StatusProgress.IsVisible = false;
                // These reasons offer a password retry from the ended screen.
                PasswordPanel.IsVisible = s.EndReason is "badpass" or "rejected" or "timeout";
                EndedButtons.IsVisible = true; CancelBtn.IsVisible = false;
                StatusOrb.Background = (IBrush)this.FindResource(userClosed ? "GcGradient" : "GcDanger")!;
                StatusIcon.Data = (Avalonia.Media.Geometry)this.FindResource(userClosed ? "IcCheck" : "IcAlert")!;
                break;
        }
    }

    private void UpdateInfo()
    {
        var s = _s;
        HostTitle.Text = s.HostName;
        bool mac = s.Platform == "macOS";
        PlatformIcon.Data = (Avalonia.Media.Geometry)this.FindResource(mac ? "IcApple" : "IcWindows")!;
        bool localMac = OperatingSystem.IsMacOS();
        ElevChip.IsVisible = s.Elevated;
        ViewOnlyChip.IsVisible = !s.InputAllowed;
        ElevBtn.IsVisible = !mac; CadBtn.IsVisible = !mac;            // UAC: yalnız Windows
        // Shown only when the host platform is known and differs from the local one, for example a
        // Windows viewer on a macOS host.
        SwapBtn.IsVisible = mac != localMac && s.Platform != null;    // çapraz platform → tuş eşleme
        // Tag marks the first showing; the swap is checked once, and later user choices are kept.
        if (SwapBtn.IsVisible && SwapBtn.Tag == null) { SwapBtn.Tag = true; SwapBtn.IsChecked = true; }
        _suppressCombo = true;
        MonitorBox.ItemsSource = s.Monitors;
        // Picks the monitor whose Index matches the session's current monitor, or none.
        MonitorBox.SelectedItem = s.Monitors.FirstOrDefault(m => m.Index == s.Monitor);
        MonitorBox.IsVisible = s.Monitors.Count > 1;
        _suppressCombo = false;

        // The warning disappears once the session is elevated.
        SecureBar.IsVisible = s.SecureDesktop && !s.Elevated;
        SecureText.Text = s.DesktopName.Equals("Winlogon", StringComparison.OrdinalIgnoreCase)
            ? "Uzak cihazda güvenli masaüstü açık (UAC yetki penceresi veya kilit ekranı). Görmek ve yönetici şifresini yazmak için yetki isteyin."
            : "Uzak cihazda farklı bir masaüstü etkin (" + s.DesktopName + "). Görmek için yetki isteyin.";
    }

    private void UpdateStats()
    {
        // Byte delta over the roughly one-second tick: 120,000 bytes gives 960 kbit/s; 250,000
        // bytes gives 2000, shown as "2.0 Mbit/s". Exactly 1000 stays in kbit/s.
        long kbps = (_s.BytesIn - _lastBytes) * 8 / 1000;
        _lastBytes = _s.BytesIn;
        // Overwrites the code-only text UpdateState set, adding elapsed time since StartedAt and
        // the rate.
        HostSub.Text = $"{Log.Code(_s.Code)} · {DateTime.Now - _s.StartedAt:hh\\:mm\\:ss} · {(kbps > 1000 ? $"{kbps / 1000.0:0.0} Mbit/s" : $"{kbps} kbit/s")}";
    }

    // ===== Yetki yükseltme paneli =====
    private void OpenElevation()
    {
        // An elevated session needs no panel; only a toast is shown.
        if (_s.Elevated) { ShowToast("Oturum zaten yönetici modunda", true); return; }
        ElevStatus.IsVisible = false; ElevSendBtn.IsEnabled = true; ElevPass.Text = "";
        ElevLayer.IsVisible = true;
        // Keys are released because the panel now takes keyboard input.
        Screen.ReleaseKeys();
    }
    private void CloseElevation() { ElevLayer.IsVisible = false; ElevPass.Text = ""; Screen.Focus(); }
    private void SendElevation()
    {
        // Only one elevation request may be outstanding; the flag is cleared by ElevationResult,
        // by that request's own 90-second timeout, or never if the window closes first.
        if (_elevPending) return;
        if (ModeCred.IsChecked == true)
        {
            // Credential mode needs both user name and password; the domain is optional and
            // trimmed.
            if (string.IsNullOrWhiteSpace(ElevUser.Text) || string.IsNullOrEmpty(ElevPass.Text))
            {
                ElevStatus.Text = "Kullanıcı adı ve şifre girin";
                ElevStatus.Foreground = (IBrush)this.FindResource("GcDanger")!;
                ElevStatus.IsVisible = true; return;
            }
            _s.RequestElevation("cred", ElevUser.Text.Trim(), ElevDomain.Text?.Trim(), ElevPass.Text);
            ElevStatus.Text = "Kimlik bilgileri uzak cihazda doğrulanıyor…";
        }
        else
        {
            _s.RequestElevation("ask", null, null, null);
            ElevStatus.Text = "Uzak kullanıcının onayı bekleniyor…";
        }
        // The password is cleared from the box as soon as it has been sent.
        _elevPending = true; ElevPass.Text = "";
        ElevStatus.Foreground = (IBrush)this.FindResource("GcDim")!;
        ElevStatus.IsVisible = true;
        ElevSendBtn.IsEnabled = false;
        // Yanıt gelmezse paneli açık bırak ama talebi bitir.
        var req = ++_elevReq;
        // The delay finishes off the UI thread, so the check is posted back. With requests 1 and
        // 2, request 1's timeout sees _elevReq at 2 and does nothing.
        System.Threading.Tasks.Task.Delay(90_000).ContinueWith(_ => Dispatcher.UIThread.Post(() => {
            if (_elevPending && req == _elevReq) { _elevPending = false; ElevSendBtn.IsEnabled = true;
                ElevStatus.Text = "Yanıt alınamadı, tekrar deneyin"; }
        }));
    }

    // ===== Bildirim / tam ekran =====
    private void ShowToast(string msg, bool ok)
    {
        ToastText.Text = msg;
        ToastIcon.Data = (Avalonia.Media.Geometry)this.FindResource(ok ? "IcCheck" : "IcAlert")!;
        ToastIcon.Foreground = new SolidColorBrush(Color.Parse(ok ? "#5BE3A1" : "#FFB4B6"));
        Toast.IsVisible = true;
        // Stop then Start restarts the 4 s countdown, so each new toast gets its full time.
        _toastTimer.Stop(); _toastTimer.Start();
    }
    /// <summary>
    /// Shared by F11 and FullBtn; any state other than FullScreen, including Maximized, goes to
    /// FullScreen, and leaving it returns Normal.
    /// </summary>
    private void ToggleFull() =>
        WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
}
