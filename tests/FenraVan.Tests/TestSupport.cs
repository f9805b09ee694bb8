/*
 * Helpers the tests share: one HTTP client for the helper's fixed port, the headless Avalonia app
 * builder named by the assembly attribute, and the PATH and log setup for osascript. Requests
 * return the parsed JSON answer whatever the status code.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Headless;
using FenraVan.Avalonia;
using FenraVan.Tests;
using Xunit;

// The helper's HTTP port is fixed and the tests change HOME and PATH: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(TestSupport))]

namespace FenraVan.Tests;

public static class TestSupport
{
    /// <summary>
    /// One client for all tests; requests give relative paths such as "ping" against this base.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("http://localhost:8765/") };

    /// <summary>
    /// The app's own builder on Avalonia's headless platform, so windows are created without a
    /// display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static async Task<JsonElement> SendAsync(HttpMethod method, string path, string body = "{}")
    {
        using var request = new HttpRequestMessage(method, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        using var response = await Http.SendAsync(request);
        // Clone gives an element that does not depend on the parsed document; a body that is not
        // JSON throws.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    public static Task<JsonElement> PostAsync(string path, string body) => SendAsync(HttpMethod.Post, path, body);

    /// <summary>
    /// Puts stubs/ first on PATH, so that osascript is the stand-in, and returns the stand-in's log
    /// </summary>
    public static string UseOsascriptStub()
    {
        var folder = AppContext.BaseDirectory;
        // Climbs from the test binaries' folder to the first ancestor that holds stubs/.
        while (!Directory.Exists(Path.Combine(folder, "stubs")))
            folder = Path.GetDirectoryName(folder)!;
        var stubs = Path.Combine(folder, "stubs");
        // The prefix check keeps repeated calls from adding stubs/ again; ':' is the Unix PATH
        // separator.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));

        // A new log file for each call, so each test reads only the scripts sent during that test.
        var log = Path.Combine(Path.GetTempPath(), $"osascript-{Guid.NewGuid():N}.log");
        Environment.SetEnvironmentVariable("OSASCRIPT_LOG", log);
        return log;
    }
}
