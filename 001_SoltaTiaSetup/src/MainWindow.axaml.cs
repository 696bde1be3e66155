using Avalonia.Controls;
using Avalonia.Input;

namespace SoltaTia.Setup;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var vm = new SetupViewModel();
        vm.CloseRequested += Close;
        DataContext = vm;

        // Sürüklenebilir özel başlık
        Root.PointerPressed += (_, e) =>
        {
            // Drag only on left press outside buttons and checkboxes, so clicks on those controls
            // still reach them.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
                e.Source is not Button && e.Source is not CheckBox)
                BeginMoveDrag(e);
        };

        Closing += (_, e) =>
        {
            // This also blocks Alt+F4 and system close requests while Busy.
            if (vm.Busy) e.Cancel = true;   // kurulum sürerken kapatma
        };
    }
}
