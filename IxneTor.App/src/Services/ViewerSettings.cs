/*
 * Holds the workstation's viewer settings in a shape System.Text.Json can read and write.
 * StationKey and StartWithWindows carry JsonIgnore, so they are never written or read with the
 * rest.
 */
using System.Text.Json.Serialization;

namespace IxneTor.App.Services;

public sealed class ViewerSettings
{
    public const string BuiltInOrigin = "https://api.obdavio-i.com";
    public const string LegacyOrigin = "https://api.obdavio-innovations.com";
    public static readonly string[] BuiltInOrigins = [BuiltInOrigin, LegacyOrigin];
    public int ShortcutSchemaVersion { get; set; }
    public bool AutoSelectEnabled { get; set; }
    public bool WorkstationSetupCompleted { get; set; }
    /// <summary>
    /// Each instance gets its own list copied from the built-in origins.
    /// </summary>
    public List<string> AllowedOrigins { get; set; } = [.. BuiltInOrigins];
    [JsonIgnore] public string StationKey { get; set; } = string.Empty;
    public string OrderNumberPattern { get; set; } = string.Empty;
    /// <summary>
    /// Multi-character names such as "F8" are registered by ShortcutManager without Ctrl, Alt or
    /// Shift.
    /// </summary>
    public string EnterViewerKey { get; set; } = "F8";
    public string ReturnWmsKey { get; set; } = "F9";
    public string DefaultProcessName { get; set; } = string.Empty;
    public string DefaultTitleContains { get; set; } = string.Empty;
    public string DefaultTitleFingerprint { get; set; } = string.Empty;
    [JsonIgnore] public bool StartWithWindows { get; set; } = true;
}
