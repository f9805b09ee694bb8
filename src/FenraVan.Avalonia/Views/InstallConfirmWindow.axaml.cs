/*
 * Code-behind for the confirmation dialog; the markup wires its two click handlers by name, and
 * each closes the window with a bool result for the ShowDialog caller.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace FenraVan.Avalonia.Views
{
    public partial class InstallConfirmWindow : Window
    {
        public InstallConfirmWindow()
        {
            InitializeComponent();
        }

        private void OnContinueClick(object? sender, RoutedEventArgs e)
        {
            Close(true);
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }
    }
}
