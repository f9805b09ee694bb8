using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;
using FenraVan.Shared;

namespace FenraVan.Avalonia.Services;

/// <summary>
/// Handles TCP communication and Bonjour service publishing using FenraVan.Shared protocol
/// </summary>
public class NetworkService : IDisposable
{
    private TcpListener? _listener;
    private MulticastService? _mdns;
    private ServiceProfile? _serviceProfile;
    private CancellationTokenSource? _cts;
    
    private readonly List<ClientConnection> _clients = new();
    private readonly object _clientsLock = new();
    private bool _disposed;

    /// <summary>
    /// Whether the service is currently running
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Number of connected clients
    /// </summary>
    public int ConnectedClients { get; private set; }

    /// <summary>
    /// Event fired when IsRunning state changes
    /// </summary>
    public event Action<bool>? StateChanged;
    
    /// <summary>
    /// Event fired when connected client count changes
    /// </summary>
    public event Action<int>? ClientCountChanged;

    /// <summary>
    /// Event fired when a new client connects (before first message is received)
    /// </summary>
    public event Func<Task>? NewConnection;

    /// <summary>
    /// Event fired when a slide command is received from a client
    /// </summary>
    public event Func<SlideCommandAction, Task>? SlideCommandReceived;

    /// <summary>
    /// Start the network service (TCP listener + Bonjour)
    /// </summary>
    public async Task StartAsync()
    {
        if (IsRunning) return;

        _cts = new CancellationTokenSource();

        // Start TCP listener on dynamic port
        _listener = new TcpListener(IPAddress.Any, 0);
        _listener.Start();
        var assignedPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Console.WriteLine($"TCP listener started on port {assignedPort}");

        // Publish Bonjour service
        await PublishBonjourAsync(assignedPort);

        IsRunning = true;
        StateChanged?.Invoke(true);

        // Start accepting connections in background
        _ = Task.Run(async () =>
        {
            await AcceptClientsAsync(_cts.Token);
        }, _cts.Token);
    }

    /// <summary>
    /// Stop the network service
    /// </summary>
    public void Stop()
    {
        if (!IsRunning) return;

        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        // Close all client connections
        lock (_clientsLock)
        {
            foreach (var client in _clients.ToList())
            {
                client.Dispose();
            }
            _clients.Clear();
        }

        // Stop Bonjour
        _serviceProfile = null;
        _mdns?.Stop();
        _mdns?.Dispose();
        _mdns = null;

        // Stop TCP listener
        _listener?.Stop();
        _listener = null;

        IsRunning = false;
        ConnectedClients = 0;
        StateChanged?.Invoke(false);
    }
    
    /// <summary>
    /// Broadcast a message to all connected clients
    /// </summary>
    public async Task BroadcastAsync(NetworkMessage message)
    {
        List<ClientConnection> clients;
        lock (_clientsLock)
        {
            clients = _clients.ToList();
        }

        Console.WriteLine($"DEBUG: broadcast() called - clients.Count = {clients.Count}");

        if (clients.Count == 0)
        {
            Console.WriteLine("   ⚠️ No connections to broadcast to");
            return;
        }

        var activeClients = new List<ClientConnection>();

        foreach (var client in clients)
        {
            try
            {
                await client.Handler.SendAsync(message);
                Console.WriteLine($"   ✅ Sent to connection");
                activeClients.Add(client);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"   ❌ Send failed: {ex.Message}");
                client.Dispose();
            }
        }

        lock (_clientsLock)
        {
            // Only the clients that failed go: one that connected during the sends stays
            _clients.RemoveAll(c => clients.Contains(c) && !activeClients.Contains(c));
            ConnectedClients = _clients.Count;
        }

        ClientCountChanged?.Invoke(ConnectedClients);
        Console.WriteLine($"DEBUG: After broadcast - clients.Count = {ConnectedClients}");
    }

    private async Task PublishBonjourAsync(int port)
    {
        var computerName = Environment.MachineName;

        _mdns = new MulticastService();
        _mdns.Start();

        _serviceProfile = new ServiceProfile(computerName, BonjourService.ServiceType.TrimEnd('.'), (ushort)port);
        _serviceProfile.Resources.Add(new TXTRecord
        {
            Name = _serviceProfile.FullyQualifiedName,
            Strings = new List<string>
            {
                $"{BonjourService.TXTRecordKey.Version}={BonjourService.ProtocolVersion}",
                $"{BonjourService.TXTRecordKey.ComputerName}={computerName}",
                $"{BonjourService.TXTRecordKey.HasPowerPoint}=true"
            }
        });

        var sd = new ServiceDiscovery(_mdns);
        sd.Advertise(_serviceProfile);

        Console.WriteLine($"DEBUG: Publishing mDNS - type: '{BonjourService.ServiceType}' port: {port}");
    }

    private async Task AcceptClientsAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _listener != null)
        {
            TcpClient tcpClient;
            try
            {
                tcpClient = await _listener.AcceptTcpClientAsync(cancellationToken);
                Console.WriteLine("DEBUG: New connection received");

                // Create client connection wrapper
                var client = new ClientConnection(tcpClient);

                lock (_clientsLock)
                {
                    _clients.Add(client);
                    ConnectedClients = _clients.Count;
                }

                ClientCountChanged?.Invoke(ConnectedClients);
                Console.WriteLine($"DEBUG: Connection added, total connections: {ConnectedClients}");

                // Fire NewConnection event (before first message is received)
                if (NewConnection != null)
                {
                    await NewConnection();
                }

                // Receive from this client only
                _ = Task.Run(() => ReceiveFromClientAsync(client, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error accepting client: {ex.Message}");
            }
        }
    }

    private async Task ReceiveFromClientAsync(ClientConnection client, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var message = await client.Handler.ReceiveAsync(cancellationToken);
                if (message == null) break;
                
                if (message is NetworkMessage.SlideCommand cmd && SlideCommandReceived != null)
                {
                    Console.WriteLine($"   ▶️ Received slide command: {cmd.Action}");
                    await SlideCommandReceived(cmd.Action);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"   ❌ Receive error: {ex.Message}");
                break;
            }
        }

        // The client left or failed: close it and drop it from the list
        client.Dispose();
        lock (_clientsLock)
        {
            _clients.Remove(client);
            ConnectedClients = _clients.Count;
        }
        ClientCountChanged?.Invoke(ConnectedClients);
    }

    /// <summary>
    /// Dispose of resources
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        Stop();
    }

    private class ClientConnection : IDisposable
    {
        public TcpClient TcpClient { get; }
        public NetworkProtocolHandler Handler { get; }

        public ClientConnection(TcpClient tcpClient)
        {
            TcpClient = tcpClient;
            Handler = new NetworkProtocolHandler(tcpClient);
        }

        public void Dispose()
        {
            Handler.Dispose();
        }
    }
}
