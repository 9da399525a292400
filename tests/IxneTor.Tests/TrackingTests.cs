/*
 * Drives the tracking state machine through scripted reads with a 700 ms confirmation window and
 * two required sightings, checking each snapshot it returns, then checks the status text shown for
 * each state. See gives every observation a fresh, higher generation so none is dropped as stale,
 * and Confirm makes two sightings 300 ms apart that confirm a link. Times are offsets from a fixed
 * epoch, so window and expiry edges are tested to the millisecond.
 */
using IxneTor.App.Services;
using IxneTor.Core;

namespace IxneTor.Tests;

public class TrackingTests
{
    private const string A = "https://api.obdavio-i.com/pack/view/a", B = "https://api.obdavio-i.com/pack/view/b";
    private static readonly DateTimeOffset T0 = DateTimeOffset.UnixEpoch;
    private readonly TrackingStateMachine _tracking = new(TimeSpan.FromMilliseconds(700), 2);
    /// <summary>
    /// The last generation handed out; passing it back unchanged or lower shows a stale read being
    /// ignored.
    /// </summary>
    private long _generation;

    private TrackingSnapshot See(ObservationKind kind, DateTimeOffset at, params string[] urls) =>
        _tracking.ApplyObservation(++_generation, kind, urls, at);

    private TrackingSnapshot Confirm(string url, DateTimeOffset at)
    {
        See(ObservationKind.Candidate, at, url);
        return See(ObservationKind.Candidate, at.AddMilliseconds(300), url);
    }

    [Fact]
    public void Link_is_followed_from_first_sighting_to_ready()
    {
        // A link on screen is confirmed, loaded and shown.
        Assert.Equal(new TrackingSnapshot(ViewerMode.Automatic, "Waiting for link", null, 0, 0, true), _tracking.Snapshot);
        // The first sighting already sets the link and raises the document version to 1 so loading
        // can begin, but it stays blocked; MarkLoading only records the load state because the
        // link isn't confirmed yet.
        var first = See(ObservationKind.Candidate, T0, A);
        Assert.Equal(new TrackingSnapshot(ViewerMode.Automatic, "Confirming link", A, 1, 1, true), first);
        _tracking.MarkLoading(A, T0);
        Assert.Equal("Confirming link", _tracking.Snapshot.Status);
        // 600 ms after the first sighting is within the 700 ms window, so the count reaches 2, the
        // link is confirmed and its status becomes the stored load state.
        var confirmed = See(ObservationKind.Candidate, T0.AddMilliseconds(600), A);
        Assert.Equal(("Loading", false), (confirmed.Status, confirmed.InteractionBlocked));
        var ready = _tracking.MarkReady(A, 1, T0.AddSeconds(1));
        Assert.Equal(new TrackingSnapshot(ViewerMode.Automatic, "Ready", A, 1, 1, false), ready);
        Assert.Equal("Preview open", ViewerStatusText.For(ready));
    }

    [Fact]
    public void A_sighting_after_the_window_counts_again_from_one()
    {
        // A gap of 701 ms is past the window, so the count restarts at 1; the next gap of 699 ms
        // is within it and confirms.
        See(ObservationKind.Candidate, T0, A);
        Assert.Equal("Confirming link", See(ObservationKind.Candidate, T0.AddMilliseconds(701), A).Status);
        Assert.False(See(ObservationKind.Candidate, T0.AddMilliseconds(1400), A).InteractionBlocked);
    }

    [Fact]
    public void Stale_generation_and_manual_mode_ignore_observations()
    {
        Confirm(A, T0);
        var before = _tracking.Snapshot;
        // The same generation and an older one both leave the snapshot untouched; after switching
        // to manual mode the state is cleared and the candidate is ignored.
        Assert.Equal(before, _tracking.ApplyObservation(_generation, ObservationKind.NoLink, [], T0));
        Assert.Equal(before, _tracking.ApplyScan(_generation - 1, null, T0));
        _tracking.SetMode(ViewerMode.Manual, T0);
        Assert.Equal("Waiting for link", See(ObservationKind.Candidate, T0, B).Status);
    }

    [Fact]
    public void Ready_reported_while_confirming_shows_once_confirmed_and_old_versions_are_ignored()
    {
        // A ready report for version 0 or for another link is ignored; the matching one is stored
        // while the link is confirming, so the second sighting shows Ready at once. A later load
        // failure is also a load state, so the link stays open.
        See(ObservationKind.Candidate, T0, A);
        _tracking.MarkReady(A, 0, T0);
        _tracking.MarkReady(B, 1, T0);
        _tracking.MarkReady(A, 1, T0);
        Assert.Equal("Confirming link", _tracking.Snapshot.Status);
        Assert.Equal("Ready", See(ObservationKind.Candidate, T0.AddMilliseconds(100), A).Status);
        Assert.Equal("Load failed", _tracking.MarkLoadFailed(A, T0).Status);
        Assert.False(_tracking.Snapshot.InteractionBlocked);
    }

