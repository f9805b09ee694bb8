/*
 * Code-behind for the main window: it keeps the add-in button's style class in step with the view
 * model's installed flag. Outside Windows it asks for confirmation before an install. It keeps at
 * most one About window open, and it shuts down the desktop app on Quit. Handlers are attached
 * whenever the DataContext becomes a MainWindowViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using FenraVan.Avalonia.ViewModels;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace FenraVan.Avalonia.Views;

public partial class MainWindow : Window
{
    private AboutWindow? _aboutWindow;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.PropertyChanged += OnViewModelPropertyChanged;
            // PropertyChanged only reports later changes, so the current state is applied right
            // away.
            UpdateAddinButtonClass(vm.IsAddinInstalled);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.IsAddinInstalled))
        {
            var vm = sender as MainWindowViewModel;
            if (vm != null)
            {
                UpdateAddinButtonClass(vm.IsAddinInstalled);
            }
        }
    }

    private void UpdateAddinButtonClass(bool isInstalled)
    {
        // Both classes are removed before one is added, so exactly one remains; the markup starts
        // with FluentInstall.
        AddinButton.Classes.Remove("FluentInstall");
        AddinButton.Classes.Remove("FluentUninstall");
        AddinButton.Classes.Add(isInstalled ? "FluentUninstall" : "FluentInstall");
    }

    private async void OnToggleAddinClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // For install on non-Windows, need confirmation
        if (!OperatingSystem.IsWindows() && !vm.IsAddinInstalled)
        {
            // If the dialog is declined, the method returns and the add-in stays uninstalled.
            bool confirmed = await ShowInstallConfirmationAsync();
            if (!confirmed)
            {
                return;
            }
        }

        await vm.ToggleAddinAsync();
    }

    private async Task<bool> ShowInstallConfirmationAsync()
    {
        var confirmWindow = new InstallConfirmWindow();
        return await confirmWindow.ShowDialog<bool>(this);
    }

    private void OnAboutClick(object? sender, RoutedEventArgs e)
    {
        // The field is cleared on Closed, so a closed window is never reused and the next click
        // builds a new one.
        if (_aboutWindow == null)
        {
            _aboutWindow = new AboutWindow
            {
                DataContext = DataContext
            };
            _aboutWindow.Closed += (s, args) => _aboutWindow = null;
        }

        _aboutWindow.Show();
        // Activate brings a window that is already open to the front.
        _aboutWindow.Activate();
    }

    private void OnQuitClick(object? sender, RoutedEventArgs e)
    {
        // Shutdown runs only under the classic desktop lifetime; under any other lifetime, Quit
        // does nothing.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }
}
