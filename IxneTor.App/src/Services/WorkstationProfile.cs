/*
 * Decides whether a window is the one supported packing workstation, and saves and reapplies that
 * choice in ViewerSettings. Supports checks a live window; IsConfigured checks the saved settings.
 * Prepare and Remember change the settings object in place, and Matches uses both checks to find
 * candidate windows.
 */
namespace IxneTor.App.Services;

public static class WorkstationProfile
{
    public const string ProcessName = "ShipHeroPackingStation";
    public const string WindowTitle = "ShipHero Shipping";

    /// <summary>
    /// Requires a real handle and process id, plus an exact process name and trimmed title compared
    /// without regard to case; partial title matches are rejected.
    /// </summary>
    public static bool Supports(WindowEntry window) =>
        window.Handle != 0 && window.ProcessId != 0 &&
        string.Equals(window.ProcessName, ProcessName, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(window.Title?.Trim(), WindowTitle, StringComparison.OrdinalIgnoreCase);

    public static bool IsConfigured(ViewerSettings settings) =>
        settings.WorkstationSetupCompleted && settings.AutoSelectEnabled &&
        string.Equals(settings.DefaultProcessName, ProcessName, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(settings.DefaultTitleContains, WindowTitle, StringComparison.OrdinalIgnoreCase);

    public static ViewerSettings Prepare(ViewerSettings settings)
    {
        settings = SettingsStore.Normalize(settings);
        // Overwrites any user-added origins and shortcut keys, so a workstation profile always
        // uses the built-in origins and F8/F9.
        settings.AllowedOrigins = [.. ViewerSettings.BuiltInOrigins];
        settings.EnterViewerKey = "F8";
        settings.ReturnWmsKey = "F9";
        if (!IsConfigured(settings)) { settings.WorkstationSetupCompleted = false; settings.AutoSelectEnabled = false; }
        return settings;
    }

    // Only the verified ShipHero Shipping process name and title are persisted; no process id is saved.
    public static void Remember(ViewerSettings settings, WindowEntry selected)
    {
        if (!Supports(selected)) throw new ArgumentException("Choose the ShipHero Shipping window.", nameof(selected));
        // Prepare resets the settings first, and only then are the four fields set that make
        // IsConfigured true; Normalize returns the same instance, so the result can be ignored.
        Prepare(settings);
        settings.DefaultProcessName = ProcessName;
        settings.DefaultTitleContains = WindowTitle;
        settings.AutoSelectEnabled = true;
        settings.WorkstationSetupCompleted = true;
    }

    public static IReadOnlyList<WindowEntry> Matches(ViewerSettings settings, IEnumerable<WindowEntry> windows) =>
        !IsConfigured(settings) ? [] :
        windows.Where(Supports).DistinctBy(window => window.Handle).Take(2).ToArray();
}