    [Fact]
    public void A_new_link_replaces_the_shown_one_at_once_but_unconfirmed()
    {
        Confirm(A, T0);
        // A different link replaces the shown one on its first sighting, with version 2, but stays
        // blocked until it is seen again.
        var next = See(ObservationKind.Candidate, T0.AddSeconds(1), B);
        Assert.Equal(("Confirming link", B, 2L, true), (next.Status, next.Url, next.DocumentVersion, next.InteractionBlocked));
    }

    [Fact]
    public void Multiple_links_wait_for_a_choice_that_stays_while_offered()
    {
        Confirm(A, T0);
        // Two links clear the shown link and wait; choosing a link not on the last list changes
        // nothing, while choosing B shows it confirmed as version 2, since it differs from the
        // cleared link. B stays while later reads still offer it and is dropped when they don't.
        var multiple = See(ObservationKind.Multiple, T0.AddSeconds(1), A, B);
        Assert.Equal(("Multiple links found", null, 2, true), (multiple.Status, multiple.Url, multiple.CandidateCount, multiple.InteractionBlocked));
        Assert.Equal([A, B], _tracking.LastCandidates);
        Assert.Equal(multiple, _tracking.SelectCandidate("https://api.obdavio-i.com/pack/view/c", T0));
        var chosen = _tracking.SelectCandidate(B, T0.AddSeconds(1));
        Assert.Equal((B, 2, false, 2L), (chosen.Url, chosen.CandidateCount, chosen.InteractionBlocked, chosen.DocumentVersion));
        Assert.Equal(B, See(ObservationKind.Multiple, T0.AddSeconds(2), A, B).Url);
        Assert.Null(See(ObservationKind.Multiple, T0.AddSeconds(3), A, "https://api.obdavio-i.com/pack/view/c").Url);
    }

    [Fact]
    public void No_link_clears_the_link_and_the_pending_count()
    {
        Confirm(A, T0);
        See(ObservationKind.Candidate, T0.AddSeconds(1), B);
        // No link clears the link and the count but keeps the version at 2; B seen 200 ms after
        // its last sighting still counts from 1, because the pending link was forgotten.
        Assert.Equal(new TrackingSnapshot(ViewerMode.Automatic, "Waiting for link", null, 0, 2, true),
            See(ObservationKind.NoLink, T0.AddSeconds(1.1)));
        Assert.Equal("Confirming link", See(ObservationKind.Candidate, T0.AddSeconds(1.2), B).Status);
    }

    [Theory]
    [InlineData(ObservationKind.IncompleteRead, "Scan incomplete")]
    [InlineData(ObservationKind.ReadFailure, "Unable to read")]
    [InlineData(ObservationKind.WaitingWindow, "Paused")]
    public void Failed_reads_keep_the_link_blocked_until_it_is_seen_again(ObservationKind kind, string status)
    {
        Confirm(A, T0);
        // Each failed read replaces the status but keeps the link, which blocks it; the next
        // sighting of the confirmed link restores its load state.
        var failed = See(kind, T0.AddSeconds(1));
        Assert.Equal((status, A, true), (failed.Status, failed.Url, failed.InteractionBlocked));
        Assert.False(See(ObservationKind.Candidate, T0.AddSeconds(1.1), A).InteractionBlocked);
    }

    [Fact]
    public void Scan_without_urls_is_a_read_fault_and_with_urls_an_observation()
    {
        // Two one-link scans 100 ms apart confirm A; a scan with no list marks a read fault on the
        // kept link, and a two-link list is handled as multiple links.
        _tracking.ApplyScan(++_generation, [A], T0);
        Assert.False(_tracking.ApplyScan(++_generation, [A], T0.AddMilliseconds(100)).InteractionBlocked);
        Assert.Equal(("Read fault", A, true), (_tracking.ApplyScan(++_generation, null, T0).Status, _tracking.Snapshot.Url, _tracking.Snapshot.InteractionBlocked));
        Assert.Equal("Multiple links found", _tracking.ApplyScan(++_generation, [A, B], T0).Status);
    }

