/*
 * Turns the tracker's internal status string into a short label for display, matching on fixed
 * prefixes with ordinal comparison. The checks run in a set order and the first match wins.
 * Anything unrecognised falls back to a prompt that depends on the viewer mode.
 */
using IxneTor.Core;

namespace IxneTor.App.Services;

internal static class ViewerStatusText
{
    /// <summary>
    /// Three prefixes count as an order check still in progress; this is reused by For and is
    /// visible to other callers in the assembly.
    /// </summary>
    internal static bool IsChecking(string status) =>
        status.StartsWith("Confirming", StringComparison.Ordinal) ||
        status.StartsWith("Order changed", StringComparison.Ordinal) ||
        status.StartsWith("Scan overdue", StringComparison.Ordinal);

    internal static string For(TrackingSnapshot snapshot)
    {
        var status = snapshot.Status;
        if (status.StartsWith("Ready", StringComparison.Ordinal)) return "Preview open";
        // Matches "Load failed" anywhere in the string and is tested before the "Loading" prefix,
        // so a status like "Loading… Load failed" reports the failure.
        if (status.Contains("Load failed", StringComparison.Ordinal)) return "Could not load preview";
        if (status.StartsWith("Loading", StringComparison.Ordinal)) return "Loading preview…";
        if (IsChecking(status)) return "Checking order…";
        if (status.StartsWith("Multiple links", StringComparison.Ordinal)) return "Choose a packing link";
        if (status.StartsWith("Unable to read", StringComparison.Ordinal) ||
            status.StartsWith("Scan incomplete", StringComparison.Ordinal) ||
            status.StartsWith("Read fault", StringComparison.Ordinal))
            return "Could not read this order";
        return snapshot.Mode == ViewerMode.Automatic ? "Open a packing order" : "Open a packing link";
    }
}
