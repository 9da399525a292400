/*
 * Tests the settings store: the saved WMS name and the mode derived from it, normalization of
 * viewer settings, how the station key is stored on disk, and the separate startup-preference
 * file. Each test instance works in its own temporary folder, which Dispose deletes with all its
 * contents, so files written by one test never reach another.
 */
using System.Text.Json;
using IxneTor.App.Services;

namespace IxneTor.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// Created when the instance is built, so every path from PathOf lands in a folder unique to
    /// this test.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ixnetor-settings").FullName;
    private string PathOf(string name) => Path.Combine(_folder, name);
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task First_start_saves_the_wms_name_and_the_next_start_reads_its_mode()
    {
        // The name entered in the picker picks the mode.
        Assert.Null(await SettingsStore.LoadWmsModeAsync(PathOf("wms.json")));
        // The name is saved with its surrounding spaces and read back as a mode, and a second save
        // replaces the first; before any save there is no file and no mode rather than a default.
        await SettingsStore.SaveWmsNameAsync("  Ship Hero-Shipping ", PathOf("wms.json"));
        Assert.Equal(WmsMode.ShipHero, await SettingsStore.LoadWmsModeAsync(PathOf("wms.json")));
        await SettingsStore.SaveWmsNameAsync("Mintsoft", PathOf("wms.json"));
        Assert.Equal(WmsMode.General, await SettingsStore.LoadWmsModeAsync(PathOf("wms.json")));
    }

    /// <summary>
    /// The first three names give the dedicated mode despite case, separators and suffixes, another
    /// suffix gives the general mode, and a blank or null name gives no mode at all.
    /// </summary>
    [Theory]
    [InlineData("shiphero", WmsMode.ShipHero)]
    [InlineData("ShipHero_Packing Station", WmsMode.ShipHero)]
    [InlineData("ShipHero WMS", WmsMode.ShipHero)]
    [InlineData("ShipHero Cloud", WmsMode.General)]
    [InlineData("   ", null)]
    [InlineData(null, null)]
    public void Wms_name_to_mode(string? name, WmsMode? expected) => Assert.Equal(expected, SettingsStore.WmsModeFromName(name));

    [Theory]
    [InlineData("{not json")]
    [InlineData("null")]
    public async Task Unreadable_wms_file_gives_no_mode(string content)
    {
        // Bad JSON and a JSON null both read as no mode instead of throwing.
        await File.WriteAllTextAsync(PathOf("wms.json"), content);
        Assert.Null(await SettingsStore.LoadWmsModeAsync(PathOf("wms.json")));
    }

    [Fact]
    public void Normalize_puts_built_in_origins_first_and_adds_only_new_valid_ones()
    {
        // Origins compare without case on the host and without a trailing slash, so the upper-case
        // built-in and the repeated extra origin collapse, and the plain http origin is dropped;
        // the built-ins come first, and a null list yields just the built-ins.
        var settings = SettingsStore.Normalize(new ViewerSettings
        {
            AllowedOrigins = ["https://API.obdavio-i.com", "https://viewer.example/", "http://plain.example", "https://viewer.example"]
        });
        Assert.Equal([.. ViewerSettings.BuiltInOrigins, "https://viewer.example"], settings.AllowedOrigins);
        Assert.Equal(ViewerSettings.BuiltInOrigins, SettingsStore.Normalize(new ViewerSettings { AllowedOrigins = null! }).AllowedOrigins);
    }

    /// <summary>
    /// Schema 0 replaces both keys with the defaults F8 and F9. From schema 1 a valid key is kept
    /// and upper-cased, F12 is replaced by the default, and when both keys match after trimming and
    /// case the return key falls back to F9, or to F8 when F9 is already the enter key. Every case
    /// leaves the schema at 1.
    /// </summary>
    [Theory]
    [InlineData(0, "v", "w", "F8", "F9")]
    [InlineData(1, "v", "w", "V", "W")]
    [InlineData(1, "F12", "F9", "F8", "F9")]
    [InlineData(1, "F9", "F9", "F9", "F8")]
    [InlineData(1, "F10", " f10 ", "F10", "F9")]
    public void Normalize_keys(int schema, string enter, string back, string expectedEnter, string expectedBack)
    {
        var settings = SettingsStore.Normalize(new ViewerSettings { ShortcutSchemaVersion = schema, EnterViewerKey = enter, ReturnWmsKey = back });
        Assert.Equal((expectedEnter, expectedBack, 1), (settings.EnterViewerKey, settings.ReturnWmsKey, settings.ShortcutSchemaVersion));
    }

    [Fact]
    public void Normalize_drops_an_incomplete_station_key_and_an_overlong_pattern()
    {
        // A 40-character key is trimmed and kept but a five-character one becomes empty, and a
        // 401-character pattern is replaced by the empty default.
        var key = new string('k', 40);
        Assert.Equal(key, SettingsStore.Normalize(new ViewerSettings { StationKey = $"  {key} " }).StationKey);
        Assert.Equal("", SettingsStore.Normalize(new ViewerSettings { StationKey = "short" }).StationKey);
        Assert.Equal("", SettingsStore.Normalize(new ViewerSettings { OrderNumberPattern = new string('x', 401) }).OrderNumberPattern);
    }

    /// <summary>
    /// Auto-select stays on only for a bare process name: an empty name, a path, or the last case's
    /// name with a title all turn it off.
    /// </summary>
    [Theory]
    [InlineData("", "", false)]
    [InlineData("Mintsoft", "", true)]
    [InlineData(@"C:\Mintsoft", "", false)]
    [InlineData("chrome", "https://wms", false)]
    public void Normalize_turns_auto_select_off_for_a_bad_default_window(string process, string title, bool expected) =>
        Assert.Equal(expected, SettingsStore.Normalize(new ViewerSettings
        { AutoSelectEnabled = true, DefaultProcessName = process, DefaultTitleContains = title }).AutoSelectEnabled);

    [Fact]
    public async Task Customer_settings_survive_a_save_and_load()
    {
        // The remembered window and the station key are kept across starts.
        var path = PathOf("settings.json");
        await SettingsStore.SaveAsync(new ViewerSettings
        {
            AutoSelectEnabled = true, DefaultProcessName = "Mintsoft", OrderNumberPattern = @"SO-(\d+)", EnterViewerKey = "F10"
        }, path);
        var loaded = await SettingsStore.LoadAsync(path);
        Assert.Equal((true, "Mintsoft", @"SO-(\d+)", "F10"), (loaded.AutoSelectEnabled, loaded.DefaultProcessName, loaded.OrderNumberPattern, loaded.EnterViewerKey));
        // Saving writes no plain key field, yet loading still accepts one from an older file; when
        // a protected value is present but can't be read back, the plain value beside it is
        // ignored and the key is empty.
        Assert.DoesNotContain("StationKey", await File.ReadAllTextAsync(path));

        // An older file holds the key in plain text; it is still read.
        var key = new string('k', 40);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new { StationKey = key }));
        Assert.Equal(key, (await SettingsStore.LoadAsync(path)).StationKey);
        // A protected value that can't be read gives no key rather than the plain one.
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new { StationKey = key, ProtectedStationKey = 5 }));
        Assert.Equal("", (await SettingsStore.LoadAsync(path)).StationKey);
    }

    [Fact]
    public async Task Broken_settings_file_keeps_the_defaults()
    {
        // An unparsable file loads as defaults, here an F8 enter key and start-at-sign-in turned
        // on.
        await File.WriteAllTextAsync(PathOf("settings.json"), "{broken");
        var loaded = await SettingsStore.LoadAsync(PathOf("settings.json"));
        Assert.Equal(("F8", true), (loaded.EnterViewerKey, loaded.StartWithWindows));
    }

    [Fact]
    public async Task Start_at_sign_in_preference_lives_in_the_sidecar()
    {
        // --disable-autostart saves the preference that a background start reads.
        var path = PathOf("settings.json");
        // The preference is written to a file named after the settings path with .startup.json
        // appended, and on load it overrides the value saved in the main file in either direction.
        await SettingsStore.SaveAsync(new ViewerSettings { StartWithWindows = true }, path);
        await SettingsStore.SaveStartupPreferenceAsync(false, path);
        Assert.True(File.Exists(path + ".startup.json"));
        Assert.False((await SettingsStore.LoadAsync(path)).StartWithWindows);
        await SettingsStore.SaveStartupPreferenceAsync(true, path);
        Assert.True((await SettingsStore.LoadAsync(path)).StartWithWindows);
    }
}
