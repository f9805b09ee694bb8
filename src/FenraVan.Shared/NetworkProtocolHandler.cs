/*
 * Exchanges JSON messages over one TCP connection, each framed as a 4-byte big-endian length
 * followed by that many UTF-8 bytes. SendAsync builds the whole frame and then writes it under a
 * one-slot semaphore, so concurrent senders never interleave bytes. ReceiveAsync has no such lock,
 * and two concurrent calls would split frames between them. It reads the length, then exactly that
 * many bytes, reads "type" and deserializes into the matching record. The handler owns the client
 * and its stream and disposes both.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace FenraVan.Shared;

/// <summary>
/// Protocol handler for TCP communication with message framing
/// </summary>
public class NetworkProtocolHandler : IDisposable
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private bool _disposed;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>
    /// Initializes a new protocol handler with a TCP client connection
    /// </summary>
    public NetworkProtocolHandler(TcpClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        // The stream is fetched once and reused for every read and write.
        _stream = client.GetStream();
    }

    /// <summary>
    /// Sends a message to the connected client with length-prefix framing
    /// </summary>
    public async Task SendAsync(NetworkMessage message, CancellationToken cancellationToken = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(NetworkProtocolHandler));

        var serializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        // Serializing through the runtime record type is what includes the derived "payload"
        // property, because serializing as NetworkMessage writes only the properties that
        // NetworkMessage declares.
        var json = message switch
        {
            NetworkMessage.PresentationUpdate update => JsonSerializer.Serialize(update, serializerOptions),
            NetworkMessage.SlideCommand command => JsonSerializer.Serialize(command, serializerOptions),
            _ => JsonSerializer.Serialize(message, serializerOptions)
        };

        var jsonBytes = Encoding.UTF8.GetBytes(json);
        var length = jsonBytes.Length;

        // For example, a 120-byte body gives a 124-byte frame that starts with 00 00 00 78.
        var frame = new byte[4 + length];
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(0, 4), length);
        Array.Copy(jsonBytes, 0, frame, 4, length);

        // The frame is built before the lock is taken, so serialization does not hold up other
        // senders.
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await _stream.WriteAsync(frame, cancellationToken);
            await _stream.FlushAsync(cancellationToken);
            Console.WriteLine("DEBUG SENT JSON: " + json.Substring(0, Math.Min(500, json.Length)));
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Receives a message from the connected client with length-prefix framing
    /// </summary>
    public async Task<NetworkMessage?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(NetworkProtocolHandler));

        var lengthBuffer = new byte[4];
        var bytesRead = await ReadExactAsync(_stream, lengthBuffer, cancellationToken);

        // A short read means the peer closed the stream. Null is also returned for an unknown
        // type, so callers cannot tell the two cases apart.
        if (bytesRead < 4)
            return null;

        var length = BinaryPrimitives.ReadInt32BigEndian(lengthBuffer);

        // A prefix with the high bit set reads as negative. Zero, negative and oversized lengths
        // are rejected before the buffer is allocated.
        if (length <= 0 || length > 10_000_000)
        {
            throw new InvalidOperationException($"Invalid message length: {length}");
        }

        var jsonBuffer = new byte[length];
        bytesRead = await ReadExactAsync(_stream, jsonBuffer, cancellationToken);

        if (bytesRead < length)
            return null;

        var json = Encoding.UTF8.GetString(jsonBuffer);

        using var doc = JsonDocument.Parse(json);
        // GetProperty throws if "type" is missing, so such a frame ends in an exception rather
        // than null.
        var type = doc.RootElement.GetProperty("type").GetString();

        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        return type switch
        {
            "presentationUpdate" => JsonSerializer.Deserialize<NetworkMessage.PresentationUpdate>(json, options),
            "slideCommand" => JsonSerializer.Deserialize<NetworkMessage.SlideCommand>(json, options),
            _ => null
        };
    }

    private static async Task<int> ReadExactAsync(NetworkStream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var totalRead = 0;

        while (totalRead < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(totalRead), cancellationToken);
            // A read of zero bytes means end of stream. The short total lets the caller detect a
            // truncated frame.
            if (read == 0)
            {
                break;
            }
            totalRead += read;
        }

        return totalRead;
    }

    /// <summary>
    /// Disposes the protocol handler and releases resources
    /// </summary>
    public void Dispose()
    {
        // Repeated calls do nothing. After disposal, SendAsync and ReceiveAsync throw
        // ObjectDisposedException.
        if (_disposed)
            return;

        _disposed = true;
        _sendLock.Dispose();
        _stream.Dispose();
        _client.Dispose();
    }
}