    [Fact]
    public void Changed_order_needs_the_full_count_of_new_sightings()
    {
        Confirm(A, T0);
        // Invalidation keeps the link and version but unconfirms the link. The sighting at 1.1 s
        // is 800 ms after the last one at 0.3 s, so it counts as 1 and stays blocked; the one at
        // 1.2 s makes 2 and reopens the link at the same version, since the link didn't change.
        var changed = _tracking.InvalidateObservation(T0.AddSeconds(1));
        Assert.Equal(("Order changed", A, true, 1L), (changed.Status, changed.Url, changed.InteractionBlocked, changed.DocumentVersion));
        Assert.True(See(ObservationKind.Candidate, T0.AddSeconds(1.1), A).InteractionBlocked);
        var again = See(ObservationKind.Candidate, T0.AddSeconds(1.2), A);
        Assert.Equal(("Loading", false, 1L), (again.Status, again.InteractionBlocked, again.DocumentVersion));
    }

    [Fact]
    public void Link_not_seen_in_time_is_overdue_until_seen_again()
    {
        Confirm(A, T0);
        // The confirmed link was last seen at the second sighting; exactly 1000 ms later is not
        // past the 1 s limit, while 1001 ms is.
        var seen = T0.AddMilliseconds(300);
        Assert.Equal("Loading", _tracking.ExpireObservation(seen.AddMilliseconds(1000), TimeSpan.FromSeconds(1)).Status);
        var overdue = _tracking.ExpireObservation(seen.AddMilliseconds(1001), TimeSpan.FromSeconds(1));
        Assert.Equal(("Scan overdue", true), (overdue.Status, overdue.InteractionBlocked));
        Assert.Equal("Checking order…", ViewerStatusText.For(overdue));
        // Seeing the link again lifts the overdue status; a pause replaces the load state, so
        // expiry leaves it alone however late.
        Assert.Equal("Loading", See(ObservationKind.Candidate, seen.AddSeconds(2), A).Status);
        See(ObservationKind.WaitingWindow, seen.AddSeconds(2));
        Assert.Equal("Paused", _tracking.ExpireObservation(seen.AddSeconds(9), TimeSpan.FromSeconds(1)).Status);
    }

    [Fact]
    public void Manual_link_is_shown_at_once_and_the_same_link_reloads_with_a_new_version()
    {
        // A manual link is shown at once, confirmed and unblocked, and loading the same link again
        // counts as a reload that raises the version to 2. Invalidation and expiry do nothing in
        // manual mode, and Clear keeps the mode and the version.
        var manual = _tracking.LoadManual(A, T0);
        Assert.Equal((ViewerMode.Manual, "Loading", A, 1L, false), (manual.Mode, manual.Status, manual.Url, manual.DocumentVersion, manual.InteractionBlocked));
        Assert.Equal("Ready", _tracking.MarkReady(A, 1, T0).Status);
        var again = _tracking.LoadManual(A, T0);
        Assert.Equal(("Loading", 2L), (again.Status, again.DocumentVersion));
        Assert.Equal(again, _tracking.InvalidateObservation(T0));
        Assert.Equal(again, _tracking.ExpireObservation(T0.AddHours(1), TimeSpan.FromSeconds(1)));
        var cleared = _tracking.Clear(T0);
        Assert.Equal(new TrackingSnapshot(ViewerMode.Manual, "Waiting for link", null, 0, 2, true), cleared);
    }

    /// <summary>
    /// Every row passes a null link; several internal statuses share one message, and the last row
    /// pairs Paused with manual mode to get the link prompt.
    /// </summary>
    [Theory]
    [InlineData("Ready", ViewerMode.Automatic, "Preview open")]
    [InlineData("Load failed", ViewerMode.Automatic, "Could not load preview")]
    [InlineData("Loading", ViewerMode.Manual, "Loading preview…")]
    [InlineData("Confirming link", ViewerMode.Automatic, "Checking order…")]
    [InlineData("Order changed", ViewerMode.Automatic, "Checking order…")]
    [InlineData("Multiple links found", ViewerMode.Automatic, "Choose a packing link")]
    [InlineData("Unable to read", ViewerMode.Automatic, "Could not read this order")]
    [InlineData("Scan incomplete", ViewerMode.Automatic, "Could not read this order")]
    [InlineData("Read fault", ViewerMode.Automatic, "Could not read this order")]
    [InlineData("Waiting for link", ViewerMode.Automatic, "Open a packing order")]
    [InlineData("Paused", ViewerMode.Manual, "Open a packing link")]
    public void Status_text_for_each_state(string status, ViewerMode mode, string expected) =>
        Assert.Equal(expected, ViewerStatusText.For(new TrackingSnapshot(mode, status, null, 0, 0, true)));
}
