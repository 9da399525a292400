/*
 * Keeps one controller per user session through a named mutex. TryAcquire takes the mutex without
 * waiting and returns null when another process holds it. The process that got null can then call
 * ActivateExistingAsync to find a window of the holder by its title and post WakeMessage to it.
 * The owner keeps the mutex until Dispose.
 */
using System.Diagnostics;
using System.Text;
using IxneTor.App.Windows;

namespace IxneTor.App.Services;

/// <summary>One mutex-owned application controller; a later launch wakes it.</summary>
internal sealed class ControllerInstance : IDisposable
{
    public const int WakeMessage = 0x8060; // WM_APP + 0x60
    private readonly Mutex _mutex;

    private ControllerInstance(Mutex mutex)
    {
        _mutex = mutex;
    }

    public static ControllerInstance? TryAcquire(string name = @"Local\Packem.Viewer.Controller.v1")
    {
        var mutex = new Mutex(false, name);
        bool acquired = false;
        // A zero timeout tests ownership without blocking; an abandoned mutex, left by an owner
        // that exited without releasing it, still grants ownership.
        try { acquired = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; }
        if (acquired) return new ControllerInstance(mutex);
        // Only this handle is closed; the other holder keeps the mutex.
        mutex.Dispose();
        return null;
    }

    public static async Task ActivateExistingAsync()
    {
        // Up to 15 passes with 100 ms pauses give a copy that is still starting about 1.5 seconds
        // to show a window; after that the method returns having done nothing.
        for (int attempt = 0; attempt < 15; attempt++)
        {
            var running = new HashSet<uint>();
            foreach (var candidate in Process.GetProcessesByName("OBDAVIO-i-Packing-Viewer"))
                using (candidate)
                    if (candidate.Id != Environment.ProcessId)
                        running.Add((uint)candidate.Id);
            IntPtr found = IntPtr.Zero;
            NativeMethods.EnumWindows((handle, _) =>
            {
                NativeMethods.GetWindowThreadProcessId(handle, out uint owner);
                // Windows of other processes, including this one, are skipped; returning true
                // continues enumeration and false stops it at the first match.
                if (!running.Contains(owner)) return true;
                var title = new StringBuilder(256);
                NativeMethods.GetWindowText(handle, title, title.Capacity);
                string text = title.ToString();
                // These titles must match the windows of the running copy.
                if (text == WmsPickerWindow.PickerTitle || text.StartsWith("obdavio-i packing viewer 1.", StringComparison.Ordinal)
                    || text.StartsWith("Packem Workstation", StringComparison.Ordinal) || text.EndsWith("— support", StringComparison.Ordinal))
                {
                    found = handle;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            if (found != IntPtr.Zero)
            {
                NativeMethods.PostMessage(found, WakeMessage, IntPtr.Zero, IntPtr.Zero);
                NativeMethods.ShowWindow(found, 9);
                NativeMethods.SetForegroundWindow(found);
                return;
            }
            await Task.Delay(100);
        }
    }

    public void Dispose()
    {
        // ReleaseMutex must run on the same thread that acquired the mutex.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
