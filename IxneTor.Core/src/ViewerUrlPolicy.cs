/*
 * Finds and checks HTTPS viewer links of the form /pack/view/<id> whose origin is on a configured
 * allow-list. The constructor normalizes the allowed origins once. Extract scans free text for
 * candidate URLs, drops unsuitable ones and passes each remaining one to TryValidate, which also
 * serves single URLs. TryValidate rebuilds each accepted link from its parsed origin and its path
 * exactly as written.
 */
using System.Text.RegularExpressions;

namespace IxneTor.Core;

public sealed class ViewerUrlPolicy
{
    private static readonly Regex UrlToken = new(
        """https?://[^\s<>"'`]+""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Ids allow only unreserved characters, so percent-escapes and extra path segments fail.
    /// </summary>
    private static readonly Regex RequestId = new(
        """^/pack/view/(?<id>[A-Za-z0-9._~-]+)$""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex InvalidPrefix = new(
        """^[\w:+.-]\z""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private const string TrailingPunctuation = "),.;!?]}";
    /// <summary>
    /// Origins are compared case-insensitively, and duplicates collapse to one entry.
    /// </summary>
    private readonly HashSet<string> _allowedOrigins;

    /// <summary>
    /// An empty list is allowed, but Extract then returns nothing for any text.
    /// </summary>
    public ViewerUrlPolicy(IEnumerable<string> allowedOrigins)
    {
        _allowedOrigins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var origin in allowedOrigins)
        {
            if (!TryNormalizeOrigin(origin, out var normalized))
            {
                throw new ArgumentException(
                    "Allowed origins must be exact HTTPS origins without credentials, path, query, or fragment.",
                    nameof(allowedOrigins));
            }

            _ = _allowedOrigins.Add(normalized);
        }
    }

    public IReadOnlyList<string> Extract(string? text)
    {
        if (string.IsNullOrEmpty(text) || _allowedOrigins.Count == 0)
        {
            return [];
        }

        var links = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in UrlToken.Matches(text))
        {
            if (match.Index != 0 && InvalidPrefix.IsMatch(text[match.Index - 1].ToString()))
            {
                continue;
            }

            var value = match.Value;
            if (value.Contains('…') || value.EndsWith("...", StringComparison.Ordinal))
            {
                continue;
            }

            value = value.TrimEnd(TrailingPunctuation.ToCharArray());
            if (TryValidate(value, out var normalized))
            {
                _ = links.Add(normalized);
            }
        }

        // Results are deduplicated and ordinally sorted, so output order is stable whatever the
        // order in the text.
        return links.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Rejects any query, fragment or credentials, checking the raw string for '?' and '#' as well
    /// as the parsed parts.
    /// </summary>
    public bool TryValidate(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrWhiteSpace(uri.Host) ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) || value.Contains('?') || value.Contains('#'))
        {
            return false;
        }

        // The authority part includes scheme, host and any non-default port, matching how origins
        // were normalized.
        var origin = uri.GetLeftPart(UriPartial.Authority);
        if (!_allowedOrigins.Contains(origin) || !TryGetRawPath(value, out var rawPath))
        {
            return false;
        }

        // The raw path is matched instead of Uri.AbsolutePath, because Uri removes dot segments
        // and would accept "/pack/view/../x" as a different path.
        var match = RequestId.Match(rawPath);
        if (!match.Success || match.Groups["id"].Value is "." or "..")
        {
            return false;
        }

        normalized = uri.GetLeftPart(UriPartial.Authority) + rawPath;
        return true;
    }

    /// <summary>
    /// Takes the path text after the authority, up to any '?' or '#', and fails when there is no
    /// '/' after "://".
    /// </summary>
    private static bool TryGetRawPath(string value, out string rawPath)
    {
        rawPath = string.Empty;
        var separator = value.IndexOf("://", StringComparison.Ordinal);
        if (separator < 0)
        {
            return false;
        }

        var pathStart = value.IndexOf('/', separator + 3);
        if (pathStart < 0)
        {
            return false;
        }

        var suffixStart = value.IndexOfAny(['?', '#'], pathStart);
        if (suffixStart < 0)
        {
            suffixStart = value.Length;
        }

        rawPath = value[pathStart..suffixStart];
        return true;
    }

    public static bool TryNormalizeOrigin(string? value, out string origin)
    {
        origin = string.Empty;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrWhiteSpace(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.AbsolutePath != "/" || value!.Contains('?') || value.Contains('#') ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }

        origin = uri.GetLeftPart(UriPartial.Authority);
        return true;
    }
}
