/*
 * Runs the real App and its windows on Avalonia's headless platform. Private fields are read by
 * reflection to reach the service and the windows the app creates. The tests check start-up behind
 * a tray icon, where the window opens on a scaled screen, the main window's bindings and the
 * single About window. Each test stops and disposes the service it started, so the fixed HTTP port
 * is free for the next test.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using FenraVan.Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FenraVan.Avalonia.Services;
using FenraVan.Avalonia.ViewModels;
using FenraVan.Avalonia.Views;
using Xunit;

namespace FenraVan.Tests;

/// <summary>
/// The app's start and its windows on Avalonia's headless platform
/// </summary>
public class WindowTests
{
    [AvaloniaFact]
    public async Task StartRunsTheServiceBehindATrayIconWithTheWindowHidden()
    {
        // The lifetime is set before Initialize and OnFrameworkInitializationCompleted, the same
        // order a normal start uses.
        var app = new App { ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime() };
        app.Initialize();
        app.OnFrameworkInitializationCompleted();
        var service = (HelperService)Field(app, "_service")!;
        try
        {
            // An answer shows that completing initialization already started the HTTP server.
            var ping = await TestSupport.SendAsync(HttpMethod.Get, "ping");
            Assert.Equal("ok", ping.GetProperty("status").GetString());
            Assert.False(((MainWindow)Field(app, "_mainWindow")!).IsVisible);
            var tray = Assert.Single(TrayIcon.GetIcons(app)!);
            Assert.Equal("QuanoDor Helper", tray.ToolTipText);

            // Open on a screen scaled by 2 puts the whole 640x800-pixel window in the bottom-right corner
            var window = (MainWindow)Field(app, "_mainWindow")!;
            var screen = window.Screens.Primary!;
            // Scaling is set to 2 only for the click and put back to 1 right after, so later tests
            // see an unscaled screen.
            typeof(Screen).GetProperty(nameof(Screen.Scaling))!.SetValue(screen, 2.0);
            ((INativeMenuItemExporterEventsImplBridge)tray.Menu!.Items[0]).RaiseClicked();
            typeof(Screen).GetProperty(nameof(Screen.Scaling))!.SetValue(screen, 1.0);
            Assert.True(window.IsVisible);
            // 650 and 810 are the window's 640 by 800 pixels plus 10 pixels, measured from the
            // working area's bottom-right corner.
            Assert.Equal(new PixelPoint(screen.WorkingArea.Right - 650, screen.WorkingArea.Bottom - 810), window.Position);
        }
        finally
        {
            service.Stop();
            service.Dispose();
        }
    }

    [AvaloniaFact]
    public async Task MainWindowShowsTheServiceAndOpensOneAboutWindow()
    {
        using var service = new HelperService();
        // Started so the notes update below is served.
        await service.StartAsync();
        var window = new MainWindow { DataContext = new MainWindowViewModel(service) };
        window.Show();
        // LastUpdate is null before any slide arrives, so the window shows "Never".
        Assert.Contains("Not installed", Texts(window));
        Assert.Contains("Never", Texts(window));

        await TestSupport.PostAsync("vba-notes-update", """{"slideNumber":1,"totalSlides":3,"role":"Presenter"}""");
        // Stopping first means no further updates arrive after the one being checked.
        service.Stop();
        // Runs the ApplyServiceInfo call that InfoChanged queued on the UI thread; without it the
        // window still shows the old values.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Presenter", Texts(window));
        Assert.DoesNotContain("Never", Texts(window));

        var about = window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "About");
        about.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var aboutWindow = (AboutWindow)Field(window, "_aboutWindow")!;
        Assert.True(aboutWindow.IsVisible);
        // Compared with a new AboutViewModel, whose version is the assembly's first three version
        // parts.
        Assert.Contains(Texts(aboutWindow), text => text.StartsWith("Version") && text.EndsWith(new AboutViewModel().Version));
        about.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A second click keeps the same About window instead of opening another.
        Assert.Same(aboutWindow, Field(window, "_aboutWindow"));
    }

    /// <summary>
    /// Reads a non-public instance field declared on the object's own runtime type.
    /// </summary>
    private static object? Field(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);

    private static string[] Texts(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Inlines?.Text ?? t.Text ?? "").ToArray();
}
