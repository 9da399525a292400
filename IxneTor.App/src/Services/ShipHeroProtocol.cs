/*
 * Validates the messages a page script sends about which viewer links it sees, and turns each
 * accepted message into an observation. It also computes the WebSocket handshake accept value.
 * TryAccept checks every field, rewrites the URLs into a sorted, de-duplicated canonical set and
 * applies per-kind count rules. It then compares the message against state kept from the last
 * accepted message: the page id, sequence, revision, signature and whether an unconfirmed
 * candidate was seen. That state changes only when a message passes every check, so a rejected
 * message leaves the protocol exactly as it was.
 */
using System.Security.Cryptography;
using System.Text;
using IxneTor.Core;

namespace IxneTor.App.Services;

/// <summary>One message of the page script, sent as camelCase JSON.</summary>
internal sealed record ShipHeroMessage(int Protocol, string PageId, long Sequence, long Revision, string Kind, string[] Urls, bool Confirmed);
internal sealed record ShipHeroObservation(string Kind, IReadOnlyList<string> Urls, bool Confirmed = false, long Revision = 0);
internal sealed class ShipHeroProtocol
{
    /// <summary>
    /// The kinds a message may carry; any other kind is rejected.
    /// </summary>
    static readonly HashSet<string> Kinds = new(StringComparer.Ordinal) { "candidate", "multiple", "no-link", "missing", "unrecognized", "ambiguous", "incomplete", "hidden", "fault" };
    readonly ViewerUrlPolicy _policy;
    string? _page;
    long _sequence, _revision;
    string? _signature;
    bool _candidateSeen;
    public const int MaxPayloadBytes = 64 * 1024;
    public ShipHeroProtocol(ViewerUrlPolicy policy) => _policy = policy;

    /// <summary>The RFC 6455 Sec-WebSocket-Accept value for a client's key.</summary>
    public static string WebSocketAccept(string key) =>
        Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
    public bool TryAccept(ShipHeroMessage message, out ShipHeroObservation? observation)
    {
        observation = null;
        // The first accepted message pins the page id, and later messages from another page are
        // refused. Sequence must strictly increase and starts at 0, so the first message needs a
        // sequence of at least 1. Revision must be at least 1 and never go down.
        if (message.Protocol != 1 || string.IsNullOrWhiteSpace(message.PageId) || message.PageId.Length > 100 || _page != null && _page != message.PageId || message.Sequence <= _sequence || message.Revision < 1 || message.Revision < _revision || !Kinds.Contains(message.Kind) || message.Urls == null || message.Urls.Length > 8) return false;
        var urls = new List<string>();
        foreach (var candidate in message.Urls)
            if (candidate == null || candidate.Length > 2048 || !_policy.TryValidate(candidate, out var canonical) || candidate != canonical || !Guid.TryParseExact(new Uri(candidate).AbsolutePath.Split('/').Last(), "D", out _)) return false;
            else urls.Add(canonical);
        // Ordering and de-duplicating makes the signature independent of input order:
        // ["b","a","a"] becomes ["a","b"].
        var ordered = urls.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // A candidate needs exactly one distinct URL and multiple needs two or more; every other
        // kind must carry none. So "multiple" with ["x","x"] fails after de-duplication.
        if (message.Kind == "candidate" ? ordered.Length != 1 : message.Kind == "multiple" ? ordered.Length < 2 : ordered.Length != 0) return false;
        if (message.Confirmed && message.Kind != "candidate") return false;
        var signature = message.Kind + "\u001F" + string.Join('\u001F', ordered);
        // Within one revision, the kind and URL set may not change; only a repeat with a higher
        // sequence is allowed.
        if (message.Revision == _revision && _signature != signature) return false;
        // A confirmation is accepted only after an unconfirmed candidate with the same signature
        // was accepted in the same revision.
        if (message.Confirmed && (!_candidateSeen || message.Revision != _revision || _signature != signature)) return false;
        // A new revision clears the candidate flag. A confirmed message can never reach this point
        // with a higher revision.
        if (message.Revision > _revision) _candidateSeen = false;
        if (message.Kind == "candidate" && !message.Confirmed) _candidateSeen = true;
        _page = message.PageId;
        _sequence = message.Sequence;
        _revision = message.Revision;
        _signature = signature;
        observation = new ShipHeroObservation(message.Kind, ordered, message.Confirmed, message.Revision);
        return true;
    }
}
