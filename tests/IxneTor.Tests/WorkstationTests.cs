/*
 * Tests several workstation parts. These are the sign-in startup entry written through a value
 * store, remembering and matching the supported shipping window, and the message protocol that
 * accepts link updates from a page. The diagnostic log's allow-listing and rotation are tested
 * too. The startup tests use an in-memory store whose dictionary they read directly. The protocol
 * tests build a fresh protocol each time, because it carries sequence and revision state from one
 * call to the next.
 */
using IxneTor.App.Services;
using IxneTor.Core;

namespace IxneTor.Tests;

public class WorkstationTests
{
    /// <summary>
    /// An absolute path with the expected file name. The theory below shows that a relative path,
    /// another file name or a path containing a quote is refused.
    /// </summary>
    private const string Exe = "/opt/viewer/OBDAVIO-i-Packing-Viewer.exe";

    /// <summary>The sign-in entries in memory, with a switch that makes writes go nowhere.</summary>
    private sealed class MemoryStore : IStartupValueStore
    {
        /// <summary>
        /// Public so tests can seed entries and assert on them directly.
        /// </summary>
        public readonly Dictionary<string, string> Values = [];
        /// <summary>
        /// When set, Set and Remove change nothing, which shows whether Configure checks that its
        /// write actually took effect.
        /// </summary>
        public bool IgnoreWrites;
        public string? Get(string name) => Values.GetValueOrDefault(name);
        public void Set(string name, string value) { if (!IgnoreWrites) Values[name] = value; }
        public void Remove(string name) { if (!IgnoreWrites) Values.Remove(name); }
    }

    [Fact]
    public void Autostart_flags_set_and_clear_the_sign_in_entry()
    {
        // --enable-autostart, then --disable-autostart.
        var store = new MemoryStore();
        Assert.True(SignInStartup.Configure(true, Exe, store));
        // The path is quoted so a path with spaces stays one argument, and --background follows
        // it.
        Assert.Equal($"\"{Exe}\" --background", store.Values[SignInStartup.ValueName]);
        Assert.True(SignInStartup.Configure(false, Exe, store));
        // Disabling removes the entry outright rather than leaving an empty value.
        Assert.Empty(store.Values);
    }

    [Theory]
    [InlineData("relative/OBDAVIO-i-Packing-Viewer.exe")]
    [InlineData("/opt/viewer/other.exe")]
    [InlineData("/opt/\"viewer/OBDAVIO-i-Packing-Viewer.exe")]
    public void Configure_refuses_a_path_it_should_not_write(string executable)
    {
        var store = new MemoryStore();
        Assert.False(SignInStartup.Configure(true, executable, store));
        Assert.Empty(store.Values);
    }

    [Fact]
    public void Configure_reports_a_write_that_did_not_take()
    {
        var store = new MemoryStore { IgnoreWrites = true };
        Assert.False(SignInStartup.Configure(true, Exe, store));
        // The entry is seeded while writes are ignored, so the removal cannot take effect and
        // disabling must report false.
        store.Values[SignInStartup.ValueName] = "x";
        Assert.False(SignInStartup.Configure(false, Exe, store));
    }

    [Fact]
    public void Preference_off_removes_only_this_copys_entry()
    {
        var store = new MemoryStore();
        // An entry for another copy's path is left in place when the preference is off, yet the
        // call still reports success.
        store.Values[SignInStartup.ValueName] = "\"/other/OBDAVIO-i-Packing-Viewer.exe\" --background";
        Assert.True(SignInStartup.ApplyPreference(false, Exe, store));
        Assert.Single(store.Values);
        // Ownership is compared without regard to case, so the uppercased path still counts as
        // this copy's entry.
        store.Values[SignInStartup.ValueName] = $"\"{Exe.ToUpperInvariant()}\" --background";
        Assert.True(SignInStartup.RemoveOwned(Exe, store));
        Assert.Empty(store.Values);
        Assert.True(SignInStartup.ApplyPreference(true, Exe, store));
        Assert.Single(store.Values);
    }

    /// <summary>
    /// The padded title and lowercase process name are still supported, so matching trims the title
    /// and ignores the process name's case.
    /// </summary>
    private static readonly WindowEntry ShipHero = new(5, 10, " ShipHero Shipping ", "shipheropackingstation");

