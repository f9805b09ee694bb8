using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using FenraVan.Shared;
using Microsoft.Win32;

namespace FenraVan.Avalonia.Services;

/// <summary>
/// Joins the add-in's HTTP updates, the iPad clients and PowerPoint, and installs the add-in
/// </summary>
public class HelperService : IDisposable
{
    private const string AddinFileName = "QuanoDor.ppam";

    private readonly WebServer _webServer = new();
    private readonly NetworkService _networkService = new();
    private PresentationState? _currentState;
    private bool _disposed;

    /// <summary>
    /// Name of this device, as Bonjour announces it
    /// </summary>
    public string DeviceName => Environment.MachineName;

    /// <summary>
    /// This machine's IPv4 address
    /// </summary>
    public string IpAddress { get; } = GetLocalIPv4Address();

    /// <summary>
    /// Role last reported by the add-in
    /// </summary>
    public string DeviceRole { get; private set; } = "None";

    /// <summary>
    /// Local time of the last slide update, null before the first
    /// </summary>
    public DateTime? LastUpdate { get; private set; }

    /// <summary>
    /// Event fired when the role or the last update changes
    /// </summary>
    public event Action? InfoChanged;

    /// <summary>
    /// Whether the add-in file is where PowerPoint loads it at start
    /// </summary>
    public bool IsAddinInstalled => File.Exists(AddinPath);

    public HelperService()
    {
        _webServer.VBAUpdate += OnVBAUpdateAsync;
        _webServer.VBAStateUpdate += OnVBAStateUpdate;
        _networkService.NewConnection += OnNewConnectionAsync;
        _networkService.SlideCommandReceived += OnSlideCommandAsync;
    }

    /// <summary>
    /// Start the HTTP server, the TCP listener and Bonjour
    /// </summary>
    public async Task StartAsync()
    {
        await _webServer.StartAsync();
        await _networkService.StartAsync();
    }

    /// <summary>
    /// Stop the HTTP server, the TCP listener and Bonjour
    /// </summary>
    public void Stop()
    {
        _webServer.Stop();
        _networkService.Stop();
    }

    private async Task OnVBAUpdateAsync(int slideNumber, int totalSlides, string notesHTML, string presentationName,
        string role, string currentSlideImagePath, string nextSlideImagePath)
    {
        var state = new PresentationState
        {
            CurrentSlide = slideNumber,
            TotalSlides = totalSlides,
            CurrentSlideImage = _webServer.ImageFileToBase64(currentSlideImagePath),
            NextSlideImage = _webServer.ImageFileToBase64(nextSlideImagePath),
            NotesHTML = notesHTML,
            PresentationName = presentationName,
            Role = role
        };
        _webServer.CleanupImageFiles(new[] { currentSlideImagePath, nextSlideImagePath });

        _currentState = state;
        DeviceRole = role;
        LastUpdate = DateTime.Now;
        InfoChanged?.Invoke();

        await _networkService.BroadcastAsync(new NetworkMessage.PresentationUpdate(state));
    }

    private void OnVBAStateUpdate(bool isActive, string role)
    {
        DeviceRole = role;
        InfoChanged?.Invoke();
        if (isActive) return;

        // An empty state makes the clients clear their displays
        _currentState = null;
        _ = _networkService.BroadcastAsync(new NetworkMessage.PresentationUpdate(
            new PresentationState { CurrentSlide = 0, TotalSlides = 0, Role = role }));
    }

    private async Task OnNewConnectionAsync()
    {
        var state = _currentState;
        if (state != null)
        {
            await _networkService.BroadcastAsync(new NetworkMessage.PresentationUpdate(state));
        }
    }

