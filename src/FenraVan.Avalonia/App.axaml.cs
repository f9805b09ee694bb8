/*
 * Runs the app from the tray. On startup it creates the helper service, a view model over it and a
 * main window that stays hidden. It then registers a tray icon whose click or Open item shows that
 * window near the tray, and starts the service. The window, service and tray icon are kept in
 * fields so the tray handlers can reach them later. Because shutdown is switched to explicit,
 * closing the window does not end the app. Quit stops the service, disposes it, and then shuts
 * down.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using FenraVan.Avalonia.Services;
using FenraVan.Avalonia.ViewModels;
using FenraVan.Avalonia.Views;

namespace FenraVan.Avalonia;

public class App : Application
{
    private HelperService? _service;
    private MainWindow? _mainWindow;
    private TrayIcon? _trayIcon;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a service, window and tray icon; under any other
        // lifetime none of the fields are set.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Create helper service
            _service = new HelperService();
            var viewModel = new MainWindowViewModel(_service);

            // Create main window (hidden initially)
            _mainWindow = new MainWindow { DataContext = viewModel };

            // Setup tray icon
            SetupTrayIcon(viewModel);

            // Start helper service
            _service.StartAsync();

            // Prevent app from closing when window closes
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Apply window icon on macOS
            if (OperatingSystem.IsMacOS())
            {
                // The macOS window icon comes from the embedded icon.png; if that resource is
                // absent, the windows keep their default icon.
                var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FenraVan.Avalonia.Assets.icon.png");
                if (iconStream != null)
                {
                    var icon = new WindowIcon(iconStream);
                    foreach (var w in desktop.Windows)
                        w.Icon = icon;
                    // Set directly as well, so the hidden main window gets the icon whether or not
                    // it is listed in desktop.Windows.
                    _mainWindow.Icon = icon;
                }
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void SetupTrayIcon(MainWindowViewModel viewModel)
    {
        // The icon is visible at once, and its image comes from the fallback order in
        // GetIconStream.
        _trayIcon = new TrayIcon
        {
            Icon = new WindowIcon(GetIconStream()),
            ToolTipText = "QuanoDor Helper",
            IsVisible = true
        };

        // Create menu
        var menu = new NativeMenu();

        var openItem = new NativeMenuItem("Open");
        openItem.Click += (s, e) => ShowMainWindow();
        menu.Add(openItem);

        menu.Add(new NativeMenuItemSeparator());

        var quitItem = new NativeMenuItem("Quit");
        quitItem.Click += (s, e) => Quit();
        menu.Add(quitItem);

        _trayIcon.Menu = menu;

        // A plain click on the tray icon does the same as the Open menu item.
        _trayIcon.Clicked += (s, e) => ShowMainWindow();

        // Store reference
        TrayIcon.SetIcons(this, new TrayIcons { _trayIcon });
    }

    private void ShowMainWindow()
    {
        // The window is null only when no desktop lifetime was found at startup.
        if (_mainWindow == null) return;

        _mainWindow.Show();
        _mainWindow.Activate();

        // Position window near tray
        PositionWindowNearTray(_mainWindow);
    }

    /// <summary>
    /// Places the window 10 units in from the right and from the top (macOS) or bottom (elsewhere)
    /// of the primary screen's working area. For example, a working area with Right 1920 and Bottom
    /// 1040 and a 400x300 window give x = 1920 - 400 - 10 = 1510 and y = 1040 - 300 - 10 = 730 on
    /// Windows or Linux. At a scaling of 2 the same window is 800x600 pixels.
    /// </summary>
    private void PositionWindowNearTray(Window window)
    {
        var screen = window.Screens.Primary;
        // With no primary screen, the window stays wherever Show placed it.
        if (screen == null) return;

        var workArea = screen.WorkingArea;
        // The working area is in pixels and the window's size in device-independent units
        var windowWidth = window.Width * screen.Scaling;
        var windowHeight = window.Height * screen.Scaling;

        double x, y;

        if (OperatingSystem.IsMacOS())
        {
            // macOS: tray is in TOP-RIGHT
            x = workArea.Right - windowWidth - 10;
            y = workArea.Y + 10;
        }
        else
        {
            // Windows/Linux: tray is in BOTTOM-RIGHT
            x = workArea.Right - windowWidth - 10;
            y = workArea.Bottom - windowHeight - 10;
        }

        // The cast truncates fractional coordinates toward zero.
        window.Position = new PixelPoint((int)x, (int)y);
    }

    private void Quit()
    {
        // Force shutdown of the helper service
        _service?.Stop();
        _service?.Dispose();

        // Exit the application cleanly
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    /// <summary>
    /// Returns the first image found: the embedded tray.png, then the embedded icon.png, then
    /// icon.png from the avares application assets.
    /// </summary>
    private Stream GetIconStream()
    {
        // Try embedded tray icon first
        var assembly = Assembly.GetExecutingAssembly();
        var stream = assembly.GetManifestResourceStream("FenraVan.Avalonia.Assets.tray.png");
        if (stream != null) return stream;

        // Fall back to main icon
        stream = assembly.GetManifestResourceStream("FenraVan.Avalonia.Assets.icon.png");
        if (stream != null) return stream;

        // Last resort: load from application assets
        return AssetLoader.Open(new Uri($"avares://{assembly.GetName().Name}/Assets/icon.png"));
    }
}
