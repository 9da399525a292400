using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxneTor.Core;

public enum LookupStatus
{
    Found,
    NoPlan,
    DuplicatePlans,
    InvalidKey,
    Unavailable
}

public sealed record LookupResult(LookupStatus Status, string? ViewUrl);

/// <summary>
/// Looks an order number up on the packing service with the station key. Every failure that is not
/// the caller's cancellation comes back as Unavailable, so the scan loop never throws for it.
/// </summary>
public sealed class PackLookupClient(HttpClient http)
{
    private const string Endpoint = "https://api.obdavio-i.com/pack/lookup";
    private static readonly Regex KeyShape = new(
        """^[A-Za-z0-9_-]{32,128}\z""", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A blank, short or spaced key is an incomplete one and is never sent.
    /// </summary>
    public static bool LooksLikeKey(string? key) => key is not null && KeyShape.IsMatch(key);

    public async Task<LookupResult> LookupAsync(string stationKey, string order, CancellationToken cancellation = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint + "?order=" + Uri.EscapeDataString(order));
        request.Headers.TryAddWithoutValidation("X-Station-Key", stationKey);
        try
        {
            using var response = await http.SendAsync(request, cancellation);
            switch (response.StatusCode)
            {
                case HttpStatusCode.NotFound:
                    return new(LookupStatus.NoPlan, null);
                case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                    return new(LookupStatus.InvalidKey, null);
                case not HttpStatusCode.OK:
                    return new(LookupStatus.Unavailable, null);
            }
            await using var body = await response.Content.ReadAsStreamAsync(cancellation);
            var plans = await JsonSerializer.DeserializeAsync<LookupBody>(body, JsonOptions, cancellation);
            // A body without the list is unreadable rather than an empty answer.
            if (plans?.ViewUrls is not { } urls) return new(LookupStatus.Unavailable, null);
            return urls.Length switch
            {
                0 => new(LookupStatus.NoPlan, null),
                1 => new(LookupStatus.Found, urls[0]),
                _ => new(LookupStatus.DuplicatePlans, null)
            };
        }
        catch (Exception exception) when (!cancellation.IsCancellationRequested &&
            exception is HttpRequestException or JsonException or OperationCanceledException or IOException)
        {
            // The client's own timeout surfaces as a cancellation that the caller did not ask for.
            return new(LookupStatus.Unavailable, null);
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed record LookupBody(string[]? ViewUrls);
}
