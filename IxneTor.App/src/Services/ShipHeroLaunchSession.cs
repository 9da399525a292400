using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace IxneTor.App.Services;

/// <summary>
/// The ShipHero Packing Station process this app started with a loopback debugging port. The
/// session is recorded beside settings.json so a later start of the app can follow the same
/// ShipHero again; disposing leaves ShipHero running.
/// </summary>
internal sealed class ShipHeroLaunchSession : IDisposable
{
    private static readonly string StatePath = Path.Combine(SettingsStore.Folder, "shiphero-session.json");
    private readonly Process _process;

    private ShipHeroLaunchSession(Process process, int port)
    {
        _process = process;
        ProcessId = (uint)process.Id;
        Port = port;
    }

    public uint ProcessId { get; }
    public int Port { get; }

    public bool IsAlive => Running(_process);

    private static bool Running(Process process)
    {
        try { process.Refresh(); return !process.HasExited; }
        catch (InvalidOperationException) { return false; }
    }

    private sealed record SessionState(int ProcessId, long StartTicks, int Port);

    public static ShipHeroLaunchSession StartOrResume() => Resume() ?? Launch();

    /// <summary>
    /// The recorded session, while its process still runs with the same start time and still owns
    /// the debugging port; a reused process id or a port taken over gives null.
    /// </summary>
    public static ShipHeroLaunchSession? Resume()
    {
        Process? process = null;
        try
        {
            var state = JsonSerializer.Deserialize<SessionState>(File.ReadAllText(StatePath));
            if (state is null) return null;
            process = Process.GetProcessById(state.ProcessId);
            if (!process.HasExited && process.StartTime.ToUniversalTime().Ticks == state.StartTicks &&
                LoopbackOwner.IsOwned(state.Port, state.ProcessId))
            {
                var session = new ShipHeroLaunchSession(process, state.Port);
                process = null;
                return session;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or ArgumentException or InvalidOperationException or Win32Exception)
        {
        }
        finally { process?.Dispose(); }
        return null;
    }

    /// <summary>
    /// A ShipHero already open has no debugging port, so it is never attached to; the operator
    /// exits it first.
    /// </summary>
    private static ShipHeroLaunchSession Launch()
    {
        var running = Process.GetProcessesByName(WorkstationProfile.ProcessName);
        foreach (var process in running) process.Dispose();
        if (running.Length > 0)
            throw new InvalidOperationException("ShipHero is already open. Exit ShipHero normally, then click Start ShipHero.");
        var executable = FindExecutable([
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)])
            ?? throw new FileNotFoundException("ShipHero Packing Station is not installed.", WorkstationProfile.ProcessName + ".exe");
        var port = FreeLoopbackPort();
        var started = Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            ArgumentList = { $"--remote-debugging-port={port}", "--remote-debugging-address=127.0.0.1" }
        }) ?? throw new InvalidOperationException("ShipHero did not start. Try Start ShipHero again.");
        var session = new ShipHeroLaunchSession(started, port);
        try
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(
                new SessionState(started.Id, started.StartTime.ToUniversalTime().Ticks, port)));
        }
        catch
        {
            // ShipHero keeps running; only the handle is released before the error is reported.
            session.Dispose();
            throw;
        }
        return session;
    }

    /// <summary>ShipHeroPackingStation.exe in a program folder one level under one of the roots.</summary>
    internal static string? FindExecutable(IEnumerable<string> roots) =>
        roots.Where(Directory.Exists)
            .SelectMany(root => Directory.EnumerateDirectories(root))
            .Select(folder => Path.Combine(folder, WorkstationProfile.ProcessName + ".exe"))
            .FirstOrDefault(File.Exists);

    private static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Asks the chosen ShipHero to close normally, so it can be started again with a debugging
    /// port; true once it is gone.
    /// </summary>
    public static async Task<bool> ReconnectSelectedAsync(WindowEntry selected, CancellationToken token)
    {
        Process process;
        try { process = Process.GetProcessById((int)selected.ProcessId); }
        catch (ArgumentException) { return true; }
        using (process)
        {
            return await NormalProcessClose.WaitAsync(
                () => Running(process), process.CloseMainWindow, TimeSpan.FromSeconds(10), token);
        }
    }

    public void Dispose() => _process.Dispose();
}
