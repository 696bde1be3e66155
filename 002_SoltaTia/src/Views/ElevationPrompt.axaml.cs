/*
 * Asks the local user to approve a remote viewer's elevation request and reports the answer to the
 * host session.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SoltaTia.Core;
using SoltaTia.Remote;

namespace SoltaTia.Views;

/// <summary>Uzak kullanıcı yönetici yetkisi istedi — kullanıcının açık onayı gerekir.
/// Kapatılırsa/iptal edilirse red sayılır.</summary>
public partial class ElevationPrompt : Window
{
    public ElevationPrompt() => InitializeComponent();

    public ElevationPrompt(HostSession h)
    {
        InitializeComponent();
        var answered = false;
        Who.Text = (string.IsNullOrWhiteSpace(h.ViewerName) ? "" : h.ViewerName + " · ") + Log.Code(h.ViewerCode);
        // Setting answered before Close stops the Closed handler from also denying.
        AllowBtn.Click += async (_, _) => { answered = true; Close(); await h.ApproveElevationAsync(); };
        DenyBtn.Click += (_, _) => Close();
        // Any close without Allow, whether by Deny or the window's own close button, counts as a
        // denial.
        Closed += (_, _) => { if (!answered) h.DenyElevation(); };
    }
}
