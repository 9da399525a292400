using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using IxneTor.App.Services;
using IxneTor.App.Windows;
using IxneTor.Core;

namespace IxneTor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Passed to GetAncestor in CaptureTargetFocus; a focused control is remembered only when that
    /// ancestor is the target window itself.
    /// </summary>
    private const uint GaRoot = 2;
    /// <summary>
    /// Process names compared without directory or extension and ignoring case; for these,
    /// remembering a general window also stores a title fingerprint, and HasSavedGeneralWindow
    /// needs that fingerprint or a title filter before it counts as saved.
    /// </summary>
    private static readonly HashSet<string> BrowserProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome",
        "msedge",
        "firefox",
        "brave",
        "opera",
        "vivaldi",
        "chromium",
        "iexplore",
        "waterfox",
        "zen",
        "arc",
    };
    /// <summary>
    /// Set by EnableResidentMode; the Closed handler there unsubscribes and disposes it and sets it
    /// back to null.
    /// </summary>
    private IWorkstationTray _residentTray;
    /// <summary>
    /// Called by RequestResidentExit; when EnableResidentMode gets no delegate it falls back to the
    /// ConfirmResidentExit message box.
    /// </summary>
    private Func<bool> _confirmResidentExit;
    private bool _residentEnabled;
    /// <summary>
    /// Becomes true only after exit is confirmed or the session is ending; both Closing handlers
    /// cancel the close and hide the window until it is set.
    /// </summary>
    private bool _residentExitRequested;
    /// <summary>
    /// Re-entrancy guard while the confirmation is open, so a second tray Exit request does nothing
    /// instead of stacking another dialog.
    /// </summary>
    private bool _confirmingResidentExit;
    /// <summary>
    /// Set by PrepareForSystemShutdown; AutomaticShipHero_Closing then lets the close through at
    /// once without waiting for source cleanup.
    /// </summary>
    private bool _systemSessionEnding;
    private HwndSource _residentSource;
    private string _startupNotice;
    private string _lastResidentNotice;
    /// <summary>
    /// True for any dedicated mode (plain, automatic or workstation), fixed in the constructor; it
    /// switches TickAsync from scanning to push observations.
    /// </summary>
    private readonly bool _shipHeroMode;
    private ShipHeroBridge _shipHeroBridge;
    private string _shipHeroStatus;
    /// <summary>
    /// True for the automatic and workstation modes; observations then come from ShipHeroCdpSource
    /// over the launched session's port instead of the pasted-script bridge.
    /// </summary>
    private readonly bool _shipHeroAutomatic;
    /// <summary>
    /// Cancelled on close or shutdown; its token ends the startup polling delay and the reconnect
    /// calls, which then surface as OperationCanceledException and are ignored.
    /// </summary>
    private readonly CancellationTokenSource _shipHeroStartLifetime = new();
    private ShipHeroLaunchSession _shipHeroSession;
    private ShipHeroCdpSource _shipHeroSource;
    /// <summary>
    /// Guard so StartShipHeroAsync runs one at a time; the workstation flows and
    /// UpdateWorkstationChrome also read it to refuse or disable other actions meanwhile.
    /// </summary>
    private bool _startingShipHero;
    /// <summary>
    /// Two-stage close: _shipHeroCloseStarted marks cleanup under way, and _shipHeroCloseReady lets
    /// the deferred second Close pass the Closing handler.
    /// </summary>
    private bool _shipHeroCloseReady;
    private bool _shipHeroCloseStarted;
    /// <summary>
    /// StopAsync tasks of stopped sources; pruned of finished tasks on each stop and awaited in
    /// full before the window finally closes.
    /// </summary>
    private readonly List<Task> _shipHeroCleanup = [];
    private readonly bool _workstationMode;
    /// <summary>
    /// Shared guard of ChooseStationWindowAsync and StationStartOrReconnectAsync, so only one
    /// workstation action runs at a time and buttons stay disabled meanwhile.
    /// </summary>
    private bool _stationOperating;
    private string _stationNotice;
    /// <summary>
    /// When set, UpdateWorkstationChrome labels the start button Reconnect, and
    /// StationStartOrReconnectAsync reconnects this window before starting a fresh session.
    /// </summary>
    private WindowEntry _stationReconnectWindow;
    /// <summary>
    /// Both workstation flows call reconnection through this field, so the call can be replaced on
    /// an instance; by default it is the session's static ReconnectSelectedAsync.
    /// </summary>
    private Func<WindowEntry, CancellationToken, Task<bool>> _reconnectSelected =
        ShipHeroLaunchSession.ReconnectSelectedAsync;

    /// <summary>
    /// Timer cadence: the normal interval until a full, untruncated region read succeeds, then the
    /// scoped one; SelectTarget and the EntireWindow setting put it back to normal.
    /// </summary>
    private static readonly TimeSpan NormalScanInterval = TimeSpan.FromMilliseconds(600);
    private static readonly TimeSpan ScopedScanInterval = TimeSpan.FromMilliseconds(300);
    private readonly DispatcherTimer _timer = new() { Interval = NormalScanInterval };
    /// <summary>
    /// Polls the clipboard sequence number while clipboard mode is on; ClipboardMode_Click starts
    /// and stops it.
    /// </summary>
    private readonly DispatcherTimer _clipboardTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    /// <summary>
    /// Single source of truth for the current link: scans, pushed observations, viewer navigation
    /// events and manual loads all go through it and read back a TrackingSnapshot.
    /// </summary>
    private readonly TrackingStateMachine _tracking = new(TimeSpan.FromMilliseconds(700), 2);
    /// <summary>
    /// Every tick expires an observation older than 1000 ms and refreshes the slow-scan indicator;
    /// it runs in every mode but does nothing without a target.
    /// </summary>
    private readonly DispatcherTimer _healthTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly ShortcutManager _shortcuts = new();
    private ViewerSettings _settings;
    private readonly bool _rememberGeneralWindow;
    private ViewerUrlPolicy _policy;
    private ViewerWindow _viewer;
    /// <summary>
    /// URL that was showing when the user closed the viewer; PresentSnapshot will not reopen the
    /// viewer for that same URL unless forced, and forgets it once the snapshot has no URL.
    /// </summary>
    private string _dismissedViewerUrl;
    private WindowEntry _target;
    private string _scopeAutomationId;
    private string _scopeControlType;
    private IReadOnlyList<ScanControl> _lastControls = [];
    /// <summary>
    /// Token source of the running scan or picker read; CancelScan cancels it, and the finally
    /// block of its owner disposes it and clears the field only if it is still the same instance.
    /// </summary>
    private CancellationTokenSource _scanCancellation;
    private bool _scanRunning;
    private bool _pickingControl;
    /// <summary>
    /// Start time of the running scan; UpdateScanProgress uses it to show the Restart button after
    /// two seconds, and it is null when nothing runs.
    /// </summary>
    private DateTimeOffset? _scanStartedAt;
    private bool _clipboardEnabled;
    /// <summary>
    /// Last clipboard sequence seen, so each clipboard change is read once however often the timer
    /// fires.
    /// </summary>
    private uint _lastClipboardSequence;
    private IReadOnlyList<string> _pendingManualCandidates = [];
    /// <summary>
    /// Child control that last had focus inside the target, captured every tick; ReturnToWms puts
    /// focus back on it.
    /// </summary>
    private IntPtr _lastFocusedControl;
    /// <summary>
    /// Increments for every scan, confirmation, pushed observation and CancelScan; a scan that
    /// fails is reported only if its generation is still the latest.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Bumped by CancelScan; scans, pickers and observation callbacks capture it and drop their
    /// result when it has moved on, as after a target change.
    /// </summary>
    private long _targetVersion;
    /// <summary>
    /// Bumped on each scanner change signal, so a scan begun before the change is discarded and
    /// TickAsync reads again.
    /// </summary>
    private long _changeSerial;
    private bool _closing;
    /// <summary>
    /// Set by a change signal or the Restart button; TickAsync's finally block queues another tick
    /// when it is still set.
    /// </summary>
    private bool _rescanRequested;
    /// <summary>
    /// After the scanner first reports RegionRead, later scans pass RequireRegion; SelectTarget and
    /// the EntireWindow setting reset it.
    /// </summary>
    private bool _regionEstablished;
    /// <summary>
    /// Extra status line that UpdateStatus prefers over the snapshot text; TickAsync clears it
    /// before each read and UpdateStatus clears it after showing a settled status.
    /// </summary>
    private string _statusDetail;
    /// <summary>
    /// Last status and candidate count logged, so a diagnostic entry is written only when either
    /// changes.
    /// </summary>
    private (string Status, int Candidates)? _lastDiagnosticState;
    /// <summary>
    /// Throttles TrySelectDefaultWindow to one window search every two seconds; MinValue makes the
    /// next call search at once.
    /// </summary>
    private DateTimeOffset _nextDefaultWindowCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// Shared client used unless the constructor gets another one: HTTP redirects are not followed
    /// and a request times out after six seconds.
    /// </summary>
    private static readonly PackLookupClient DefaultPackLookup = new(
        new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(6) });
    private readonly PackLookupClient _packLookup;
    /// <summary>
    /// Lookup results per order; _lookupOrder holds the normalized order number the cache belongs
    /// to, and ResetLookup clears both together.
    /// </summary>
    private readonly LookupCache _lookupCache = new();
    private string _lookupOrder;

    /// <summary>
    /// Static, so code outside this instance can read the followed window's handle; it is Zero
    /// whenever no window is followed.
    /// </summary>
    public static IntPtr SelectedTargetHandle { get; private set; }

    /// <summary>
    /// True when auto-select is on and the saved process is not a browser, or a title fingerprint
    /// or title filter is stored. Example: "chrome.exe" with both empty gives false, so startup
    /// shows the window instead of hiding it.
    /// </summary>
    private bool HasSavedGeneralWindow => _settings.AutoSelectEnabled &&
        (!RequiresWindowTitle(_settings.DefaultProcessName) ||
            _settings.DefaultTitleFingerprint.Length > 0 ||
            _settings.DefaultTitleContains.Length > 0);

    /// <summary>
    /// Path.GetFileNameWithoutExtension strips folder and extension, so a full path to "msedge.exe"
    /// and plain "msedge" match alike.
    /// </summary>
    private static bool RequiresWindowTitle(string process) =>
        BrowserProcesses.Contains(Path.GetFileNameWithoutExtension(process));

    /// <summary>
    /// Trims, upper-cases invariantly and hashes the UTF-8 bytes with SHA-256, giving 64 uppercase
    /// hex characters; " Orders " and "ORDERS" thus share one fingerprint, and only the hash of the
    /// title is stored.
    /// </summary>
    internal static string WindowTitleFingerprint(string title) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(title.Trim().ToUpperInvariant())));

    /// <summary>
    /// An empty fingerprint matches every window; otherwise the window's current title must
    /// normalize and hash to the stored value, so a renamed tab no longer matches.
    /// </summary>
    internal static bool MatchesGeneralWindowTitle(ViewerSettings settings, WindowEntry window) =>
        settings.DefaultTitleFingerprint.Length == 0 ||
        settings.DefaultTitleFingerprint == WindowTitleFingerprint(window.Title);

    /// <summary>
    /// Thin wrapper used by the window picker and the customer settings dialog.
    /// </summary>
    private async Task ApplyGeneralSetupAsync(WindowEntry selected, string key = null)
    {
        await SaveGeneralSetupAsync(selected, key);
    }

    /// <summary>
    /// Loads the stored settings afresh, changes only the station key and the remembered window,
    /// saves, and copies those same values into _settings only after the save succeeds; then it
    /// selects the window and, in tray mode, hides the controller.
    /// </summary>
    internal async Task SaveGeneralSetupAsync(WindowEntry selected, string key = null, string storagePath = null)
    {
        // Checked before anything is saved, so a window that closed while the dialog was open is
        // not remembered.
        if (selected != null && !IsCurrentWindow(selected))
        {
            StatusText.Text = "Your WMS window closed. Select it again.";
            return;
        }
        // Remembering happens only when the constructor enabled it; with no window and an
        // unchanged or null key nothing is loaded or saved.
        var rememberWindow = _rememberGeneralWindow && selected != null;
        var keyChanged = key != null && key != _settings.StationKey;
        if (rememberWindow || keyChanged)
        {
            var saved = await SettingsStore.LoadAsync(storagePath);
            if (keyChanged)
            {
                saved.StationKey = key;
            }
            if (rememberWindow)
            {
                // Clearing WorkstationSetupCompleted drops any workstation profile; the title
                // filter is emptied, and a fingerprint is stored only for browser processes, so
                // other processes are matched by name alone.
                saved.WorkstationSetupCompleted = false;
                saved.AutoSelectEnabled = true;
                saved.DefaultProcessName = selected.ProcessName;
                saved.DefaultTitleContains = string.Empty;
                saved.DefaultTitleFingerprint = RequiresWindowTitle(selected.ProcessName)
                    ? WindowTitleFingerprint(selected.Title) : string.Empty;
            }
            try
            {
                await SettingsStore.SaveAsync(saved, storagePath);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Nothing unsaved is applied, so the stored and in-memory settings stay alike.
                if (!_closing)
                {
                    StatusText.Text = "The settings could not be saved. Check that your Windows account can save application settings.";
                }
                return;
            }
            // The window closed during the save; in-memory state is left untouched because nothing
            // will use it.
            if (_closing)
            {
                return;
            }
            if (rememberWindow)
            {
                _settings.AutoSelectEnabled = true;
                _settings.DefaultProcessName = saved.DefaultProcessName;
                _settings.DefaultTitleContains = saved.DefaultTitleContains;
                _settings.DefaultTitleFingerprint = saved.DefaultTitleFingerprint;
                // Makes the next TrySelectDefaultWindow search immediately instead of waiting out
                // the throttle.
                _nextDefaultWindowCheck = DateTimeOffset.MinValue;
            }
            if (keyChanged)
            {
                // The key is passed to every lookup, so the running scan, the lookup cache and the
                // shown link are dropped and the cleared snapshot is shown.
                _settings.StationKey = saved.StationKey;
                CancelScan();
                var snapshot = _tracking.Clear(MonotonicClock.Now);
                UpdateStatus(snapshot);
                PresentSnapshot(snapshot);
            }
        }
        if (selected != null)
        {
            // Checked again because the awaits above leave time for the window to close or its
            // handle to be reused.
            if (!IsCurrentWindow(selected))
            {
                StatusText.Text = "Your WMS window closed. Select it again.";
                return;
            }
            SelectTarget(selected);
            NativeMethods.SetForegroundWindow(selected.Handle);
        }
        // Hides to the tray only when something will be followed, either the chosen window or one
        // to auto-select later.
        if (_residentEnabled && (_target != null || HasSavedGeneralWindow))
        {
            HideController();
        }
    }

    /// <summary>
    /// A handle alone can be reused by another process, so the window must still exist and still
    /// belong to the process id recorded when it was chosen.
    /// </summary>
    private static bool IsCurrentWindow(WindowEntry selected)
    {
        var handle = selected.Handle;
        return NativeMethods.IsWindow(handle) && GetWindowProcessId(handle) == selected.ProcessId;
    }
    /// <summary>
    /// One-time setup of tray mode; a second call throws. It hooks the window procedure for the
    /// wake message, wires tray events, hides on minimize, hides instead of closing outside the
    /// dedicated modes, and releases tray and hook once the window has closed.
    /// </summary>
    public void EnableResidentMode(IWorkstationTray tray, Func<bool> confirmExit = null)
    {
        if (_residentEnabled)
        {
            throw new InvalidOperationException("The background tray is already enabled.");
        }
        // EnsureHandle creates the native window even if it was never shown, so the wake hook
        // works while the controller starts hidden.
        var handle = new WindowInteropHelper(this).EnsureHandle();
        _residentSource = HwndSource.FromHwnd(handle) ??
            throw new InvalidOperationException("Controller window unavailable.");
        _residentSource.AddHook(ResidentMessage);
        _residentTray = tray;
        _residentEnabled = true;
        _confirmResidentExit = confirmExit ?? ConfirmResidentExit;
        tray.OpenRequested += ShowController;
        tray.ExitRequested += RequestResidentExit;
        StateChanged += (_, _) =>
        {
            if (_residentEnabled && !_closing && WindowState == WindowState.Minimized)
            {
                HideController();
            }
        };
        // In the automatic dedicated modes AutomaticShipHero_Closing already hides instead of
        // closing, so this handler is added only outside the dedicated modes.
        if (!_shipHeroMode)
        {
            Closing += (_, args) =>
            {
                if (_residentExitRequested)
                {
                    return;
                }
                // Any close but a confirmed exit, such as the title-bar button, only hides the
                // window.
                args.Cancel = true;
                HideController();
            };
        }
        Closed += (_, _) =>
        {
            // The tray reference is taken and cleared first, so it is unsubscribed and disposed
            // once.
            var disposedTray = _residentTray;
            _residentTray = null;
            if (disposedTray != null)
            {
                disposedTray.OpenRequested -= ShowController;
                disposedTray.ExitRequested -= RequestResidentExit;
                disposedTray.Dispose();
            }
            _residentSource?.RemoveHook(ResidentMessage);
            _residentSource = null;
        };
    }

    /// <summary>
    /// Requires EnableResidentMode first. General mode hides and auto-selects when a window is
    /// remembered, otherwise shows the controller. Dedicated modes show it only for first setup,
    /// run the initializer (InitializeWorkstationAsync by default), and hide it again once
    /// configured.
    /// </summary>
    public async Task StartResidentAsync(Func<Task> initialize = null)
    {
        if (!_residentEnabled)
        {
            throw new InvalidOperationException("Tray must be available before background startup.");
        }
        if (!_shipHeroMode)
        {
            if (HasSavedGeneralWindow)
            {
                HideController();
                TrySelectDefaultWindow();
            }
            else
            {
                ShowController();
            }
            UpdateResidentStatus();
            return;
        }
        var initialSetup = !WorkstationProfile.IsConfigured(_settings);
        if (initialSetup)
        {
            ShowController();
        }
        else
        {
            HideController();
        }
        await (initialize?.Invoke() ?? InitializeWorkstationAsync());
        if (_closing)
        {
            return;
        }
        // After first setup the window hides only when setup left no notice, then announces
        // readiness once; on later starts it hides whenever configured, and any notice shows
        // through the tray attention state.
        if (WorkstationProfile.IsConfigured(_settings) && (!initialSetup || _stationNotice == null))
        {
            HideController();
            if (initialSetup)
            {
                _residentTray?.Notify(
                    "obdavio-i packing viewer is ready",
                    "obdavio-i packing viewer keeps running by the clock. Open packing instructions in ShipHero as usual.");
            }
        }
        UpdateResidentStatus();
    }

    public void ShowController()
    {
        if (_closing)
        {
            return;
        }
        // Taskbar entry and Normal state are restored before Show and Activate, so a window hidden
        // while minimized comes back visible rather than as a taskbar icon.
        ShowInTaskbar = true;
        WindowState = WindowState.Normal;
        Show();
        Activate();
    }

    /// <summary>
    /// Leaves a hidden window in Normal state, so the next ShowController does not reopen it
    /// minimized.
    /// </summary>
    private void HideController()
    {
        Hide();
        ShowInTaskbar = false;
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
    }

    /// <summary>
    /// The wake message, whose value ControllerInstance defines, brings the controller forward;
    /// every other message passes on unhandled.
    /// </summary>
    private nint ResidentMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == ControllerInstance.WakeMessage)
        {
            handled = true;
            ShowController();
        }
        return nint.Zero;
    }

    private bool ConfirmResidentExit() =>
        MessageBox.Show(
            "Exit obdavio-i packing viewer? Automatic packing previews will stop until obdavio-i packing viewer is started again. Your WMS will stay open.",
            "Exit obdavio-i packing viewer",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Ignored while closing, after exit was confirmed, or while a confirmation is already open.
    /// </summary>
    private void RequestResidentExit()
    {
        if (_closing || _residentExitRequested || _confirmingResidentExit)
        {
            return;
        }
        _confirmingResidentExit = true;
        try
        {
            // A declined or failed confirmation returns; _closing is checked again because the
            // window may have begun closing while the dialog was open.
            if (_confirmResidentExit?.Invoke() != true || _closing)
            {
                return;
            }
            // Set before Close so both Closing handlers let this close through.
            _residentExitRequested = true;
            Close();
        }
        finally
        {
            _confirmingResidentExit = false;
        }
    }

    /// <summary>
    /// Marks exit and session end so no Closing handler cancels, ends startup waits, and starts
    /// stopping the source without awaiting it.
    /// </summary>
    public void PrepareForSystemShutdown()
    {
        _residentExitRequested = true;
        _systemSessionEnding = true;
        _closing = true;
        _shipHeroStartLifetime.Cancel();
        StopAutomaticShipHeroSource();
    }

    public void SetStartupRegistrationResult(bool succeeded)
    {
        // A failed registration leaves a notice that UpdateResidentStatus shows in the help text
        // and raises on the tray.
        _startupNotice = succeeded
            ? null
            : "obdavio-i packing viewer is running, but Windows sign-in startup needs help from your support team.";
        UpdateResidentStatus();
    }

    public void SetBackgroundUnavailable()
    {
        _startupNotice = "obdavio-i packing viewer could not open its background tray. Keep this window open and ask your support team for help.";
        UpdateResidentStatus();
    }

    /// <summary>
    /// The startup notice wins over the station notice. The tray attention flag follows whether any
    /// notice exists, and a balloon appears only for a notice that changed while the window is
    /// hidden.
    /// </summary>
    private void UpdateResidentStatus()
    {
        if (_startupNotice != null)
        {
            HelpText.Text = _startupNotice;
        }
        if (_residentTray == null || _closing)
        {
            return;
        }
        var notice = _startupNotice ?? _stationNotice;
        _residentTray.SetAttention(notice != null);
        if (notice != null && notice != _lastResidentNotice && !IsVisible)
        {
            _residentTray.Notify(
                "obdavio-i packing viewer needs attention",
                notice + " Click the obdavio-i packing viewer icon by the clock.");
        }
        _lastResidentNotice = notice;
    }

    /// <summary>
    /// Stops the CDP source too; the bridge field is cleared before Dispose, so callbacks already
    /// queued fail their ReferenceEquals check.
    /// </summary>
    private void StopShipHeroBridge()
    {
        StopAutomaticShipHeroSource();
        var bridge = _shipHeroBridge;
        _shipHeroBridge = null;
        _shipHeroStatus = null;
        bridge?.Dispose();
    }

    /// <summary>
    /// Automatic modes hand off to EnsureAutomaticShipHeroSource. Otherwise one bridge is created
    /// per target while following automatically, and only for a target whose process name equals
    /// the expected packing-station name, compared ignoring case.
    /// </summary>
    private void EnsureShipHeroBridge()
    {
        if (_shipHeroAutomatic)
        {
            EnsureAutomaticShipHeroSource();
            return;
        }
        if (!_shipHeroMode || _shipHeroBridge != null || _closing || _target == null ||
            _tracking.Snapshot.Mode != ViewerMode.Automatic)
        {
            return;
        }
        if (!_target.ProcessName.Equals("ShipHeroPackingStation", StringComparison.OrdinalIgnoreCase))
        {
            _shipHeroStatus = "Select the ShipHero Packing Station window for this dedicated mode.";
            UpdateStatus(_tracking.Snapshot);
            return;
        }
        try
        {
            var bridge = new ShipHeroBridge(_policy, _settings.AllowedOrigins);
            _shipHeroBridge = bridge;
            // The captured version and bridge let each queued observation be dropped once the
            // target changed, the bridge was replaced, the mode left Automatic, or the window
            // vanished or now belongs to another process.
            var version = _targetVersion;
            bridge.Observed += observation => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closing || !ReferenceEquals(_shipHeroBridge, bridge) || version != _targetVersion ||
                    _target == null || _tracking.Snapshot.Mode != ViewerMode.Automatic ||
                    !NativeMethods.IsWindow(_target.Handle))
                {
                    return;
                }
                NativeMethods.GetWindowThreadProcessId(_target.Handle, out var processId);
                if (processId != _target.ProcessId)
                {
                    return;
                }
                ApplyShipHeroObservation(observation);
            }));
            _shipHeroStatus = "Waiting for ShipHero page — click Copy ShipHero setup, then load it in the ShipHero Console.";
            UpdateStatus(_tracking.Snapshot);
        }
        catch (Exception error)
        {
            // A start failure is traced by exception type name only, and the status points the
            // user at the copy button again.
            PerformanceTrace.Write(
                "shiphero-connection-fault",
                _targetVersion,
                0,
                0,
                null,
                null,
                error.GetType().Name);
            _shipHeroStatus = "Unable to start the local ShipHero connection. Try Copy ShipHero setup again.";
            UpdateStatus(_tracking.Snapshot);
        }
    }

    /// <summary>
    /// Maps one pushed observation into the tracker and sets the dedicated-mode status. "connected"
    /// only invalidates the current observation; every other kind is applied under a new generation
    /// and traced with its confirmation flag.
    /// </summary>
    private void ApplyShipHeroObservation(ShipHeroObservation observation)
    {
        var now = MonotonicClock.Now;
        if (observation.Kind == "connected")
        {
            _tracking.InvalidateObservation(now);
            _shipHeroStatus = "ShipHero connected — waiting for the current instruction";
        }
        else
        {
            // Kinds not listed, such as "ambiguous", "hidden" or "waiting-page", fall to
            // WaitingWindow, so no link is taken from them.
            var kind = observation.Kind switch
            {
                "candidate" => ObservationKind.Candidate,
                "multiple" => ObservationKind.Multiple,
                "no-link" or "missing" => ObservationKind.NoLink,
                "incomplete" => ObservationKind.IncompleteRead,
                "fault" or "disconnected" => ObservationKind.ReadFailure,
                _ => ObservationKind.WaitingWindow,
            };
            // An unconfirmed candidate first invalidates the current observation before being
            // applied; a confirmed candidate is applied directly.
            if (kind == ObservationKind.Candidate && !observation.Confirmed)
            {
                _tracking.InvalidateObservation(now);
            }
            var snapshot = _tracking.ApplyObservation(
                ++_generation,
                kind,
                observation.Urls,
                now);
            // Kinds without a message here, such as "candidate", "multiple" or "no-link", set the
            // status to null, so UpdateStatus falls back to the snapshot's own text.
            _shipHeroStatus = observation.Kind switch
            {
                "ambiguous" => "Several ShipHero instruction/page sources — paused. Reconnect only the selected page.",
                "unrecognized" => "ShipHero connected — open the PACKING INSTRUCTION message.",
                "disconnected" => "ShipHero page disconnected — paused. Reconnect after a page reload.",
                "waiting-page" => "ShipHero connected — sign in normally, then open a packing instruction.",
                "hidden" => "ShipHero page hidden — viewer paused",
                "fault" => "ShipHero page connection fault — viewer paused",
                "incomplete" => "Current ShipHero instruction is incomplete — viewer paused",
                "missing" => "ShipHero instruction closed — waiting for the current order",
                _ => null,
            };
            PerformanceTrace.Write(
                "shiphero-dom-observation",
                _targetVersion,
                0,
                snapshot.DocumentVersion,
                outcome: observation.Kind + (observation.Confirmed ? "-confirmed" : string.Empty));
        }
        // In automatic modes a disconnect is followed by a new source on the next tick, so the
        // message says reconnection is automatic.
        if (_shipHeroAutomatic && observation.Kind == "disconnected")
        {
            _shipHeroStatus = "ShipHero connection interrupted — viewer paused; reconnecting automatically.";
        }
        UpdateStatus(_tracking.Snapshot);
        PresentSnapshot(_tracking.Snapshot);
    }

    /// <summary>
    /// Clears the link first; CancelScan also stops any existing bridge in this mode, so
    /// EnsureShipHeroBridge builds a fresh one whose setup script is copied. When it cannot, it has
    /// already set the reason.
    /// </summary>
    private void CopyShipHeroSetup_Click(object sender, RoutedEventArgs e)
    {
        if (_target == null)
        {
            StatusText.Text = "Select the ShipHero window first.";
            return;
        }
        CancelScan();
        _tracking.Clear(MonotonicClock.Now);
        PresentSnapshot(_tracking.Snapshot);
        EnsureShipHeroBridge();
        if (_shipHeroBridge == null)
        {
            return;
        }
        try
        {
            // The clipboard can be held by another process; any failure here only shows a retry
            // message.
            Clipboard.SetText(_shipHeroBridge.SetupScript());
            _shipHeroStatus = "Setup script copied. Paste once in the selected ShipHero page Console; then return to packing.";
            UpdateStatus(_tracking.Snapshot);
        }
        catch
        {
            StatusText.Text = "Unable to copy setup script. Try again when the clipboard is available.";
        }
    }

    /// <summary>
    /// Closing handler for automatic modes. Session end passes through; in tray mode without
    /// confirmed exit it hides. Otherwise the first close is cancelled, the source is stopped and
    /// its cleanup awaited, then Close runs again at Background priority and passes because
    /// _shipHeroCloseReady is set.
    /// </summary>
    private async void AutomaticShipHero_Closing(object sender, CancelEventArgs args)
    {
        if (_systemSessionEnding)
        {
            return;
        }
        if (_residentEnabled && !_residentExitRequested)
        {
            args.Cancel = true;
            HideController();
            return;
        }
        if (_shipHeroCloseReady)
        {
            return;
        }
        args.Cancel = true;
        // Later close attempts during cleanup are cancelled too, without starting cleanup twice.
        if (_shipHeroCloseStarted)
        {
            return;
        }
        _shipHeroCloseStarted = true;
        _closing = true;
        _shipHeroStartLifetime.Cancel();
        PresentSnapshot(_tracking.Clear(MonotonicClock.Now));
        StopAutomaticShipHeroSource();
        try
        {
            await Task.WhenAll(_shipHeroCleanup);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            PerformanceTrace.Write("shiphero-cleanup-fault", 0, 0, 0, null, null, error.GetType().Name);
        }
        _shipHeroCloseReady = true;
        // No second Close is queued once the dispatcher or the session is shutting down.
        if (_systemSessionEnding || Dispatcher.HasShutdownStarted)
        {
            return;
        }
        await Dispatcher.InvokeAsync(Close, DispatcherPriority.Background);
    }

    /// <summary>
    /// The workstation mode may reconnect a remembered window first; the other automatic mode
    /// starts or resumes directly.
    /// </summary>
    private async void StartShipHero_Click(object sender, RoutedEventArgs e)
    {
        if (_workstationMode)
        {
            await StationStartOrReconnectAsync();
        }
        else
        {
            await StartShipHeroAsync();
        }
    }

    /// <summary>
    /// Reuses a live session, otherwise resumes one (resumeOnly) or starts or resumes one; a null
    /// session returns quietly. It then polls the session's visible windows every 400 ms for up to
    /// 30 s and follows the only one found.
    /// </summary>
    private async Task StartShipHeroAsync(bool resumeOnly = false)
    {
        if (_closing || _startingShipHero)
        {
            return;
        }
        _startingShipHero = true;
        StartShipHeroButton.IsEnabled = false;
        try
        {
            // The null-conditional treats a missing session as dead, so a new one is created.
            if (_shipHeroSession?.IsAlive != true)
            {
                _shipHeroSession?.Dispose();
                _shipHeroSession = resumeOnly
                    ? ShipHeroLaunchSession.Resume()
                    : ShipHeroLaunchSession.StartOrResume();
            }
            if (_shipHeroSession == null)
            {
                return;
            }
            if (_workstationMode)
            {
                _stationNotice = null;
            }
            _shipHeroStatus = "Connecting to ShipHero — sign in normally. No setup script is needed.";
            UpdateStatus(_tracking.Snapshot);
            var opening = Stopwatch.StartNew();
            while (!_closing && _shipHeroSession.IsAlive &&
                opening.Elapsed < TimeSpan.FromSeconds(30))
            {
                var windows = WindowCatalog.GetVisibleWindows()
                    .Where(window => window.ProcessId == _shipHeroSession.ProcessId)
                    .ToArray();
                if (_workstationMode)
                {
                    // Workstation mode keeps only windows WorkstationProfile accepts; other
                    // windows of the same process are ignored.
                    windows = windows.Where(WorkstationProfile.Supports).ToArray();
                }
                if (windows.Length == 1)
                {
                    SelectTarget(windows[0]);
                    return;
                }
                // Several windows stop polling with a message rather than guessing which one to
                // follow.
                if (windows.Length > 1)
                {
                    if (_workstationMode)
                    {
                        _stationNotice =
                            "More than one ShipHero window is open. Choose the window for this workstation.";
                        UpdateStatus(_tracking.Snapshot);
                        return;
                    }
                    _shipHeroStatus =
                        "More than one ShipHero window is open. Close extra ShipHero windows, then click Start ShipHero.";
                    UpdateStatus(_tracking.Snapshot);
                    return;
                }
                // The lifetime token makes this delay throw on close; the empty catch below ends
                // startup quietly.
                await Task.Delay(400, _shipHeroStartLifetime.Token);
            }
            // Reached when the session died or 30 s passed without exactly one window.
            if (!_closing)
            {
                _shipHeroStatus = "ShipHero closed before connecting. Click Start ShipHero to try again.";
                if (_workstationMode)
                {
                    _stationNotice =
                        "ShipHero is still opening or has closed. Try Start ShipHero when you're ready.";
                }
                UpdateStatus(_tracking.Snapshot);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or Win32Exception)
        {
            // Workstation errors: if exactly one remembered window is visible, Reconnect is
            // offered for it; otherwise the user is asked to choose a window.
            if (_workstationMode)
            {
                var matches = WorkstationProfile.Matches(_settings, WindowCatalog.GetVisibleWindows());
                if (matches.Count == 1)
                {
                    SetStationReconnect(
                        matches[0],
                        "ShipHero needs to reconnect. Finish your current work, then choose Reconnect ShipHero.");
                    return;
                }
                _stationNotice = "ShipHero could not connect. Choose your ShipHero window to continue.";
                UpdateStatus(_tracking.Snapshot);
                return;
            }
            // FileNotFoundException is an IOException, so it reaches this handler; its message and
            // InvalidOperationException messages are shown as they are, others get a generic text.
            _shipHeroStatus = error is InvalidOperationException or FileNotFoundException
                ? error.Message
                : "Could not start ShipHero. Confirm it is installed and try again.";
            UpdateStatus(_tracking.Snapshot);
        }
        finally
        {
            // Runs on every exit path, including the early returns after a window is selected.
            _startingShipHero = false;
            if (!_closing)
            {
                StartShipHeroButton.IsEnabled = true;
                if (_workstationMode)
                {
                    UpdateStatus(_tracking.Snapshot);
                }
            }
        }
    }

    /// <summary>
    /// Needs a live launched session whose process is the followed window's; otherwise it asks the
    /// user to start through this app. The new source connects to the session's port and runs
    /// fire-and-forget.
    /// </summary>
    private void EnsureAutomaticShipHeroSource()
    {
        if (_closing || _shipHeroSource != null || _target == null ||
            _tracking.Snapshot.Mode != ViewerMode.Automatic)
        {
            return;
        }
        if (_shipHeroSession?.IsAlive != true ||
            _target.ProcessId != _shipHeroSession.ProcessId)
        {
            _shipHeroStatus =
                "Click Start ShipHero to connect automatically. If ShipHero is already open, exit it normally first.";
            UpdateStatus(_tracking.Snapshot);
            return;
        }
        var source = new ShipHeroCdpSource(
            _shipHeroSession.Port, _shipHeroSession.ProcessId, _policy, _settings.AllowedOrigins);
        _shipHeroSource = source;
        var version = _targetVersion;
        // Same stale checks as the bridge: a queued observation is dropped if the source was
        // replaced, the target changed, the mode left Automatic, or the window is gone or changed
        // process.
        source.Observed += observation => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_closing || !ReferenceEquals(_shipHeroSource, source) || version != _targetVersion ||
                _target == null || _tracking.Snapshot.Mode != ViewerMode.Automatic ||
                !NativeMethods.IsWindow(_target.Handle))
            {
                return;
            }
            NativeMethods.GetWindowThreadProcessId(_target.Handle, out var processId);
            if (processId != _target.ProcessId)
            {
                return;
            }
            ApplyShipHeroObservation(observation);
        }));
        _shipHeroStatus = "Connecting automatically — keep ShipHero open and sign in normally.";
        UpdateStatus(_tracking.Snapshot);
        _ = RunAutomaticSourceAsync(source);
    }

    /// <summary>
    /// When the current source fails, it is disposed and cleared and a synthetic "disconnected"
    /// observation pauses the viewer; the next TickAsync then finds no source and
    /// EnsureAutomaticShipHeroSource creates a new one.
    /// </summary>
    private async Task RunAutomaticSourceAsync(ShipHeroCdpSource source)
    {
        try
        {
            await source.RunAsync();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (!_closing && ReferenceEquals(_shipHeroSource, source))
            {
                source.Dispose();
                _shipHeroSource = null;
                ApplyShipHeroObservation(new ShipHeroObservation("disconnected", [], false, 0));
            }
        }
    }

    /// <summary>
    /// Does not wait: finished tasks are pruned and the new StopAsync task is kept so
    /// AutomaticShipHero_Closing can await it.
    /// </summary>
    private void StopAutomaticShipHeroSource()
    {
        var source = _shipHeroSource;
        _shipHeroSource = null;
        _shipHeroCleanup.RemoveAll(task => task.IsCompleted);
        if (source != null)
        {
            _shipHeroCleanup.Add(source.StopAsync());
        }
    }

    /// <summary>
    /// Configured: starts the session and follows its window. Not configured: if no visible window
    /// qualifies, tries to launch; not installed stops with a notice, other launch errors are
    /// ignored; then the window picker opens.
    /// </summary>
    private async Task InitializeWorkstationAsync()
    {
        if (WorkstationProfile.IsConfigured(_settings))
        {
            await StartShipHeroAsync();
            return;
        }
        if (WindowCatalog.GetVisibleWindows().All(window => !WorkstationProfile.Supports(window)))
        {
            try
            {
                _shipHeroSession = ShipHeroLaunchSession.Resume() ?? ShipHeroLaunchSession.StartOrResume();
            }
            catch (FileNotFoundException)
            {
                _stationNotice =
                    "ShipHero Packing Station is not installed. Ask your support team to install it, then choose its window.";
                UpdateStatus(_tracking.Snapshot);
                return;
            }
            catch (Exception error) when (error is InvalidOperationException or IOException or Win32Exception)
            {
                // The operator can still choose an already-open ShipHero window.
            }
        }
        if (!_closing)
        {
            await ChooseStationWindowAsync();
        }
    }

    /// <summary>
    /// The profile is written into _settings first; if saving fails, the two flags that mark it
    /// configured are reset and the error is rethrown for the caller's message.
    /// </summary>
    private async Task RememberStationWindowAsync(WindowEntry selected, string storagePath = null)
    {
        WorkstationProfile.Remember(_settings, selected);
        try
        {
            await SettingsStore.SaveAsync(_settings, storagePath);
        }
        catch
        {
            _settings.WorkstationSetupCompleted = false;
            _settings.AutoSelectEnabled = false;
            throw;
        }
    }

    /// <summary>
    /// Lets the user pick the workstation window, drops the current target, saves the choice, and
    /// either follows it directly when the running session owns it or reconnects it and starts a
    /// fresh session.
    /// </summary>
    private async Task ChooseStationWindowAsync()
    {
        if (_stationOperating || _closing || _startingShipHero)
        {
            return;
        }
        _stationOperating = true;
        try
        {
            var dialog = new WindowPickerWindow(stationMode: true) { Owner = this };
            // Cancelling keeps the current state; only an unconfigured workstation gets a reminder
            // notice.
            if (dialog.ShowDialog() != true || dialog.SelectedWindow is not { } selected)
            {
                if (!WorkstationProfile.IsConfigured(_settings))
                {
                    _stationNotice = "Choose your ShipHero window when you're ready to set up this workstation.";
                }
                UpdateStatus(_tracking.Snapshot);
                return;
            }
            // The old target is dropped before the save, so nothing keeps following it if saving
            // fails.
            CancelScan();
            _target = null;
            SelectedTargetHandle = IntPtr.Zero;
            PresentSnapshot(_tracking.Clear(MonotonicClock.Now));

            await RememberStationWindowAsync(selected);
            if (_closing)
            {
                return;
            }
            _stationNotice = null;
            _stationReconnectWindow = null;
            _shipHeroSession?.Dispose();
            // Resume returns the running session, if any; when it owns the chosen window, that
            // window is followed, shown and brought forward without reconnecting.
            _shipHeroSession = ShipHeroLaunchSession.Resume();
            if (_shipHeroSession?.ProcessId is { } currentProcess &&
                currentProcess == selected.ProcessId)
            {
                SelectTarget(selected);
                NativeMethods.ShowWindow(selected.Handle, 9);
                NativeMethods.SetForegroundWindow(selected.Handle);
                return;
            }
            // A false result means the app could not reconnect now, so Reconnect is offered for
            // later and the chosen window stays remembered.
            if (!await _reconnectSelected(selected, _shipHeroStartLifetime.Token))
            {
                SetStationReconnect(
                    selected,
                    "ShipHero is still open. Finish your current work, then choose Reconnect ShipHero.");
                return;
            }
            if (_closing)
            {
                return;
            }
            // The old session object is dropped so StartShipHeroAsync creates or resumes a new one
            // for the reconnected process.
            _shipHeroSession?.Dispose();
            _shipHeroSession = null;
            await StartShipHeroAsync();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            InvalidOperationException or ArgumentException or Win32Exception)
        {
            _stationNotice =
                "Setup could not finish. Keep ShipHero open and choose its window again. If this repeats, ask your support team.";
            UpdateStatus(_tracking.Snapshot);
        }
        finally
        {
            _stationOperating = false;
            if (!_closing)
            {
                UpdateStatus(_tracking.Snapshot);
            }
        }
    }

    /// <summary>
    /// Stores the window to reconnect and a message; the next UpdateWorkstationChrome relabels the
    /// start button as Reconnect.
    /// </summary>
    private void SetStationReconnect(WindowEntry selected, string message)
    {
        _stationReconnectWindow = selected;
        _stationNotice = message;
        UpdateStatus(_tracking.Snapshot);
    }

    /// <summary>
    /// Start button handler in workstation mode: clears the notice and, when a reconnect is
    /// pending, clears the target and reconnects that window first, then starts or resumes the
    /// session.
    /// </summary>
    private async Task StationStartOrReconnectAsync()
    {
        if (_closing || _startingShipHero || _stationOperating)
        {
            return;
        }
        _stationOperating = true;
        UpdateStatus(_tracking.Snapshot);
        try
        {
            _stationNotice = null;
            if (_stationReconnectWindow is { } selected)
            {
                try
                {
                    CancelScan();
                    _target = null;
                    SelectedTargetHandle = IntPtr.Zero;
                    PresentSnapshot(_tracking.Clear(MonotonicClock.Now));

                    // A window that already vanished skips reconnection and goes straight to a
                    // fresh start; a false result keeps the reconnect pending with a new message.
                    if (NativeMethods.IsWindow(selected.Handle) &&
                        !await _reconnectSelected(selected, _shipHeroStartLifetime.Token))
                    {
                        if (!_closing)
                        {
                            SetStationReconnect(
                                selected,
                                "ShipHero has not closed yet. Finish any message in ShipHero, then try Reconnect ShipHero again.");
                        }
                        return;
                    }
                    if (_closing)
                    {
                        return;
                    }
                    // Reconnect succeeded: the pending window and old session are dropped before
                    // StartShipHeroAsync.
                    _stationReconnectWindow = null;
                    _shipHeroSession?.Dispose();
                    _shipHeroSession = null;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    if (!_closing)
                    {
                        SetStationReconnect(
                            selected,
                            "ShipHero could not reconnect. Finish your current work, then try again.");
                    }
                    return;
                }
            }
            await StartShipHeroAsync();
        }
        finally
        {
            _stationOperating = false;
            if (!_closing)
            {
                UpdateStatus(_tracking.Snapshot);
            }
        }
    }

    /// <summary>
    /// Rebuilds the workstation buttons and texts on every status update; Start is shown only when
    /// configured and either nothing is followed or a reconnect is pending.
    /// </summary>
    private void UpdateWorkstationChrome(TrackingSnapshot snapshot)
    {
        SelectWmsButton.Content = WorkstationProfile.IsConfigured(_settings) ? "Change window" : "Choose window";
        SelectWmsButton.IsEnabled = !_startingShipHero && !_stationOperating;
        StartShipHeroButton.IsEnabled = !_startingShipHero && !_stationOperating;
        StartShipHeroButton.Content = _stationReconnectWindow == null ? "Start ShipHero" : "Reconnect ShipHero";
        StartShipHeroButton.Visibility = WorkstationProfile.IsConfigured(_settings) &&
            (_target == null || _stationReconnectWindow != null)
            ? Visibility.Visible
            : Visibility.Collapsed;
        TargetText.Text = _target != null ? "Following ShipHero Shipping" : "ShipHero workstation";
        // Overwrites the help text UpdateStatus set just before, and the status with
        // WorkstationStatus.
        HelpText.Text =
            "Packing instructions open automatically. F8: Viewer · F9: ShipHero.";
        ChooseLinkButton.Visibility = Visibility.Collapsed;
        StatusText.Text = WorkstationStatus(snapshot);
    }

    /// <summary>
    /// Turns the snapshot and _shipHeroStatus into one user-facing line, checked in order: station
    /// notice, load failure, ready, loading, several links, not configured, no target, then the
    /// dedicated status words. Example: a snapshot status "Ready" gives "Preview open" even if
    /// _shipHeroStatus mentions a disconnect.
    /// </summary>
    private string WorkstationStatus(TrackingSnapshot snapshot)
    {
        if (_stationNotice != null)
        {
            return _stationNotice;
        }
        if (snapshot.Status.Contains("Load failed", StringComparison.Ordinal))
        {
            return "The packing view could not load. Use Retry in the Viewer.";
        }
        if (snapshot.Status.StartsWith("Ready", StringComparison.Ordinal))
        {
            return "Preview open";
        }
        if (snapshot.Status.StartsWith("Loading", StringComparison.Ordinal))
        {
            return "Loading preview…";
        }
        if (snapshot.CandidateCount > 1 ||
            (_shipHeroStatus?.Contains("Several", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            return "Several packing links were found. Keep only the current instruction open, or ask support to check it.";
        }
        if (!WorkstationProfile.IsConfigured(_settings))
        {
            return "Choose your ShipHero window to get started.";
        }
        if (_target == null)
        {
            return _startingShipHero
                ? "Starting your ShipHero workstation…"
                : "Open your ShipHero workstation to begin.";
        }
        if (_shipHeroStatus?.Contains("incomplete", StringComparison.OrdinalIgnoreCase) ?? false)
        {
            return "Waiting for ShipHero to finish displaying the current instruction.";
        }
        if (_shipHeroStatus?.Contains("hidden", StringComparison.OrdinalIgnoreCase) ?? false)
        {
            return "Bring ShipHero back into view to continue.";
        }
        if ((_shipHeroStatus?.Contains("disconnect", StringComparison.OrdinalIgnoreCase) ?? false) ||
            (_shipHeroStatus?.Contains("fault", StringComparison.OrdinalIgnoreCase) ?? false) ||
            (_shipHeroStatus?.Contains("stopped", StringComparison.OrdinalIgnoreCase) ?? false) ||
            (_shipHeroStatus?.Contains("interrupted", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            return "Connection interrupted — obdavio-i packing viewer is reconnecting.";
        }
        if (_shipHeroStatus?.Contains("sign in", StringComparison.OrdinalIgnoreCase) ?? false)
        {
            return "Connect to ShipHero and sign in normally.";
        }
        if (snapshot.Status.Contains("Confirming", StringComparison.OrdinalIgnoreCase))
        {
            return "Checking the current packing instruction…";
        }
        return "Ready — open a packing instruction in ShipHero.";
    }

    /// <summary>
    /// Derives the mode flags, prepares the settings, builds the URL policy and viewer, sets
    /// mode-specific buttons, and wires timers, scanner signal and close cleanup. Workstation mode
    /// implies both dedicated flags.
    /// </summary>
    public MainWindow(ViewerSettings settings, bool shipHeroMode = false,
        bool shipHeroAutomatic = false, bool workstationMode = false, PackLookupClient packLookup = null,
        bool rememberGeneralWindow = false)
    {
        _rememberGeneralWindow = rememberGeneralWindow;
        _packLookup = packLookup ?? DefaultPackLookup;
        _workstationMode = workstationMode;
        if (workstationMode)
        {
            // Prepare runs before the flags are derived, so the checks below see the
            // workstation-prepared settings.
            settings = WorkstationProfile.Prepare(settings);
        }
        _shipHeroMode = shipHeroMode || shipHeroAutomatic || workstationMode;
        _shipHeroAutomatic = shipHeroAutomatic || workstationMode;
        // Outside the dedicated modes a stored workstation profile is removed from the in-memory
        // settings, so the general mode does not auto-select the workstation window.
        if (!_shipHeroMode && WorkstationProfile.IsConfigured(settings))
        {
            settings.WorkstationSetupCompleted = false;
            settings.AutoSelectEnabled = false;
            settings.DefaultProcessName = string.Empty;
            settings.DefaultTitleContains = string.Empty;
            settings.DefaultTitleFingerprint = string.Empty;
        }
        InitializeComponent();
        _settings = settings;
        // With auto-select on the window is shown without being activated, so it does not take
        // focus from the target at startup.
        ShowActivated = !settings.AutoSelectEnabled;
        _policy = new ViewerUrlPolicy(settings.AllowedOrigins);
        CreateViewer();
        // The support title marks the plain dedicated mode, the one that relies on a pasted setup
        // script.
        Title = _shipHeroMode && !_workstationMode
            ? "obdavio-i packing viewer 1.6.8 — support"
            : "obdavio-i packing viewer 1.6.8";
        CopyShipHeroSetupButton.Visibility = _shipHeroMode && !_shipHeroAutomatic
            ? Visibility.Visible
            : Visibility.Collapsed;
        StartShipHeroButton.Visibility = _shipHeroAutomatic ? Visibility.Visible : Visibility.Collapsed;
        SelectWmsButton.Visibility = _shipHeroAutomatic ? Visibility.Collapsed : Visibility.Visible;
        if (_workstationMode)
        {
            SettingsButton.Visibility = Visibility.Collapsed;
            SelectWmsButton.Visibility = Visibility.Visible;
            StartShipHeroButton.Visibility = Visibility.Collapsed;
        }
        if (_shipHeroAutomatic)
        {
            Closing += AutomaticShipHero_Closing;
            _shipHeroStatus = "Click Start ShipHero, then sign in and pack normally. No Console setup is needed.";
            HelpText.Text = "Start ShipHero from obdavio-i packing viewer. Packing instructions are followed automatically. F8: Viewer · F9: WMS.";
            // Workstation mode with the tray leaves initialization to StartResidentAsync; the
            // other automatic mode only resumes an already running session on load and does not
            // launch one.
            Loaded += async (_, _) =>
            {
                if (_workstationMode)
                {
                    if (!_residentEnabled)
                    {
                        await InitializeWorkstationAsync();
                    }
                }
                else
                {
                    await StartShipHeroAsync(resumeOnly: true);
                }
            };
        }
        ScannerProcessClient.Changed += ScannerChanged;
        _healthTimer.Tick += (_, _) =>
        {
            if (_target == null)
            {
                return;
            }
            var before = _tracking.Snapshot;
            // An observation older than 1000 ms expires; only a changed snapshot updates the
            // status, and in dedicated modes it says updates stopped.
            var expired = _tracking.ExpireObservation(
                MonotonicClock.Now, TimeSpan.FromMilliseconds(1000));
            if (before != expired)
            {
                if (_shipHeroMode)
                {
                    _shipHeroStatus = _shipHeroAutomatic
                        ? "ShipHero updates stopped — viewer paused; reconnecting automatically."
                        : "ShipHero page updates stopped — viewer paused; reconnect the page.";
                }
                UpdateStatus(expired);
                PresentSnapshot(expired);
            }
            UpdateScanProgress();
        };
        _healthTimer.Start();
        _timer.Tick += async (_, _) => await TickAsync();
        _timer.Start();
        _clipboardTimer.Tick += (_, _) => ReadClipboardIfChanged();
        UpdateStatus(_tracking.Snapshot);
        if (_settings.AllowedOrigins.Count == 0)
        {
            StatusText.Text = "Set a trusted HTTPS Viewer origin in Settings to begin.";
        }
        SourceInitialized += MainWindow_SourceInitialized;
        // Stops timers, ends startup waits, cancels the scan, drops the session, unsubscribes the
        // static scanner event so it no longer calls this window, releases shortcuts, and closes
        // the viewer.
        Closed += (_, _) =>
        {
            _closing = true;
            _shipHeroStartLifetime.Cancel();
            _timer.Stop();
            _healthTimer.Stop();
            _clipboardTimer.Stop();
            CancelScan();
            _shipHeroSession?.Dispose();
            ScannerProcessClient.Changed -= ScannerChanged;
            _shortcuts.Dispose();
            _viewer?.Close();
        };
    }

    /// <summary>
    /// Replaces the viewer window. If creation fails, the current URL is marked failed and
    /// remembered as dismissed, so PresentSnapshot does not try to create it again for the same
    /// URL.
    /// </summary>
    private void CreateViewer()
    {
        ViewerWindow viewer;
        try
        {
            _viewer?.Close();
            viewer = new ViewerWindow(_policy, null, !_shipHeroMode);
        }
        catch (Exception error)
        {
            _viewer = null;
            _dismissedViewerUrl = _tracking.Snapshot.Url;
            DiagnosticLog.Current.Write(DiagnosticEvent.WindowFailed, 0, 0, 0, false, null, error);
            var failedUrl = _tracking.Snapshot.Url;
            if (failedUrl != null)
            {
                UpdateStatus(_tracking.MarkLoadFailed(failedUrl, MonotonicClock.Now));
            }
            else
            {
                StatusText.Text = "Unable to open Viewer. Try loading a link again.";
            }
            return;
        }
        _viewer = viewer;
        DiagnosticLog.Current.Write(DiagnosticEvent.WindowCreated, 0);
        _dismissedViewerUrl = null;
        // A viewer closed by the user records the URL it showed; a replaced viewer no longer
        // matches _viewer and is ignored.
        viewer.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_viewer, viewer))
            {
                return;
            }
            _dismissedViewerUrl = _tracking.Snapshot.Url;
            _viewer = null;
            DiagnosticLog.Current.Write(DiagnosticEvent.WindowClosed, 0);
        };
        viewer.SetShortcutHint(_settings.EnterViewerKey, _settings.ReturnWmsKey);
        // Navigation events are handed to the UI thread synchronously; each updates the tracker
        // and pushes the new snapshot back to the same viewer, unless it was replaced meanwhile.
        viewer.NavigationLoading += url => Dispatcher.Invoke(() =>
        {
            if (!ReferenceEquals(_viewer, viewer))
            {
                return;
            }
            var snapshot = _tracking.MarkLoading(url, MonotonicClock.Now);
            UpdateStatus(snapshot);
            viewer.SetState(snapshot);
        });
        viewer.NavigationReady += url => Dispatcher.Invoke(() =>
        {
            if (!ReferenceEquals(_viewer, viewer))
            {
                return;
            }
            var snapshot = _tracking.MarkReady(url, viewer.DocumentVersion, MonotonicClock.Now);
            UpdateStatus(snapshot);
            viewer.SetState(snapshot);
        });
        viewer.NavigationFailed += url => Dispatcher.Invoke(() =>
        {
            if (!ReferenceEquals(_viewer, viewer))
            {
                return;
            }
            var snapshot = _tracking.MarkLoadFailed(url, MonotonicClock.Now);
            UpdateStatus(snapshot);
            viewer.SetState(snapshot);
        });
        viewer.RuntimeUnavailable += () => Dispatcher.Invoke(() =>
            StatusText.Text = "WebView2 Runtime is required. See Troubleshooting in the README.");
        // A link that was active before recreation is marked loading again, since the new viewer
        // must load it from scratch.
        var current = _tracking.Snapshot.Url;
        if (current != null)
        {
            _tracking.MarkLoading(current, MonotonicClock.Now);
        }
        UpdateStatus(_tracking.Snapshot);
        viewer.SetState(_tracking.Snapshot);
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            // Warm the WebView now, behind the packer's back, so the first
            // order swap later in the shift hands one that is already
            // running.
            if (!_closing && ReferenceEquals(_viewer, viewer))
            {
                _ = viewer.PrewarmAsync();
            }
        }));
    }

    /// <summary>
    /// Signal from the out-of-process scanner that the target changed. Stale versions and
    /// non-automatic modes are ignored; bumping _changeSerial discards a running scan's result, and
    /// a new tick starts now or from the running tick's finally block.
    /// </summary>
    private void ScannerChanged(long targetVersion) => Dispatcher.BeginInvoke(new Action(() =>
    {
        if (_closing || targetVersion != _targetVersion || _tracking.Snapshot.Mode != ViewerMode.Automatic)
        {
            return;
        }
        _changeSerial++;
        _rescanRequested = true;
        var snapshot = _tracking.InvalidateObservation(MonotonicClock.Now);
        UpdateStatus(snapshot);
        PresentSnapshot(snapshot);
        PerformanceTrace.Write("order-change-signal", _targetVersion, outcome: "uia-event");
        if (!_scanRunning)
        {
            _ = TickAsync();
        }
    }));

    /// <summary>
    /// Creates the viewer lazily. Example: the user closed the viewer on URL A; a snapshot with A
    /// keeps it closed, a snapshot with B reopens it, and force (a manual load) reopens it even for
    /// A.
    /// </summary>
    private void PresentSnapshot(TrackingSnapshot snapshot, bool force = false)
    {
        if (snapshot.Url == null)
        {
            _dismissedViewerUrl = null;
        }
        if (_viewer == null)
        {
            if (snapshot.Url == null || (!force && snapshot.Url == _dismissedViewerUrl))
            {
                return;
            }
            CreateViewer();
            return;
        }
        _viewer.SetState(snapshot);
    }

    private void MainWindow_SourceInitialized(object sender, EventArgs e) => ConfigureShortcuts();

    /// <summary>
    /// Unsubscribing before subscribing keeps one handler each when this runs again after Settings;
    /// old failure text is cleared before Attach, which may raise RegistrationFailed.
    /// </summary>
    private void ConfigureShortcuts()
    {
        var handle = new WindowInteropHelper(this).Handle;
        _shortcuts.RegistrationFailed -= ShortcutFailed;
        _shortcuts.RegistrationFailed += ShortcutFailed;
        _shortcuts.EnterViewer -= EnterViewer;
        _shortcuts.EnterViewer += EnterViewer;
        _shortcuts.ReturnToWms -= ReturnToWms;
        _shortcuts.ReturnToWms += ReturnToWms;
        ShortcutStatusText.Text = string.Empty;
        ShortcutStatusText.Visibility = Visibility.Collapsed;
        _shortcuts.Attach(handle, _settings.EnterViewerKey, _settings.ReturnWmsKey);
    }

    private void ShortcutFailed(string message)
    {
        // Workstation mode replaces the registration message with a fixed note that automatic
        // viewing still works.
        ShortcutStatusText.Text = _workstationMode
            ? "A keyboard shortcut is in use by another app. Automatic viewing is still available."
            : message;
        ShortcutStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// One automatic tick: checks the target, then in general mode scans it, classifies the links,
    /// optionally looks up the order, applies the observation, and may confirm a region read right
    /// away. Counters captured at the start reject any result that went stale across an await.
    /// </summary>
    private async Task TickAsync()
    {
        if (_closing || _pickingControl)
        {
            return;
        }
        // Manual and clipboard modes and missing allowed origins leave nothing to do.
        if (_tracking.Snapshot.Mode != ViewerMode.Automatic || _settings.AllowedOrigins.Count == 0)
        {
            return;
        }
        // The general mode keeps searching for the remembered window; the throttle inside limits
        // it to every two seconds.
        if (_target == null && !_shipHeroAutomatic)
        {
            TrySelectDefaultWindow();
        }
        if (_target == null)
        {
            return;
        }
        var handle = _target.Handle;
        // The target closed or its handle now belongs to another process; following stops and the
        // link is cleared.
        if (!NativeMethods.IsWindow(handle) || GetWindowProcessId(handle) != _target.ProcessId)
        {
            CancelScan();
            _target = null;
            SelectedTargetHandle = IntPtr.Zero;
            _scopeAutomationId = null;
            _scopeControlType = null;
            UpdateStatus(_tracking.Clear(MonotonicClock.Now));
            PresentSnapshot(_tracking.Snapshot);
            TargetText.Text = "Selected WMS window closed";
            return;
        }
        // Recorded every tick so ReturnToWms can restore focus inside the target later.
        CaptureTargetFocus(handle);
        // Dedicated modes read nothing here; they only make sure the bridge or source exists.
        if (_shipHeroMode)
        {
            EnsureShipHeroBridge();
            return;
        }
        // One scan at a time; a change during the scan sets _rescanRequested and is read after it.
        if (_scanRunning)
        {
            return;
        }
        _scanRunning = true;
        _scanStartedAt = MonotonicClock.Now;
        // Counters captured for the stale checks after each await; the rescan flag is cleared now
        // because this scan covers all changes so far.
        var generation = ++_generation;
        var targetVersion = _targetVersion;
        var changeSerial = _changeSerial;
        _rescanRequested = false;
        _scanCancellation = new CancellationTokenSource();
        var cancellation = _scanCancellation;
        try
        {
            // At most 400 nodes; controls are not collected and window text is not read.
            // RequireRegion holds once a region was read, and a chosen control limits the scope.
            var request = new ScanRequest(
                _target.Handle,
                MaxNodes: 400,
                MaxDepth: ScanRequest.DepthLimit,
                _scopeAutomationId,
                _scopeControlType,
                CollectControls: false,
                RequireRegion: _regionEstablished,
                RequestId: 0,
                TargetVersion: targetVersion,
                ReadWindowText: false);
            // No timeout: a stuck read is ended by CancelScan, for example through the Restart
            // button UpdateScanProgress shows after two seconds.
            var response = await ScannerProcessClient.ScanAsync(
                request, Timeout.InfiniteTimeSpan, cancellation.Token);
            // Anything changed while awaiting means this result belongs to an older target,
            // generation or screen state and is dropped.
            if (_closing || _target == null || generation != _generation ||
                targetVersion != _targetVersion || changeSerial != _changeSerial)
            {
                return;
            }
            if (!NativeMethods.IsWindow(handle) ||
                GetWindowProcessId(handle) != _target.ProcessId)
            {
                CancelScan();
                _target = null;
                SelectedTargetHandle = IntPtr.Zero;
                _scopeAutomationId = null;
                _scopeControlType = null;
                UpdateStatus(_tracking.Clear(MonotonicClock.Now));
                PresentSnapshot(_tracking.Snapshot);
                TargetText.Text = "Selected WMS window closed";
                return;
            }
            // An empty control list keeps the previous one.
            if (response.Controls.Count > 0)
            {
                _lastControls = response.Controls;
            }
            if (response.RegionRead)
            {
                _regionEstablished = true;
                // Full-window reads stay at the normal cadence: the indicator
                // is what watches the window between reads, so a longer
                // interval here only stretches how late a change of order is
                // seen. The short cycle belongs to scoped mode, which reads a
                // single control and relies on being fast to line up with a
                // container redrawn out from under it.
                if (response.Success && !response.Truncated && _timer.Interval != ScopedScanInterval)
                {
                    _timer.Interval = ScopedScanInterval;
                }
            }
            // Region and whole-window reads pass the same link policy: only packing view links
            // of an allowed origin count.
            var urls = response.Text
                .SelectMany(source => _policy.Extract(source))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            _statusDetail = null;
            var fromLookup = false;
            // The order lookup runs only for a clean read with no link at all and a station key
            // that looks valid; any other result resets lookup state below.
            if (urls.Length == 0 && response.Success && !response.ScopeMissing && !response.Truncated &&
                PackLookupClient.LooksLikeKey(_settings.StationKey))
            {
                var lookupTexts = response.Text;
                // A region read without a chosen control may not include the order number, so a
                // second read of the whole window's text feeds the lookup; a failed or partial
                // read gives no texts, and no order is found.
                if (response.RegionRead && _scopeAutomationId == null)
                {
                    var full = await ScannerProcessClient.ScanAsync(
                        request with { ReadWindowText = true },
                        Timeout.InfiniteTimeSpan,
                        cancellation.Token);
                    if (_closing || _target == null || generation != _generation ||
                        targetVersion != _targetVersion || changeSerial != _changeSerial ||
                        !NativeMethods.IsWindow(handle) ||
                        GetWindowProcessId(handle) != _target.ProcessId)
                    {
                        return;
                    }
                    lookupTexts = full.Success && !full.ScopeMissing && !full.Truncated
                        ? full.Text
                        : [];
                }
                var previousOrder = _lookupOrder;
                // Started without await: LookUpOrderAsync sets _lookupOrder before its first
                // network await, so the check below already sees the new order.
                var lookup = LookUpOrderAsync(lookupTexts, cancellation.Token);
                // A lookup still in flight for another order than before means the screen has
                // moved on. The observation is invalidated now so the old preview is not shown as
                // current while the network answers; a refresh of the same order keeps it.
                if (!lookup.IsCompleted && _lookupOrder != previousOrder)
                {
                    var invalidated = _tracking.InvalidateObservation(MonotonicClock.Now);
                    UpdateStatus(invalidated);
                    PresentSnapshot(invalidated);
                }
                var viewUrl = await lookup;
                if (_closing || _target == null || generation != _generation ||
                    targetVersion != _targetVersion || changeSerial != _changeSerial ||
                    !NativeMethods.IsWindow(handle) ||
                    GetWindowProcessId(handle) != _target.ProcessId)
                {
                    return;
                }
                // A lookup link replaces the empty list; fromLookup skips the quick confirmation,
                // which only rereads the screen.
                if (viewUrl != null)
                {
                    urls = [viewUrl];
                    fromLookup = true;
                }
            }
            else
            {
                ResetLookup();
            }
            // Checked in order: a failed or scope-missing read is ReadFailure, truncation is
            // IncompleteRead, then zero, several or one link. Example: a truncated read holding
            // one link is IncompleteRead, not Candidate.
            var observation = !response.Success || response.ScopeMissing
                ? ObservationKind.ReadFailure
                : response.Truncated
                    ? ObservationKind.IncompleteRead
                    : urls.Length == 0
                        ? ObservationKind.NoLink
                        : urls.Length > 1
                            ? ObservationKind.Multiple
                            : ObservationKind.Candidate;
            var snapshot = _tracking.ApplyObservation(
                generation, observation, urls, MonotonicClock.Now);
            // Correlate a slow or blanked page with the scans beside it
            // (targetVersion -> request id -> document version): the request
            // id is the very one carried on its wire request.
            PerformanceTrace.Write(
                "candidate",
                targetVersion,
                response.RequestId,
                snapshot.DocumentVersion,
                outcome: observation.ToString());
            // The error code picks the hint: ambiguous scope or region, a chosen control that
            // vanished, or no packing order open.
            if (response.ScopeMissing)
            {
                _statusDetail = response.ErrorCode is "scope-ambiguous" or "region-ambiguous"
                    ? "Open only the current packing instruction"
                    : _scopeAutomationId != null
                        ? "Select the packing note again"
                        : "Open a packing order";
            }
            UpdateStatus(snapshot);
            PresentSnapshot(snapshot);
            // Observations require two identical values one tick apart except
            // for a region read while the WebView is still navigating.
            // Confirm that case after the immediate repaint so a quick WMS
            // update is not left waiting behind the ordinary stability delay.
            if (!fromLookup && observation == ObservationKind.Candidate && response.RegionRead &&
                snapshot.InteractionBlocked && snapshot.Status.StartsWith("Confirming", StringComparison.Ordinal))
            {
                // Waits 60 ms, rechecks the counters, then rereads with RequireRegion under a new
                // generation; the second equal candidate can settle the link without waiting for
                // the next timer tick.
                await Task.Delay(60, cancellation.Token);
                if (generation != _generation || targetVersion != _targetVersion ||
                    changeSerial != _changeSerial)
                {
                    return;
                }
                generation = ++_generation;
                var confirmation = await ScannerProcessClient.ScanAsync(
                    request with { RequireRegion = true },
                    Timeout.InfiniteTimeSpan,
                    cancellation.Token);
                if (_closing || generation != _generation || targetVersion != _targetVersion ||
                    changeSerial != _changeSerial || _target == null ||
                    !NativeMethods.IsWindow(handle) ||
                    GetWindowProcessId(handle) != _target.ProcessId)
                {
                    return;
                }
                var confirmedUrls = confirmation.Text
                    .SelectMany(source => _policy.Extract(source))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                var confirmedObservation = !confirmation.Success || confirmation.ScopeMissing
                    ? ObservationKind.ReadFailure
                    : confirmation.Truncated
                        ? ObservationKind.IncompleteRead
                        : confirmedUrls.Length == 0
                            ? ObservationKind.NoLink
                            : confirmedUrls.Length > 1
                                ? ObservationKind.Multiple
                                : ObservationKind.Candidate;
                snapshot = _tracking.ApplyObservation(
                    generation, confirmedObservation, confirmedUrls, MonotonicClock.Now);
                PerformanceTrace.Write(
                    "confirmation",
                    targetVersion,
                    confirmation.RequestId,
                    snapshot.DocumentVersion,
                    outcome: confirmedObservation.ToString());
                UpdateStatus(snapshot);
                PresentSnapshot(snapshot);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (generation == _generation)
            {
                var failed = _tracking.ApplyScan(generation, null, MonotonicClock.Now);
                UpdateStatus(failed);
                PresentSnapshot(failed);
            }
        }
        finally
        {
            // Runs on every path, including stale returns; the token source is cleared only if no
            // newer scan replaced it.
            _scanRunning = false;
            cancellation.Dispose();
            _scanStartedAt = null;
            RestartScanButton.Visibility = Visibility.Collapsed;
            if (ReferenceEquals(_scanCancellation, cancellation))
            {
                _scanCancellation = null;
            }
            // The next tick is queued on the dispatcher rather than awaited here, so this tick
            // finishes first and _scanRunning is already false.
            if (_rescanRequested && !_closing)
            {
                _ = Dispatcher.BeginInvoke(new Action(() => _ = TickAsync()));
            }
        }
    }

    /// <summary>
    /// Finds an order number in the texts with the configured pattern, resets the cache when the
    /// order changed, and fetches or reuses a lookup result. Only a Found result whose URL passes
    /// the policy becomes a link; the other statuses set a status detail and give null.
    /// </summary>
    private async Task<string> LookUpOrderAsync(IReadOnlyList<string> texts, CancellationToken cancellation)
    {
        var order = OrderNumber.Find(texts, OrderNumber.PatternFor(_settings.OrderNumberPattern));
        if (order == null)
        {
            // No order on screen any more; the next one must not inherit the
            // old answer, and nothing fails or limps along offline.
            ResetLookup();
            return null;
        }
        var normalized = OrderNumber.Normalize(order);
        if (_lookupOrder != normalized)
        {
            ResetLookup();
            _lookupOrder = normalized;
        }
        if (!_lookupCache.TryGet(order, MonotonicClock.Now, out var result))
        {
            result = await _packLookup.LookupAsync(_settings.StationKey, order, cancellation: cancellation);
            // Stops before caching if the scan was cancelled during the request, so an answer for
            // an abandoned scan is not kept.
            cancellation.ThrowIfCancellationRequested();
            _lookupCache.Put(order, result, MonotonicClock.Now);
            PerformanceTrace.Write("order-lookup", _targetVersion, outcome: result.Status.ToString());
        }
        switch (result.Status)
        {
            case LookupStatus.Found:
                // The returned URL goes through the same policy as screen links; a URL the policy
                // rejects gives null.
                return result.ViewUrl != null && _policy.TryValidate(result.ViewUrl, out var validated)
                    ? validated
                    : null;
            case LookupStatus.DuplicatePlans:
                _statusDetail = "More than one packing plan found";
                return null;
            case LookupStatus.NoPlan:
                _statusDetail = "No packing plan yet";
                return null;
            case LookupStatus.InvalidKey:
                _statusDetail = "Check your packing station key in Settings";
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Runs from the 100 ms health timer; after two seconds of one scan it offers the Restart
    /// button.
    /// </summary>
    private void UpdateScanProgress()
    {
        if (!_scanRunning || _scanStartedAt is null ||
            MonotonicClock.Now - _scanStartedAt.Value < TimeSpan.FromSeconds(2))
        {
            return;
        }
        StatusText.Text = "Checking order…";
        RestartScanButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Cancels the stuck read; CancelScan bumps the counters so its result is dropped, and its
    /// finally block starts a new tick unless a control is being picked.
    /// </summary>
    private void RestartScan_Click(object sender, RoutedEventArgs e)
    {
        if (_target == null || !_scanRunning)
        {
            return;
        }
        PerformanceTrace.Write("manual-read-restart", _targetVersion);
        _rescanRequested = !_pickingControl;
        CancelScan();
        _statusDetail = null;
        var snapshot = _tracking.InvalidateObservation(MonotonicClock.Now);
        UpdateStatus(snapshot);
        PresentSnapshot(snapshot);
        StatusText.Text = "Checking order…";
    }

    private static uint GetWindowProcessId(IntPtr handle)
    {
        NativeMethods.GetWindowThreadProcessId(handle, out var processId);
        return processId;
    }

    /// <summary>
    /// Reads the focus of the target's GUI thread; a focus inside the target or on it is kept,
    /// while focus elsewhere leaves the last remembered control unchanged.
    /// </summary>
    private void CaptureTargetFocus(IntPtr target)
    {
        var thread = NativeMethods.GetWindowThreadProcessId(target, out _);
        var info = new NativeMethods.GuiThreadInfo
        {
            Size = Marshal.SizeOf<NativeMethods.GuiThreadInfo>(),
        };
        if (NativeMethods.GetGUIThreadInfo(thread, ref info) && info.HwndFocus != IntPtr.Zero &&
            (info.HwndFocus == target ||
                NativeMethods.GetAncestor(info.HwndFocus, GaRoot) == target))
        {
            _lastFocusedControl = info.HwndFocus;
        }
    }

    /// <summary>
    /// Status text precedence: the dedicated status while following automatically, then
    /// _statusDetail, then "Select your WMS window" when nothing is followed or loaded, then the
    /// snapshot's own text. Workstation mode then overwrites texts and buttons.
    /// </summary>
    private void UpdateStatus(TrackingSnapshot snapshot)
    {
        var diagnosticState = (snapshot.Status, snapshot.CandidateCount);
        if (_lastDiagnosticState is not { } previousDiagnosticState ||
            previousDiagnosticState.Status != diagnosticState.Status ||
            previousDiagnosticState.Candidates != diagnosticState.CandidateCount)
        {
            _lastDiagnosticState = diagnosticState;
            DiagnosticLog.Current.Write(DiagnosticEvent.LinkStateChanged, snapshot.CandidateCount);
        }
        StatusText.Text = (_shipHeroMode && snapshot.Mode == ViewerMode.Automatic ? _shipHeroStatus : null)
            ?? _statusDetail ?? (_target == null && snapshot.Url == null && snapshot.Mode == ViewerMode.Automatic
                ? "Select your WMS window"
                : ViewerStatusText.For(snapshot));
        HelpText.Text =
            $"{ShortcutManager.Describe(_settings.EnterViewerKey)}: Viewer · {ShortcutManager.Describe(_settings.ReturnWmsKey)}: WMS. Check the order before sending feedback.";
        ModeText.Text = snapshot.Mode == ViewerMode.Manual
            ? _clipboardEnabled ? "Clipboard mode" : "Manual mode"
            : _shipHeroMode ? "ShipHero mode" : string.Empty;
        ModeText.Visibility = ModeText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ChooseLinkButton.Visibility = snapshot.CandidateCount > 1 ? Visibility.Visible : Visibility.Collapsed;
        // A detail is shown once and then cleared when the snapshot reaches one of these settled
        // states, so the next update no longer shows it.
        if (snapshot.Status is "Ready" or "Waiting for link" or "Unable to read" or "Multiple links found")
        {
            _statusDetail = null;
        }
        if (_workstationMode)
        {
            UpdateWorkstationChrome(snapshot);
        }
        UpdateResidentStatus();
    }

    /// <summary>
    /// Recreates a closed viewer when a link exists, then enters it as a user action.
    /// </summary>
    private void EnterViewer()
    {
        if (_tracking.Snapshot.Url == null)
        {
            StatusText.Text = "No active Viewer link.";
            return;
        }
        if (_viewer == null)
        {
            CreateViewer();
        }
        _viewer?.EnterByUser();
    }

    /// <summary>
    /// Brings the target forward and puts focus back on the remembered control; each step that
    /// Windows refuses ends with its own status message.
    /// </summary>
    private void ReturnToWms()
    {
        if (_target == null || !NativeMethods.IsWindow(_target.Handle))
        {
            StatusText.Text = "Select an open WMS window first.";
            return;
        }
        var target = _target.Handle;
        var targetThread = NativeMethods.GetWindowThreadProcessId(target, out _);
        var caller = NativeMethods.GetCurrentThreadId();
        if (!NativeMethods.SetForegroundWindow(target))
        {
            StatusText.Text = "Windows did not allow returning to the WMS window. Select it normally.";
            return;
        }
        if (_lastFocusedControl == IntPtr.Zero || !NativeMethods.IsWindow(_lastFocusedControl))
        {
            StatusText.Text = "Returned to the WMS window, but the previous control focus was not available.";
            return;
        }
        // SetFocus acts on windows of the calling thread's input queue, so input is attached to
        // the target's thread for the call; same-thread needs no attach, and detaching happens
        // only after a successful attach.
        var attached = targetThread != caller &&
            NativeMethods.AttachThreadInput(caller, targetThread, true);
        NativeMethods.SetFocus(_lastFocusedControl);
        if (attached)
        {
            NativeMethods.AttachThreadInput(caller, targetThread, false);
        }
        var info = new NativeMethods.GuiThreadInfo
        {
            Size = Marshal.SizeOf<NativeMethods.GuiThreadInfo>(),
        };
        // Checks afterwards whether focus really landed on the remembered control.
        if (!NativeMethods.GetGUIThreadInfo(targetThread, ref info) ||
            info.HwndFocus != _lastFocusedControl)
        {
            StatusText.Text = "Returned to the WMS window, but Windows did not restore the previous control focus.";
        }
    }

    private void ResetLookup()
    {
        _lookupOrder = null;
        _lookupCache.Clear();
    }

    /// <summary>
    /// Bumping both counters makes every in-flight scan, picker read and queued observation stale;
    /// in dedicated modes the bridge and source stop too, and the lookup state is reset.
    /// </summary>
    private void CancelScan()
    {
        if (_shipHeroMode)
        {
            StopShipHeroBridge();
        }
        _generation++;
        _targetVersion++;
        _scanCancellation?.Cancel();
        ResetLookup();
    }

    /// <summary>
    /// Workstation mode has its own picker flow; the general mode needs an allowed origin before a
    /// window can be chosen.
    /// </summary>
    private async void SelectWindow_Click(object sender, RoutedEventArgs e)
    {
        if (_workstationMode)
        {
            await ChooseStationWindowAsync();
            return;
        }
        if (_settings.AllowedOrigins.Count == 0)
        {
            StatusText.Text = "Add a trusted HTTPS origin in Settings before selecting a WMS.";
            return;
        }
        var dialog = new WindowPickerWindow { Owner = this };
        if (dialog.ShowDialog() != true || dialog.SelectedWindow is not { } selected)
        {
            return;
        }
        await ApplyGeneralSetupAsync(selected);
    }

    /// <summary>
    /// Resets all per-target state; CancelScan runs first, so the bridge or source created at the
    /// end captures the new _targetVersion.
    /// </summary>
    private void SelectTarget(WindowEntry selected)
    {
        CancelScan();
        _target = selected;
        SelectedTargetHandle = selected.Handle;
        _regionEstablished = false;
        _timer.Interval = NormalScanInterval;
        _scopeAutomationId = null;
        _scopeControlType = null;
        _lastControls = [];
        _lastFocusedControl = IntPtr.Zero;
        _statusDetail = null;
        TargetText.Text = "Following: " + selected.Title;
        UpdateStatus(_tracking.SetMode(ViewerMode.Automatic, MonotonicClock.Now));
        PresentSnapshot(_tracking.Snapshot);
        // Start observing the page the instant its window is chosen rather
        // than waiting for the next scan tick.
        EnsureShipHeroBridge();
    }

    /// <summary>
    /// Searches at most every two seconds. In remember mode only windows whose title matches the
    /// stored fingerprint are offered, and DefaultWindowSelector decides with the saved process
    /// name and title filter.
    /// </summary>
    private void TrySelectDefaultWindow()
    {
        if (!_settings.AutoSelectEnabled || MonotonicClock.Now < _nextDefaultWindowCheck)
        {
            return;
        }
        if (_rememberGeneralWindow && !HasSavedGeneralWindow)
        {
            return;
        }
        _nextDefaultWindowCheck = MonotonicClock.Now.AddSeconds(2);
        var windows = WindowCatalog.GetVisibleWindows();
        var matching = _rememberGeneralWindow
            ? windows.Where(window => MatchesGeneralWindowTitle(_settings, window))
            : windows;
        var match = DefaultWindowSelector.Match(
            matching.Select(window => new WindowIdentity(
                window.Handle,
                window.ProcessId,
                window.Title,
                window.ProcessName)),
            _settings.DefaultProcessName,
            _settings.DefaultTitleContains);
        if (match.Selected is { } selected)
        {
            // The match came from this same window list, so its handle is found in it.
            SelectTarget(windows.First(window => window.Handle == selected.Handle));
            return;
        }
        // Zero or several matches leave nothing followed and ask the user to open or choose the
        // window.
        TargetText.Text = match.MatchCount > 1 ? "Multiple WMS windows found" : "Waiting for your WMS";
        StatusText.Text = match.MatchCount > 1 ? "Select your WMS window." : "Open your WMS to begin.";
    }

    /// <summary>
    /// Picks a control to limit scans to. It waits for any running scan, reads the whole window
    /// collecting controls, shows the picker, and stores the chosen control's AutomationId and
    /// control type as the scope.
    /// </summary>
    private async void SelectControl_Click(object sender, RoutedEventArgs e)
    {
        if (_shipHeroMode)
        {
            StatusText.Text = _shipHeroAutomatic
                ? "Click Start ShipHero to read the current instruction automatically."
                : "ShipHero mode reads the current page heading. Use Copy ShipHero setup to connect it.";
            return;
        }
        if (_target == null)
        {
            StatusText.Text = "Select a WMS window first.";
            return;
        }
        if (_pickingControl)
        {
            return;
        }
        _pickingControl = true;
        // The version captured after CancelScan lets later checks detect another target change
        // while waiting or reading.
        CancelScan();
        var version = _targetVersion;
        var target = _target;
        CancellationTokenSource pickerCancellation = null;
        ScanResponse response;
        try
        {
            // Never interrupt the automatic scan during a scanner
            // call's UI wait.
            while (_scanRunning && !_closing)
            {
                await Task.Delay(25);
            }
            if (_closing || version != _targetVersion)
            {
                return;
            }
            // Takes the scan flag so TickAsync does not start during the picker read; the finally
            // block gives it back only if it was taken.
            _scanRunning = true;
            _scanStartedAt = MonotonicClock.Now;
            pickerCancellation = new CancellationTokenSource();
            _scanCancellation = pickerCancellation;
            response = await ScannerProcessClient.ScanAsync(
                new ScanRequest(
                    target.Handle,
                    MaxNodes: 400,
                    MaxDepth: ScanRequest.DepthLimit,
                    ScopeAutomationId: null,
                    ScopeControlType: null,
                    CollectControls: true,
                    RequireRegion: false,
                    RequestId: 0,
                    TargetVersion: version,
                    ReadWindowText: false),
                Timeout.InfiniteTimeSpan,
                pickerCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (!_closing && version == _targetVersion)
            {
                StatusText.Text = "The controls could not be read. Select the packing note again.";
            }
            return;
        }
        finally
        {
            _pickingControl = false;
            if (pickerCancellation != null)
            {
                _scanRunning = false;
                _scanStartedAt = null;
                pickerCancellation.Dispose();
                if (ReferenceEquals(_scanCancellation, pickerCancellation))
                {
                    _scanCancellation = null;
                }
                RestartScanButton.Visibility = Visibility.Collapsed;
            }
        }
        if (_closing || version != _targetVersion)
        {
            return;
        }
        _lastControls = response.Controls;
        if (_lastControls.Count == 0)
        {
            StatusText.Text = "No visible controls with stable AutomationIds were found in the latest scan.";
            return;
        }
        var picker = new ControlPickerWindow(_lastControls) { Owner = this };
        if (picker.ShowDialog() != true || picker.SelectedControl is not { } selectedControl)
        {
            return;
        }
        // Without an AutomationId the control cannot be found again in later scans, so it is
        // refused.
        if (string.IsNullOrWhiteSpace(selectedControl.AutomationId))
        {
            StatusText.Text = "This control has no stable AutomationId. Choose another control.";
            return;
        }
        _scopeAutomationId = selectedControl.AutomationId;
        _scopeControlType = selectedControl.ControlType;
        // Cancelling and clearing make the next tick read only the chosen control from a clean
        // state.
        CancelScan();
        _tracking.Clear(MonotonicClock.Now);
        PresentSnapshot(_tracking.Snapshot);
        StatusText.Text = "Scanning selected control…";
    }

    /// <summary>
    /// Manual mode offers the candidates found on the clipboard; automatic mode offers the
    /// tracker's last candidates, and fewer than two does nothing.
    /// </summary>
    private void ChooseLink_Click(object sender, RoutedEventArgs e)
    {
        if (_tracking.Snapshot.Mode == ViewerMode.Manual)
        {
            if (_pendingManualCandidates.Count < 2)
            {
                return;
            }
            var manualPicker = new LinkPickerWindow(_pendingManualCandidates) { Owner = this };
            if (manualPicker.ShowDialog() == true && manualPicker.SelectedUrl is { } manualSelected)
            {
                LoadManual(manualSelected);
            }
            return;
        }
        var candidates = _tracking.LastCandidates;
        if (candidates.Count < 2)
        {
            return;
        }
        var picker = new LinkPickerWindow(candidates) { Owner = this };
        if (picker.ShowDialog() == true && picker.SelectedUrl is { } selected)
        {
            var snapshot = _tracking.SelectCandidate(selected, MonotonicClock.Now);
            UpdateStatus(snapshot);
            PresentSnapshot(snapshot);
        }
    }

    /// <summary>
    /// Leaves clipboard and manual state behind and returns to following the target.
    /// </summary>
    private void AutomaticMode_Click(object sender, RoutedEventArgs e)
    {
        _clipboardEnabled = false;
        _pendingManualCandidates = [];
        _clipboardTimer.Stop();
        CancelScan();
        UpdateStatus(_tracking.SetMode(ViewerMode.Automatic, MonotonicClock.Now));
        PresentSnapshot(_tracking.Snapshot);
    }

    /// <summary>
    /// Toggles clipboard mode; switching it on records the current clipboard sequence, so only
    /// later copies are read, not what is already there.
    /// </summary>
    private void ClipboardMode_Click(object sender, RoutedEventArgs e)
    {
        if (!_clipboardEnabled && _settings.AllowedOrigins.Count == 0)
        {
            StatusText.Text = "Add a trusted HTTPS origin in Settings before loading Viewer links.";
            return;
        }
        _clipboardEnabled = !_clipboardEnabled;
        _pendingManualCandidates = [];
        CancelScan();
        UpdateStatus(_tracking.SetMode(
            _clipboardEnabled ? ViewerMode.Manual : ViewerMode.Automatic,
            MonotonicClock.Now));
        PresentSnapshot(_tracking.Snapshot);
        if (_clipboardEnabled)
        {
            _lastClipboardSequence = NativeMethods.GetClipboardSequenceNumber();
            _clipboardTimer.Start();
        }
        else
        {
            _clipboardTimer.Stop();
        }
    }

    /// <summary>
    /// Reads the clipboard only when its sequence number changed. A non-text change is marked seen;
    /// if reading throws before the sequence is stored, the next timer tick tries again.
    /// </summary>
    private void ReadClipboardIfChanged()
    {
        if (!_clipboardEnabled || _tracking.Snapshot.Mode != ViewerMode.Manual)
        {
            return;
        }
        try
        {
            var sequence = NativeMethods.GetClipboardSequenceNumber();
            if (sequence == _lastClipboardSequence)
            {
                return;
            }
            if (!Clipboard.ContainsText())
            {
                _lastClipboardSequence = sequence;
                return;
            }
            var text = Clipboard.GetText();
            _lastClipboardSequence = sequence;
            var urls = _policy.Extract(text);
            // One link loads at once; several wait for Choose link; none clears any pending
            // choice.
            if (urls.Count == 1)
            {
                LoadManual(urls[0]);
            }
            else if (urls.Count > 1)
            {
                _pendingManualCandidates = urls;
                ChooseLinkButton.Visibility = Visibility.Visible;
                StatusText.Text = "Multiple links found — choose a link. Manual load — not following order.";
            }
            else
            {
                _pendingManualCandidates = [];
                ChooseLinkButton.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Switches to manual mode, offers the clipboard text in an entry dialog, and loads the single
    /// link found or lets the user pick among several.
    /// </summary>
    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        if (_settings.AllowedOrigins.Count == 0)
        {
            StatusText.Text = "Add a trusted HTTPS origin in Settings before loading Viewer links.";
            return;
        }
        _clipboardEnabled = false;
        _pendingManualCandidates = [];
        _clipboardTimer.Stop();
        CancelScan();
        UpdateStatus(_tracking.SetMode(ViewerMode.Manual, MonotonicClock.Now));
        PresentSnapshot(_tracking.Snapshot);
        string existing = null;
        try
        {
            if (Clipboard.ContainsText())
            {
                existing = Clipboard.GetText();
            }
        }
        catch
        {
        }
        var dialog = new TextEntryWindow(existing) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var urls = _policy.Extract(dialog.InputText);
        if (urls.Count == 1)
        {
            LoadManual(urls[0]);
            return;
        }
        if (urls.Count > 1)
        {
            var links = new LinkPickerWindow(urls) { Owner = this };
            if (links.ShowDialog() == true && links.SelectedUrl is { } selectedUrl)
            {
                LoadManual(selectedUrl);
                return;
            }
            StatusText.Text = "Choose one link to load. Manual load — not following order.";
            return;
        }
        StatusText.Text = "No configured Viewer URL found. Manual load — not following order.";
    }

    /// <summary>
    /// Forced, so the viewer reopens even for a URL the user dismissed earlier.
    /// </summary>
    private void LoadManual(string url)
    {
        _pendingManualCandidates = [];
        _tracking.LoadManual(url, MonotonicClock.Now);
        UpdateStatus(_tracking.Snapshot);
        PresentSnapshot(_tracking.Snapshot, force: true);
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Records the clipboard sequence so clipboard mode does not reload the link just cleared;
        // in automatic mode the switch to manual keeps scans from bringing a link back.
        _lastClipboardSequence = NativeMethods.GetClipboardSequenceNumber();
        _pendingManualCandidates = [];
        if (_tracking.Snapshot.Mode == ViewerMode.Automatic)
        {
            CancelScan();
            _clipboardEnabled = false;
            _clipboardTimer.Stop();
            _tracking.SetMode(ViewerMode.Manual, MonotonicClock.Now);
        }
        var snapshot = _tracking.Clear(MonotonicClock.Now);
        UpdateStatus(snapshot);
        PresentSnapshot(snapshot);
    }

    /// <summary>
    /// Remember mode uses the customer dialog, which saves a window or key. Otherwise a dialog
    /// closed without OK may carry an action to run; OK reloads the stored settings and rebuilds
    /// policy, viewer and shortcuts.
    /// </summary>
    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (_rememberGeneralWindow)
        {
            var customerDialog = new CustomerSettingsWindow(_settings, _target) { Owner = this };
            if (customerDialog.ShowDialog() == true)
            {
                await ApplyGeneralSetupAsync(customerDialog.SelectedWindow, customerDialog.StationKey);
            }
            return;
        }
        var dialog = new SettingsWindow(_settings, _target, _clipboardEnabled, _scopeAutomationId) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            switch (dialog.RequestedAction)
            {
                case SettingsAction.Automatic:
                    AutomaticMode_Click(sender, e);
                    ReturnToWms();
                    break;
                case SettingsAction.Clipboard:
                    ClipboardMode_Click(sender, e);
                    break;
                case SettingsAction.Paste:
                    Paste_Click(sender, e);
                    break;
                case SettingsAction.Clear:
                    Clear_Click(sender, e);
                    break;
                case SettingsAction.SelectControl:
                    SelectControl_Click(sender, e);
                    // ReturnToWms runs as soon as the picker's first await yields, while the
                    // picker read still runs in the background.
                    ReturnToWms();
                    break;
                case SettingsAction.EntireWindow:
                    CancelScan();
                    _scopeAutomationId = null;
                    _scopeControlType = null;
                    _statusDetail = null;
                    _regionEstablished = false;
                    _timer.Interval = NormalScanInterval;
                    AutomaticMode_Click(sender, e);
                    ReturnToWms();
                    break;
            }
            return;
        }
        // The settings are reloaded from the store rather than taken from the dialog, and applied
        // after cancelling the scan.
        var loaded = await SettingsStore.LoadAsync(null);
        CancelScan();
        _nextDefaultWindowCheck = DateTimeOffset.MinValue;
        var mode = _tracking.Snapshot.Mode;
        _settings = loaded;
        _policy = new ViewerUrlPolicy(_settings.AllowedOrigins);
        // The current mode is reapplied under the new settings instead of switching the mode.
        UpdateStatus(_tracking.SetMode(mode, MonotonicClock.Now));
        CreateViewer();
        PresentSnapshot(_tracking.Snapshot);
        ConfigureShortcuts();
        // With auto-select on, a window is searched at once, and the followed window is brought
        // forward.
        if (_settings.AutoSelectEnabled && mode == ViewerMode.Automatic)
        {
            if (_target == null)
            {
                TrySelectDefaultWindow();
            }
            if (_target != null)
            {
                NativeMethods.SetForegroundWindow(_target.Handle);
            }
        }
    }

    private void EnterViewer_Click(object sender, RoutedEventArgs e) => EnterViewer();

    private void ReturnWms_Click(object sender, RoutedEventArgs e) => ReturnToWms();
}
