/*
 * Runs scans in a separate worker process, a relaunch of the current executable, by writing one
 * JSON request line to its standard input and reading JSON packet lines back from its standard
 * output. ScanAsync admits one scan at a time, starts or restarts the worker under a lock and
 * waits for its "ready" packet. It then sends the request and waits for the matching "response"
 * packet, which PumpAsync delivers through a shared TaskCompletionSource. Startup, timeout and
 * worker failures kill the worker and come back as failure responses carrying an error code.
 * "changed" packets are raised as the Changed event, and the static ScannerProcessClient exposes
 * one shared session.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace IxneTor.App.Services;

/// <summary>
/// One window as a scan target; ToString gives its display text, for example "Inbox  —  mail (PID
/// 42)".
/// </summary>
public sealed record WindowEntry(
    nint Handle, uint ProcessId, string Title, string ProcessName)
{
    public override string ToString() =>
        $"{Title}  —  {ProcessName} (PID {ProcessId})";
}

internal sealed class ScannerSession(
    Func<ProcessStartInfo> startInfo) : IDisposable
{
    /// <summary>
    /// Holds one slot, so at most one scan is in flight per session.
    /// </summary>
    readonly SemaphoreSlim _singleFlight = new(1, 1);
    /// <summary>
    /// Guards _process, _job, _ready, _reply and _disposed across ScanAsync, PumpAsync, Stop and
    /// Dispose.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Cancelled by Dispose; linked into every scan's deadline, so an in-flight scan ends with
    /// OperationCanceledException.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    Process? _process;
    WorkerJob? _job;
    /// <summary>
    /// Replaced on each worker start; completed by the "ready" packet, or faulted when that
    /// worker's output fails or ends.
    /// </summary>
    TaskCompletionSource? _ready;
    /// <summary>
    /// Set only while a scan waits for its reply, so PumpAsync has somewhere to deliver a
    /// "response" packet.
    /// </summary>
    TaskCompletionSource<ScanResponse>? _reply;
    /// <summary>
    /// Source of request ids; the session's third scan is sent with RequestId 3, whatever id the
    /// caller set.
    /// </summary>
    long _sequence;
    bool _disposed;

    public event Action<long>? Changed;

    public async Task<ScanResponse> ScanAsync(
        ScanRequest request, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Taken on entry, so the "scan-queued" trace covers the time until the single slot is
        // acquired.
        var queued = Stopwatch.GetTimestamp();
        // The timeout must be positive or Timeout.InfiniteTimeSpan; zero or negative values throw.
        if (timeout != Timeout.InfiniteTimeSpan && timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout));
        if (_disposed)
            return Failure("session-closed", request);
        // A zero wait means a second concurrent caller gets a "scan-busy" failure at once instead
        // of queueing.
        if (!await _singleFlight.WaitAsync(0, cancellationToken))
            return Failure("scan-busy", request);
        var watch = Stopwatch.StartNew();
        request = request with { RequestId = Interlocked.Increment(ref _sequence) };
        using var deadline =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        if (timeout != Timeout.InfiniteTimeSpan)
            deadline.CancelAfter(timeout);
        PerformanceTrace.Write(
            "scan-queued", request.TargetVersion, request.RequestId, 0,
            Stopwatch.GetElapsedTime(queued).TotalMilliseconds);
        try
        {
            Task ready;
            Process process;
            lock (_gate)
            {
                // Dispose may have run since the check above; the throw lands in the general catch
                // and becomes "worker-failed".
                ObjectDisposedException.ThrowIf(_disposed, this);
                // A worker that never started or has exited is replaced; a live one is reused with
                // its ready task already complete.
                if (_process is null || _process.HasExited) Start(request);
                process = _process!;
                ready = _ready!.Task;
            }
            // The 15-second limit covers only worker startup and throws TimeoutException, while
            // the caller's token, Dispose or the scan timeout throw OperationCanceledException
            // instead.
            await ready.WaitAsync(TimeSpan.FromSeconds(15), deadline.Token);
            var responseSource = new TaskCompletionSource<ScanResponse>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before the request is written, so a fast reply cannot arrive while _reply
            // is null and be dropped.
            lock (_gate) _reply = responseSource;
            await process.StandardInput.WriteLineAsync(
                JsonSerializer.Serialize(request).AsMemory(),
                deadline.Token);
            await process.StandardInput.FlushAsync(deadline.Token);
            var response = await responseSource.Task.WaitAsync(deadline.Token);
            // Ids, version and window handle must echo the request; any mismatch is treated as a
            // broken worker.
            if (response.RequestId != request.RequestId
                || response.TargetVersion != request.TargetVersion
                || response.WindowHandle != request.WindowHandle)
                throw new InvalidDataException(
                    "Worker response correlation mismatch");
            PerformanceTrace.Write(
                "read", request.TargetVersion, request.RequestId, 0,
                response.ReadMs,
                outcome: response.RegionRead
                    ? response.CacheHit ? "cached-region" : "region"
                    : "window-fallback");
            // The worker's ErrorCode, when present, is the outcome; otherwise Truncated selects
            // "incomplete" over "complete".
            PerformanceTrace.Write(
                "scan-completed", request.TargetVersion, request.RequestId, 0,
                watch.Elapsed.TotalMilliseconds,
                outcome: response.ErrorCode ?? (response.Truncated
                    ? "incomplete" : "complete"));
            return response;
        }
        catch (TimeoutException)
        {
            // Every failure path kills the worker, so the next scan starts a fresh process.
            Stop();
            PerformanceTrace.Write(
                "worker-recovery", request.TargetVersion,
                request.RequestId, 0, watch.Elapsed.TotalMilliseconds,
                outcome: "worker-start-timeout");
            return Failure("worker-start-timeout", request);
        }
        catch (OperationCanceledException)
        {
            Stop();
            // Cancellation by the caller or by Dispose propagates; only the scan's own timeout
            // becomes "provider-timeout".
            if (cancellationToken.IsCancellationRequested
                || _lifetime.IsCancellationRequested)
                throw;
            PerformanceTrace.Write(
                "worker-recovery", request.TargetVersion,
                request.RequestId, 0, watch.Elapsed.TotalMilliseconds,
                outcome: "provider-timeout");
            return Failure("provider-timeout", request);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Stop();
            PerformanceTrace.Write(
                "worker-recovery", request.TargetVersion,
                request.RequestId, 0, watch.Elapsed.TotalMilliseconds,
                outcome: "worker-failed");
            return Failure("worker-failed", request);
        }
        finally
        {
            // Cleared so stray "response" packets have no target until the next scan registers
            // one.
            lock (_gate) _reply = null;
            _singleFlight.Release();
        }
    }

    /// <summary>
    /// Runs under _gate from ScanAsync; the pumps are bound to this process instance, so a replaced
    /// process's pump stops touching shared state.
    /// </summary>
    void Start(ScanRequest request)
    {
        Stop();
        _process = new Process { StartInfo = startInfo() };
        _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = Stopwatch.GetTimestamp();
        _process.Start();
        _job = WorkerJob.TryCreate(_process);
        // Standard error is read and discarded, so a filling error pipe cannot stall the worker.
        _ = DrainErrorsAsync(_process);
        _ = PumpAsync(_process, started, request);
    }

    static async Task DrainErrorsAsync(Process process)
    {
        try
        {
            var buffer = new char[1024];
            while (await process.StandardError.ReadAsync(buffer) > 0) { }
        }
        catch (Exception exception) when (exception is
            IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    async Task PumpAsync(
        Process process, long started, ScanRequest request)
    {
        try
        {
            while (await process.StandardOutput.ReadLineAsync()
                   is { } line)
            {
                var packet = JsonSerializer.Deserialize<WorkerPacket>(line)
                    ?? throw new InvalidDataException();
                lock (_gate)
                {
                    // Stop clears _process before killing, so a pump for a replaced worker exits
                    // without completing the new worker's tasks.
                    if (!ReferenceEquals(process, _process)) return;
                    if (packet.Kind == "ready")
                    {
                        PerformanceTrace.Write(
                            "worker-ready", request.TargetVersion,
                            request.RequestId, 0,
                            Stopwatch.GetElapsedTime(started)
                                .TotalMilliseconds);
                        _ready?.TrySetResult();
                    }
                    else if (packet.Kind == "response"
                             && packet.Response is not null)
                        _reply?.TrySetResult(packet.Response);
                }
                // Raised outside the lock, so handlers never run while _gate is held.
                if (packet.Kind == "changed") Changed?.Invoke(packet.TargetVersion);
            }
            // End of output counts as failure, faulting any scan still waiting on ready or reply.
            throw new EndOfStreamException();
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                if (!ReferenceEquals(process, _process)) return;
                _ready?.TrySetException(exception);
                _reply?.TrySetException(exception);
            }
        }
    }

    /// <summary>
    /// The process is detached before being killed, so its pump sees a mismatch and leaves shared
    /// state alone; kill and wait errors are swallowed.
    /// </summary>
    void Stop()
    {
        lock (_gate)
        {
            var process = _process;
            _process = null;
            _job?.Dispose();
            _job = null;
            try
            {
                if (process is not null && !process.HasExited)
                {
                    process.Kill(true);
                    process.WaitForExit(500);
                }
            }
            catch { }
            process?.Dispose();
        }
    }

    /// <summary>
    /// Echoes the request's id, version and window handle so the failure still correlates with the
    /// request.
    /// </summary>
    static ScanResponse Failure(string code, ScanRequest request) =>
        new(false, false, Array.Empty<string>(), Array.Empty<ScanControl>(),
            code, 0, false, request.RequestId, request.TargetVersion,
            request.WindowHandle, RegionRead: false, CacheHit: false, 0, 0);

    /// <summary>
    /// Idempotent; cancelling _lifetime first makes a waiting scan rethrow rather than report a
    /// timeout.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _lifetime.Cancel();
        Stop();
    }
}

internal static class ScannerProcessClient
{
    /// <summary>
    /// Launched lazily by the first scan, not at construction.
    /// </summary>
    static readonly ScannerSession Session = new(CreateStartInfo);

    public static event Action<long>? Changed
    {
        add => Session.Changed += value;
        remove => Session.Changed -= value;
    }

    public static Task<ScanResponse> ScanAsync(
        ScanRequest request, TimeSpan timeout,
        CancellationToken cancellationToken) =>
        Session.ScanAsync(request, timeout, cancellationToken);

    public static void Shutdown() => Session.Dispose();

    /// <summary>
    /// Relaunches the current executable with "--scan-worker", this process's ID and its start time
    /// as UTC ticks; all three streams are redirected.
    /// </summary>
    static ProcessStartInfo CreateStartInfo() => new(
        Environment.ProcessPath ?? throw new InvalidOperationException())
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        WindowStyle = ProcessWindowStyle.Hidden,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        ArgumentList =
        {
            "--scan-worker", "--parent", Environment.ProcessId.ToString(),
            Process.GetCurrentProcess().StartTime
                .ToUniversalTime().Ticks.ToString()
        }
    };
}
