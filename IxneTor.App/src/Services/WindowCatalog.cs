/*
 * Lists the visible top-level windows of other processes so one can be chosen, by enumerating them
 * through Win32 and keeping a title and process name for each. The viewer's own process, and any
 * process with the viewer's executable name, are left out. The result is sorted by title for
 * display.
 */
using System.Diagnostics;
using System.Text;

namespace IxneTor.App.Services;

public static class WindowCatalog
{
    public static IReadOnlyList<WindowEntry> GetVisibleWindows()
    {
        var self = Environment.ProcessId;
        var windows = new List<WindowEntry>();
        // EnumWindows calls the callback synchronously for each top-level window, so the list is
        // complete when it returns; returning true keeps the enumeration going.
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            if (!NativeMethods.IsWindowVisible(hwnd)) return true;
            // Titles longer than the 1024-character buffer are cut short.
            var builder = new StringBuilder(1024);
            NativeMethods.GetWindowText(hwnd, builder, builder.Capacity);
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == self) return true;
            string name;
            try { name = Process.GetProcessById((int)pid).ProcessName; }
            catch { name = "Application"; }
            if (name.Equals("OBDAVIO-i-Packing-Viewer", StringComparison.OrdinalIgnoreCase)) return true;
            var title = string.IsNullOrWhiteSpace(builder.ToString()) ? "(Untitled window)" : builder.ToString();
            windows.Add(new WindowEntry(hwnd, pid, title, name));
            return true;
        }, IntPtr.Zero);
        return windows.OrderBy(window => window.Title, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }
}
