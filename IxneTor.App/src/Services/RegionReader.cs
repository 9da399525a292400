/*
 * Reads text from the UI Automation tree of a given window, either from a region found by a
 * requested AutomationId and control type, or from an instruction region recognized by a known id,
 * an inline instruction name, or a heading inside a group. Read first checks the window and the
 * request identity, then reuses the stored region when it is fresh, still attached and
 * unchallenged, and otherwise walks the window again to discover candidates. Discovery rejects
 * several candidates unless they are exactly two mirrored copies. Once a region is chosen,
 * Subscribe attaches event handlers that bump a shared change counter and may flag rediscovery,
 * and Read compares that counter before and after walking to mark reads that overlapped a change.
 * ResetRegion detaches the handlers, and Reset also forgets the window and identity.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace IxneTor.App.Services;

internal sealed class RegionReader : IDisposable
{
    /// <summary>
    /// Called from UI Automation event threads with the target version captured at subscription and
    /// the new change count.
    /// </summary>
    private readonly Action<long, long> _onChanged;
    private AutomationElement? _region;
    private AutomationElement? _mirrorRegion;
    private AutomationElement? _window;
    private AutomationElement? _headerMarker;
    /// <summary>
    /// Set once a region has been found for the current identity, so a later failed rediscovery
    /// reports scope-missing instead of falling back to whole-window text; only Reset clears it.
    /// </summary>
    private bool _requireRegionForTarget;
    /// <summary>
    /// Visible elements from the discovery walk other than the region, rechecked on a cached read
    /// so that a newly matching element invalidates the cache.
    /// </summary>
    private IReadOnlyList<AutomationElement> _identityWitnesses = Array.Empty<AutomationElement>();
    private ScanRequest? _identity;
    private long _discoveredAt;
    /// <summary>
    /// Written by event handlers on other threads, so every access goes through Interlocked.
    /// </summary>
    private long _changes;
    /// <summary>
    /// Set to 1 by structure or identity events; Read consumes it with Interlocked.Exchange.
    /// </summary>
    private int _rediscover;
    /// <summary>
    /// Tells ResetRegion that handlers may be registered and must be removed.
    /// </summary>
    private bool _events;
    private AutomationPropertyChangedEventHandler? _propertyHandler;
    private AutomationPropertyChangedEventHandler? _identityHandler;
    private StructureChangedEventHandler? _structureHandler;
    private AutomationEventHandler? _textHandler;
    private static readonly HashSet<string> InstructionIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "PackingInstruction", "PackingInstructions", "packing_instruction", "packing-instruction",
        "OrderNotes", "InstructionNote"
    };
    public RegionReader(Action<long, long> changed) { _onChanged = changed; }

    /// <summary>
    /// Trims whitespace, then straight or curly double quotes, then whitespace again, so that a
    /// padded, curly-quoted "Packing Instruction" compares equal to the bare words.
    /// </summary>
    private static string InstructionName(string name) =>
        name.Trim().Trim('"', '“', '”').Trim();

    private static bool HasInstructionPrefix(string name) =>
        InstructionName(name).StartsWith("PACKING INSTRUCTION", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the exact singular or plural words count as a heading; any extra text makes the name a
    /// prefix match instead.
    /// </summary>
    private static bool IsInstructionHeading(string name) =>
        InstructionName(name).Equals("PACKING INSTRUCTION", StringComparison.OrdinalIgnoreCase) ||
        InstructionName(name).Equals("PACKING INSTRUCTIONS", StringComparison.OrdinalIgnoreCase);

    private static bool IsInlineInstruction(string name) => HasInstructionPrefix(name) &&
        (name.Contains('\n') || name.Contains("https://", StringComparison.OrdinalIgnoreCase));


    public ScanResponse Read(ScanRequest request)
    {
        // A handle that no longer names a window drops all state, including handlers.
        if (!NativeMethods.IsWindow((nint)request.WindowHandle))
        {
            Reset();
            return new(false, false, Array.Empty<string>(), Array.Empty<ScanControl>(), "window-closed", 0, false, 0, 0, 0, false, false, 0, 0);
        }
        // The owning process id lets Attached reject regions that now belong to another process.
        NativeMethods.GetWindowThreadProcessId((nint)request.WindowHandle, out var processId);
        // A change of window, target version, scope id or scope type discards the region, the
        // window and the flag that requires a region.
        if (_identity is null || _identity.WindowHandle != request.WindowHandle ||
            _identity.TargetVersion != request.TargetVersion ||
            _identity.ScopeAutomationId != request.ScopeAutomationId ||
            _identity.ScopeControlType != request.ScopeControlType)
        {
            Reset();
        }
        _identity = request;
        var usedCache = false;
        // Snapshot of the change counter; a different value after a walk means events arrived
        // during the read.
        var changes = Interlocked.Read(ref _changes);
        // Whole-window text mode without a scope collects text only: it never discovers, caches or
        // subscribes.
        if (request.ReadWindowText && string.IsNullOrWhiteSpace(request.ScopeAutomationId))
        {
            var all = Walk(AutomationElement.FromHandle((nint)request.WindowHandle), request, true, false);
            var allChanged = changes != Interlocked.Read(ref _changes);
            return new(!all.Fault, false, all.Text, Array.Empty<ScanControl>(), all.Fault ? "provider-error" : null, all.Visited, all.Truncated || allChanged, 0, 0, 0, false, false, 0, Interlocked.Read(ref _changes));
        }
        // The cache is used only for a read without controls, no pending rediscovery, an age under
        // three seconds, a still-attached region (and mirror) and no new competing witness.
        // Short-circuiting means the rediscover flag is consumed only once the first two checks
        // pass.
        if (_region is not null && !request.CollectControls &&
            Interlocked.Exchange(ref _rediscover, 0) == 0 &&
            Stopwatch.GetElapsedTime(_discoveredAt) < TimeSpan.FromSeconds(3) &&
            Attached(_region, request, processId) &&
            (_mirrorRegion is null || (AreMirroredInstructions(_region, _mirrorRegion) && Attached(_mirrorRegion, request, processId))) &&
            UniqueIdentityStillValid(request))
        {
            usedCache = true;
        }
        else
        {
            // Only the region state and handlers are dropped; the window and the require-region
            // flag survive.
            ResetRegion();
        }
        var truncated = false;
        var providerFault = false;
        IReadOnlyList<ScanControl> controls = Array.Empty<ScanControl>();
        if (_region is null)
        {
            _window = AutomationElement.FromHandle((nint)request.WindowHandle);
            var result = Walk(_window, request, false, true);
            truncated = result.Truncated;
            providerFault = result.Fault;
            controls = result.Controls;
            var scoped = !string.IsNullOrWhiteSpace(request.ScopeAutomationId);
            // Two unscoped candidates count as one only when the walk was complete and fault-free
            // and both are attached, matching mirrors.
            var mirrored = !scoped && !truncated && !providerFault &&
                result.Regions.Count == 2 &&
                AreMirroredInstructions(result.Regions[0], result.Regions[1]) &&
                Attached(result.Regions[0], request, processId) &&
                Attached(result.Regions[1], request, processId);
            // Several unscoped candidates that are not mirrors cannot be told apart. Several
            // scoped candidates fall through to scope-ambiguous below.
            if (!scoped && result.Regions.Count > 1 && !mirrored)
            {
                return new(false, true, Array.Empty<string>(), controls, "region-ambiguous", result.Visited, truncated, 0, 0, 0, false, false, 0, 0);
            }
            // A region is stored only from a complete, fault-free walk, so a partial walk never
            // pins a wrong element.
            if ((result.Regions.Count == 1 || mirrored) && !truncated && !providerFault)
            {
                _region = result.Regions[0];
                _discoveredAt = Stopwatch.GetTimestamp();
                _mirrorRegion = mirrored ? result.Regions[1] : null;
                _headerMarker = result.Headers.GetValueOrDefault(_region);
                // The region itself is excluded, so in scoped mode any remaining witness that
                // later takes the scope id is a duplicate.
                _identityWitnesses = result.Witnesses.Where(element => !Automation.Compare(element, _region)).ToArray();
                _requireRegionForTarget = true;
                Subscribe();
            }
            else if (scoped)
            {
                return new(!providerFault, true, Array.Empty<string>(), controls, result.Regions.Count > 1 ? "scope-ambiguous" : "scope-missing", result.Visited, truncated, 0, 0, 0, false, false, 0, 0);
            }
            // Control collection returns the control list and no text, even when a region was just
            // stored.
            if (request.CollectControls)
            {
                return new(!providerFault, false, Array.Empty<string>(), controls, null, result.Visited, truncated, 0, 0, 0, false, false, 0, 0);
            }
            // After a region has been known for this identity, losing it is reported as
            // scope-missing rather than silently reading the whole window.
            if (_region is null && _requireRegionForTarget)
            {
                return new(false, true, Array.Empty<string>(), controls, "scope-missing", result.Visited, truncated, 0, 0, 0, false, false, 0, 0);
            }
            if (_region is null && request.RequireRegion)
            {
                return new(false, false, Array.Empty<string>(), Array.Empty<ScanControl>(), "region-unavailable", result.Visited, truncated, 0, 0, 0, false, false, 0, 0);
            }
        }
        // Without a region and without a requirement for one, the whole window is read.
        var current = Walk(_region ?? _window!, request, true, false);
        var second = _mirrorRegion is null ? null : Walk(_mirrorRegion, request, true, false);
        var visited = current.Visited + (second?.Visited ?? 0);
        var faulted = current.Fault || second?.Fault == true;
        var changed = changes != Interlocked.Read(ref _changes);
        // The read also counts as truncated when discovery was truncated or faulted, or when
        // events changed the counter during the walks.
        var truncatedRead = current.Truncated || second?.Truncated == true || truncated || providerFault || changed;
        // Mirrored copies must yield the same set of strings; a mismatch forgets both and reports
        // ambiguity.
        if (second is not null && !faulted && !truncatedRead &&
            !new HashSet<string>(current.Text, StringComparer.Ordinal).SetEquals(second.Text))
        {
            ResetRegion();
            return new(false, true, Array.Empty<string>(), controls, "region-ambiguous", visited, false, 0, 0, 0, false, false, 0, 0);
        }
        return new(!faulted, false, current.Text, controls, faulted ? "provider-error" : null,
            visited, truncatedRead, 0, 0, 0, _region is not null, usedCache, 0,
            Interlocked.Read(ref _changes));
    }

    /// <summary>
    /// Mirrors must both be visible Custom elements in one process, have no AutomationId, share a
    /// non-empty bounding rectangle and carry the same inline-instruction name. Provider errors
    /// count as no match.
    /// </summary>
    private static bool AreMirroredInstructions(AutomationElement first, AutomationElement second)
    {
        try
        {
            var a = first.Current;
            var b = second.Current;
            if (a.ControlType != ControlType.Custom || b.ControlType != ControlType.Custom ||
                a.ProcessId != b.ProcessId || a.IsOffscreen || b.IsOffscreen ||
                !string.IsNullOrEmpty(a.AutomationId) || !string.IsNullOrEmpty(b.AutomationId)) return false;
            var rectangle = a.BoundingRectangle;
            return rectangle.Width > 0 && rectangle.Height > 0 && rectangle == b.BoundingRectangle &&
                a.Name == b.Name && IsInlineInstruction(a.Name);
        }
        catch (Exception exception) when (exception is ElementNotAvailableException or InvalidOperationException or COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// Fetches the listed properties and patterns for one element per call; children are reached
    /// separately through the walker.
    /// </summary>
    private static CacheRequest Cache()
    {
        var cache = new CacheRequest { TreeScope = TreeScope.Element };
        foreach (var property in new AutomationProperty[] { AutomationElement.NameProperty,
            AutomationElement.AutomationIdProperty, AutomationElement.ControlTypeProperty,
            AutomationElement.IsOffscreenProperty, AutomationElement.ProcessIdProperty,
            ValuePattern.ValueProperty }) cache.Add(property);
        cache.Add(ValuePattern.Pattern); cache.Add(TextPattern.Pattern);
        return cache;
    }

    private sealed record WalkResult(IReadOnlyList<string> Text, IReadOnlyList<ScanControl> Controls,
        List<AutomationElement> Regions, Dictionary<AutomationElement, AutomationElement> Headers,
        List<AutomationElement> Witnesses, int Visited, bool Truncated, bool Fault);

    /// <summary>
    /// Breadth-first walk of the control view from root. Discover mode records candidate regions,
    /// heading markers, witnesses and optional controls; text mode gathers distinct strings.
    /// </summary>
    private static WalkResult Walk(AutomationElement root, ScanRequest request, bool collectText, bool discover)
    {
        var texts = new HashSet<string>(StringComparer.Ordinal);
        var controls = new Dictionary<string, List<ScanControl>>(StringComparer.Ordinal);
        var regions = new List<AutomationElement>();
        var headers = new Dictionary<AutomationElement, AutomationElement>();
        var witnesses = new List<AutomationElement>();
        var queue = new Queue<(AutomationElement element, int depth)>();
        var cache = Cache();
        var walker = TreeWalker.ControlViewWalker;
        queue.Enqueue((root.GetUpdatedCache(cache), 0));
        var visited = 0;
        var truncated = false;
        var faulted = false;
        // Clamped limits, so MaxNodes 0 becomes 1 and 5000 becomes 800; MaxDepth is clamped to 1
        // through 24 below.
        var maxNodes = Math.Clamp(request.MaxNodes, 1, 800);
        while (queue.Count > 0 && visited < maxNodes)
        {
            var (element, depth) = queue.Dequeue();
            visited++;
            try
            {
                var information = element.Cached;
                // Offscreen elements count as visited, but their subtrees are skipped.
                if (information.IsOffscreen) continue;
                var name = information.Name ?? "";
                var id = information.AutomationId ?? "";
                var type = information.ControlType.ProgrammaticName;
                if (discover)
                {
                    witnesses.Add(element);
                    if (!string.IsNullOrEmpty(request.ScopeAutomationId))
                    {
                        if (id == request.ScopeAutomationId &&
                            (string.IsNullOrEmpty(request.ScopeControlType) || type == request.ScopeControlType)) regions.Add(element);
                    }
                    else if (InstructionIds.Contains(id)) regions.Add(element);
                    else if (IsInlineInstruction(name))
                    {
                        // An inline Text whose parent is a Custom element with the same name that
                        // is already a region is skipped. Because the walk is breadth-first the
                        // parent comes first, so label and container count once.
                        var parent = information.ControlType == ControlType.Text ? walker.GetParent(element, cache) : null;
                        if (parent is null || parent.Cached.ControlType != ControlType.Custom ||
                            parent.Cached.Name != name || regions.All(region => !Automation.Compare(region, parent))) regions.Add(element);
                    }
                    else if (IsInstructionHeading(name))
                    {
                        // For a heading, its Group parent (never the root) becomes the region,
                        // with the heading kept as its marker. A second heading under the same
                        // group adds the group again, so the result reads as ambiguous.
                        var parent = walker.GetParent(element, cache);
                        if (parent is not null && parent.Cached.ControlType == ControlType.Group &&
                            !Automation.Compare(parent, root))
                        {
                            var existing = regions.FirstOrDefault(region => Automation.Compare(region, parent));
                            if (existing is null) { regions.Add(parent); headers[parent] = element; }
                            else if (headers.ContainsKey(existing)) regions.Add(parent);
                        }
                    }
                    if (request.CollectControls)
                    {
                        // Ids of 1 to 500 characters are grouped by id plus a separator plus type;
                        // only keys seen once survive, capped at 120, with names cut to 200
                        // characters.
                        var length = id.Length;
                        if (length is > 0 and <= 500)
                        {
                            var key = id + "\u001F" + type;
                            if (!controls.TryGetValue(key, out var list)) controls[key] = list = new();
                            list.Add(new(id, type, name.Length > 200 ? name[..200] : name));
                        }
                    }
                }
                if (collectText)
                {
                    Add(name);
                    // The value pattern takes precedence over the text pattern. Text is fetched up
                    // to 16,001 characters so Add can detect content longer than 16,000.
                    if (element.TryGetCachedPattern(ValuePattern.Pattern, out var valuePattern) && valuePattern is ValuePattern value)
                        Add(value.Cached.Value);
                    else if (element.TryGetCachedPattern(TextPattern.Pattern, out var textPattern) && textPattern is TextPattern text)
                        Add(text.DocumentRange.GetText(16_001));
                }
                // At the depth limit the walk stops descending and marks truncation if any child
                // exists.
                if (depth >= Math.Clamp(request.MaxDepth, 1, 24)) { if (walker.GetFirstChild(element, cache) is not null) truncated = true; continue; }
                AutomationElement? child;
                // Children are queued while queued plus visited stays within maxNodes; a child
                // left over means the subtree was cut.
                for (child = walker.GetFirstChild(element, cache); child is not null && queue.Count + visited <= maxNodes; child = walker.GetNextSibling(child, cache)) queue.Enqueue((child, depth + 1));
                if (child is not null) truncated = true;
            }
            catch (Exception exception) when (exception is ElementNotAvailableException or InvalidOperationException or COMException)
            {
                // A provider error on one element marks the walk faulted and moves on to the next
                // queued element.
                faulted = true;
            }
        }
        // Elements still queued when the node limit stops the loop also mark the result truncated.
        return new(
            texts.ToArray(),
            controls.Values.Where(v => v.Count == 1).Select(v => v[0]).Take(120).ToArray(),
            regions, headers, witnesses, visited, truncated || queue.Count > 0, faulted);
        void Add(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Blank values are ignored. Values over 16,000 characters or ending in an ellipsis
            // mark truncation, so a 16,001-character value sets truncated and stores its first
            // 16,000.
            if (value.Length > 16_000 || value.EndsWith('…') || value.EndsWith("...", StringComparison.Ordinal)) truncated = true;
            texts.Add(value.Length > 16_000 ? value[..16_000] : value);
        }
    }

    /// <summary>
    /// Fails when any visible witness now matches the scope id and type or, without a scope, a
    /// known instruction id; any exception also fails.
    /// </summary>
    private bool UniqueIdentityStillValid(ScanRequest request)
    {
        var cache = new CacheRequest { TreeScope = TreeScope.Element };
        cache.Add(AutomationElement.AutomationIdProperty);
        cache.Add(AutomationElement.ControlTypeProperty);
        cache.Add(AutomationElement.IsOffscreenProperty);
        foreach (var element in _identityWitnesses)
        {
            try
            {
                var information = element.GetUpdatedCache(cache).Cached;
                if (information.IsOffscreen) continue;
                if (!string.IsNullOrEmpty(request.ScopeAutomationId)
                        ? information.AutomationId == request.ScopeAutomationId &&
                          (string.IsNullOrEmpty(request.ScopeControlType) ||
                           information.ControlType.ProgrammaticName == request.ScopeControlType)
                        : InstructionIds.Contains(information.AutomationId)) return false;
            }
            catch { return false; }
        }
        return true;
    }

    /// <summary>
    /// Confirms that the region is visible, belongs to the window's process, still matches how it
    /// was found, and that walking up at most 25 elements reaches one whose native handle is the
    /// window. Any exception yields false.
    /// </summary>
    private bool Attached(AutomationElement region, ScanRequest request, uint processId)
    {
        try
        {
            var information = region.GetUpdatedCache(Cache()).Cached;
            if (information.IsOffscreen || information.ProcessId != processId) return false;
            if (!string.IsNullOrWhiteSpace(request.ScopeAutomationId))
            {
                if (information.AutomationId != request.ScopeAutomationId ||
                    (!string.IsNullOrEmpty(request.ScopeControlType) &&
                     information.ControlType.ProgrammaticName != request.ScopeControlType)) return false;
            }
            else if (_headerMarker is not null)
            {
                // A heading-based region stays valid only while its marker still reads as a
                // heading and is still the region's direct parent.
                if (!IsInstructionHeading(_headerMarker.Current.Name) ||
                    !Automation.Compare(TreeWalker.ControlViewWalker.GetParent(_headerMarker), region)) return false;
            }
            else if (!InstructionIds.Contains(information.AutomationId) && !IsInlineInstruction(information.Name)) return false;
            var element = region;
            for (var ancestor = 0; element is not null && ancestor <= 24; ancestor++)
            {
                if (element.Current.NativeWindowHandle == request.WindowHandle) return true;
                element = TreeWalker.ControlViewWalker.GetParent(element);
            }
        }
        catch { }
        return false;
    }
    /// <summary>
    /// Handlers capture the target version at subscription. Structure changes and identity-relevant
    /// property changes anywhere in the window request rediscovery, while property or text changes
    /// inside a region only bump the counter.
    /// </summary>
    private void Subscribe()
    {
        if (_region is null || _window is null) return;
        var targetVersion = _identity!.TargetVersion;
        _propertyHandler = (_, _) => OnChanged(false);
        _textHandler = (_, _) => OnChanged(false);
        _structureHandler = (_, _) => OnChanged(true);
        _identityHandler = (_, args) =>
        {
            // A control type change always requests rediscovery; an id or name change does so only
            // when its old or new value looks like an instruction or the scope id.
            if (args.Property == AutomationElement.ControlTypeProperty ||
                ValueCanChange(args.NewValue) || ValueCanChange(args.OldValue)) OnChanged(true);

            bool ValueCanChange(object? value)
            {
                if (value is not string text) return false;
                if (args.Property == AutomationElement.AutomationIdProperty)
                    return InstructionIds.Contains(text) ||
                        (!string.IsNullOrEmpty(_identity?.ScopeAutomationId) && text == _identity.ScopeAutomationId);
                return HasInstructionPrefix(text);
            }
        };
        void OnChanged(bool rediscover)
        {
            if (rediscover) Interlocked.Exchange(ref _rediscover, 1);
            var version = Interlocked.Increment(ref _changes);
            _onChanged(targetVersion, version);
        }
        try
        {
            // The flag is set before registering, so a partial registration that throws is still
            // removed by ResetRegion.
            _events = true;
            Automation.AddStructureChangedEventHandler(_window, TreeScope.Subtree, _structureHandler);
            Automation.AddAutomationPropertyChangedEventHandler(_window, TreeScope.Subtree, _identityHandler,
                AutomationElement.AutomationIdProperty, AutomationElement.ControlTypeProperty,
                AutomationElement.NameProperty);
            void Watch(AutomationElement region)
            {
                Automation.AddAutomationPropertyChangedEventHandler(region, TreeScope.Subtree, _propertyHandler,
                    AutomationElement.NameProperty, ValuePattern.ValueProperty, AutomationElement.IsOffscreenProperty,
                    AutomationElement.AutomationIdProperty, AutomationElement.ControlTypeProperty);
                Automation.AddAutomationEventHandler(TextPattern.TextChangedEvent, region, TreeScope.Subtree, _textHandler);
            }
            Watch(_region);
            if (_mirrorRegion is not null) Watch(_mirrorRegion);
        }
        catch { }
    }
    private void ResetRegion()
    {
        if (_events)
        {
            try { Automation.RemoveAllEventHandlers(); } catch { }
            _events = false;
        }
        _region = null;
        _mirrorRegion = null;
        _headerMarker = null;
        _identityWitnesses = Array.Empty<AutomationElement>();
    }
    /// <summary>
    /// Clears region, window, identity and the require-region flag, so the next Read starts from
    /// discovery.
    /// </summary>
    private void Reset() { ResetRegion(); _window = null; _identity = null; _requireRegionForTarget = false; }
    public void Dispose() => Reset();
}