    [Fact]
    public void Remembered_shiphero_window_is_found_again()
    {
        // Starting from a custom origin and key shows that Remember resets the origins to the
        // built-in list and the enter key to F8.
        var settings = new ViewerSettings { AllowedOrigins = ["https://viewer.example"], EnterViewerKey = "F10" };
        WorkstationProfile.Remember(settings, ShipHero);
        Assert.True(WorkstationProfile.IsConfigured(settings));
        Assert.Equal(ViewerSettings.BuiltInOrigins, settings.AllowedOrigins);
        Assert.Equal("F8", settings.EnterViewerKey);
        // The duplicated entry is returned once, and the window whose title carries a suffix is
        // not matched.
        WindowEntry[] open = [ShipHero, ShipHero, new(6, 10, "ShipHero Shipping - Settings", "ShipHeroPackingStation")];
        Assert.Equal([ShipHero], WorkstationProfile.Matches(settings, open));
    }

    [Theory]
    [InlineData(0, 10, "ShipHero Shipping", "ShipHeroPackingStation")]
    [InlineData(5, 0, "ShipHero Shipping", "ShipHeroPackingStation")]
    [InlineData(5, 10, "ShipHero Shipping 2", "ShipHeroPackingStation")]
    [InlineData(5, 10, "ShipHero Shipping", "chrome")]
    public void Only_the_shiphero_shipping_window_is_supported(int handle, uint process, string title, string name)
    {
        // A zero handle, a zero process, a different title or a different process name each make
        // the window unsupported, and Remember throws for it.
        var window = new WindowEntry(handle, process, title, name);
        Assert.False(WorkstationProfile.Supports(window));
        Assert.Throws<ArgumentException>(() => WorkstationProfile.Remember(new ViewerSettings(), window));
    }

    [Fact]
    public void Prepare_turns_off_a_half_done_setup()
    {
        // Settings marked complete without going through Remember come back with both flags off
        // and match no window.
        var settings = WorkstationProfile.Prepare(new ViewerSettings
        { WorkstationSetupCompleted = true, AutoSelectEnabled = true, DefaultProcessName = "Mintsoft" });
        Assert.False(settings.WorkstationSetupCompleted || settings.AutoSelectEnabled);
        Assert.Empty(WorkstationProfile.Matches(settings, [ShipHero]));
    }

    private const string Link = "https://api.obdavio-i.com/pack/view/3f2504e0-4f89-11d3-9a0c-0305e82c3301";
    private const string Other = "https://api.obdavio-i.com/pack/view/3f2504e0-4f89-11d3-9a0c-0305e82c3302";
    /// <summary>
    /// A new instance per call, since the protocol remembers the last sequence and revision it
    /// accepted.
    /// </summary>
    private static ShipHeroProtocol Protocol() => new(new ViewerUrlPolicy(ViewerSettings.BuiltInOrigins));
    /// <summary>
    /// Messages share the same first argument and default to page p1, so only the page override
    /// changes the page.
    /// </summary>
    private static ShipHeroMessage Message(long sequence, long revision, string kind, string[] urls, bool confirmed = false, string page = "p1") =>
        new(1, page, sequence, revision, kind, urls, confirmed);

    [Fact]
    public void Page_candidate_is_accepted_then_confirmed_in_its_revision()
    {
        var protocol = Protocol();
        Assert.True(protocol.TryAccept(Message(1, 1, "candidate", [Link]), out var first));
        Assert.Equal(new[] { Link }, first!.Urls);
        Assert.False(first.Confirmed);
        // Confirmation arrives as a later sequence with the same revision and the same link.
        Assert.True(protocol.TryAccept(Message(2, 1, "candidate", [Link], confirmed: true), out var confirmed));
        Assert.True(confirmed!.Confirmed);
        Assert.True(protocol.TryAccept(Message(3, 2, "multiple", [Other, Link, Link]), out var multiple));
        // Duplicates collapse and the links come back in ascending order: the one ending 3301
        // precedes 3302 even though 3302 was sent first.
        Assert.Equal(new[] { Link, Other }, multiple!.Urls);
    }

