/*
 * Tests the local WebSocket bridge through which a page script reports packing links: the script
 * and endpoint it hands out, the handshake's path and origin checks, how bad or refused messages
 * are handled, and finding the packing station program on disk. One bridge is created per test
 * instance with the built-in origins and disposed afterwards, and tests connect to it over
 * loopback as a real client or with a raw TCP handshake.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using IxneTor.App.Services;
using IxneTor.Core;

namespace IxneTor.Tests;

public sealed class ShipHeroBridgeTests : IDisposable
{
    private const string Link = "https://api.obdavio-i.com/pack/view/3f2504e0-4f89-11d3-9a0c-0305e82c3301";
    /// <summary>
    /// Both constructor arguments come from the built-in origins; the refused-message test relies
    /// on a link outside them being turned away.
    /// </summary>
    private readonly ShipHeroBridge _bridge = new(new ViewerUrlPolicy(ViewerSettings.BuiltInOrigins), ViewerSettings.BuiltInOrigins);
    public void Dispose() => _bridge.Dispose();

    private async Task<ClientWebSocket> ConnectAsync()
    {
        var socket = new ClientWebSocket();
        // The bridge refuses upgrades from other origins, so the client sends the page origin it
        // accepts.
        socket.Options.SetRequestHeader("Origin", ShipHeroBridge.PageOrigin);
        await socket.ConnectAsync(new Uri(_bridge.Endpoint), CancellationToken.None);
        return socket;
    }

    private static Task SendAsync(ClientWebSocket socket, string text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<WebSocketCloseStatus?> ClosedWithAsync(ClientWebSocket socket)
    {
        // Waits up to ten seconds for one frame and returns its close status, or null when a data
        // message arrives instead.
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var result = await socket.ReceiveAsync(new byte[1024], wait.Token);
        return result.MessageType == WebSocketMessageType.Close ? result.CloseStatus : null;
    }

    /// <summary>A raw handshake, so that the bridge's refusal can be read as it is written.</summary>
    private async Task<string> HandshakeAsync(string path, string origin)
    {
        var endpoint = new Uri(_bridge.Endpoint);
        using var client = new TcpClient();
        await client.ConnectAsync(endpoint.Host, endpoint.Port);
        var stream = client.GetStream();
        // The request carries a fixed key, so a successful reply has one known accept value, and a
        // refusal's status line can be read directly; a single read of up to 512 bytes covers the
        // status line and headers checked below.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"GET {path} HTTP/1.1\r\nHost: 127.0.0.1\r\nOrigin: {origin}\r\nConnection: Upgrade\r\nUpgrade: websocket\r\n" +
            "Sec-WebSocket-Version: 13\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n"));
        var buffer = new byte[512];
        var read = await stream.ReadAsync(buffer);
        return Encoding.ASCII.GetString(buffer, 0, read);
    }

    [Fact]
    public async Task Page_candidate_reaches_the_viewer_through_the_bridge()
    {
        // The page script reports the instruction's link to the bridge.
        var script = _bridge.SetupScript();
        Assert.DoesNotContain("__PACKEM_BRIDGE_CONFIG__", script);
        Assert.Contains(JsonSerializer.Serialize(_bridge.Endpoint), script);
        // The endpoint is a loopback address on some port with 48 upper-case hex characters in its
        // path, and the script embeds it as a JSON string in place of its config placeholder.
        Assert.Matches("^ws://127\\.0\\.0\\.1:\\d+/packem/[0-9A-F]{48}$", _bridge.Endpoint);

        // Continuations run asynchronously so that completing the task from the bridge's event
        // doesn't run the rest of the test inline inside that handler.
        var observed = new TaskCompletionSource<ShipHeroObservation>(TaskCreationOptions.RunContinuationsAsynchronously);
        _bridge.Observed += observation => observed.TrySetResult(observation);
        using var socket = await ConnectAsync();
        await SendAsync(socket, JsonSerializer.Serialize(new
        {
            protocol = 1, pageId = "page", sequence = 1, revision = 1, kind = "candidate", urls = new[] { Link }, confirmed = false
        }));
        var observation = await observed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("candidate", Link), (observation.Kind, observation.Urls.Single()));
    }

    [Fact]
    public async Task Handshake_upgrades_only_the_shiphero_page_on_the_bridge_path()
    {
        var path = new Uri(_bridge.Endpoint).AbsolutePath;
        // The origin host matches without case, but the scheme must be https, another host is
        // refused, and so is any other path even with the right origin; each refusal is a 403
        // reply instead of an upgrade.
        var upgraded = await HandshakeAsync(path, "https://SHIPPING.shiphero.com");
        Assert.StartsWith("HTTP/1.1 101", upgraded);
        Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", upgraded);
        Assert.StartsWith("HTTP/1.1 403", await HandshakeAsync(path, "https://api.obdavio-i.com"));
        Assert.StartsWith("HTTP/1.1 403", await HandshakeAsync(path, "http://shipping.shiphero.com"));
        Assert.StartsWith("HTTP/1.1 403", await HandshakeAsync("/packem/other", ShipHeroBridge.PageOrigin));
    }

    [Fact]
    public async Task Malformed_json_closes_the_socket()
    {
        using var socket = await ConnectAsync();
        await SendAsync(socket, "{not json");
        Assert.Equal(WebSocketCloseStatus.InvalidPayloadData, await ClosedWithAsync(socket));
    }

    [Fact]
    public async Task Oversized_message_closes_the_socket()
    {
        using var socket = await ConnectAsync();
        // One byte over the protocol's payload limit, sent as a single message.
        await SendAsync(socket, new string(' ', ShipHeroProtocol.MaxPayloadBytes + 1));
        Assert.Equal(WebSocketCloseStatus.MessageTooBig, await ClosedWithAsync(socket));
    }

    [Fact]
    public async Task Refused_message_publishes_nothing_and_the_session_stays_open()
    {
        var observed = new List<ShipHeroObservation>();
        _bridge.Observed += observed.Add;
        using var socket = await ConnectAsync();
        // A link from a host outside the allowed origins and a JSON null are both dropped without
        // closing the session; the malformed message after them still gets an InvalidPayloadData
        // close, which shows the socket stayed open, and the Observed event never fired.
        await SendAsync(socket, JsonSerializer.Serialize(new
        {
            protocol = 1, pageId = "page", sequence = 1, revision = 1, kind = "candidate", urls = new[] { "https://evil.example/pack/view/x" }, confirmed = false
        }));
        await SendAsync(socket, "null");
        await SendAsync(socket, "{not json");
        Assert.Equal(WebSocketCloseStatus.InvalidPayloadData, await ClosedWithAsync(socket));
        Assert.Empty(observed);
    }

    [Fact]
    public void ShipHero_is_found_one_folder_under_a_program_root()
    {
        var root = Directory.CreateTempSubdirectory("ixnetor-programs").FullName;
        try
        {
            // Neither a missing root nor the program placed directly in a root is found; only the
            // copy inside a subfolder of a root is returned, as a full path.
            Assert.Null(ShipHeroLaunchSession.FindExecutable([root, Path.Combine(root, "missing")]));
            File.WriteAllText(Path.Combine(root, "ShipHeroPackingStation.exe"), "");
            Assert.Null(ShipHeroLaunchSession.FindExecutable([root]));
            var folder = Directory.CreateDirectory(Path.Combine(root, "ShipHero Packing Station")).FullName;
            File.WriteAllText(Path.Combine(folder, "ShipHeroPackingStation.exe"), "");
            Assert.Equal(Path.Combine(folder, "ShipHeroPackingStation.exe"), ShipHeroLaunchSession.FindExecutable([root]));
        }
        finally { Directory.Delete(root, true); }
    }
}
