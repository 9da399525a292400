namespace IxneTor.Core;

public sealed record WindowIdentity(long Handle, uint ProcessId, string Title, string ProcessName);

public sealed record WindowSelection(WindowIdentity? Selected, int MatchCount);

/// <summary>
/// Finds the saved default window again among the open ones; it is chosen only when exactly one
/// window matches, never guessed between several.
/// </summary>
public static class DefaultWindowSelector
{
    public static WindowSelection Match(IEnumerable<WindowIdentity> windows, string processName, string titleContains)
    {
        var name = processName.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        var matches = windows.Where(window =>
            string.Equals(window.ProcessName, name, StringComparison.OrdinalIgnoreCase) &&
            window.Title.Contains(titleContains, StringComparison.OrdinalIgnoreCase)).ToArray();
        return new(matches.Length == 1 ? matches[0] : null, matches.Length);
    }
}
