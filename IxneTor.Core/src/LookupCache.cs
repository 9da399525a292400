using System.Diagnostics.CodeAnalysis;

namespace IxneTor.Core;

/// <summary>
/// Keeps each order's lookup answer for 30 seconds, so a scan every few hundred milliseconds does
/// not ask the service again for the same order.
/// </summary>
public sealed class LookupCache
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);
    private readonly Dictionary<string, (LookupResult Result, DateTimeOffset StoredAt)> _entries = new(StringComparer.Ordinal);

    public bool TryGet(string order, DateTimeOffset now, [MaybeNullWhen(false)] out LookupResult result)
    {
        if (_entries.TryGetValue(order, out var entry) && now - entry.StoredAt < Lifetime)
        {
            result = entry.Result;
            return true;
        }
        _entries.Remove(order);
        result = null;
        return false;
    }

    public void Put(string order, LookupResult result, DateTimeOffset now) => _entries[order] = (result, now);

    public void Clear() => _entries.Clear();
}
