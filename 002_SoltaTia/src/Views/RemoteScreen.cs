using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SoltaTia.Remote;

namespace SoltaTia.Views;

/// <summary>
/// Draws the remote screen and forwards mouse/keyboard input to the agent.
/// Mouse is normalised to the displayed video and clamped to its bounds; the host
/// maps it to the actual primary display. Coordinates stay valid when Fit is off
/// because the control is sized to the video's aspect from the agent's frame size.
/// </summary>
public sealed class RemoteScreen : Control
{
    private ViewerSession _s = null!;
    private int _invalidatePending;   // coalesce to one invalidate per UI frame
    private Rect _dest;
    private readonly System.Collections.Generic.HashSet<string> _down = new();
    public bool Fit { get; set; } = true;
    public bool ShowRemoteCursor { get; set; } = true;
    public bool SwapCtrlCmd { get; set; }   // map Ctrl<->Cmd (Mac host) or Cmd<->Ctrl (Mac viewer)

    public RemoteScreen()
    {
        Focusable = true;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Arrow);
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.HighQuality);
    }

    public void Attach(ViewerSession s)
    {
        _s = s;
        s.FrameUpdated += RequestRender;
        s.CursorMoved += RequestRender;
    }

    // One invalidate per UI frame, so a busy stream never
    // starves other controls.
    private void RequestRender()
    {
        // Only the first request since the last post queues work. Later frames are dropped until
        // the UI thread clears the flag, so many frames collapse into one invalidate.
        if (Interlocked.Exchange(ref _invalidatePending, 1) == 1) return;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before invalidating, so a frame that arrives during this render
            // queues a new pass.
            _invalidatePending = 0;
            if (!Fit && _s?.FrameSize is { Width: > 0 } fs)
            {
                // At native size, frame pixels are divided by render scaling so one video pixel
                // maps to one device pixel. For example, 2560x1440 at scaling 2.0 gives a 1280x720
                // control.
                var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
                var desired = new Size(fs.Width / scale, fs.Height / scale);
                // The size is assigned only when it differs, so an unchanged frame size triggers
                // no layout pass.
                if (Width != desired.Width || Height != desired.Height) { Width = desired.Width; Height = desired.Height; }
            }
            InvalidateVisual();
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// NaN width and height hand sizing back to the layout, which lets the control stretch.
    /// </summary>
    public void SetFit(bool fit) { Fit = fit; if (fit) { Width = double.NaN; Height = double.NaN; } RequestRender(); }

    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(new SolidColorBrush(Color.Parse("#E7EBF3")), new Rect(Bounds.Size));
        var bmp = _s?.Frame;
        if (bmp is null) return;

        var src = new Rect(0, 0, bmp.PixelSize.Width, bmp.PixelSize.Height);
        // Fit takes the smaller ratio to letterbox. For example, 1600x900 in 800x600 gives
        // min(0.5, 0.667) = 0.5, so the video is 800x450 centred at y = 75.
        double scale = Fit ? Math.Min(Bounds.Width / src.Width, Bounds.Height / src.Height) : Bounds.Width / src.Width;
        // A zero-sized control or frame gives NaN or 0 here. Returning early leaves _dest from the
        // last good render.
        if (double.IsNaN(scale) || scale <= 0) return;
        var dsize = new Size(src.Width * scale, src.Height * scale);
        _dest = new Rect((Bounds.Width - dsize.Width) / 2, (Bounds.Height - dsize.Height) / 2, dsize.Width, dsize.Height);
        ctx.DrawImage(bmp, src, _dest);

        if (ShowRemoteCursor && _s.Cursor.Visible)
        {
            // Cursor X and Y are fractions of the remote screen, so they scale with the drawn
            // video rect.
            double cx = _dest.X + _s.Cursor.X * _dest.Width;
            double cy = _dest.Y + _s.Cursor.Y * _dest.Height;
            // The 64x64 image is drawn at 26x26, offset slightly from the remote point.
            ctx.DrawImage(CursorBmp, new Rect(0, 0, 64, 64), new Rect(cx - 4, cy - 3, 26, 26));
        }
    }

    // A cursor shape the viewer renders by drawing it where the remote cursor is.
    private static readonly Bitmap CursorBmp =
        new(Avalonia.Platform.AssetLoader.Open(new Uri("avares://SoltaTia/Assets/cursor.png")));

    // Normalise to the displayed video and clamp; the host maps to the actual display.
    private (double X, double Y)? Norm(Avalonia.Point p)
    {
        // Before the first frame is drawn, _dest is empty and pointer input is dropped.
        if (_dest.Width <= 0) return null;
        // Clamping to 0..1 keeps a captured drag outside the video pinned to its edge.
        return (Math.Clamp((p.X - _dest.X) / _dest.Width, 0, 1), Math.Clamp((p.Y - _dest.Y) / _dest.Height, 0, 1));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (Norm(e.GetPosition(this)) is var (x, y)) _s?.Move(x, y);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        var pt = e.GetCurrentPoint(this);
        // Capture keeps delivering move and release events after the pointer leaves the control.
        e.Pointer.Capture(this);
        if (Norm(pt.Position) is var (x, y)) _s?.Button(x, y, Btn(pt.Properties.PointerUpdateKind), true);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var pt = e.GetCurrentPoint(this);
        if (Norm(pt.Position) is var (x, y)) _s?.Button(x, y, Btn(pt.Properties.PointerUpdateKind), false);
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Button codes are 0 for left, 1 for right and 2 for middle. Any other kind is sent as 0.
    /// </summary>
    private static int Btn(PointerUpdateKind k) => k switch
    {
        PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => 1,
        PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => 2,
        _ => 0
    };

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // One wheel notch is 1.0, sent as 120. Fractions are truncated toward zero.
        _s?.Wheel((int)(e.Delta.X * 120), (int)(e.Delta.Y * 120));
        e.Handled = true;
    }

    private string Map(string k) => SwapCtrlCmd ? k switch
    {
        "ControlLeft" => "MetaLeft", "ControlRight" => "MetaRight",
        "MetaLeft" => "ControlLeft", "MetaRight" => "ControlRight",
        _ => k
    } : k;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Keys with no physical code are not forwarded and go to normal handling.
        if (e.PhysicalKey == PhysicalKey.None) { base.OnKeyDown(e); return; }
        // The mapped name is stored, so ReleaseKeys sends the same name the press sent. The set
        // ignores auto-repeat duplicates.
        var k = Map(e.PhysicalKey.ToString()); _down.Add(k);
        _s?.Key(k, true); e.Handled = true;
    }
    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.PhysicalKey == PhysicalKey.None) { base.OnKeyUp(e); return; }
        var k = Map(e.PhysicalKey.ToString()); _down.Remove(k);
        _s?.Key(k, false); e.Handled = true;
    }
    protected override void OnLostFocus(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        ReleaseKeys();      // a key held during focus loss would stick on the remote PC
    }

    /// <summary>Releases every held key (called when focus is lost or the session ends).</summary>
    public void ReleaseKeys()
    {
        foreach (var k in _down) _s?.Key(k, false);
        _down.Clear();
    }
}
