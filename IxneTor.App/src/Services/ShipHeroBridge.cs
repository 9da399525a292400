/*
 * Runs a loopback-only WebSocket server at a random port and a random path, and SetupScript embeds
 * that endpoint into a script for the ShipHero page. AcceptAsync takes at most four connections at
 * a time, and each one goes to ReadClientAsync. That method parses the HTTP upgrade by hand,
 * answers 403 to anything not from PageOrigin, and lets only one upgraded connection be active.
 * Text messages from that connection are checked against a size limit, deserialized and passed
 * through a per-connection ShipHeroProtocol. Accepted ones are raised as Observed. Dispose cancels
 * the accept loop, stops the listener and closes every tracked client.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxneTor.Core;

namespace IxneTor.App.Services;

internal sealed class ShipHeroBridge : IDisposable
{
    /// <summary>The origin of the ShipHero page that runs the script and connects here.</summary>
    public const string PageOrigin = "https://shipping.shiphero.com";
    /// <summary>
    /// JSON property names are matched case-insensitively.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Port 0 lets the OS pick a free port, read back in the constructor.
    /// </summary>
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// "/packem/" followed by 48 uppercase hex characters from 24 random bytes; requests must match
    /// it exactly.
    /// </summary>
    readonly string _path = "/packem/" + Convert.ToHexString(
        RandomNumberGenerator.GetBytes(24));
    readonly CancellationTokenSource _lifetime = new();
    readonly ViewerUrlPolicy _policy;
    readonly string[] _origins;
    /// <summary>
    /// Used as a set of open connections; the byte value is ignored.
    /// </summary>
    readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
    readonly object _gate = new();
    /// <summary>
    /// The single upgraded connection; others that pass the handshake are closed while it is
    /// connected.
    /// </summary>
    TcpClient? _active;
    /// <summary>
    /// Once set it is never cleared, so no later connection is upgraded for this bridge's lifetime.
    /// </summary>
    bool _quarantined;
    bool _disposed;

    public string Endpoint { get; }
    public event Action<ShipHeroObservation>? Observed;

    public ShipHeroBridge(
        ViewerUrlPolicy policy, IEnumerable<string> allowedOrigins)
    {
        _policy = policy;
        _origins = allowedOrigins.ToArray();
        // Backlog of 4 pending connections.
        _listener.Start(4);
        // Built after Start so the OS-assigned port is known; always 127.0.0.1.
        Endpoint = $"ws://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{_path}";
        _ = AcceptAsync();
    }

    /// <summary>
    /// Replaces the placeholder in the embedded script with a JSON object of endpoint, page origin
    /// and allowed origins; throws if the resource is absent.
    /// </summary>
    public string SetupScript()
    {
        using var stream = typeof(ShipHeroBridge).Assembly
            .GetManifestResourceStream("IxneTor.App.Assets.shiphero-bridge.js")
            ?? throw new InvalidOperationException("ShipHero listener asset missing");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Replace(
            "__PACKEM_BRIDGE_CONFIG__",
            JsonSerializer.Serialize(new { endpoint = Endpoint,
                origin = PageOrigin,
                origins = _origins }),
            StringComparison.Ordinal);
    }

    async Task AcceptAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(_lifetime.Token);
                client.NoDelay = true;
                // The cap counts connections still handshaking too; a fifth is closed at once.
                if (_clients.Count >= 4) { client.Dispose(); continue; }
                _clients.TryAdd(client, 0);
                _ = ReadClientAsync(client);
            }
        }
        catch (Exception exception) when (
            exception is OperationCanceledException or ObjectDisposedException
            or SocketException)
        {
        }
    }

    async Task ReadClientAsync(TcpClient client)
    {
        // Disposes the connection on every exit, including silent returns that send no response.
        using var connection = client;
        try
        {
            var stream = connection.GetStream();
            var handshake = new List<byte>();
            var buffer = new byte[2048];
            // Reads in 2048-byte chunks until the header terminator appears or 8192 bytes are
            // held, so up to 10,239 bytes can be buffered.
            while (handshake.Count < 8192)
            {
                var read = await stream.ReadAsync(buffer);
                // A peer that closes before finishing its headers is dropped without a reply.
                if (read == 0) return;
                handshake.AddRange(buffer.AsSpan(0, read).ToArray());
                if (CollectionsMarshal.AsSpan(handshake).IndexOf("\r\n\r\n"u8) >= 0) break;
            }
            if (CollectionsMarshal.AsSpan(handshake).IndexOf("\r\n\r\n"u8) < 0)
            {
                await RejectAsync(stream);
                return;
            }
            var request = Encoding.ASCII.GetString(handshake.ToArray());
            var lines = request.Split("\r\n", StringSplitOptions.None);
            var requestLine = lines.FirstOrDefault()?.Split(' ');
            // Header lines run until the first empty line; lines without a colon are skipped, and
            // repeated names keep the last value, matched case-insensitively.
            var headers = lines.Skip(1).TakeWhile(line => line.Length > 0)
                .Where(line => line.Contains(':')).Select(line =>
                {
                    var index = line.IndexOf(':');
                    return new KeyValuePair<string, string>(
                        line[..index], line[(index + 1)..].Trim());
                }).GroupBy(header => header.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last().Value,
                    StringComparer.OrdinalIgnoreCase);
            // Answers 403 unless this is a GET to the exact path over HTTP/1.1 from the ShipHero
            // page, whose Origin must normalize to PageOrigin. The Upgrade headers, version 13 and
            // the key must also check out. A 16-byte key encodes to 24 base64
            // characters ending in "==".
            if (headers.Keys.Count(name => name.Equals(
                    "Origin", StringComparison.OrdinalIgnoreCase)) != 1
                || requestLine?.Length != 3
                || !requestLine[0].Equals(
                    "GET", StringComparison.Ordinal)
                || requestLine[1] != _path
                || !requestLine[2].Equals("HTTP/1.1", StringComparison.OrdinalIgnoreCase)
                || !ViewerUrlPolicy.TryNormalizeOrigin(
                    headers.GetValueOrDefault("Origin", ""), out var origin)
                || origin != PageOrigin
                || !headers.GetValueOrDefault("Connection", "").Split(',').Any(
                    value => value.Trim().Equals("Upgrade", StringComparison.OrdinalIgnoreCase))
                || !string.Equals(headers.GetValueOrDefault("Upgrade"),
                    "websocket", StringComparison.OrdinalIgnoreCase)
                || headers.GetValueOrDefault("Sec-WebSocket-Version") != "13"
                || headers.GetValueOrDefault("Sec-WebSocket-Key", "").Length != 24
                || !headers.GetValueOrDefault("Sec-WebSocket-Key", "").EndsWith("==")
                || !Convert.TryFromBase64String(
                    headers.GetValueOrDefault("Sec-WebSocket-Key", ""),
                    new byte[16], out var keyLength)
                || keyLength != 16)
            { await RejectAsync(stream); return; }
            // A valid handshake still gets no reply if the bridge is disposed, quarantined or
            // already has a connected session; a dead previous session is disposed first.
            lock (_gate)
            {
                if (_disposed) return;
                if (_active is not null && !_active.Connected)
                {
                    _active.Dispose();
                    _active = null;
                }
                if (_active is not null || _quarantined) return;
                _clients.TryAdd(client, 0);
                _active = client;
            }
            var response = "HTTP/1.1 101 Switching Protocols\r\n"
                + "Upgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Accept: "
                + ShipHeroProtocol.WebSocketAccept(headers["Sec-WebSocket-Key"])
                + "\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(response));
            // Bytes after the terminator mean data arrived before the 101; for example, terminator
            // at 296 in 301 bytes. The client then gets a 403 and the bridge is quarantined.
            if (handshake.Count > CollectionsMarshal.AsSpan(handshake)
                    .IndexOf("\r\n\r\n"u8) + 4)
            {
                await RejectAsync(stream);
                lock (_gate)
                {
                    _quarantined = true;
                    if (ReferenceEquals(_active, client)) _active = null;
                }
                return;
            }
            // Server-side WebSocket over the same stream, with 30-second keep-alives.
            using var session = WebSocket.CreateFromStream(
                stream, isServer: true, subProtocol: null,
                keepAliveInterval: TimeSpan.FromSeconds(30));
            // A fresh protocol per connection, bound to the shared URL policy.
            var protocol = new ShipHeroProtocol(_policy);
            // Receive buffer larger than the message limit, so one read never holds more than 70
            // KiB.
            var payload = new byte[70 * 1024];
            using var timeout = new CancellationTokenSource();
            while (session.State == WebSocketState.Open)
            {
                var message = new MemoryStream();
                try
                {
                    // Re-armed per message: the whole message must arrive within 30 seconds of the
                    // loop iteration starting.
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await session.ReceiveAsync(payload, timeout.Token);
                        // Closes when a fragment would push the message past MaxPayloadBytes (10
                        // bytes left, 20 arrive) or when a data message is entirely empty.
                        if ((result.Count > 0
                             && ShipHeroProtocol.MaxPayloadBytes
                                 - (int)message.Length < result.Count)
                            || (result.MessageType != WebSocketMessageType.Close
                                && result.EndOfMessage && result.Count == 0
                                && message.Length == 0))
                        {
                            await session.CloseOutputAsync(
                                WebSocketCloseStatus.MessageTooBig,
                            "frame exceeds 64 KiB", CancellationToken.None);
                            return;
                        }
                        message.Write(payload, 0, result.Count);
                    } while (!result.EndOfMessage);
                    // A close from the peer ends the loop; finally releases the active slot.
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    if (result.MessageType != WebSocketMessageType.Text)
                    {
                        await session.CloseOutputAsync(
                            WebSocketCloseStatus.InvalidMessageType,
                            "text only", CancellationToken.None);
                        return;
                    }
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    ShipHeroObservation? observation;
                    try
                    {
                        // JSON that deserializes to null or that TryAccept rejects is ignored;
                        // only malformed JSON closes the connection.
                        observation = JsonSerializer.Deserialize<ShipHeroMessage>(
                            text, JsonOptions) is { } received
                            && protocol.TryAccept(received, out var accepted)
                                ? accepted : null;
                    }
                    catch (JsonException)
                    {
                        await session.CloseOutputAsync(
                            WebSocketCloseStatus.InvalidPayloadData, "invalid JSON",
                            CancellationToken.None);
                        return;
                    }
                    if (observation is not null) Publish(observation);
                }
                catch (OperationCanceledException)
                when (!_lifetime.IsCancellationRequested)
                {
                    await session.CloseOutputAsync(
                        WebSocketCloseStatus.NormalClosure,
                        "read timeout", CancellationToken.None);
                    break;
                }
                catch (IOException)
                {
                    break;
                }
                finally
                {
                    message.Dispose();
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            // Frees the active slot, so the next valid connection can take over unless the bridge
            // is quarantined.
            lock (_gate)
            {
                if (ReferenceEquals(_active, client)) _active = null;
                _clients.TryRemove(client, out _);
            }
        }
    }

    /// <summary>
    /// Sends an empty 403 with Connection: close; write failures are ignored because the caller
    /// closes the connection anyway.
    /// </summary>
    static async Task RejectAsync(NetworkStream stream)
    {
        try
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Drops observations after Dispose; handlers run on the connection's reading task, outside any
    /// lock.
    /// </summary>
    void Publish(ShipHeroObservation observation)
    {
        if (_disposed) return;
        Observed?.Invoke(observation);
    }

    /// <summary>
    /// Idempotent; disposing the tracked clients makes pending reads fail, so each ReadClientAsync
    /// reaches its cleanup.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _lifetime.Cancel();
        _listener.Stop();
        foreach (var client in _clients.Keys) client.Dispose();
    }
}
