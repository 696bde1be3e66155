/*
 * Shows an incoming request with permission checkboxes preset from settings, and settles it by
 * accepting, rejecting, cancelling or a one-second countdown timer. Every path ends in Close, and
 * the Closed handler stops the timer and sends a reject unless _answered was set first.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SoltaTia.Core;
using SoltaTia.Remote;

namespace SoltaTia.Views;

public partial class IncomingWindow : Window
{
    private readonly IncomingRequest _r;
    private bool _answered;

    /// <summary>
    /// Passes an empty Sid, which the Closed handler checks so that no reject is sent.
    /// </summary>
    public IncomingWindow() : this(new IncomingRequest(Guid.Empty, "000000000", "Önizleme", null, "Windows"))
    {
    }

    public IncomingWindow(IncomingRequest r)
    {
        _r = r;
        InitializeComponent();

        FromName.Text = string.IsNullOrWhiteSpace(r.FromName) ? Log.Code(r.FromCode) : r.FromName;
        FromCode.Text = "SoltaTia adresi: " + Log.Code(r.FromCode);
        FromEmail.Text = r.FromEmail == null ? "Hesap: (giriş yapılmamış)" : "Hesap: " + r.FromEmail;
        if (r.FromPlatform == "macOS" && this.TryFindResource("IcApple", out var g) && g is Avalonia.Media.Geometry g2)
            PlatformIcon.Data = g2;
        AllowInput.IsChecked = AppCore.Settings.AllowInputByDefault;
        AllowClipboard.IsChecked = AppCore.Settings.AllowClipboardByDefault;

        AcceptBtn.Click += (_, _) =>
        {
            // This is set before Close because Close raises Closed, which would otherwise also
            // reject.
            _answered = true;
            AppCore.Accept(_r, AllowInput.IsChecked == true, AllowClipboard.IsChecked == true);
            Close();
        };
        RejectBtn.Click += (_, _) => Close();
        Closed += (_, _) =>
        {
            _timer.Stop();
            // The reject button, a closed window and the timeout all reject here.
            if (!_answered && _r.Sid != Guid.Empty) AppCore.Reject(_r, "rejected");
        };

        _timer.Tick += (_, _) =>
        {
            _left--;
            Countdown.Text = $"{_left} sn içinde yanıt verilmezse istek reddedilir";
            // Starting from 55, the 55th tick brings _left to 0 and closes the window.
            if (_left <= 0) Close();
        };
        Countdown.Text = $"{_left} sn içinde yanıt verilmezse istek reddedilir";
        _timer.Start();
    }

    public void Cancelled()
    {
        // Marked answered so closing sends no reject.
        _answered = true;
        Close();
    }

    /// <summary>
    /// Field initializers run before the constructor body, so both fields are ready when it wires
    /// and starts the timer.
    /// </summary>
    private int _left = 55;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
}
