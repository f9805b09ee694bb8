/*
 * Entry point that configures Avalonia for App with platform detection, the Inter font and trace
 * logging at Warning and above, then runs it under the classic desktop lifetime.
 */
using System;
using Avalonia;
using Avalonia.Logging;
using FenraVan.Shared;

namespace FenraVan.Avalonia;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
