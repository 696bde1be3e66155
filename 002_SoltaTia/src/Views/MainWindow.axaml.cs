/*
 * Gives the main window a shared, static panel template that builds wrap panels.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace SoltaTia.Views
{
    public partial class MainWindow : Avalonia.Controls.Window
    {
        /// <summary>
        /// Each call to the lambda creates a new WrapPanel, so no panel instance is shared.
        /// </summary>
        public static readonly ITemplate<Panel?> ItemsWrapPanelTemplate =
            new FuncTemplate<Panel?>(() => new WrapPanel());
    }
}
