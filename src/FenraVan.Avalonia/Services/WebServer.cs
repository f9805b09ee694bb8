/*
 * Runs a local HTTP endpoint on localhost port 8765 for a VBA caller. StartAsync starts a
 * background loop that takes each request from the HttpListener and gives it its own task, which
 * routes it by exact path and method to a handler. The handlers read a JSON body, raise VBAUpdate
 * or VBAStateUpdate, and answer with a small JSON object through WriteJsonAsync, which also closes
 * the response. The /vba-auth route joins three embedded modules, XORs them with a fresh
 * 32-character key, and returns the Base64 result together with the key. Stop cancels the loop and
 * drops the listener, so StartAsync can start it again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FenraVan.Avalonia.Services;

/// <summary>
/// HTTP server that listens on localhost:8765 for requests from VBA
/// </summary>
public class WebServer : IDisposable
{
    /// <summary>
    /// Non-null exactly while the server is started: StartAsync uses it as its already-running
    /// guard, and the accept loop ends once Stop sets it to null.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// Stop cancels this token, which ends the WaitAsync in the accept loop so the loop breaks
    /// instead of waiting for one more request.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _disposed;

    /// <summary>
    /// Session token for authentication
    /// </summary>
    public string SessionToken { get; private set; } = string.Empty;

    /// <summary>
    /// Event fired when VBA sends slide update
    /// </summary>
    public event Func<int, int, string, string, string, string, string, Task>? VBAUpdate;

    /// <summary>
    /// Event fired when VBA state changes (started/stopped)
    /// </summary>
    public event Action<bool, string>? VBAStateUpdate;

    /// <summary>
    /// Start the HTTP server
    /// </summary>
    public async Task StartAsync()
    {
        // A second call while running returns at once, so the listener and the session token are
        // left unchanged.
        if (_listener != null) return;

        _listener = new HttpListener();
        _listener.Prefixes.Add("http://localhost:8765/");
        _listener.Start();

        // The token is the start time in whole Unix seconds; for example, a start at second 1000
        // gives "1000". Two starts within the same second therefore get the same token. /ping
        // reports it.
        SessionToken = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

        _cts = new CancellationTokenSource();
        Console.WriteLine("HTTP server started on http://localhost:8765/");

        // Start accepting requests in background
        _ = Task.Run(async () =>
        {
            // Nothing awaits this task, so StartAsync returns as soon as the listener is up while
            // requests are served in the background.
            await HandleRequestsAsync(_cts.Token);
        }, _cts.Token);

        // Nothing here is truly asynchronous; this only satisfies the async signature, and the
        // method completes synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Stop the HTTP server
    /// </summary>
    public void Stop()
    {
        // Cancelling before stopping the listener makes the pending wait throw
        // OperationCanceledException, which breaks the loop cleanly rather than being logged as an
        // accept error.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        // Setting the field to null both ends the loop condition in HandleRequestsAsync and lets a
        // later StartAsync create a new listener.
        _listener?.Stop();
        _listener?.Close();
        _listener = null;
    }

    private async Task HandleRequestsAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _listener != null)
        {
            HttpListenerContext context;
            try
            {
                // GetContextAsync takes no token, so WaitAsync lets cancellation end the wait; the
                // accept itself stays pending until the listener is stopped.
                context = await _listener.GetContextAsync().WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error accepting HTTP request: {ex.Message}");
                // Any other accept failure is logged and the loop tries again, so one failed
                // accept does not stop the server.
                continue;
            }

            // Each request runs on its own task, so a slow handler does not hold up accepting the
            // next one. Requests can therefore be processed at the same time, and their events may
            // fire in any order.
            _ = Task.Run(() => ProcessRequestAsync(context), cancellationToken);
        }
    }

    private async Task ProcessRequestAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;

        try
        {
            // Add CORS headers
            response.AddHeader("Access-Control-Allow-Origin", "*");
            response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            // Only Content-Type is allowed as a custom header, so a browser preflight for a
            // request that sends other headers would be refused.
            response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
            response.ContentType = "application/json";

            // Handle OPTIONS requests
            if (request.HttpMethod == "OPTIONS")
            {
                // Preflight requests get an empty JSON object. WriteJsonAsync sets status 200
                // again in any case.
                response.StatusCode = 200;
                await WriteJsonAsync(response, "{}");
                return;
            }

            // AbsolutePath leaves out the query string, so "/ping?x=1" still matches. The
            // comparisons below are exact and case-sensitive, so "/Ping" or "/ping/" falls through
            // to the unknown-path answer.
            var path = request.Url?.AbsolutePath;
            Console.WriteLine($"🌐 Web request - {request.HttpMethod} {path}");

            // Handle GET /ping - Connection test
            if (path == "/ping" && request.HttpMethod == "GET")
            {
                Console.WriteLine("   🏓 Ping from VBA");
                await WriteJsonAsync(response, $"{{\"status\":\"ok\",\"session\":\"{SessionToken}\"}}");
                return;
            }

            // Handle POST /vba-auth - VBA requesting code
            if (path == "/vba-auth" && request.HttpMethod == "POST")
            {
                await HandleAuthRequestAsync(request, response);
                return;
            }

            // Handle POST /vba-state-update - VBA started/stopped
            if (path == "/vba-state-update" && request.HttpMethod == "POST")
            {
                await HandleStateRequestAsync(request, response);
                return;
            }

            // Handle POST /vba-notes-update - VBA sending slide data
            if (path == "/vba-notes-update" && request.HttpMethod == "POST")
            {
                await HandleUpdateRequestAsync(request, response);
                return;
            }

            // Unknown endpoint
            Console.WriteLine($"   ⚠️ Unknown path: {path}");
            // Unknown paths still get HTTP 200. Callers must read the status field in the body
            // rather than the HTTP status code.
            await WriteJsonAsync(response, "{\"status\":\"unknown path\"}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error processing request: {ex.Message}");
            // Only failures that escape the handlers reach this point and get a bodiless 500; the
            // handlers' own parse errors are caught inside them and answered with 200.
            response.StatusCode = 500;
            response.Close();
        }
    }

    private async Task HandleAuthRequestAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        Console.WriteLine($"   🔐 VBA code request");

        // Generate random key for this session
        var key = GenerateRandomKey();

        // Get the VBA modules as encrypted payload
        var payload = GetEncryptedVBAModules(key);

        // The payload is null only when one of the embedded modules could not be loaded.
        if (payload != null)
        {
            Console.WriteLine("   ✅ Sent VBA payload with one-time key");
            // The key travels in the same response as the payload, so a receiver recovers the
            // module text by Base64-decoding the payload and XORing it with the key again. Neither
            // value needs JSON escaping, because both contain only Base64 or alphanumeric
            // characters.
            await WriteJsonAsync(response, $"{{\"status\":\"ok\",\"payload\":\"{payload}\",\"key\":\"{key}\"}}");
        }
        else
        {
            Console.WriteLine("   ❌ Failed to prepare VBA modules");
            await WriteJsonAsync(response, "{\"status\":\"error\",\"message\":\"Failed to prepare modules\"}");
        }
    }

    private async Task HandleStateRequestAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        Console.WriteLine($"   🔄 VBA state update");

        // The body is decoded as UTF-8 whatever charset the request declares.
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var jsonPayload = await reader.ReadToEndAsync();

        try
        {
            var stateUpdate = JsonSerializer.Deserialize<JsonElement>(jsonPayload);
            
            // A missing property, a non-boolean value or a body that is not a JSON object all
            // throw here. The catch below answers them with the "Invalid state update" error.
            var isActive = stateUpdate.GetProperty("isActive").GetBoolean();
            var role = stateUpdate.GetProperty("role").GetString() ?? "None";
            
            // Subscribers run before the response is written. An exception from a subscriber is
            // also reported as "Invalid state update".
            VBAStateUpdate?.Invoke(isActive, role);
            
            if (isActive)
            {
                Console.WriteLine($"   ✅ VBA started - role: {role}");
            }
            else
            {
                Console.WriteLine($"   ⏸️ VBA stopped - clearing displays");
            }

            await WriteJsonAsync(response, "{\"status\":\"ok\"}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"   ❌ State parse error: {ex.Message}");
            await WriteJsonAsync(response, "{\"status\":\"error\",\"message\":\"Invalid state update\"}");
        }
    }

    private async Task HandleUpdateRequestAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        Console.WriteLine($"   📝 Received VBA update");

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var jsonPayload = await reader.ReadToEndAsync();

        try
        {
            // Parse JSON data sent by VBA
            var slideData = JsonSerializer.Deserialize<JsonElement>(jsonPayload);
            
            // Only slideNumber and totalSlides are required integers, and a missing or non-integer
            // value throws. Every other field is optional and defaults to "" (role defaults to
            // "None"), also when it is JSON null.
            var slideNumber = slideData.GetProperty("slideNumber").GetInt32();
            var totalSlides = slideData.GetProperty("totalSlides").GetInt32();
            var notesHTML = slideData.TryGetProperty("notesHTML", out var notesProp) ? notesProp.GetString() ?? "" : "";
            var presentationName = slideData.TryGetProperty("presentationName", out var presProp) ? presProp.GetString() ?? "" : "";
            var role = slideData.TryGetProperty("role", out var roleProp) ? roleProp.GetString() ?? "None" : "None";
            var currentSlideImagePath = slideData.TryGetProperty("currentSlideImagePath", out var currentImgProp) ? currentImgProp.GetString() ?? "" : "";
            var nextSlideImagePath = slideData.TryGetProperty("nextSlideImagePath", out var nextImageProp) ? nextImageProp.GetString() ?? "" : "";

            // Fire VBAUpdate event
            if (VBAUpdate != null)
            {
                // The response waits for this await to finish. Invoking a multicast Func returns
                // only the last subscriber's task, so only that one is awaited. A subscriber
                // exception is answered as "Invalid JSON".
                await VBAUpdate(slideNumber, totalSlides, notesHTML, presentationName, role, 
                    currentSlideImagePath, nextSlideImagePath);
            }

            Console.WriteLine($"   ✅ Slide {slideNumber}/{totalSlides} - role: {role}");

            await WriteJsonAsync(response, "{\"status\":\"ok\"}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"   ❌ Failed to parse VBA JSON: {ex.Message}");
            await WriteJsonAsync(response, "{\"status\":\"error\",\"message\":\"Invalid JSON\"}");
        }
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, string json)
    {
        var buffer = Encoding.UTF8.GetBytes(json);
        // This always sets 200, which overrides any status a caller set earlier.
        response.StatusCode = 200;
        // The length is set before writing because the headers go out with the first write. Close
        // then ends the response, so nothing may be written to it afterwards.
        response.ContentLength64 = buffer.Length;
        await response.OutputStream.WriteAsync(buffer);
        response.Close();
    }

    /// <summary>
    /// Convert an image file to Base64 for transmission to the iPads
    /// </summary>
    public string? ImageFileToBase64(string? path)
    {
        // A null or empty path, a missing file and a read error all give null, so null simply
        // means there is no image to send.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;

        try
        {
            var bytes = File.ReadAllBytes(path);
            return Convert.ToBase64String(bytes);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error reading image file {path}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Clean up temp image files
    /// </summary>
    public void CleanupImageFiles(string?[] paths)
    {
        foreach (var path in paths)
        {
            // Null entries are skipped, files that are already gone are ignored, and a failed
            // delete is logged while the loop goes on to the next path.
            if (string.IsNullOrEmpty(path)) continue;
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting temp file {path}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// These are 62 single-byte ASCII characters, so a 32-character key encodes to exactly 32 UTF-8
    /// bytes.
    /// </summary>
    private const string KeyChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private const int KeyLength = 32;

    /// <summary>
    /// Generate a random 32-character alphanumeric key
    /// </summary>
    private static string GenerateRandomKey()
    {
        // RandomNumberGenerator.GetInt32(62) draws a uniform index from 0 to 61 for each of the 32
        // positions independently.
        return new string(Enumerable.Range(0, KeyLength)
            .Select(_ => KeyChars[RandomNumberGenerator.GetInt32(KeyChars.Length)])
            .ToArray());
    }

    /// <summary>
    /// Get encrypted VBA modules as a Base64 payload
    /// </summary>
    private string? GetEncryptedVBAModules(string key)
    {
        // Load VBA source from embedded resources
        var coreModule = LoadEmbeddedVBAModule("QuanoDorCore");
        var initModule = LoadEmbeddedVBAModule("CoreInit");
        var aboutModule = LoadEmbeddedVBAModule("AboutInfo");

        // All three modules are required; if any one is missing, the auth route answers with an
        // error.
        if (coreModule == null || initModule == null || aboutModule == null)
        {
            Console.WriteLine("❌ Failed to load VBA source files");
            return null;
        }

        // Create payload with module markers
        var payload = $"==MODULE:QuanoDorCore==\n{coreModule}\n==MODULE:CoreInit==\n{initModule}\n==MODULE:AboutInfo==\n{aboutModule}\n";

        // Encrypt with XOR and Base64 encode
        return EncryptVBAPayload(payload, key);
    }

    /// <summary>
    /// Encrypt VBA payload using XOR with the key
    /// </summary>
    private static string EncryptVBAPayload(string payload, string key)
    {
        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var keyBytes = Encoding.UTF8.GetBytes(key);
        var encryptedBytes = new byte[payloadBytes.Length];

        for (int i = 0; i < payloadBytes.Length; i++)
        {
            // Byte i is XORed with key byte i mod 32. For example, payload byte 40 uses key byte
            // 8. Applying the same key again restores the original bytes. A non-ASCII character
            // spans several bytes, and each is XORed separately.
            encryptedBytes[i] = (byte)(payloadBytes[i] ^ keyBytes[i % keyBytes.Length]);
        }

        return Convert.ToBase64String(encryptedBytes);
    }

    /// <summary>
    /// Load VBA source from embedded resources
    /// </summary>
    private static string? LoadEmbeddedVBAModule(string name)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The resource name is the bare module name plus ".vba", with no namespace prefix, so each
        // module must be embedded under exactly that logical name.
        var resourceName = $"{name}.vba";

        // Try to load from embedded resources
        using var stream = assembly.GetManifestResourceStream(resourceName);
        // GetManifestResourceStream returns null when no resource has that name, which becomes the
        // null result here.
        if (stream == null)
        {
            Console.WriteLine($"   ⚠️ VBA module not found: {resourceName}");
            return null;
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Dispose of resources
    /// </summary>
    public void Dispose()
    {
        // Repeated calls do nothing, and Stop itself also tolerates a server that was never
        // started.
        if (_disposed) return;
        _disposed = true;

        Stop();
    }
}
