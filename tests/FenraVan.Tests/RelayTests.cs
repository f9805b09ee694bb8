/*
 * Drives a started HelperService from outside, the way the add-in and the iPads reach it: JSON
 * POSTs to its HTTP server, a Bonjour query for its TCP port, and PresentationUpdate frames read
 * through NetworkProtocolHandler. The tests cover the broadcast order, clients that join late, a
 * stopped show, slide commands that reach osascript, the layout of the auth payload, and the
 * helper's recovery from bad input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FenraVan.Avalonia.Services;
using FenraVan.Shared;
using Makaretu.Dns;
using Xunit;

namespace FenraVan.Tests;

/// <summary>
/// The helper as the add-in and the iPads see it: HTTP on localhost:8765, Bonjour and TCP
/// </summary>
public class RelayTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a class instance for each test, so each test gets its own service.
    /// </summary>
    private readonly HelperService _service = new();

    /// <summary>
    /// Started before each test and stopped after it, which frees the fixed HTTP port for the next
    /// one.
    /// </summary>
    public Task InitializeAsync() => _service.StartAsync();

    public Task DisposeAsync()
    {
        _service.Stop();
        _service.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task IPadFindsTheHelperAndFollowsTheShow()
    {
        // Routes the slide-command handler to the osascript in stubs/ and returns the file that
        // the script text is read from below.
        var log = TestSupport.UseOsascriptStub();
        // No state exists yet, so connecting here triggers no frame; the first frame this client
        // reads comes from the POST below.
        var port = await DiscoverPortAsync();
        using var first = await ConnectAsync(port);

        var current = Path.GetTempFileName();
        var next = Path.GetTempFileName();
        File.WriteAllBytes(current, new byte[] { 1, 2, 3 });
        File.WriteAllBytes(next, new byte[] { 4, 5 });
        // The service reads both image files as base64 and then deletes them, which the asserts
        // below check.
        var answer = await TestSupport.PostAsync("vba-notes-update",
            $$"""{"slideNumber":2,"totalSlides":7,"notesHTML":"Say <b>hi</b>","presentationName":"Deck","role":"Presenter","currentSlideImagePath":"{{current}}","nextSlideImagePath":"{{next}}"}""");
        Assert.Equal("ok", answer.GetProperty("status").GetString());

        var state = await ReceiveStateAsync(first);
        Assert.Equal((2, 7, "Say <b>hi</b>", "Deck"), (state.CurrentSlide, state.TotalSlides, state.NotesHTML, state.PresentationName));
        // The bytes {1, 2, 3} arrive as "AQID", and {4, 5} as "BAU=".
        Assert.Equal(Convert.ToBase64String(new byte[] { 1, 2, 3 }), state.CurrentSlideImage);
        Assert.Equal(Convert.ToBase64String(new byte[] { 4, 5 }), state.NextSlideImage);
        Assert.False(File.Exists(current) || File.Exists(next));

        // A client that joins mid-show gets the current slide at once
        using var second = await ConnectAsync(port);
        // A new connection makes the service broadcast the current state to every client, not just
        // the new one, so the first client must read it too before the next check.
        Assert.Equal(2, (await ReceiveStateAsync(second)).CurrentSlide);
        Assert.Equal(2, (await ReceiveStateAsync(first)).CurrentSlide);

        // The show stops: every client gets an empty state
        await TestSupport.PostAsync("vba-state-update", """{"isActive":false,"role":"Presenter"}""");
        // An inactive state clears the stored state and broadcasts slide 0 of 0 with no images to
        // every connected client.
        foreach (var client in new[] { first, second })
        {
            var empty = await ReceiveStateAsync(client);
            Assert.Equal((0, 0, null), (empty.CurrentSlide, empty.TotalSlides, empty.CurrentSlideImage));
        }

        // A slide command reaches PowerPoint, here the osascript stand-in
        await first.SendAsync(new NetworkMessage.SlideCommand(SlideCommandAction.Next));
        // The command is handled off the socket read, so the log is polled every 100 ms for up to
        // ten seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // The text that GetAppleScript builds for the Next command.
        while (!(File.Exists(log) && File.ReadAllText(log).Contains("go to next slide slide show view of slide show window 1")))
        {
            Assert.True(DateTime.UtcNow < deadline, "the slide command never reached osascript");
            await Task.Delay(100);
        }
        // GetAppleScript wraps every command in this tell statement.
        Assert.Contains("tell application \"Microsoft PowerPoint\"", File.ReadAllText(log));
    }

    [Fact]
    public async Task AnIPadThatJoinsWhileASlideIsSentGetsTheNextSlide()
    {
        var port = await DiscoverPortAsync();
        using var first = await ConnectAsync(port);

        // A slide too large for the socket buffers holds its broadcast until the first iPad reads
        var image = Path.GetTempFileName();
        // Six million bytes become eight million base64 characters, which is more than the socket
        // buffers take while the first client is not reading.
        File.WriteAllBytes(image, new byte[6_000_000]);
        // Not awaited: the update handler awaits the broadcast, so the HTTP answer stays pending
        // while the frame cannot be written.
        var slow = TestSupport.PostAsync("vba-notes-update",
            $$"""{"slideNumber":1,"totalSlides":2,"role":"Presenter","currentSlideImagePath":"{{image}}"}""");
        await Task.Delay(500);
        Assert.False(slow.IsCompleted);

        // The show stops and a second iPad joins while that slide is still being sent
        await TestSupport.PostAsync("vba-state-update", """{"isActive":false,"role":"Presenter"}""");
        // The stored state was cleared before this client connected, so its connection sends
        // nothing; the test expects its first frame to be slide 2, never slide 1 or the empty
        // state.
        using var second = await ConnectAsync(port);
        await Task.Delay(500);
        // The first client gets slide 1 and then the empty state, in the order they were sent.
        Assert.Equal(1, (await ReceiveStateAsync(first)).CurrentSlide);
        Assert.Equal(0, (await ReceiveStateAsync(first)).CurrentSlide);
        // Reading the large frame let the broadcast finish, so the pending POST now completes.
        await slow;

        // Both image paths are left out here.
        await TestSupport.PostAsync("vba-notes-update", """{"slideNumber":2,"totalSlides":2,"role":"Presenter"}""");
        Assert.Equal(2, (await ReceiveStateAsync(second)).CurrentSlide);
    }

    [Fact]
    public async Task VbaAuthServesTheThreeModulesXoredWithTheKey()
    {
        var answer = await TestSupport.PostAsync("vba-auth", "{}");
        Assert.Equal("ok", answer.GetProperty("status").GetString());
        var key = Encoding.UTF8.GetBytes(answer.GetProperty("key").GetString()!);
        // The key must be 32 bytes once encoded as UTF-8.
        Assert.Equal(32, key.Length);

        var bytes = Convert.FromBase64String(answer.GetProperty("payload").GetString()!);
        // Payload byte i is XORed with key byte i % 32, so byte 33 uses key byte 1.
        var payload = Encoding.UTF8.GetString(bytes.Select((b, i) => (byte)(b ^ key[i % key.Length])).ToArray());

        // Walks the decoded payload in module order; each module is a "==MODULE:name==" line, its
        // embedded resource text and a closing newline.
        var position = 0;
        foreach (var module in new[] { "QuanoDorCore", "CoreInit", "AboutInfo" })
        {
            using var reader = new StreamReader(typeof(HelperService).Assembly.GetManifestResourceStream($"{module}.vba")!);
            var expected = $"==MODULE:{module}==\n{reader.ReadToEnd()}\n";
            Assert.Equal(expected, payload.Substring(position, expected.Length));
            position += expected.Length;
        }
        // Nothing may follow the third module.
        Assert.Equal(payload.Length, position);
    }

    [Fact]
    public async Task BadInputIsAnsweredAndTheHelperGoesOn()
    {
        // Malformed JSON gets an error answer naming the cause.
        var invalid = await TestSupport.PostAsync("vba-notes-update", "{not json");
        Assert.Equal(("error", "Invalid JSON"), (invalid.GetProperty("status").GetString(), invalid.GetProperty("message").GetString()));
        // A state update without isActive is refused.
        var missing = await TestSupport.PostAsync("vba-state-update", """{"role":"Presenter"}""");
        Assert.Equal("error", missing.GetProperty("status").GetString());
        Assert.Equal("unknown path", (await TestSupport.PostAsync("nowhere", "{}")).GetProperty("status").GetString());
        // An OPTIONS request is answered with an empty JSON object.
        Assert.Equal("{}", (await TestSupport.SendAsync(HttpMethod.Options, "ping", "")).GetRawText());

        // A frame whose length is out of range is refused by the protocol
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var sender = new TcpClient();
        await sender.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var receiver = new NetworkProtocolHandler(await listener.AcceptTcpClientAsync());
        // A four-byte length header of all FF bytes is refused with InvalidOperationException
        // rather than read.
        await sender.GetStream().WriteAsync(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
        await Assert.ThrowsAsync<InvalidOperationException>(() => receiver.ReceiveAsync());

        // Clients that send a bad frame or just close leave the helper answering and idle
        var port = await DiscoverPortAsync();
        using (var bad = new TcpClient())
        {
            await bad.ConnectAsync(IPAddress.Loopback, port);
            // A zero-length frame, after which the using block closes the connection.
            await bad.GetStream().WriteAsync(new byte[] { 0, 0, 0, 0 });
        }
        using (var quiet = new TcpClient())
            await quiet.ConnectAsync(IPAddress.Loopback, port);
        // Gives the service time to handle both closed connections before the CPU is measured.
        await Task.Delay(500);

        // A receive loop that spins takes a whole core: two seconds of CPU in two seconds
        var cpu = Process.GetCurrentProcess().TotalProcessorTime;
        await Task.Delay(2000);
        // Less than one second of CPU over two seconds of waiting.
        Assert.True(Process.GetCurrentProcess().TotalProcessorTime - cpu < TimeSpan.FromSeconds(1), "the helper spins after a client left");
        // The HTTP side still answers after the bad clients.
        Assert.Equal("ok", (await TestSupport.SendAsync(HttpMethod.Get, "ping")).GetProperty("status").GetString());
    }

    /// <summary>
    /// Finds the helper's TCP port as an iPad does, by a Bonjour query for _quanodor._tcp
    /// </summary>
    private static async Task<int> DiscoverPortAsync()
    {
        // Continuations run asynchronously, so the test does not resume on the thread that
        // delivers mDNS answers.
        var found = new TaskCompletionSource<(int Port, List<string> Txt)>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var mdns = new MulticastService();
        using var discovery = new ServiceDiscovery(mdns);
        mdns.AnswerReceived += (_, e) =>
        {
            // SRV and TXT records may come as answers or as additional records.
            var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
            var service = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name.ToString().Contains("_quanodor._tcp"));
            var txt = records.OfType<TXTRecord>().SelectMany(r => r.Strings).ToList();
            // Requires the version TXT entry so that other services' answers are ignored;
            // TrySetResult lets later matching answers pass without throwing.
            if (service != null && txt.Contains("version=1.0"))
                found.TrySetResult((service.Port, txt));
        };
        mdns.Start();
        discovery.QueryServiceInstances("_quanodor._tcp");

        // Fails with a timeout if no matching answer arrives in ten seconds.
        var (port, txt) = await found.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains($"computerName={Environment.MachineName}", txt);
        Assert.Contains("hasPowerPoint=true", txt);
        return port;
    }

    private static async Task<NetworkProtocolHandler> ConnectAsync(int port)
    {
        var client = new TcpClient();
        // Connects on loopback with the announced port rather than the announced host.
        await client.ConnectAsync(IPAddress.Loopback, port);
        return new NetworkProtocolHandler(client);
    }

    private static async Task<PresentationState> ReceiveStateAsync(NetworkProtocolHandler client)
    {
        // Waits at most ten seconds, and IsType fails on any message other than a
        // PresentationUpdate.
        var message = await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        return Assert.IsType<NetworkMessage.PresentationUpdate>(message).State;
    }
}
