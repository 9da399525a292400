namespace IxneTor.App.Services;

/// <summary>
/// Immutable request sent from UI thread to long-lived STA worker.
/// </summary>
/// <param name="WindowHandle">Target window handle (HWND).</param>
/// <param name="MaxNodes">Circuit breaker for visited nodes.</param>
/// <param name="MaxDepth">Circuit breaker for recursion depth.</param>
/// <param name="ScopeAutomationId">Optional AutomationId filter; empty/null scans entire window.</param>
/// <param name="ScopeControlType">Optional ControlType filter; empty/null scans entire window.</param>
/// <param name="CollectControls">When true, worker also walks control-tree metadata during the same pass.</param>
public sealed record ScanRequest(
    long WindowHandle,
    int MaxNodes = 400,
    int MaxDepth = ScanRequest.DepthLimit,
    string? ScopeAutomationId = null,
    string? ScopeControlType = null,
    bool CollectControls = false,
    bool RequireRegion = false,
    long RequestId = 0,
    long TargetVersion = 0,
    bool ReadWindowText = false)
{
    /// <summary>Default recursion depth.</summary>
    public const int DepthLimit = 24;
}

/// <summary>Metadata about one UIA element returned by control-tree scans.</summary>
public sealed record ScanControl(
    string AutomationId,
    string ControlType,
    string? Name)
{
    /// <summary>
    /// A blank or whitespace Name falls back to the ControlType-first form so the line never starts
    /// with an empty label, e.g. "Button — AutomationId: okBtn" versus "Save (Button; AutomationId:
    /// okBtn)". AutomationId and ControlType are printed as given, so an empty AutomationId shows
    /// as nothing after the colon rather than a placeholder.
    /// </summary>
    public override string ToString()
        => string.IsNullOrWhiteSpace(Name)
            ? $"{ControlType} — AutomationId: {AutomationId}"
            : $"{Name} ({ControlType}; AutomationId: {AutomationId})";
}

/// <summary>Immutable result returned from worker to UI thread.</summary>
/// <param name="ScopeMissing">True when a configured scope was not found — never fall back to full-window scan.</param>
/// <param name="VisitedNodes">Nodes walked before stopping (for diagnostics).</param>
/// <param name="Truncated">True when a limit stopped the walk.</param>
/// <param name="Controls">Metadata for each scanned element when requested.</param>
/// <param name="ChangeVersion">Monotonic packet ordering used by the UI to ignore stale refreshes.</param>
/// <param name="WindowHandle">Echoed back so a result can never refresh the wrong target.</param>
/// <param name="ReadMs">Worker read time for this packet.</param>
public sealed record ScanResponse(
    bool Success,
    bool ScopeMissing,
    IReadOnlyList<string> Text,
    IReadOnlyList<ScanControl> Controls,
    string? ErrorCode = null,
    int VisitedNodes = 0,
    bool Truncated = false,
    long RequestId = 0,
    long TargetVersion = 0,
    long WindowHandle = 0,
    bool RegionRead = false,
    bool CacheHit = false,
    double ReadMs = 0,
    long ChangeVersion = 0);

/// <summary>Worker-originated payloads keep responses ordered with status updates.</summary>
internal sealed record WorkerPacket(
    string Kind,
    ScanResponse? Response = null,
    long TargetVersion = 0,
    long ChangeVersion = 0);
