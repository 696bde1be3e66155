/*
 * Shows a floating card for a hosted session with the viewer's identity, the elapsed time and
 * permission toggles, and lets the host end the session. The constructor wires every control
 * straight to the session. Each toggle passes its own new value plus the other flag read back from
 * the session, so changing one keeps the other. When the window opens, it moves to the
 * bottom-right corner of the screen.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using SoltaTia.Remote;

namespace SoltaTia.Views;

public partial class HostBanner : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly HostSession _h;

    public HostBanner() { InitializeComponent(); }

    public HostBanner(HostSession h)
    {
        _h = h;
        InitializeComponent();
        ViewerName.Text = string.IsNullOrWhiteSpace(h.ViewerName) ? Core.Log.Code(h.ViewerCode) : h.ViewerName;
        ViewerCode.Text = Core.Log.Code(h.ViewerCode) + (h.ViewerEmail is null ? "" : " · " + h.ViewerEmail);

        AllowInput.IsChecked = h.AllowInput;
        AllowClipboard.IsChecked = h.AllowClipboard;
        AllowInput.IsCheckedChanged += (_, _) => h.SetPermissions(AllowInput.IsChecked == true, h.AllowClipboard);
        AllowClipboard.IsCheckedChanged += (_, _) => h.SetPermissions(h.AllowInput, AllowClipboard.IsChecked == true);
        EndBtn.Click += (_, _) => AppCore.EndHost(h, "closed");
        // Avalonia controls must be updated on the UI thread, so the session's Changed callback is
        // posted there.
        h.Changed += () => Dispatcher.UIThread.Post(() => ElevChip.IsVisible = h.Elevated);
        _timer.Tick += (_, _) => Elapsed.Text = (DateTime.Now - h.StartedAt).ToString(@"hh\:mm\:ss");
        _timer.Start();
        // Stopping the timer on close ends the one-second updates.
        Closed += (_, _) => _timer.Stop();

        // Kartın boş bir yerinden sürükle.
        Root.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
                e.Source is not Button && e.Source is not ToggleSwitch)
                BeginMoveDrag(e);
        };
        // Placement waits until the window has opened, when Bounds holds its laid-out size.
        Opened += (_, _) => PlaceBottomRight();
    }

    private void PlaceBottomRight()
    {
        var scr = Screens.Primary ?? Screens.All.FirstOrDefault();
        if (scr is null) return;
        var wa = scr.WorkingArea;
        // Bounds is in device-independent units, so scaling converts it to pixels. For example,
        // 300x100 at scaling 1.5 gives 450x150, set 8 pixels inside the working area's edges.
        var size = PixelSize.FromSize(Bounds.Size, scr.Scaling);
        Position = new PixelPoint(wa.Right - size.Width - 8, wa.Bottom - size.Height - 8);
    }
}
