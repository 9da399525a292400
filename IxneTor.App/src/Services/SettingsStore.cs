/*
 * Loads and saves the viewer's per-user settings as JSON files under the local application data
 * folder, and each save replaces its target file in one step. There are three files. The main
 * settings document has its station key encrypted with DPAPI for the current Windows account. A
 * separate startup preference sits beside it. A third file records the name of the WMS chosen at
 * first start. Each load tolerates missing or damaged files and falls back to defaults. Both
 * loading and saving pass the settings through Normalize, so every stored value is trimmed,
 * range-checked and given a usable shortcut pair.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using IxneTor.Core;

namespace IxneTor.App.Services;

/// <summary>
/// The WMS the workstation packs from, taken from the name entered at first start.
/// </summary>
public enum WmsMode { ShipHero, General }

public static class SettingsStore
{
    /// <summary>
    /// The folder sits under LocalApplicationData, so each Windows user on each machine gets
    /// separate files.
    /// </summary>
    internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBDAVIO-i", "Packing Viewer");
    private static readonly string FilePath = Path.Combine(Folder, "settings.json");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private static readonly string WmsPath = Path.Combine(Folder, "wms.json");

    /// <summary>
    /// Only the entered name is stored, and the mode is worked out from it again on each load, so
    /// changing the mapping rules also changes how existing files are read.
    /// </summary>
    private sealed record WmsPreference(string Name);
    /// <summary>
    /// Returns null when the file is missing, unreadable, not valid JSON, holds a JSON null, or
    /// holds a blank name, so the caller can tell that no WMS has been chosen yet.
    /// </summary>
    internal static async Task<WmsMode?> LoadWmsModeAsync(string? storagePath = null)
    {
        try
        {
            await using var stream = File.OpenRead(storagePath ?? WmsPath);
            var preference = await JsonSerializer.DeserializeAsync<WmsPreference>(stream);
            return WmsModeFromName(preference?.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    internal static WmsMode? WmsModeFromName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Removes whitespace, hyphens and underscores and then uppercases, so spaced, dashed or
        // mixed-case spellings of the four listed names all map to WmsMode.ShipHero, while any
        // other non-blank name, such as "Other WMS", gives General.
        var normalized = new string(name.Where(character => !char.IsWhiteSpace(character) && character is not '-' and not '_').ToArray()).ToUpperInvariant();
        return normalized is "SHIPHERO" or "SHIPHEROSHIPPING" or "SHIPHEROPACKINGSTATION" or "SHIPHEROWMS"
            ? WmsMode.ShipHero
            : WmsMode.General;
    }

    internal static Task SaveWmsNameAsync(string name, string? storagePath = null)
        => SaveAtomicTextAsync(storagePath ?? WmsPath, JsonSerializer.Serialize(new WmsPreference(name.Trim()), Options));

    private static string StartupPath(string? settingsPath) => settingsPath is null
        ? Path.Combine(Folder, "startup.json")
        // A sidecar beside the supplied file keeps the startup setting with portable storage.
        : Path.GetFullPath(settingsPath) + ".startup.json";

    public static ViewerSettings Normalize(ViewerSettings settings)
    {
        // The built-in origins always come first; a user origin is added only if ViewerUrlPolicy
        // accepts it and it is not already present, compared without regard to case, so invalid
        // entries and duplicates are dropped.
        List<string> origins = new(ViewerSettings.BuiltInOrigins);
        foreach (var origin in settings.AllowedOrigins ?? [])
            if (ViewerUrlPolicy.TryNormalizeOrigin(origin, out var normalized) && !origins.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                origins.Add(normalized);
        settings.AllowedOrigins = origins;

        // Deliberately reset only the old unconfigured default; a later intentional custom V/W pair is retained.
        if (settings.ShortcutSchemaVersion < 1 && string.Equals(settings.EnterViewerKey, "V", StringComparison.OrdinalIgnoreCase)
            && string.Equals(settings.ReturnWmsKey, "W", StringComparison.OrdinalIgnoreCase))
        {
            settings.EnterViewerKey = "F8";
            settings.ReturnWmsKey = "F9";
        }

        // Runs after the legacy V/W reset so that the reset pair is still validated; anything
        // IsValidShortcut rejects falls back to F8 or F9.
        settings.EnterViewerKey = NormalizeKey(settings.EnterViewerKey, "F8");
        settings.ReturnWmsKey = NormalizeKey(settings.ReturnWmsKey, "F9");
        // Keeps the two shortcuts distinct: if both are F9, return becomes F8; if both are "A",
        // return becomes F9.
        if (settings.EnterViewerKey == settings.ReturnWmsKey) settings.ReturnWmsKey = settings.EnterViewerKey == "F9" ? "F8" : "F9";
        settings.ShortcutSchemaVersion = 1;
        settings.StationKey = (settings.StationKey ?? string.Empty).Trim();
        // Keep an incomplete/invalid key silent instead of storing it.
        if (settings.StationKey.Length > 0 && !PackLookupClient.LooksLikeKey(settings.StationKey)) settings.StationKey = string.Empty;
        settings.OrderNumberPattern = (settings.OrderNumberPattern ?? string.Empty).Trim();
        // A pattern longer than 400 characters is cleared rather than cut short.
        if (settings.OrderNumberPattern.Length > 400) settings.OrderNumberPattern = string.Empty;

        settings.DefaultProcessName = (settings.DefaultProcessName ?? string.Empty).Trim();
        settings.DefaultTitleContains = (settings.DefaultTitleContains ?? string.Empty).Trim();
        settings.DefaultTitleFingerprint = (settings.DefaultTitleFingerprint ?? string.Empty).Trim();
        // These checks can only turn auto-select off, never on: an empty or over-long process
        // name, path or wildcard characters in it, or a title filter that is too long or looks
        // like a URL all disable it.
        if (settings.DefaultProcessName.Length == 0 || settings.DefaultProcessName.Length > 260 ||
            settings.DefaultProcessName.IndexOfAny(['/', '\\', ':', '*', '?']) >= 0 ||
            settings.DefaultTitleContains.Length > 120 || settings.DefaultTitleContains.Contains("://", StringComparison.Ordinal))
            settings.AutoSelectEnabled = false;
        return settings;
    }

    public static async Task<ViewerSettings> LoadAsync(string? storagePath = null)
    {
        var settings = new ViewerSettings();
        // Any failure reading the main file leaves the default ViewerSettings in place and still
        // lets the startup sidecar be applied.
        try
        {
            var path = storagePath ?? FilePath;
            if (File.Exists(path))
            {
                await using var stream = File.OpenRead(path);
                using var document = await JsonDocument.ParseAsync(stream);
                settings = document.RootElement.Deserialize<ViewerSettings>() ?? settings;
                // Older files may hold the key in plain text; newer ones hold only the encrypted value.
                settings.StationKey = ReadStationKey(document.RootElement);
            }
        }
        catch { }
        try
        {
            var path = StartupPath(storagePath);
            if (File.Exists(path))
            {
                await using var stream = File.OpenRead(path);
                var preference = await JsonSerializer.DeserializeAsync<StartupPreference>(stream);
                // The sidecar value overrides whatever StartWithWindows the main file held, but
                // only when it is present and not null.
                if (preference?.Enabled is { } enabled) settings.StartWithWindows = enabled;
            }
        }
        catch { }
        return Normalize(settings);
    }

    public static Task SaveAsync(ViewerSettings settings, string? storagePath = null)
    {
        var normalized = Normalize(settings);
        // Normalize changes the same instance it returns, so settings.StationKey below is already
        // trimmed and validated.
        var node = JsonSerializer.SerializeToNode(normalized)!.AsObject();
        // Never serialize the raw pack key in the portable JSON document.
        if (settings.StationKey.Length > 0)
        {
            var bytes = Encoding.UTF8.GetBytes(settings.StationKey);
            // The key is encrypted for the current Windows user and stored as base64; the plain
            // byte buffer is zeroed even if encryption throws.
            try { node["ProtectedStationKey"] = Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        return SaveAtomicTextAsync(storagePath ?? FilePath, node.ToJsonString(Options));
    }

    /// <summary>
    /// The encrypted field takes precedence over the legacy plaintext field. A wrong JSON type, bad
    /// base64, or data encrypted for another account or machine all yield an empty key. Whatever
    /// comes back is then checked again by Normalize.
    /// </summary>
    private static string ReadStationKey(JsonElement document)
    {
        // DPAPI data is not decryptable on another computer or by another Windows account.
        if (document.TryGetProperty("ProtectedStationKey", out var protectedValue))
        {
            if (protectedValue.ValueKind != JsonValueKind.String) return string.Empty;
            try
            {
                var encrypted = Convert.FromBase64String(protectedValue.GetString()!);
                var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                try { return Encoding.UTF8.GetString(bytes); }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { return string.Empty; }
        }
        // Older local storage may still contain the old plaintext field.
        return document.TryGetProperty("StationKey", out var legacy) && legacy.ValueKind == JsonValueKind.String
            ? legacy.GetString() ?? string.Empty : string.Empty;
    }

    private static async Task SaveAtomicTextAsync(string destination, string text)
    {
        var path = Path.GetFullPath(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary name is unique and sits beside the target, so the move stays on the same
        // volume and readers see either the old file or the complete new one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, text);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }


    public static Task SaveStartupPreferenceAsync(bool enabled, string? storagePath = null)
        => SaveAtomicTextAsync(StartupPath(storagePath), JsonSerializer.Serialize(new StartupPreference(enabled), Options));

    private sealed record StartupPreference(bool? Enabled);

    public static bool IsValidShortcut(string? value)
    {
        var key = (value ?? string.Empty).Trim().ToUpperInvariant();
        // After trimming and uppercasing, only F8 to F11 or a single ASCII letter is accepted: "
        // f10 " passes, but "F12" and "1" fail.
        return key is "F8" or "F9" or "F10" or "F11" || (key.Length == 1 && char.IsAsciiLetter(key[0]));
    }

    private static string NormalizeKey(string? value, string fallback)
        => IsValidShortcut(value) ? value!.Trim().ToUpperInvariant() : fallback;
}
