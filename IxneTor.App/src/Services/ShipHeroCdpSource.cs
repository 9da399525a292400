using System.IO;
using System.Net.Http;
using System.Text.Json;
using IxneTor.Core;

namespace IxneTor.App.Services;

/// <summary>
/// Follows the ShipHero page through the debugging port of the ShipHero this app started: injects
/// the page script and passes on what it reports through the bridge, and reports the connection
/// itself as "waiting-page", "ambiguous" and "connected".
/// </summary>
internal sealed class ShipHeroCdpSource(int port, uint processId, ViewerUrlPolicy policy, IEnumerable<string> allowedOrigins) : IDisposable
{
    private readonly string[] _origins = allowedOrigins.ToArray();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _gate = new();
    private Task? _run;
    private CdpConnection? _connection;
    private ShipHeroBridge? _bridge;
    private string? _reported;
    private bool _disposed;

    public event Action<ShipHeroObservation>? Observed;

    /// <summary>Runs until the connection closes, then throws; a stop ends it with a cancellation.</summary>
    public Task RunAsync()
    {
        lock (_gate) return _run ??= RunCoreAsync(_lifetime.Token);
    }

    private async Task RunCoreAsync(CancellationToken token)
    {
        // Only a port that the recorded ShipHero process listens on is ever read.
        if (!LoopbackOwner.IsOwned(port, (int)processId))
            throw new InvalidOperationException("The debugging port does not belong to the ShipHero session.");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        Uri endpoint;
        while (true)
        {
            var pages = await ReadPagesAsync(http, token);
            if (pages.Length == 1)
            {
                endpoint = pages[0];
                break;
            }
            Report(pages.Length == 0 ? "waiting-page" : "ambiguous");
            await Task.Delay(1000, token);
        }
        if (endpoint.Scheme != "ws" || endpoint.Host != "127.0.0.1" || endpoint.Port != port)
            throw new InvalidDataException("The ShipHero page is not on the loopback debugging port.");
        var connection = new CdpConnection();
        var bridge = new ShipHeroBridge(policy, _origins);
        try
        {
            lock (_gate)
            {
                _connection = connection;
                _bridge = bridge;
            }
            token.ThrowIfCancellationRequested();
            bridge.Observed += observation => Observed?.Invoke(observation);
            await connection.ConnectAsync(endpoint, token);
            var script = bridge.SetupScript();
            await connection.CallAsync("Page.addScriptToEvaluateOnNewDocument", new { source = script }, token);
            await connection.CallAsync("Runtime.evaluate", new { expression = script }, token);
            // Asking for the page's origin each second shows when ShipHero is on screen, and a
            // closed connection fails the call.
            while (true)
            {
                var reply = await connection.CallAsync("Runtime.evaluate", new { expression = "location.origin", returnByValue = true }, token);
                var onShipHero = reply.GetProperty("result").TryGetProperty("value", out var origin) &&
                    origin.ValueKind == JsonValueKind.String && origin.GetString() == ShipHeroBridge.PageOrigin;
                Report(onShipHero ? "connected" : "waiting-page");
                await Task.Delay(1000, token);
            }
        }
        finally
        {
            connection.Dispose();
            bridge.Dispose();
        }
    }

    private async Task<Uri[]> ReadPagesAsync(HttpClient http, CancellationToken token)
    {
        using var targets = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/json/list", token));
        return targets.RootElement.EnumerateArray()
            .Where(target => target.TryGetProperty("type", out var type) && type.GetString() == "page" &&
                target.TryGetProperty("webSocketDebuggerUrl", out _))
            .Select(target => new Uri(target.GetProperty("webSocketDebuggerUrl").GetString()!))
            .ToArray();
    }

    /// <summary>A connection state is reported once each time it changes.</summary>
    private void Report(string kind)
    {
        if (_reported == kind) return;
        _reported = kind;
        Observed?.Invoke(new ShipHeroObservation(kind, []));
    }

    public async Task StopAsync()
    {
        Task? run;
        lock (_gate) run = _run;
        Dispose();
        if (run is null) return;
        try { await run; }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _lifetime.Cancel();
        _connection?.Dispose();
        _bridge?.Dispose();
    }
}
