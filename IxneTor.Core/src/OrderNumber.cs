using System.Text.RegularExpressions;

namespace IxneTor.Core;

/// <summary>
/// Finds the order number on screen, for looking the order up when no link is shown.
/// </summary>
public static class OrderNumber
{
    /// <summary>
    /// "Order #1234", "Order: AB-1234" and "#1234"; the number must hold a digit, so words such as
    /// "Order: Pending" are not taken for one.
    /// </summary>
    private static readonly Regex Default = new(
        """(?:\bOrder\s*[:#]\s*#?|(?<![\w#])#)\s*(?=[A-Z0-9-]*\d)([A-Z0-9]+(?:-[A-Z0-9]+)*)\b""",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// The settings' pattern when it is set and valid, else the default.
    /// </summary>
    public static Regex PatternFor(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return Default;
        try { return new Regex(pattern, RegexOptions.CultureInvariant); }
        catch (ArgumentException) { return Default; }
    }

    /// <summary>
    /// The one order number in the texts, or null when there is none or when two different ones
    /// are shown, since the screen then does not say which order is current. With the default
    /// pattern, numbers labelled "Order" win, and a bare "#" number (such as "Box #2 of 3") counts
    /// only when no labelled one is shown.
    /// </summary>
    public static string? Find(IEnumerable<string> texts, Regex pattern)
    {
        var matches = texts.SelectMany(text => pattern.Matches(text)).ToList();
        if (pattern == Default && matches.Any(match => !match.Value.StartsWith('#')))
        {
            matches.RemoveAll(match => match.Value.StartsWith('#'));
        }
        string? found = null;
        foreach (var match in matches)
        {
            var value = (match.Groups.Count > 1 ? match.Groups[1].Value : match.Value).Trim();
            if (value.Length == 0) continue;
            if (found is null) found = value;
            else if (Normalize(found) != Normalize(value)) return null;
        }
        return found;
    }

    /// <summary>
    /// Trimmed, upper case and without a leading '#': the form that tells one order from the next.
    /// </summary>
    public static string Normalize(string order)
    {
        var value = order.Trim().ToUpperInvariant();
        return value.StartsWith('#') ? value[1..].Trim() : value;
    }
}
