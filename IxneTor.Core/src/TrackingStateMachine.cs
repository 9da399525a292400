namespace IxneTor.Core;

/// <summary>What one read of the WMS saw.</summary>
public enum ObservationKind
{
    Candidate,
    Multiple,
    NoLink,
    IncompleteRead,
    ReadFailure,
    WaitingWindow
}

public sealed record TrackingSnapshot(ViewerMode Mode, string Status, string? Url, int CandidateCount, long DocumentVersion, bool InteractionBlocked);

/// <summary>
/// Follows the link on screen. A new link starts loading at once but is shown only once it has
/// been seen the required number of times, each within the confirmation window of the last, so a
/// half-drawn screen never puts the wrong order in front of the packer.
/// </summary>
public sealed class TrackingStateMachine(TimeSpan confirmationWindow, int requiredConfirmations)
{
    private const string Waiting = "Waiting for link", Confirming = "Confirming link", Loading = "Loading",
        Ready = "Ready", LoadFailed = "Load failed";
    private ViewerMode _mode = ViewerMode.Automatic;
    private string _status = Waiting;
    private string? _url;
    private bool _confirmed;
    private string _loadState = Loading;
    private long _documentVersion;
    private int _candidateCount;
    private long _generation;
    private string? _pending;
    private int _sightings;
    private DateTimeOffset _lastSighting;
    private DateTimeOffset _lastSeen;
    private string? _selected;

    public IReadOnlyList<string> LastCandidates { get; private set; } = [];

    /// <summary>
    /// A link is open to the packer only while it is confirmed and its status is its load state.
    /// </summary>
    public TrackingSnapshot Snapshot => new(_mode, _status, _url, _candidateCount, _documentVersion,
        !(_url is not null && _confirmed && IsLoadState(_status)));

    private static bool IsLoadState(string status) => status is Loading or Ready or LoadFailed;

    public TrackingSnapshot Clear(DateTimeOffset now) => SetMode(_mode, now);

    public TrackingSnapshot SetMode(ViewerMode mode, DateTimeOffset now)
    {
        _mode = mode;
        Forget();
        return Snapshot;
    }

    /// <summary>No link, no candidates, and no pending count or chosen link.</summary>
    private void Forget()
    {
        Show(null, false, Waiting);
        _candidateCount = 0;
        LastCandidates = [];
        _pending = _selected = null;
        _sightings = 0;
    }

    public TrackingSnapshot ApplyScan(long generation, IReadOnlyList<string>? urls, DateTimeOffset now)
    {
        if (urls is not null)
        {
            return ApplyObservation(generation, urls.Count switch
            {
                0 => ObservationKind.NoLink,
                1 => ObservationKind.Candidate,
                _ => ObservationKind.Multiple
            }, urls, now);
        }
        // A read that threw keeps the link but blocks it.
        if (_mode == ViewerMode.Automatic && generation > _generation)
        {
            _generation = generation;
            _status = "Read fault";
        }
        return Snapshot;
    }

    public TrackingSnapshot ApplyObservation(long generation, ObservationKind kind, IReadOnlyList<string> urls, DateTimeOffset now)
    {
        // Only automatic mode follows the screen, and a read older than the last one applied is
        // out of date.
        if (_mode != ViewerMode.Automatic || generation <= _generation)
        {
            return Snapshot;
        }
        _generation = generation;
        switch (kind)
        {
            case ObservationKind.Candidate:
                Sight(urls[0], now);
                break;
            case ObservationKind.Multiple:
                LastCandidates = urls.ToArray();
                _candidateCount = urls.Count;
                _pending = null;
                _sightings = 0;
                // A link the packer chose stays while the screen still offers it.
                if (_selected is not null && urls.Contains(_selected, StringComparer.Ordinal))
                {
                    _lastSeen = now;
                    Show(_selected, true, _loadState);
                }
                else
                {
                    _selected = null;
                    Show(null, false, "Multiple links found");
                }
                break;
            case ObservationKind.NoLink:
                Forget();
                break;
            case ObservationKind.IncompleteRead:
                _status = "Scan incomplete";
                break;
            case ObservationKind.ReadFailure:
                _status = "Unable to read";
                break;
            case ObservationKind.WaitingWindow:
                _status = "Paused";
                break;
        }
        return Snapshot;
    }

    private void Sight(string url, DateTimeOffset now)
    {
        _candidateCount = 1;
        LastCandidates = [url];
        if (_selected != url) _selected = null;
        if (url == _url && _confirmed)
        {
            // The confirmed link seen again lifts a pause, a failed read or an overdue scan.
            _lastSeen = now;
            _status = _loadState;
            return;
        }
        _sightings = _pending == url && now - _lastSighting <= confirmationWindow ? _sightings + 1 : 1;
        _pending = url;
        _lastSighting = now;
        if (_sightings >= requiredConfirmations)
        {
            _sightings = 0;
            _lastSeen = now;
            Show(url, true, null);
        }
        else
        {
            // The viewer starts loading the new link while it is being confirmed.
            Show(url, false, Confirming);
        }
    }

    /// <summary>
    /// Sets the link, the version of a new one, and the status (its load state when none is given).
    /// </summary>
    private void Show(string? url, bool confirmed, string? status)
    {
        if (url is not null && url != _url)
        {
            _documentVersion++;
            _loadState = Loading;
        }
        _url = url;
        _confirmed = confirmed;
        _status = status ?? _loadState;
    }

    public TrackingSnapshot InvalidateObservation(DateTimeOffset now)
    {
        if (_mode != ViewerMode.Automatic)
        {
            return Snapshot;
        }
        // The current link must be seen afresh before it is shown again.
        _sightings = 0;
        _pending = _url;
        if (_url is not null)
        {
            _confirmed = false;
            _status = "Order changed";
        }
        return Snapshot;
    }

    public TrackingSnapshot ExpireObservation(DateTimeOffset now, TimeSpan maxAge)
    {
        if (_mode == ViewerMode.Automatic && _url is not null && _confirmed && IsLoadState(_status) && now - _lastSeen > maxAge)
        {
            _status = "Scan overdue";
        }
        return Snapshot;
    }

    public TrackingSnapshot MarkLoading(string url, DateTimeOffset now) => MarkLoad(url, Loading);

    public TrackingSnapshot MarkReady(string url, long documentVersion, DateTimeOffset now) =>
        documentVersion == _documentVersion ? MarkLoad(url, Ready) : Snapshot;

    public TrackingSnapshot MarkLoadFailed(string url, DateTimeOffset now) => MarkLoad(url, LoadFailed);

    /// <summary>
    /// The load state is kept while the link is confirmed and shown once it is.
    /// </summary>
    private TrackingSnapshot MarkLoad(string url, string state)
    {
        if (url == _url)
        {
            _loadState = state;
            if (_confirmed && IsLoadState(_status)) _status = state;
        }
        return Snapshot;
    }

    public TrackingSnapshot LoadManual(string url, DateTimeOffset now)
    {
        _mode = ViewerMode.Manual;
        // The same link again is a reload, so it gets a new version too.
        if (url == _url) _documentVersion++;
        Show(url, true, null);
        _loadState = _status = Loading;
        _candidateCount = 1;
        LastCandidates = [];
        _pending = _selected = null;
        return Snapshot;
    }

    public TrackingSnapshot SelectCandidate(string url, DateTimeOffset now)
    {
        if (LastCandidates.Contains(url, StringComparer.Ordinal))
        {
            _selected = url;
            _lastSeen = now;
            Show(url, true, null);
        }
        return Snapshot;
    }
}
