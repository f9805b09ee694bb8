/*
 * Mirrors the helper service for the main window and drives the add-in install toggle. The device
 * name, address, role and last-update time are copied into notifying properties, and copied again
 * on the UI thread each time the service raises InfoChanged. The add-in properties read the file
 * on disk at every get and have no backing field, so ToggleAddinAsync raises their change
 * notifications itself once an attempt ends. IsBusy, StatusMessage and ErrorMessage report that
 * attempt's progress and outcome.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using FenraVan.Avalonia.Services;

namespace FenraVan.Avalonia.ViewModels;

/// <summary>
/// Whether the add-in is installed
/// </summary>
public enum PptStatus
{
    NotInstalled,
    Installed
}

/// <summary>
/// State of the main window over the helper service
/// </summary>
public class MainWindowViewModel : AboutViewModel
{
    private readonly HelperService _service;
    private string _deviceName = string.Empty;
    private string _ipAddress = string.Empty;
    private string _deviceRole = string.Empty;
    private string _lastUpdate = string.Empty;
    private bool _isBusy;
    private string? _statusMessage;
    private string? _errorMessage;

    public MainWindowViewModel(HelperService service)
    {
        _service = service;
        // Fills the properties once at construction, so the window has values before the service
        // raises its first event.
        ApplyServiceInfo();
        // Post queues ApplyServiceInfo on the UI thread, so the bound properties change there
        // whichever thread raised InfoChanged.
        _service.InfoChanged += () => Dispatcher.UIThread.Post(ApplyServiceInfo);
    }

    public string DeviceName { get => _deviceName; private set => SetField(ref _deviceName, value); }

    public string IpAddress { get => _ipAddress; private set => SetField(ref _ipAddress, value); }

    public string DeviceRole { get => _deviceRole; private set => SetField(ref _deviceRole, value); }

    public string LastUpdate { get => _lastUpdate; private set => SetField(ref _lastUpdate, value); }

    public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }

    public string? StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }

    public string? ErrorMessage { get => _errorMessage; private set => SetField(ref _errorMessage, value); }

    /// <summary>
    /// Reads File.Exists through the service at each get, so a change to the file raises nothing by
    /// itself.
    /// </summary>
    public bool IsAddinInstalled => _service.IsAddinInstalled;

    public PptStatus AddinStatus => IsAddinInstalled ? PptStatus.Installed : PptStatus.NotInstalled;

    public string AddinStatusText => IsAddinInstalled ? "Installed" : "Not installed";

    public string AddinButtonText => IsAddinInstalled ? "Uninstall Add In" : "Install Add In";

    /// <summary>
    /// Install the add-in when it is not installed, else uninstall it
    /// </summary>
    public async Task ToggleAddinAsync()
    {
        IsBusy = true;
        try
        {
            // Whether to install or uninstall is decided from the file's state at the moment of
            // the click.
            if (IsAddinInstalled)
            {
                await _service.UninstallAddinAsync();
                StatusMessage = "Add In uninstalled";
            }
            else
            {
                await _service.InstallAddinAsync();
                StatusMessage = "Add In installed";
            }
            // A success clears the message left by an earlier failed attempt.
            ErrorMessage = null;
        }
        catch (Exception ex)
        {
            // On macOS a failed elevated command throws with osascript's error text, so that text
            // is what the window shows.
            StatusMessage = null;
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs after success and failure alike, because the file may or may not be present
            // after either outcome.
            IsBusy = false;
            OnPropertyChanged(nameof(IsAddinInstalled));
            OnPropertyChanged(nameof(AddinStatus));
            OnPropertyChanged(nameof(AddinStatusText));
            OnPropertyChanged(nameof(AddinButtonText));
        }
    }

    private void ApplyServiceInfo()
    {
        DeviceName = _service.DeviceName;
        IpAddress = _service.IpAddress;
        DeviceRole = _service.DeviceRole;
        // "T" is the current culture's long time pattern; before the first slide update the value
        // is null and the text is "Never".
        LastUpdate = _service.LastUpdate?.ToString("T") ?? "Never";
    }
}
