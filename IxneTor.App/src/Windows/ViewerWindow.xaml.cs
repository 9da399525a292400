/*
 * Shows a WPF window that hosts a WebView2 preview of a packing-order page, driven by tracking
 * snapshots passed to SetState. Each snapshot either starts a load through SetUrlAsync, shows or
 * hides the window, or raises or lowers the interaction shield. A load runs through
 * NavigationStarting, which accepts only documents the policy matches, and then
 * NavigationCompleted, which probes the page for a ready bridge object. If the bridge exists, a
 * context message is posted and WebMessageReceived waits for a matching ready reply; otherwise the
 * document completes directly, and CompleteDocument or FailNavigation ends the load. Async
 * continuations capture _urlGeneration and the navigation id and drop their results when either
 * has changed. A document left behind when the URL clears can be reused for the same URL within 15
 * seconds, and while no URL is set the view loads a locally served warmup page of preload hints.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using IxneTor.App.Services;
using IxneTor.Core;

namespace IxneTor.App.Windows;

public partial class ViewerWindow : Window
{
    /// <summary>
    /// Win32 and DWM values passed to ShowWindow, MonitorFromWindow, SetWindowPos and
    /// DwmGetWindowAttribute; the SWP flags are OR-ed together so one call can move a window
    /// without resizing, reordering or activating it.
    /// </summary>
    private const int ShowNoActivate = 4;
    private const uint DefaultToNearest = 2;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;
    private const int DwmExtendedFrameBounds = 9;
    /// <summary>
    /// A retained document can be reused only for the same URL within this span. The limit is
    /// checked before the page probe and again after it, because the probe is awaited.
    /// </summary>
    private static readonly TimeSpan RetainedDocumentLifetime = TimeSpan.FromSeconds(15);

    private readonly ViewerUrlPolicy _policy;
    private readonly Action<string>? _externalOpener;
    private readonly bool _keepWindowWhileChecking;
    /// <summary>
    /// Restarted by SetUrlAsync and by every accepted NavigationStarting, so the 25 seconds cover
    /// WebView initialization as well. Only CompleteDocument or FailNavigation stops it.
    /// </summary>
    private readonly DispatcherTimer _loadTimeout = new() { Interval = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Grace period during which a ready, visible viewer may stay on screen while the order is
    /// being checked; when it expires with checking still active, the window is hidden.
    /// </summary>
    private readonly DispatcherTimer _checkingWindowTimeout = new() { Interval = TimeSpan.FromMilliseconds(700) };
    /// <summary>
    /// Set only when the URL clears in automatic mode. A non-null SetUrlAsync, any non-warmup
    /// NavigationStarting and any FailNavigation clear it.
    /// </summary>
    private RetainedDocument? _retainedDocument;
    private string? _url;
    private bool _initialized;
    private Task? _initializationTask;
    /// <summary>
    /// Starts blocked, so nothing in the page can be used until a document is ready and a snapshot
    /// allows interaction.
    /// </summary>
    private bool _interactionBlocked = true;
    private bool _checkingOrder;
    private bool _hasInitialPlacement;
    /// <summary>
    /// Zero is used as "no accepted navigation". SetUrlAsync resets it before navigating, so the
    /// next matching NavigationStarting is treated as the load of the new URL rather than as a
    /// reload.
    /// </summary>
    private ulong _activeNavigationId;
    /// <summary>
    /// Incremented for every new URL, timeout, close and newly accepted navigation id. Async work
    /// compares the value it captured against it and stops when they differ.
    /// </summary>
    private long _urlGeneration;
    /// <summary>
    /// The last status of 400 or above seen for a response matching the current document. It is
    /// cleared at each accepted navigation start, and any non-null value makes NavigationCompleted
    /// fail the load.
    /// </summary>
    private int? _httpErrorStatusCode;
    private bool _closed;
    private bool _documentReady;
    private bool _navigationFailed;
    /// <summary>
    /// True between posting the context message and receiving a matching ready reply. Only then are
    /// web messages examined, and while it is set the WebView stays visible behind the shield
    /// unless an order is being checked.
    /// </summary>
    private bool _awaitingFrame;
    /// <summary>
    /// Regenerated for each URL and each new navigation id; the page must echo it back, so a reply
    /// from an earlier document or navigation is rejected.
    /// </summary>
    private string? _readyNonce;
    private long _navigationStarted;
    /// <summary>
    /// Counts loads for the life of the window; traces mark a load as first when this was zero
    /// before the increment.
    /// </summary>
    private int _orderLoads;

    [DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeMethods.Rect lpRect);

    /// <summary>
    /// RetiredAt is a Stopwatch timestamp, read back with Stopwatch.GetElapsedTime to enforce
    /// RetainedDocumentLifetime.
    /// </summary>
    private sealed record RetainedDocument(string Url, ulong NavigationId, long RetiredAt);

    /// <summary>
    /// Copied from each snapshot. It is sent in the context message and must match in the ready
    /// reply, so a snapshot with a new version makes an outstanding reply fail the check.
    /// </summary>
    public long DocumentVersion { get; private set; }
    /// <summary>True only after the verified first-3D-frame marker for the current backend request.</summary>
    public bool VerifiedFrameReady { get; private set; }
    /// <summary>
    /// Each event carries the URL of the current load: the validated URL for loading, and the
    /// stored _url for ready and failed.
    /// </summary>
    public event Action<string>? NavigationLoading;
    public event Action<string>? NavigationReady;
    public event Action<string>? NavigationFailed;
    public event Action? RuntimeUnavailable;

    public ViewerWindow(ViewerUrlPolicy policy, Action<string>? externalOpener = null, bool keepWindowWhileChecking = false)
    {
        InitializeComponent();
        Title = "obdavio-i packing viewer — 3D 1.6.8";
        _policy = policy;
        _externalOpener = externalOpener;
        _keepWindowWhileChecking = keepWindowWhileChecking;
        WebView.NavigationStarting += NavigationStarting;
        WebView.NavigationCompleted += NavigationCompleted;
        WebView.CoreWebView2InitializationCompleted += CoreInitialized;
        // Does nothing once the URL is cleared. The generation bump before FailNavigation makes
        // awaits still pending in SetUrlAsync or NavigationCompleted discard their results.
        _loadTimeout.Tick += (_, _) =>
        {
            _loadTimeout.Stop();
            if (_url is null) return;
            StatusText.Text = "Preview timed out";
            _urlGeneration++;
            FailNavigation(null, "navigation-timeout");
        };
        // Re-focuses the page document whenever the window is activated while interaction is
        // allowed.
        Activated += async (_, _) => { if (!_interactionBlocked) await FocusPageAsync(); };
        _checkingWindowTimeout.Tick += (_, _) =>
        {
            _checkingWindowTimeout.Stop();
            // Hides the window only if the order is still being checked when the grace period
            // ends.
            if (_checkingOrder) HideViewer();
        };
        // Setting _closed makes every later handler and continuation return early. The generation
        // bump stops pending async work before the WebView is disposed.
        Closed += (_, _) => { _closed = true; _urlGeneration++; _loadTimeout.Stop(); _checkingWindowTimeout.Stop(); WebView.Dispose(); };
    }

    public void SetState(TrackingSnapshot state)
    {
        if (_closed) return;
        StatusText.Text = ShieldStatusText.Text = ViewerStatusText.For(state);
        DocumentVersion = state.DocumentVersion;
        // True only when the option is enabled, the mode is automatic, the snapshot URL equals the
        // loaded URL and the status counts as checking. It is recomputed on every snapshot.
        _checkingOrder = _keepWindowWhileChecking && state.Mode == ViewerMode.Automatic && state.Url is not null && state.Url == _url && ViewerStatusText.IsChecking(state.Status);
        // Even when the snapshot allows interaction, the shield stays up until the current
        // document is ready.
        SetInteractionBlocked(state.InteractionBlocked || !_documentReady);
        RetryButton.IsEnabled = _url != null;
        CopyButton.IsEnabled = _url != null;
        // Retry and Copy appear only when the status text contains "Load failed".
        RetryButton.Visibility = CopyButton.Visibility = state.Status.Contains("Load failed", StringComparison.Ordinal)
            ? Visibility.Visible : Visibility.Collapsed;
        // Idle means automatic mode with no candidates and a status starting "Waiting for link";
        // an idle viewer is hidden.
        bool idle = state.Mode == ViewerMode.Automatic && state.CandidateCount == 0 &&
                    state.Status.StartsWith("Waiting for link", StringComparison.Ordinal);
        // A ready, visible viewer may stay during a check, but only until the 700 ms timer fires.
        // The timer is not restarted while it runs, and it stops as soon as the condition no
        // longer holds.
        bool keepForCheck = _checkingOrder && _documentReady && IsVisible;
        if (keepForCheck)
        {
            if (!_checkingWindowTimeout.IsEnabled) _checkingWindowTimeout.Start();
        }
        else _checkingWindowTimeout.Stop();
        // Outside idle, a blocked snapshot hides the window unless it is kept for a check or its
        // status shows loading or a failed load.
        if (idle || (state.InteractionBlocked && !keepForCheck &&
            !state.Status.StartsWith("Loading", StringComparison.Ordinal) &&
            !state.Status.Contains("Load failed", StringComparison.Ordinal)))
        {
            if (IsVisible) HideViewer();
        }
        // In manual mode, a "Loading" status for a document that is already ready forces a fresh
        // load of the same URL.
        bool loadingSameReadyDocument = state.Mode == ViewerMode.Manual && _documentReady &&
            state.Status.StartsWith("Loading", StringComparison.Ordinal);
        // Reloads on a URL change, on a manual reload, or on loading after a failure. Reuse of a
        // retained document is allowed only in automatic mode and only for a plain URL change.
        // Example: A is ready, a snapshot clears the URL so A is retained, and A returns within 15
        // s, so the page is probed and reused instead of renavigated.
        if (!string.Equals(_url, state.Url, StringComparison.Ordinal) || loadingSameReadyDocument ||
            (_navigationFailed && state.Status.StartsWith("Loading", StringComparison.Ordinal)))
            _ = SetUrlAsync(state.Url, allowRetained: state.Mode == ViewerMode.Automatic &&
                !loadingSameReadyDocument && !_navigationFailed);
        else if (!idle && !state.InteractionBlocked && state.Url is not null && !IsVisible)
        {
            try { ShowViewer(); }
            catch (Exception error)
            {
                DiagnosticLog.Current.Write(DiagnosticEvent.WindowFailed, error: error);
                // A window that cannot be shown fails the current load, so listeners see
                // NavigationFailed.
                FailNavigation(error);
            }
        }
    }

    /// <summary>
    /// While PrewarmAsync keeps the window offscreen, ShowViewer only records the request; the
    /// prewarm's finally block shows the window once it is back in place.
    /// </summary>
    private bool _warming;
    private bool _showAfterWarm;

    private void ShowViewer()
    {
        // During a check, never brings up a window that is not already showing a ready document.
        if (_checkingOrder && (!_documentReady || !IsVisible)) return;
        if (_warming) { _showAfterWarm = true; return; }
        if (IsVisible)
        {
            // Already visible: only un-minimizes it, without moving or activating it.
            RestoreMinimizedPreview();
            return;
        }
        // On the first show the handle is created so placement can run before Show. Placement runs
        // again after Show, when DPI and DWM frame bounds are read from the shown window.
        bool firstShow = !_hasInitialPlacement;
        if (firstShow)
        {
            new WindowInteropHelper(this).EnsureHandle();
            PlaceCentered(MainWindow.SelectedTargetHandle);
        }
        Show();
        RestoreMinimizedPreview();
        DiagnosticLog.Current.Write(DiagnosticEvent.WindowShown);
        PerformanceTrace.Write("window-shown", document: DocumentVersion);
        if (firstShow) PlaceCentered(MainWindow.SelectedTargetHandle);
    }

    /// <summary>Restores a minimized preview without activating it.</summary>
    private void RestoreMinimizedPreview()
    {
        if (WindowState == WindowState.Minimized) NativeMethods.ShowWindow(new WindowInteropHelper(this).Handle, ShowNoActivate);
    }
    private void HideViewer()
    {
        if (!IsVisible) return;
        Hide();
        PerformanceTrace.Write("window-hidden", document: DocumentVersion);
    }

    /// <summary>
    /// Creates the WebView while the app is idle. A hidden window without a URL is shown offscreen
    /// while the WebView initializes and is hidden again afterwards.
    /// </summary>
    public async Task PrewarmAsync()
    {
        // Runs once: returns after close or after a successful initialization.
        if (_closed || _initialized) return;
        // Parks the window offscreen only when it is hidden and has no URL; otherwise the WebView
        // initializes where it is.
        bool park = !IsVisible && _url is null;
        double left = Left, top = Top;
        bool taskbar = ShowInTaskbar;
        try
        {
            if (park)
            {
                _warming = true;
                ShowInTaskbar = false;
                // Moves the window far off screen and out of the taskbar so Show creates the
                // WebView host without anything appearing to the user.
                Left = Top = -32000;
                Show();
            }
            // Forces the WebView visible and runs a layout pass at the window size, so the host
            // has real bounds when the core is created.
            WebView.Visibility = Visibility.Visible;
            if (Content is FrameworkElement content)
            {
                content.Measure(new Size(Width, Height));
                content.Arrange(new Rect(0, 0, Width, Height));
                content.UpdateLayout();
            }
            // Shares one initialization task with SetUrlAsync, so two callers never create two
            // environments.
            await (_initializationTask ??= InitializeCoreAsync());
            if (_closed) return;
            // Re-applies the current block state now that _initialized may be true. This also
            // undoes the forced visibility above when the viewer is blocked.
            SetInteractionBlocked(_interactionBlocked);
            BeginAssetWarmup();
        }
        catch (Exception error)
        {
            // Clearing the task lets a later PrewarmAsync or SetUrlAsync try initialization again.
            _initializationTask = null;
            DiagnosticLog.Current.Write(DiagnosticEvent.RuntimeMissing, error: error);
            if (error is WebView2RuntimeNotFoundException) RuntimeUnavailable?.Invoke();
        }
        finally
        {
            // Restores position and taskbar state only if this call parked the window. A show
            // requested during warming runs now, provided a URL has arrived.
            if (park && !_closed)
            {
                Hide();
                Left = left; Top = top; ShowInTaskbar = taskbar; _warming = false;
                if (_showAfterWarm && _url is not null) { _showAfterWarm = false; ShowViewer(); }
            }
        }
    }

    public void PlaceCentered(IntPtr targetWindow)
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;

        // Falls back to the foreground window, then to the viewer itself, so MonitorFromWindow
        // always gets a live window handle.
        if (!NativeMethods.IsWindow(targetWindow)) targetWindow = NativeMethods.GetForegroundWindow();
        if (!NativeMethods.IsWindow(targetWindow)) targetWindow = hwnd;
        IntPtr monitor = NativeMethods.MonitorFromWindow(targetWindow, DefaultToNearest);
        var info = new NativeMethods.MonitorInfo { Size = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        if (!NativeMethods.GetMonitorInfo(monitor, ref info)) return;
        NativeMethods.Rect work = info.Work;
        int workWidth = work.Right - work.Left;
        int workHeight = work.Bottom - work.Top;
        if (workWidth <= 0 || workHeight <= 0) return;
        // First moves to the work area's top-left without resizing, so GetDpiForWindow reports the
        // DPI of the target monitor.
        NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, work.Left, work.Top, 0, 0,
            SwpNoSize | SwpNoZOrder | SwpNoActivate);
        uint dpi = NativeMethods.GetDpiForWindow(hwnd);
        // A DPI of zero counts as 96. Example: 144 DPI gives a scale of 1.5.
        double scale = (dpi == 0 ? 96 : dpi) / 96d;
        // Minimum size in DIPs, capped to the work area. Example: a 1280×720 px work area at scale
        // 1.5 is 853×480 DIPs, so MinWidth is 650 and MinHeight is 480.
        MinWidth = Math.Min(650, workWidth / scale); MinHeight = Math.Min(480, workHeight / scale);
        // Pixel size is the larger of the minimum and the current size, scaled and clamped to the
        // work area. Example: Width 1000 at 1.5 gives 1500 px, clamped to 1280.
        int targetWidth = Math.Min(workWidth, (int)Math.Round(Math.Max(MinWidth, Width) * scale));
        int targetHeight = Math.Min(workHeight, (int)Math.Round(Math.Max(MinHeight, Height) * scale));
        int left = work.Left + (workWidth - targetWidth) / 2;
        int top = work.Top + (workHeight - targetHeight) / 2;
        NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, left, top, targetWidth, targetHeight,
            SwpNoZOrder | SwpNoActivate);

        // Center the visible frame bounds, which exclude the invisible resize border.
        if (GetWindowRect(hwnd, out NativeMethods.Rect frame))
        {
            NativeMethods.Rect card = frame;
            // A return of zero (S_OK) means DWM supplied the visible bounds; otherwise the outer
            // rectangle is centred.
            if (NativeMethods.DwmGetWindowAttribute(hwnd, DwmExtendedFrameBounds, out NativeMethods.Rect visible,
                Marshal.SizeOf<NativeMethods.Rect>()) == 0) card = visible;
            int cardWidth = card.Right - card.Left;
            int cardHeight = card.Bottom - card.Top;
            // Shifts the outer frame by the border offset so the visible card is centred. Example:
            // work.Left 0, width 1280, card 1266 wide at Left 107 with the frame at 100 gives
            // visibleLeft 7 and a frame Left of 0.
            int visibleLeft = work.Left + (workWidth - cardWidth) / 2;
            int visibleTop = work.Top + (workHeight - cardHeight) / 2;
            NativeMethods.SetWindowPos(hwnd, IntPtr.Zero,
                frame.Left + visibleLeft - card.Left, frame.Top + visibleTop - card.Top,
                0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
        }
        _hasInitialPlacement = true;
    }

    private void SetInteractionBlocked(bool blocked)
    {
        // Read before the WebView is disabled, because disabling it can take keyboard focus away.
        bool focus = WebView.IsKeyboardFocusWithin;
        bool previousBlocked = _interactionBlocked;
        _interactionBlocked = blocked;
        InteractionShield.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed;
        WebView.IsEnabled = !blocked;
        WebView.Focusable = !blocked;
        // A blocked WebView is hidden, except while a ready reply is awaited and no order is being
        // checked; then it stays visible behind the shield.
        WebView.Visibility = blocked && (!_awaitingFrame || _checkingOrder) ? Visibility.Hidden : Visibility.Visible;
        // Focusing the viewer needs an initialized core, and opening the full overview needs a
        // current URL.
        FocusViewerButton.IsEnabled = !blocked && _initialized;
        FullOverviewButton.IsEnabled = !blocked && _url is not null;
        // When the focused page becomes blocked, move keyboard focus to the shield.
        if (blocked && !previousBlocked && focus && IsActive)
        {
            InteractionShield.Focusable = true;
            InteractionShield.Focus();
        }
    }
    public void SetShortcutHint(string enterKey, string returnKey)
    {
        KeyboardHintText.Text = $"{ShortcutManager.Describe(enterKey)}: focus page · {ShortcutManager.Describe(returnKey)}: return to WMS";
        FocusViewerButton.Content = $"Focus viewer ({ShortcutManager.Describe(enterKey)})";
    }

    public void EnterByUser()
    {
        if (!IsVisible) return;
        // Refuses while shielded and says why in the status, instead of activating a page that
        // cannot be used.
        if (_interactionBlocked) { StatusText.Text = "Wait for the current order to be confirmed."; return; }
        RestoreMinimizedPreview();
        // Activate returns false when Windows refuses to bring the window forward; the user is
        // then asked to select it by hand.
        if (!Activate()) { StatusText.Text = "Windows did not activate the Viewer. Select its window normally."; return; }
        _ = FocusPageAsync();
    }

    private async Task FocusPageAsync()
    {
        if (_interactionBlocked || !_initialized || !IsActive || _url is null) return;
        // Captured so that a focus attempt started for one document is abandoned if another load
        // begins meanwhile.
        long generation = _urlGeneration;
        try
        {
            // Queued at Input priority, so the block and activation state is checked again when
            // the callback actually runs.
            await Dispatcher.InvokeAsync(() =>
            {
                if (_interactionBlocked || !IsActive) return;
                WebView.Focus();
                Keyboard.Focus(WebView);
            }, DispatcherPriority.Input);
            // Stops if the window was blocked or deactivated, a new load began, or the WebView no
            // longer shows the current document.
            if (_interactionBlocked || !IsActive || generation != _urlGeneration ||
                !ViewerPresentation.MatchesDocument(_policy, WebView.CoreWebView2.Source, _url)) return;

            // WebView2 is an HwndHost, so WPF focus alone does not reliably reach the page document.
            string focused = await WebView.CoreWebView2.ExecuteScriptAsync(
                "(() => { const el = document.activeElement; if (el && el !== document.body && typeof el.focus === 'function') el.focus({preventScroll:true}); else if (document.body) { document.body.tabIndex = -1; document.body.focus({preventScroll:true}); } return document.hasFocus(); })()");
            // ExecuteScriptAsync returns the JSON text of the result, so the page has focus only
            // when the string is exactly "true".
            if (generation == _urlGeneration && !_interactionBlocked && focused != "true")
                StatusText.Text = "Click the page to focus keyboard feedback.";
        }
        catch { if (!_interactionBlocked) StatusText.Text = "Click the page to focus keyboard feedback."; }
    }

    private void FocusViewer_Click(object sender, RoutedEventArgs e) => EnterByUser();

    private void RetainCurrentDocument(bool automatic)
    {
        // Keeps the current document only in automatic mode, for a ready, non-failed, initialized
        // page with an accepted navigation whose source still matches; otherwise any earlier
        // retained document is dropped.
        _retainedDocument = automatic && _documentReady && !_navigationFailed && _url is not null && _initialized &&
            _activeNavigationId != 0 && ViewerPresentation.MatchesDocument(_policy, WebView.Source?.AbsoluteUri, _url)
            ? new RetainedDocument(_url, _activeNavigationId, Stopwatch.GetTimestamp())
            : null;
    }

    private async Task<bool> TryRestoreDocumentAsync(RetainedDocument? retained, string url, long generation)
    {
        // Cheap checks before the script runs: same URL, within the lifetime, core initialized,
        // and the WebView still on that document.
        if (retained is null || retained.Url != url || Stopwatch.GetElapsedTime(retained.RetiredAt) > RetainedDocumentLifetime ||
            !_initialized || !ViewerPresentation.MatchesDocument(_policy, WebView.Source?.AbsoluteUri, url)) return false;
        // The request id is the last path segment. Example: a path of /orders/abc gives "abc",
        // which must equal the page's backend request id.
        string requestId = new Uri(url).AbsolutePath.Split('/').Last();
        string result = await WebView.CoreWebView2.ExecuteScriptAsync(
            "JSON.stringify({valid:document.readyState==='complete' && window.__BACKEND_REQUEST_ID__===" +
            JsonSerializer.Serialize(requestId) +
            ",bridge:!!(window.PackemDesktopReady && window.PackemDesktopReady.protocol===1)})");
        // Returns true when superseded, so the caller treats the request as handled and does not
        // navigate for a stale URL.
        if (_closed || generation != _urlGeneration || _url != url) return true;
        if (Stopwatch.GetElapsedTime(retained.RetiredAt) > RetainedDocumentLifetime) return false;
        if (!ViewerPresentation.MatchesDocument(_policy, WebView.Source?.AbsoluteUri, url)) return false;
        // The script returns a JSON string, and ExecuteScriptAsync encodes that string as JSON
        // again, so it is parsed twice.
        using var outer = JsonDocument.Parse(result);
        if (outer.RootElement.ValueKind != JsonValueKind.String) return false;
        using var state = JsonDocument.Parse(outer.RootElement.GetString()!);
        // Valid requires readyState complete and a matching backend request id.
        if (!state.RootElement.GetProperty("valid").GetBoolean()) return false;
        // Reuses the retained navigation id, so later events and messages from that document still
        // count as current.
        _activeNavigationId = retained.NavigationId;
        PerformanceTrace.Write("document-reused", document: DocumentVersion,
            durationMs: Stopwatch.GetElapsedTime(_navigationStarted).TotalMilliseconds);
        // If the page exposes the protocol-1 bridge, a new handshake runs with the fresh nonce and
        // version; otherwise the document completes without a verified frame.
        if (state.RootElement.GetProperty("bridge").GetBoolean()) RequestCurrentFrameContext();
        else CompleteDocument(frameReady: false);
        return true;
    }

    private async Task SetUrlAsync(string? value, bool allowRetained = false)
    {
        if (_closed) return;
        // Only a cleared URL can retain the outgoing document, and this must happen before the
        // state below is reset.
        if (value is null) RetainCurrentDocument(allowRetained);
        // Any non-null URL consumes the retained document. It can be reused only when reuse is
        // allowed and the same URL comes back in time.
        RetainedDocument? retained = value is not null && allowRetained ? _retainedDocument : null;
        if (value is not null) _retainedDocument = null;
        bool mayRestore = retained is not null && retained.Url == value &&
            Stopwatch.GetElapsedTime(retained.RetiredAt) <= RetainedDocumentLifetime;
        // Clearing this makes HandleAssetWarmupStarting cancel a warmup navigation that has not
        // yet started.
        _assetWarmupActive = false;
        long generation = ++_urlGeneration;
        _url = value; _documentReady = false; VerifiedFrameReady = false; _awaitingFrame = false;
        // A fresh nonce and a zero navigation id make replies and events from the previous
        // document fail their checks.
        _readyNonce = Guid.NewGuid().ToString("N"); _navigationFailed = false; _activeNavigationId = 0; _loadTimeout.Stop();
        try
        {
            // Null or whitespace: clears the label, blocks and hides, with no navigation.
            if (string.IsNullOrWhiteSpace(value))
            {
                RequestIdText.Text = string.Empty;
                StatusText.Text = "Open a packing order";
                SetInteractionBlocked(true);
                HideViewer();
                return;
            }
            if (!_policy.TryValidate(value, out string safeUrl))
            {
                // A URL the policy rejects fails at once; FailNavigation proceeds because _url is
                // set to the rejected value.
                FailNavigation();
                return;
            }
            RequestIdText.Text = "Request ID: " + Uri.UnescapeDataString(new Uri(safeUrl).AbsolutePath.Split('/').Last());
            StatusText.Text = ShieldStatusText.Text = "Loading preview…";
            SetInteractionBlocked(true);
            NavigationLoading?.Invoke(safeUrl);
            DiagnosticLog.Current.Write(DiagnosticEvent.NavigationStarted);
            _navigationStarted = Stopwatch.GetTimestamp();
            PerformanceTrace.Write(mayRestore ? "document-resume-started" : "navigation-started",
                document: DocumentVersion, first: _orderLoads++ == 0);
            // The timeout starts before initialization, so a slow WebView start also counts toward
            // the limit.
            _loadTimeout.Start();
            ShowViewer();
            if (!_initialized) await (_initializationTask ??= InitializeCoreAsync());
            // Re-checked after the await, because a newer URL or a close may have arrived during
            // initialization.
            if (_closed || generation != _urlGeneration) return;
            if (mayRestore && await TryRestoreDocumentAsync(retained, safeUrl, generation)) return;
            if (_closed || generation != _urlGeneration) return;
            if (mayRestore)
                PerformanceTrace.Write("navigation-started", document: DocumentVersion, first: false,
                    outcome: "retained-document-rejected");
            string compact = ViewerPresentation.CompactUrl(safeUrl);
            // Reloads when the WebView already shows the compact URL, because navigating to the
            // same address is replaced by an explicit Reload here. The next matching
            // NavigationStarting then supplies the new navigation id.
            if (string.Equals(WebView.Source?.AbsoluteUri, compact, StringComparison.Ordinal))
                WebView.CoreWebView2.Reload();
            else WebView.CoreWebView2.Navigate(compact);
        }
        catch (WebView2RuntimeNotFoundException error)
        {
            // Clears the task so a later call retries initialization. The rest is skipped if a
            // newer URL has already taken over.
            _initializationTask = null;
            if (generation != _urlGeneration) return;
            DiagnosticLog.Current.Write(DiagnosticEvent.RuntimeMissing, error: error);
            FailNavigation(error);
            RuntimeUnavailable?.Invoke();
            StatusText.Text = "WebView2 Runtime required";
        }
        catch (Exception error)
        {
            // The task is cleared only if initialization never finished; after a successful
            // initialization, failures come from navigation.
            if (!_initialized) _initializationTask = null;
            if (generation != _urlGeneration) return;
            FailNavigation(error);
        }
    }
    private void FailNavigation(Exception? error = null, string? code = null)
    {
        // Drops the retained document even when there is nothing to fail.
        _retainedDocument = null;
        if (_closed || _url is null) return;
        _loadTimeout.Stop();
        _documentReady = false;
        _navigationFailed = true;
        _awaitingFrame = false;
        SetInteractionBlocked(true);
        StatusText.Text = ShieldStatusText.Text = "Could not load preview";
        DiagnosticLog.Current.Write(
            DiagnosticEvent.NavigationFailed,
            error: error,
            code: code,
            httpStatus: _httpErrorStatusCode);
        NavigationFailed?.Invoke(_url);
    }

    private async Task InitializeCoreAsync()
    {
        long started = Stopwatch.GetTimestamp();
        PerformanceTrace.Write("webview-initializing");
        // The user data folder sits under the per-user local application data folder, so profile
        // data persists between runs.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBDAVIO-i", "Packing Viewer", "WebView2");
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(userDataFolder: folder);
        if (_closed) return;
        await WebView.EnsureCoreWebView2Async(environment);
        if (_closed) return;
        // Handlers and the document-created script are installed before _initialized is set, so
        // every later navigation gets them.
        ConfigureCore();
        await WebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ViewerPresentation.CompactStyleScript);
        _initialized = true;
        PerformanceTrace.Write("webview-initialized", durationMs: Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    private bool _assetWarmupScheduled;
    private bool _assetWarmupActive;
    private ulong _assetWarmupNavigation;
    private long _assetWarmupStarted;
    /// <summary>
    /// Served from memory by the WebResourceRequested handler and never fetched from the network.
    /// </summary>
    private const string AssetWarmupUrl = "https://api.packing-service.example/__packem_desktop/warmup/1";
    /// <summary>
    /// Four classic scripts and five modules make up the nine resources reported by the warmup
    /// trace.
    /// </summary>
    private static readonly string[] PublicScripts = [
        "https://unpkg.com/react@18/umd/react.production.min.js",
        "https://unpkg.com/react-dom@18/umd/react-dom.production.min.js",
        "https://unpkg.com/three@0.160.0/build/three.min.js",
        "https://unpkg.com/@babel/standalone/babel.min.js"];
    private static readonly string[] PublicModules = [
        "https://esm.sh/react@18.2.0",
        "https://esm.sh/react-dom@18.2.0/client",
        "https://esm.sh/three@0.160.0",
        "https://esm.sh/@react-three/fiber@8.15.11?deps=react@18.2.0,react-dom@18.2.0,three@0.160.0",
        "https://esm.sh/@react-three/drei@9.92.7?deps=react@18.2.0,react-dom@18.2.0,three@0.160.0,@react-three/fiber@8.15.11"];

    private static string AssetWarmupHtml()
    {
        // Emits only preconnect, preload and modulepreload hints and no script tags, so the page
        // caches resources without running them. The CSP limits script and connect sources to the
        // listed origins.
        var links = new System.Text.StringBuilder();
        foreach (string origin in new[] { "https://api.packing-assets.example", "https://api.packing-service.example", "https://unpkg.com", "https://esm.sh" })
            links.Append("<link rel=preconnect crossorigin href=\"").Append(origin).Append("\">");
        foreach (string script in PublicScripts)
            links.Append("<link rel=preload as=script href=\"").Append(System.Net.WebUtility.HtmlEncode(script)).Append("\">");
        foreach (string module in PublicModules)
            links.Append("<link rel=modulepreload crossorigin href=\"").Append(System.Net.WebUtility.HtmlEncode(module)).Append("\">");
        return "<!doctype html><meta charset=utf-8><meta http-equiv=Content-Security-Policy " +
            "content=\"default-src 'none';script-src https://unpkg.com https://esm.sh;connect-src https://api.packing-assets.example https://api.packing-service.example https://unpkg.com https://esm.sh\">" +
            "<title>Packem resource warmup</title>" + links;
    }

    private void ConfigureAssetWarmup()
    {
        // The filter is limited to document requests for the warmup URL, and the handler ignores
        // every other URI.
        WebView.CoreWebView2.AddWebResourceRequestedFilter(AssetWarmupUrl, CoreWebView2WebResourceContext.Document);
        WebView.CoreWebView2.WebResourceRequested += (_, args) =>
        {
            if (args.Request.Uri != AssetWarmupUrl) return;
            byte[] html = System.Text.Encoding.UTF8.GetBytes(AssetWarmupHtml());
            // Answers with generated HTML marked no-store, so a cached copy is never reused.
            args.Response = WebView.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(html), 200, "OK",
                "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
        };
        WebView.CoreWebView2.DOMContentLoaded += (_, args) =>
        {
            // Traces DOMContentLoaded only for the current accepted navigation of the current URL.
            if (_closed || _url is null || args.NavigationId != _activeNavigationId) return;
            PerformanceTrace.Write("dom-content-loaded", document: DocumentVersion,
                durationMs: Stopwatch.GetElapsedTime(_navigationStarted).TotalMilliseconds);
        };
    }

    private void BeginAssetWarmup()
    {
        // Runs at most once per window and only while no URL is set.
        if (_assetWarmupScheduled || _url is not null || _closed) return;
        _assetWarmupScheduled = true;
        _assetWarmupActive = true;
        _assetWarmupStarted = Stopwatch.GetTimestamp();
        PerformanceTrace.Write("asset-warmup-started", outcome: "public-resources:9");
        try { WebView.CoreWebView2.Navigate(AssetWarmupUrl); }
        catch (Exception error)
        {
            _assetWarmupActive = false;
            // If Navigate throws, warmup is marked inactive, so a later warmup start would be
            // cancelled.
            PerformanceTrace.Write("asset-warmup-failed", outcome: error.GetType().Name);
        }
    }

    private bool HandleAssetWarmupStarting(CoreWebView2NavigationStartingEventArgs args)
    {
        // Returns true for the warmup URL, so NavigationStarting stops there. The navigation is
        // allowed only while warmup is active and no URL is set; otherwise it is cancelled.
        if (args.Uri != AssetWarmupUrl) return false;
        if (_assetWarmupActive && _url is null) _assetWarmupNavigation = args.NavigationId;
        else args.Cancel = true;
        return true;
    }

    private bool HandleAssetWarmupCompleted(CoreWebView2NavigationCompletedEventArgs args)
    {
        // Zero means no warmup navigation was recorded, so ordinary navigations fall through to
        // the document logic.
        if (_assetWarmupNavigation == 0 || args.NavigationId != _assetWarmupNavigation) return false;
        _assetWarmupActive = false;
        PerformanceTrace.Write(args.IsSuccess ? "asset-warmup-document-loaded" : "asset-warmup-failed",
            durationMs: Stopwatch.GetElapsedTime(_assetWarmupStarted).TotalMilliseconds);
        return true;
    }

    private void ConfigureCore()
    {
        ConfigureAssetWarmup();
        WebView.CoreWebView2.NewWindowRequested += (_, args) =>
        {
            // New windows never open inside the WebView; only user-initiated requests go to the
            // external browser.
            args.Handled = true;
            if (args.IsUserInitiated) OpenExternal(args.Uri);
        };
        WebView.CoreWebView2.WebResourceResponseReceived += (_, args) =>
        {
            if (!ViewerPresentation.MatchesDocument(_policy, args.Request.Uri, _url)) return;
            // Records an HTTP error only for responses whose request URI matches the current
            // document.
            if (args.Response.StatusCode >= 400) _httpErrorStatusCode = args.Response.StatusCode;
        };
        WebView.CoreWebView2.ProcessFailed += (_, args) =>
        {
            PerformanceTrace.Write("webview-process-failed", document: DocumentVersion,
                outcome: args.ProcessFailedKind.ToString());
            // A browser process failure fails whatever load is current.
            FailNavigation(code: "process-failed");
        };
        WebView.CoreWebView2.WebMessageReceived += WebMessageReceived;
        WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
        WebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
    }
    private void CoreInitialized(object? sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        if (!e.IsSuccess && e.InitializationException is WebView2RuntimeNotFoundException)
            RuntimeUnavailable?.Invoke();
    }
    private void NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // The warmup navigation is handled apart and never touches document state.
        if (HandleAssetWarmupStarting(e)) return;
        _retainedDocument = null;
        if (ViewerPresentation.MatchesDocument(_policy, e.Uri, _url))
        {
            // A non-zero active id that differs from the new one means the page itself started a
            // new load of the current document, for example a browser reload. SetUrlAsync zeroes
            // the id before its own navigations, so they are not counted here.
            bool sameNavigationReload = _activeNavigationId != 0 && _activeNavigationId != e.NavigationId;
            // A new navigation id invalidates async work and handshake replies from the previous
            // load.
            if (_activeNavigationId != e.NavigationId)
            {
                _urlGeneration++;
                _readyNonce = Guid.NewGuid().ToString("N");
            }
            _activeNavigationId = e.NavigationId;
            _httpErrorStatusCode = null;
            _documentReady = false;
            _awaitingFrame = false;
            VerifiedFrameReady = false;
            _navigationFailed = false;
            SetInteractionBlocked(true);
            // A reload started by the page is traced and announced as loading, since SetUrlAsync
            // did not start it.
            if (sameNavigationReload && _url is not null)
            {
                _navigationStarted = Stopwatch.GetTimestamp();
                _orderLoads++;
                PerformanceTrace.Write("navigation-started", document: DocumentVersion, first: false, outcome: "browser-reload");
                NavigationLoading?.Invoke(_url);
            }
            _loadTimeout.Stop();
            _loadTimeout.Start();
            return;
        }
        // Navigation to anything the policy does not match is cancelled; only user-initiated
        // navigation is sent to the external browser.
        e.Cancel = true;
        if (e.IsUserInitiated) OpenExternal(e.Uri);
    }
    private async void NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (HandleAssetWarmupCompleted(e)) return;
        // Ignores completions for superseded navigations or after the URL is cleared.
        if (_url is null || e.NavigationId != _activeNavigationId) return;
        long generation = _urlGeneration;
        // Success also needs no HTTP error and the WebView still on the current document; anything
        // else fails the load.
        if (e.IsSuccess && _httpErrorStatusCode is null
            && ViewerPresentation.MatchesDocument(_policy, WebView.Source?.AbsoluteUri, _url))
        {
            PerformanceTrace.Write("navigation-completed", document: DocumentVersion,
                durationMs: Stopwatch.GetElapsedTime(_navigationStarted).TotalMilliseconds,
                first: _orderLoads == 1);
            // Fire-and-forget timing trace; it drops its result if the document changes.
            _ = RecordBrowserTimingAsync(generation, e.NavigationId, DocumentVersion);
            try
            {
                string standby = await WebView.CoreWebView2.ExecuteScriptAsync(
                    "!!(window.PackemDesktopReady && window.PackemDesktopReady.protocol === 1)");
                // Re-checked after the probe await, because a timeout, new URL or failure may have
                // happened meanwhile.
                if (_closed || generation != _urlGeneration || e.NavigationId != _activeNavigationId || _navigationFailed) return;
                if (standby == "true")
                {
                    RequestCurrentFrameContext();
                }
                else CompleteDocument(frameReady: false);
            }
            catch (Exception error) { if (generation == _urlGeneration) FailNavigation(error); }
            return;
        }
        FailNavigation();
    }

    private void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages count only while a ready reply is awaited and only from the current document.
        if (_closed || !_awaitingFrame || _url is null || !ViewerPresentation.MatchesDocument(_policy, e.Source, _url)) return;
        try
        {
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            JsonElement root = message.RootElement;
            // All five fields must match the current handshake. Example: a reply with the old
            // nonce after a reload is ignored, and the load waits for the correct reply or the
            // timeout.
            if (root.GetProperty("type").GetString() != "packem-viewer-ready" ||
                root.GetProperty("protocol").GetInt32() != 1 ||
                root.GetProperty("nonce").GetString() != _readyNonce ||
                root.GetProperty("documentVersion").GetInt64() != DocumentVersion ||
                root.GetProperty("requestId").GetString() != new Uri(_url).AbsolutePath.Split('/').Last()
                ) return;
            CompleteDocument(frameReady: true);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { }
    }

    private void RequestCurrentFrameContext()
    {
        // Set before blocking, so SetInteractionBlocked keeps the WebView visible while the frame
        // renders.
        _awaitingFrame = true;
        SetInteractionBlocked(true);
        if (!_checkingOrder) StatusText.Text = ShieldStatusText.Text = "Loading preview…";
        // Both callers reach this only when _url is non-null.
        string requestId = new Uri(_url!).AbsolutePath.Split('/').Last();
        WebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new {
            type = "packem-context", protocol = 1, requestId, documentVersion = DocumentVersion, nonce = _readyNonce }));
    }

    private async Task RecordBrowserTimingAsync(long generation, ulong navigation, long document)
    {
        // Timestamps and counts only; no page content.
        try
        {
            // Collects timings and counts only, limited to resources from the two public script
            // origins and capped at 2000 entries.
            string value = await WebView.CoreWebView2.ExecuteScriptAsync(
                "JSON.stringify((()=>{const n=performance.getEntriesByType('navigation')[0];const r=performance.getEntriesByType('resource').filter(x=>{try{return ['https://unpkg.com','https://esm.sh'].includes(new URL(x.name).origin)}catch{return false}}).slice(0,2000);return {response:n?.responseStart||0,dom:n?.domContentLoadedEventEnd||0,assets:r.length,slowest:r.reduce((m,x)=>Math.max(m,x.duration),0)}})())");
            // Discarded if the load, navigation or document version changed while the script ran.
            if (_closed || generation != _urlGeneration || navigation != _activeNavigationId || document != DocumentVersion) return;
            using var outer = JsonDocument.Parse(value);
            using var timing = JsonDocument.Parse(outer.RootElement.GetString()!);
            PerformanceTrace.Write("page-response-start", document: document, durationMs: timing.RootElement.GetProperty("response").GetDouble());
            PerformanceTrace.Write("page-dom-complete", document: document, durationMs: timing.RootElement.GetProperty("dom").GetDouble());
            PerformanceTrace.Write("public-assets-slowest", document: document,
                durationMs: timing.RootElement.GetProperty("slowest").GetDouble(),
                outcome: "count:" + timing.RootElement.GetProperty("assets").GetInt32());
        }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }

    private void CompleteDocument(bool frameReady)
    {
        // Ignored once the load has failed, so a late ready reply cannot revive it.
        if (_closed || _url is null || _navigationFailed) return;
        _loadTimeout.Stop();
        _awaitingFrame = false;
        // The shield is not lifted here; the next SetState with an unblocked snapshot lifts it,
        // because _documentReady is now true.
        _documentReady = true;
        _navigationFailed = false;
        // True only on the handshake path; restored or legacy documents report false.
        VerifiedFrameReady = frameReady;
        PerformanceTrace.Write(frameReady ? "3d-ready" : "legacy-document-ready", document: DocumentVersion,
            durationMs: Stopwatch.GetElapsedTime(_navigationStarted).TotalMilliseconds, first: _orderLoads == 1);
        DiagnosticLog.Current.Write(DiagnosticEvent.NavigationReady);
        if (!_checkingOrder) StatusText.Text = "Preview open";
        NavigationReady?.Invoke(_url);
    }

    private void OpenExternal(string value)
    {
        // Only absolute http and https URIs are opened. If an opener was injected it is used;
        // otherwise the shell handles the URI.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        try
        {
            if (_externalOpener is not null) _externalOpener(uri.AbsoluteUri);
            else Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch { StatusText.Text = "Unable to open browser"; }
    }
    private void FullOverview_Click(object sender, RoutedEventArgs e)
    { if (!_interactionBlocked && _policy.TryValidate(_url, out string safeUrl)) OpenExternal(safeUrl); }
    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (_url is null) return;
        // Retry passes no retained flag, so it always renavigates.
        await SetUrlAsync(_url);
    }
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_url is null) return;
        // Copies the stored URL as it is; clipboard failures only change the status text.
        try { Clipboard.SetText(_url); StatusText.Text = "Link copied"; }
        catch { StatusText.Text = "Unable to copy link"; }
    }
    private void Topmost_Checked(object sender, RoutedEventArgs e) => Topmost = true;
    private void Topmost_Unchecked(object sender, RoutedEventArgs e) => Topmost = false;
}
