/*
 * Appends JSON lines to performance.jsonl in whatever folder DiagnosticLog.Current names at each
 * write. Each line is tagged with a random per-process session id and the milliseconds since this
 * type was first used. Its lock is separate from the diagnostic log's lock.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace IxneTor.App.Services;

internal static class PerformanceTrace
{
    private static readonly object Gate = new();
    private static readonly long Origin = Stopwatch.GetTimestamp();
    private static readonly string Session = Guid.NewGuid().ToString("N");

    public static void Write(string stage, long target = 0, long scan = 0, long document = 0,
        double? durationMs = null, bool? first = null, string? outcome = null)
    {
        try
        {
            string folder = DiagnosticLog.Current.OutputFolder;
            string record = JsonSerializer.Serialize(new
            {
                session = Session,
                stage,
                elapsedMs = Stopwatch.GetElapsedTime(Origin).TotalMilliseconds,
                target,
                scan,
                document,
                durationMs,
                first,
                outcome
            }) + Environment.NewLine;
            lock (Gate)
            {
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "performance.jsonl");
                // Rotation is checked before appending, so a file just under 5,000,000 bytes still
                // takes one more record; the rotated file replaces any earlier one.
                if (File.Exists(path) && new FileInfo(path).Length > 5_000_000)
                    File.Move(path, Path.Combine(folder, "performance.previous.jsonl"), true);
                File.AppendAllText(path, record);
            }
        }
        catch
        {
            // Diagnostics never change automation or capture behavior.
        }
    }
}
