/*
 * Returns true if the target is already gone, or stops being alive within the timeout after a
 * successful close request, polling every 100 ms. A failed request or a timeout returns false, and
 * cancellation throws.
 */
namespace IxneTor.App.Services;

/// <summary>Timeout-bounded normal Close; no CDP/synthetic/force/kill/mutate.</summary>
internal static class NormalProcessClose
{
    public static async Task<bool> WaitAsync(Func<bool> alive, Func<bool> requestClose,
        TimeSpan timeout, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!alive()) return true;
        if (!requestClose()) return false;
        var started = System.Diagnostics.Stopwatch.StartNew();
        while (alive())
        {
            if (started.Elapsed >= timeout) return false;
            await Task.Delay(100, token);
        }
        return true;
    }
}
