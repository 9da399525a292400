/*
 * Appends one JSON line per event to viewer.log, in a per-user local application data folder or in
 * the folder given to SetFolderForProcess. Each line keeps only counts, timings, an allow-listed
 * code and an exception's type name and HResult, never its message. When the next record would
 * push the file past its byte cap, the file is moved to viewer.previous.log, replacing any earlier
 * one, so at most two log files exist.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace IxneTor.App.Services;

/// <summary>
/// Records store the member name, so renaming a member changes what is written.
/// </summary>
internal enum DiagnosticEvent
{
    Started, WindowCreated, WindowShown, WindowClosed, WindowFailed, NavigationStarted, NavigationReady,
    NavigationFailed, RuntimeMissing, LinkStateChanged
}

/// <summary>Allow-listed local diagnostics (≤256 KiB) without payloads.</summary>
internal sealed class DiagnosticLog
{
    private static readonly HashSet<string> AllowedCodes = new(StringComparer.Ordinal)
    {
        "window-closed", "scope-missing", "scope-ambiguous", "provider-error", "scan-error",
        "empty-worker-response", "invalid-worker-response", "provider-timeout", "worker-failed",
        "navigation-timeout", "process-failed", "initialization-failed"
    };
    public static DiagnosticLog Current { get; private set; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBDAVIO-i", "Packing Viewer", "Logs"));
    private string _outputFolder;
    private readonly object _gate;
    private readonly int _maxBytes;
    public string OutputFolder => _outputFolder;
    public DiagnosticLog(string folder, int maxBytes = 256 * 1024)
    {
        _outputFolder = folder;
        _gate = new();
        // The cap is held between 1 KiB and 1 MiB; for example, 100 becomes 1024 and 4 MiB becomes
        // 1 MiB.
        _maxBytes = Math.Clamp(maxBytes, 1024, 1024 * 1024);
    }
    public static void SetFolderForProcess(string outputFolder) =>
        Current = new DiagnosticLog(Path.GetFullPath(outputFolder), 256 * 1024);
    public void Write(DiagnosticEvent kind, int count = 0, int visitedNodes = 0, long elapsedMs = 0,
        bool truncated = false, string? code = null, Exception? error = null, int? httpStatus = null)
    {
        try
        {
            // Codes outside AllowedCodes are written as null rather than being rejected.
            string record = JsonSerializer.Serialize(new
            {
                occurredAt = DateTimeOffset.UtcNow, kind = kind.ToString(), aggregateCount = count,
                visitedNodes, elapsedMs, truncated,
                code = code is not null && AllowedCodes.Contains(code) ? code : null,
                exceptionType = error?.GetType().Name, hresult = error?.HResult, httpStatus
            }) + Environment.NewLine;
            lock (_gate)
            {
                Directory.CreateDirectory(_outputFolder);
                string path = Path.Combine(_outputFolder, "viewer.log");
                // With a 256 KiB cap, a 250 KiB file plus a 7 KiB record exceeds the limit, so the
                // file rotates before the append.
                if (File.Exists(path) && new FileInfo(path).Length + Encoding.UTF8.GetByteCount(record) > _maxBytes)
                    File.Move(path, Path.Combine(_outputFolder, "viewer.previous.log"), true);
                File.AppendAllText(path, record, new UTF8Encoding(false));
            }
        }
        catch { /* diagnostics never change viewer or worker behavior */ }
    }
}
