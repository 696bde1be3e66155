using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SoltaTia.Views;

namespace SoltaTia;

public partial class App : Application
{
    private MainWindow? _main;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            AppCore.Start();
            desktop.MainWindow = _main = new MainWindow();
            _main.Show();
        }
        base.OnFrameworkInitializationCompleted();
    }

    // Tray: clicking the icon or "Aç" brings the (hidden) main window back; "Çıkış" ends the process.
    private void Open_Click(object? sender, EventArgs e)
    {
        _main?.Show();
        _main?.Activate();
    }

    private void Exit_Click(object? sender, EventArgs e)
        => (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
}