    [Fact]
    public void Replays_other_pages_and_changes_within_a_revision_are_refused()
    {
        var protocol = Protocol();
        Assert.True(protocol.TryAccept(Message(5, 3, "no-link", []), out _));
        // After sequence 5 is accepted, these are refused in turn. Sequence 5 is a replay despite
        // its new revision. Revision 2 is older than 3. Revision 3 with a different kind changes a
        // revision already seen. Page p2 is a different page.
        Assert.False(protocol.TryAccept(Message(5, 4, "missing", []), out _));
        Assert.False(protocol.TryAccept(Message(6, 2, "missing", []), out _));
        Assert.False(protocol.TryAccept(Message(6, 3, "missing", []), out _));
        Assert.False(protocol.TryAccept(Message(6, 4, "missing", [], page: "p2"), out _));
        // Refused messages leave the stored state unchanged, so sequence 6 and revision 4 are
        // still accepted here.
        Assert.True(protocol.TryAccept(Message(6, 4, "missing", []), out _));
    }

    [Fact]
    public void Confirmation_needs_an_unconfirmed_candidate_of_the_same_revision()
    {
        var protocol = Protocol();
        // A confirmed candidate with no unconfirmed candidate before it is refused.
        Assert.False(protocol.TryAccept(Message(1, 1, "candidate", [Link], confirmed: true), out _));
        Assert.True(protocol.TryAccept(Message(2, 1, "candidate", [Link]), out _));
        Assert.True(protocol.TryAccept(Message(3, 2, "candidate", [Link]), out _));
        // The pending candidate is in revision 2, so a confirmation in revision 3 does not match
        // it.
        Assert.False(protocol.TryAccept(Message(4, 3, "candidate", [Link], confirmed: true), out _));
    }

    /// <summary>
    /// Any one bad link refuses the message: a non-GUID id, an uppercase host or another host. So
    /// does a count that does not fit the kind, such as candidate with none, multiple with one or
    /// no-link with one, and so does the unknown kind reload.
    /// </summary>
    [Theory]
    [InlineData("candidate", new[] { "https://api.obdavio-i.com/pack/view/not-a-guid" })]
    [InlineData("candidate", new[] { "https://API.obdavio-i.com/pack/view/3f2504e0-4f89-11d3-9a0c-0305e82c3301" })]
    [InlineData("candidate", new[] { "https://evil.example/pack/view/3f2504e0-4f89-11d3-9a0c-0305e82c3301" })]
    [InlineData("candidate", new string[0])]
    [InlineData("multiple", new[] { Link })]
    [InlineData("no-link", new[] { Link })]
    [InlineData("reload", new string[0])]
    public void Message_with_bad_links_or_kind_is_refused_whole(string kind, string[] urls) =>
        Assert.False(Protocol().TryAccept(Message(1, 1, kind, urls), out _));

    [Fact]
    public void Diagnostic_log_keeps_only_allow_listed_codes_and_rotates()
    {
        // A fresh temp folder, deleted in finally, keeps the log and rotated files from leaking
        // between runs.
        var folder = Directory.CreateTempSubdirectory("ixnetor-log").FullName;
        try
        {
            var log = new DiagnosticLog(folder, 1024);
            // For an exception, the entry records only its type name, never its message.
            log.Write(DiagnosticEvent.NavigationFailed, code: "navigation-timeout", error: new InvalidOperationException("secret"));
            // A code that is not on the allow-list is written as null rather than verbatim.
            log.Write(DiagnosticEvent.NavigationFailed, code: "https://private/pack/view/x");
            var lines = File.ReadAllLines(Path.Combine(folder, "viewer.log"));
            Assert.Contains("\"code\":\"navigation-timeout\"", lines[0]);
            Assert.Contains("\"exceptionType\":\"InvalidOperationException\"", lines[0]);
            Assert.DoesNotContain("secret", lines[0]);
            Assert.Contains("\"code\":null", lines[1]);
            // These writes push the log past its 1024-byte cap. The current file rotates to
            // viewer.previous.log, and the live file stays within the cap.
            for (var index = 0; index < 10; index++) log.Write(DiagnosticEvent.LinkStateChanged, index);
            Assert.True(File.Exists(Path.Combine(folder, "viewer.previous.log")));
            Assert.True(new FileInfo(Path.Combine(folder, "viewer.log")).Length <= 1024);
        }
        finally { Directory.Delete(folder, true); }
    }
}
