/*
 * Runs the add-in button end to end through the view model and a real HelperService on the
 * non-Windows branch. HOME points at a temp folder so the add-in path resolves under it, and the
 * osascript found first on PATH runs the elevated shell commands. Dispose puts HOME back and
 * removes the folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using FenraVan.Avalonia.Services;
using FenraVan.Avalonia.ViewModels;
using Xunit;

namespace FenraVan.Tests;

/// <summary>
/// The window's add-in button, through the view model and a real HelperService, with HOME in a
/// temp folder and the osascript stand-in running the elevated shell commands
/// </summary>
public class AddinTests : IDisposable
{
    /// <summary>
    /// Captured before any test changes HOME, so Dispose can restore it; a null value unsets the
    /// variable.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string _temp = Directory.CreateTempSubdirectory().FullName;

    public AddinTests()
    {
        TestSupport.UseOsascriptStub();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Directory.Delete(_temp, true);
    }

    [Fact]
    public async Task ToggleInstallsThenRemovesTheAddin()
    {
        Environment.SetEnvironmentVariable("HOME", _temp);
        // Built from the same folder names as the service's macOS add-in path, under the temp
        // HOME.
        var addin = Path.Combine(_temp, "Library/Group Containers/UBF8T346G9.Office/User Content.localized/Startup.localized/PowerPoint/QuanoDor.ppam");
        using var service = new HelperService();
        var viewModel = new MainWindowViewModel(service);
        // The temp HOME starts empty, so nothing is installed before the first click.
        Assert.Equal((false, PptStatus.NotInstalled, "Not installed"), (viewModel.IsAddinInstalled, viewModel.AddinStatus, viewModel.AddinStatusText));

        await viewModel.ToggleAddinAsync();
        Assert.True(File.Exists(addin));
        Assert.Equal((true, PptStatus.Installed, "Installed"), (viewModel.IsAddinInstalled, viewModel.AddinStatus, viewModel.AddinStatusText));
        // A success sets the status text and leaves ErrorMessage null.
        Assert.Equal(("Uninstall Add In", "Add In installed", null), (viewModel.AddinButtonText, viewModel.StatusMessage, viewModel.ErrorMessage));

        await viewModel.ToggleAddinAsync();
        Assert.False(File.Exists(addin));
        Assert.Equal((false, "Install Add In", "Add In uninstalled"), (viewModel.IsAddinInstalled, viewModel.AddinButtonText, viewModel.StatusMessage));
    }

    [Fact]
    public async Task FailedInstallShowsTheShellError()
    {
        // HOME is a file, so mkdir -p fails in the elevated shell
        var file = Path.Combine(_temp, "home");
        // mkdir -p cannot create folders below a regular file, so the elevated command exits
        // non-zero and RunAppleScriptAsync throws with the shell's error text.
        File.WriteAllText(file, "");
        Environment.SetEnvironmentVariable("HOME", file);
        using var service = new HelperService();
        var viewModel = new MainWindowViewModel(service);

        await viewModel.ToggleAddinAsync();
        Assert.Contains("Not a directory", viewModel.ErrorMessage);
        // The finally block has cleared IsBusy, and a failure leaves no status text and no add-in
        // file.
        Assert.Equal((false, false, null), (viewModel.IsBusy, viewModel.IsAddinInstalled, viewModel.StatusMessage));
    }
}
