namespace SoltaTia.Views;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using SoltaTia.ViewModels;

/// <summary>The main window hosts the view-model for the lifetime of the process.
/// Closing the window only hides it.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        this.Vm = new MainViewModel();
        this.DataContext = this.Vm;

        this.Closing += (_, e) =>
        {
            // Cancelling the close keeps the window and its view-model alive; the window is hidden
            // and can be shown again later.
            e.Cancel = true;
            this.Hide();
        };

        // Refresh the recent list every time the window is activated.
        this.Activated += (_, _) => this.Vm.LoadRecents();
    }

    /// <summary>Gets the view-model bound to this window.</summary>
    public MainViewModel Vm { get; }

    private void Recent_Click(object? sender, PointerReleasedEventArgs e)
    {
        // Handles only a left-button release, and a release whose source is a button itself is
        // skipped so that button's own action runs without also connecting.
        if (e.InitialPressMouseButton != MouseButton.Left || e.Source is Button)
        {
            return;
        }

        // Only the recent row itself connects; ignore clicks inside nested buttons.
        if (e.Source is Control src && src.FindAncestorOfType<Button>() is not null)
        {
            return;
        }

        // The row's Tag must hold a RecentVm; otherwise the click does nothing.
        if (sender is Border border && border.Tag is RecentVm recent)
        {
            this.Vm.ConnectTo(recent.Code);
        }
    }

    private void Overlay_Pressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a press directly on the dimmed background closes the overlay; presses inside the
        // overlay content have a different source.
        if (e.Source == sender)
        {
            this.Vm.CloseOverlayCommand.Execute(null);
        }
    }

    private void Address_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            this.Vm.ConnectCommand.Execute(null);
        }
    }

    // Enter in the login password box submits the login.
    private void LoginPassword_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            this.Vm.LoginCommand.Execute(null);
        }
    }
}
