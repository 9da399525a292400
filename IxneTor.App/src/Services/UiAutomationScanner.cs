/*
 * Runs as a child worker that reads UI Automation text from a window and talks to its parent in
 * JSON lines over stdin and stdout. The one-shot mode reads one request, runs Scan and writes one
 * response with exit code 0, 1 or 2. The persistent mode writes "ready" and then answers each
 * request line through a RegionReader. The reader can also push "changed" packets, and one lock
 * keeps those from interleaving with responses. Scan walks the control view breadth-first from the
 * window, or from one uniquely matched descendant, within node, depth and queue limits. It
 * collects visible texts and controls whose id and type pair appears exactly once.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows.Automation;

namespace IxneTor.App.Services;

internal static class UiAutomationScanner
{
    /// <summary>
    /// Request property names match regardless of case.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    static readonly object OutputGate = new();
    public static async Task<int> RunWorkerAsync()
    {
        var json = await Console.In.ReadLineAsync();
        // Empty input still produces a JSON object, with exit code 2.
        if (string.IsNullOrWhiteSpace(json)) { Console.WriteLine("{}"); return 2; }
        ScanResponse result;
        try
        {
            var request = JsonSerializer.Deserialize<ScanRequest>(json, JsonOptions) ?? throw new InvalidDataException();
            result = await Task.Run(() => Scan(request));
        }
        catch (Exception ex)
        {
            // An InvalidOperationException becomes provider-error; anything else, including
            // unreadable JSON, becomes scan-error.
            result = new(false, false, [], [], ex is InvalidOperationException ? "provider-error" : "scan-error", 0, false);
        }
        Console.WriteLine(JsonSerializer.Serialize(result));
        return result.Success ? 0 : 1;
    }

    public static Task<int> RunPersistentWorkerAsync() => RunPersistentAsync();

    static void Send(WorkerPacket packet)
    {
        lock (OutputGate) { Console.WriteLine(JsonSerializer.Serialize(packet)); Console.Out.Flush(); }
    }

    static async Task<int> RunPersistentAsync()
    {
        var args = Environment.GetCommandLineArgs();
        // The argument after --parent is the parent's process id, followed by its UTC start time
        // in ticks. Every 500 ms the worker exits if the parent has ended or its start time
        // differs, which catches a reused id. It also exits if the lookup or parsing fails.
        var parentIndex = Array.IndexOf(args, "--parent");
        using var parentGuard = parentIndex < 0 ? null : new System.Threading.Timer(_ =>
        {
            try { using var parent = Process.GetProcessById(int.Parse(args[parentIndex + 1])); if (parent.HasExited || parent.StartTime.ToUniversalTime().Ticks != long.Parse(args[parentIndex + 2])) Environment.Exit(0); }
            catch { Environment.Exit(0); }
        }, null, 0, 500);
        using var reader = new RegionReader((target, change) => Send(new("changed", null, target, change)));
        Send(new("ready", null, 0, 0));
        while (true)
        {
            var line = await Console.In.ReadLineAsync();
            // End of input means the parent closed the pipe, and the worker exits with 0.
            if (line == null) return 0;
            ScanResponse response;
            // Deserialization sits outside the try, so only failures inside the read become
            // provider-error responses.
            var request = JsonSerializer.Deserialize<ScanRequest>(line, JsonOptions) ?? throw new InvalidDataException();
            var started = Stopwatch.GetTimestamp();
            try { response = await Task.Run(() => reader.Read(request)); } catch { response = new(false, false, [], [], "provider-error", 0, false); }
            // The request's id, target version and handle are copied back so the parent can match
            // each response to its request.
            response = response with { RequestId = request.RequestId, TargetVersion = request.TargetVersion, WindowHandle = request.WindowHandle, ReadMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds };
            Send(new("response", response, 0, 0));
        }
    }

    static ScanResponse Scan(ScanRequest request)
    {
        // A closed window fails at once without touching UI Automation.
        if (request.WindowHandle == 0 || !NativeMethods.IsWindow((nint)request.WindowHandle)) return new(false, false, [], [], "window-closed", 0, false);
        var root = AutomationElement.FromHandle((nint)request.WindowHandle);
        if (!string.IsNullOrWhiteSpace(request.ScopeAutomationId))
        {
            var type = ControlTypeFromName(request.ScopeControlType);
            var conditions = new List<Condition> { new PropertyCondition(AutomationElement.AutomationIdProperty, request.ScopeAutomationId) };
            if (type != null) conditions.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, type));
            Condition condition = conditions.Count == 1 ? conditions[0] : new AndCondition([.. conditions]);
            var matches = root.FindAll(TreeScope.Descendants, condition);
            // A scope that matches zero or several elements stops the scan with no texts, reported
            // as scope-missing or scope-ambiguous.
            if (matches.Count != 1) return new(true, true, [], [], matches.Count == 0 ? "scope-missing" : "scope-ambiguous", 0, false);
            root = matches[0];
        }
        var texts = new HashSet<string>(StringComparer.Ordinal);
        var controls = new Dictionary<string, (ScanControl Control, int Count)>(StringComparer.Ordinal);
        var queue = new Queue<(AutomationElement Element, int Depth)>();
        queue.Enqueue((root, 0));
        int examined = 0;
        bool truncated = false;
        var walker = TreeWalker.ControlViewWalker;
        // MaxNodes is clamped to 1..800. Every dequeued element counts toward it, visible or not.
        while (queue.Count > 0 && examined < Math.Clamp(request.MaxNodes, 1, 800))
        {
            var (element, depth) = queue.Dequeue();
            examined++;
            try
            {
                // An offscreen element is skipped before its children are queued, so its whole
                // subtree is dropped.
                if (!IsVisible(element)) continue;
                var name = SafeString(() => element.Current.Name);
                var displayed = LimitText(name, 4000);
                if (name.Length > 4000) truncated = true;
                var all = ReadValues(element);
                // The name comes first, then any Value and Text pattern contents, with blanks
                // removed. The set keeps each text once.
                var values = new[] { displayed }.Concat(all).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                // LimitText marks cut text with a trailing ellipsis, so any value ending in one
                // counts as truncated.
                foreach (var value in values) { texts.Add(value); if (value.EndsWith('…')) truncated = true; }
                if (values.Length > 0)
                {
                    var automationId = SafeString(() => element.Current.AutomationId);
                    var controlType = SafeString(() => element.Current.ControlType.ProgrammaticName);
                    if (!string.IsNullOrWhiteSpace(automationId) && automationId.Length <= 500 && !string.IsNullOrWhiteSpace(controlType))
                    {
                        var key = automationId + "\u001F" + controlType;
                        var observed = new ScanControl(automationId, controlType, displayed.Length <= 200 ? displayed : displayed[..200]);
                        controls[key] = controls.TryGetValue(key, out var existing) ? (existing.Control, existing.Count + 1) : (observed, 1);
                    }
                }
                // MaxDepth is clamped to 1..24. At that depth, children are not queued, and having
                // any child marks the result as truncated.
                if (depth >= Math.Clamp(request.MaxDepth, 1, 24)) { if (walker.GetFirstChild(element) != null) truncated = true; continue; }
                var child = walker.GetFirstChild(element);
                // The queue is capped at 900 entries, and siblings beyond the cap are dropped with
                // truncated set.
                while (child != null && queue.Count < 900) { queue.Enqueue((child, depth + 1)); child = walker.GetNextSibling(child); }
                if (child != null) truncated = true;
            }
            catch (ElementNotAvailableException) { }
            catch (InvalidOperationException) { }
        }
        // Leftover queued elements also mean truncated. At most 120 unique controls are returned.
        return new(true, false, [.. texts], [.. controls.Values.Where(item => item.Count == 1).Select(item => item.Control).Take(120)], null, examined, truncated || queue.Count > 0);
    }

    static bool IsVisible(AutomationElement element)
    {
        // A failed read, or a value that is not a bool, counts as not visible.
        try { return !(bool)element.GetCurrentPropertyValue(AutomationElement.IsOffscreenProperty, true); } catch { return false; }
    }

    static IReadOnlyList<string> ReadValues(AutomationElement element)
    {
        var values = new List<string>();
        try
        {
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) && pattern is ValuePattern value) values.Add(LimitText(value.Current.Value ?? string.Empty, 4000));
        }
        catch { }
        try
        {
            // Reading 4001 characters lets LimitText tell when the text exceeds 4000: the first
            // 4000 are kept and "…" is appended.
            if (element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern) && pattern is TextPattern text) values.Add(LimitText(text.DocumentRange.GetText(4001) ?? string.Empty, 4000));
        }
        catch { }
        return values;
    }

    static string SafeString(Func<string> read)
    {
        try { return read() ?? string.Empty; } catch { return string.Empty; }
    }

    static string LimitText(string value, int limit) => value.Length > limit ? value[..limit] + "…" : value;

    static ControlType? ControlTypeFromName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Accepts either "ControlType.Button" or "Button" and looks the value up as a public
        // static field. An unknown name yields null, so the scope then matches on AutomationId
        // alone.
        var field = typeof(ControlType).GetField(name.Split('.').Last(), BindingFlags.Public | BindingFlags.Static);
        return field?.GetValue(null) as ControlType;
    }
}