    private async Task OnSlideCommandAsync(SlideCommandAction action)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                RunPowerPointCommand(action);
            }
            else
            {
                await RunAppleScriptAsync(GetAppleScript(action));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"   ❌ Slide command {action} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Carry out a slide command through PowerPoint's COM automation
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void RunPowerPointCommand(SlideCommandAction action)
    {
        dynamic powerPoint = Activator.CreateInstance(Type.GetTypeFromProgID("PowerPoint.Application", true)!)!;
        dynamic view = powerPoint.SlideShowWindows.Item(1).View;
        switch (action)
        {
            case SlideCommandAction.Next: view.Next(); break;
            case SlideCommandAction.Previous: view.Previous(); break;
            case SlideCommandAction.First: view.First(); break;
            case SlideCommandAction.Last: view.Last(); break;
            case SlideCommandAction.BlackScreen: view.State = 3; break; // ppSlideShowBlackScreen
            case SlideCommandAction.NormalScreen: view.State = 1; break; // ppSlideShowRunning
        }
    }

    /// <summary>
    /// AppleScript that carries out a slide command in PowerPoint
    /// </summary>
    private static string GetAppleScript(SlideCommandAction action)
    {
        const string view = "slide show view of slide show window 1";
        var command = action switch
        {
            SlideCommandAction.Next => $"go to next slide {view}",
            SlideCommandAction.Previous => $"go to previous slide {view}",
            SlideCommandAction.First => $"go to first slide {view}",
            SlideCommandAction.Last => $"go to last slide {view}",
            SlideCommandAction.BlackScreen => $"set slide state of {view} to slide show state black screen",
            _ => $"set slide state of {view} to slide show state running"
        };
        return $"tell application \"Microsoft PowerPoint\" to {command}";
    }

    /// <summary>
    /// Run an AppleScript with osascript; a non-zero exit throws with osascript's error text
    /// </summary>
    private static async Task RunAppleScriptAsync(string script)
    {
        var startInfo = new ProcessStartInfo("osascript") { RedirectStandardError = true };
        startInfo.ArgumentList.Add("-e");
        startInfo.ArgumentList.Add(script);

        using var process = Process.Start(startInfo)!;
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        if (process.ExitCode != 0)
            throw new InvalidOperationException(error.Trim());
    }

    /// <summary>
    /// Path of the add-in file where PowerPoint loads it at start
    /// </summary>
    private static string AddinPath => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "AddIns", AddinFileName)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Group Containers",
            "UBF8T346G9.Office", "User Content.localized", "Startup.localized", "PowerPoint", AddinFileName);

    private const string AddinRegistryKey = @"Software\Microsoft\Office\16.0\PowerPoint\AddIns\QuanoDor";

    /// <summary>
    /// Install the add-in where PowerPoint loads it at start
    /// </summary>
    public async Task InstallAddinAsync()
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AddinPath)!);
            WriteAddinFile(AddinPath);
            using var key = Registry.CurrentUser.CreateSubKey(AddinRegistryKey);
            key.SetValue("Path", AddinPath);
            key.SetValue("AutoLoad", 1);
            return;
        }

        var tempFile = Path.GetTempFileName();
        try
        {
            WriteAddinFile(tempFile);
            await RunShellAsAdministratorAsync(
                $"mkdir -p '{Path.GetDirectoryName(AddinPath)}' && cp '{tempFile}' '{AddinPath}'");
        }
        finally
        {
            File.Delete(tempFile);
        }
    }

    /// <summary>
    /// Remove the add-in from where PowerPoint loads it at start
    /// </summary>
    public async Task UninstallAddinAsync()
    {
        if (OperatingSystem.IsWindows())
        {
            File.Delete(AddinPath);
            Registry.CurrentUser.DeleteSubKeyTree(AddinRegistryKey, false);
            return;
        }

        await RunShellAsAdministratorAsync($"rm -f '{AddinPath}'");
    }

    private static void WriteAddinFile(string path)
    {
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream($"FenraVan.Avalonia.Assets.{AddinFileName}")!;
        using var file = File.Create(path);
        resource.CopyTo(file);
    }

    /// <summary>
    /// Run a shell command with administrator privileges; macOS asks for the password
    /// </summary>
    private static Task RunShellAsAdministratorAsync(string command) =>
        RunAppleScriptAsync($"do shell script \"{command}\" with administrator privileges");

    private static string GetLocalIPv4Address()
    {
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
        return (address ?? IPAddress.Loopback).ToString();
    }

    /// <summary>
    /// Dispose of resources
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _webServer.Dispose();
        _networkService.Dispose();
    }
}
