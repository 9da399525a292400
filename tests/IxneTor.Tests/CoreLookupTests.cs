/*
 * Tests the order lookup path piece by piece: reading an order number from screen text, asking the
 * pack service for its view link, caching the answer, checking the station key's shape, and
 * picking a default window. A stub message handler stands in for the network, so each test fixes
 * the reply and can inspect the request the client sent. Times are offsets from a fixed epoch
 * passed in by hand, so cache expiry is checked without waiting.
 */
using System.Net;
using System.Text;
using IxneTor.Core;

namespace IxneTor.Tests;

public class CoreLookupTests
{
    /// <summary>
    /// A 32-character key of letters and digits, which the key-shape cases below accept; the lookup
    /// tests only need the client to pass it through unchanged in the station key header.
    /// </summary>
    private const string Key = "abcdefghijklmnopqrstuvwxyz012345";

    /// <summary>
    /// Records the latest request in Seen, overwriting any earlier one, and returns whatever the
    /// supplied function produces, including a thrown exception or a wait that honours the token.
    /// </summary>
    private sealed class Responder(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        public HttpRequestMessage? Seen;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Seen = request;
            return answer(request, token);
        }
    }

    /// <summary>
    /// Builds a handler with a fixed status and a body labelled as UTF-8 JSON; the error-status
    /// cases use the default empty body.
    /// </summary>
    private static Responder Answer(HttpStatusCode status, string body = "") =>
        new((_, _) => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") }));

    [Fact]
    public async Task Order_on_screen_is_looked_up_once_and_cached()
    {
        // No link on screen, a station key set, the order number found and looked up.
        var responder = Answer(HttpStatusCode.OK, """{"viewUrls":["https://api.obdavio-i.com/pack/view/abc"]}""");
        var client = new PackLookupClient(new HttpClient(responder));
        var cache = new LookupCache();
        var now = DateTimeOffset.UnixEpoch;
        // An empty setting selects the default pattern, which takes the labelled number from the
        // second line and passes over the heading line.
        var order = OrderNumber.Find(["Packing station", "Order #A-1001 for Jane"], OrderNumber.PatternFor(""));
        Assert.Equal("A-1001", order);

        // The first read misses, so the lookup runs once; the read at 29 seconds then returns the
        // same instance, while the cache test below shows 30 seconds already misses.
        Assert.False(cache.TryGet(order!, now, out _));
        var result = await client.LookupAsync(Key, order!);
        cache.Put(order!, result, now);

        Assert.Equal(new LookupResult(LookupStatus.Found, "https://api.obdavio-i.com/pack/view/abc"), result);
        // The order number travels in the query string and the key only in a header.
        Assert.Equal("https://api.obdavio-i.com/pack/lookup?order=A-1001", responder.Seen!.RequestUri!.ToString());
        Assert.Equal(Key, responder.Seen.Headers.GetValues("X-Station-Key").Single());
        Assert.True(cache.TryGet(order!, now.AddSeconds(29), out var cached));
        Assert.Same(result, cached);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, """{"viewUrls":[]}""", LookupStatus.NoPlan)]
    [InlineData(HttpStatusCode.OK, """{"viewUrls":["https://a/pack/view/1","https://a/pack/view/2"]}""", LookupStatus.DuplicatePlans)]
    [InlineData(HttpStatusCode.OK, "not json", LookupStatus.Unavailable)]
    [InlineData(HttpStatusCode.OK, "{}", LookupStatus.Unavailable)]
    [InlineData(HttpStatusCode.NotFound, "", LookupStatus.NoPlan)]
    [InlineData(HttpStatusCode.Unauthorized, "", LookupStatus.InvalidKey)]
    [InlineData(HttpStatusCode.Forbidden, "", LookupStatus.InvalidKey)]
    [InlineData(HttpStatusCode.InternalServerError, "", LookupStatus.Unavailable)]
    [InlineData(HttpStatusCode.Found, "", LookupStatus.Unavailable)]
    public async Task Lookup_maps_each_answer_to_a_status(HttpStatusCode status, string body, LookupStatus expected)
    {
        // The order text holds a hash and a space, and each case checks only the mapped status,
        // with the view link null for every outcome but Found. Two links count as duplicates
        // rather than one being picked, 404 means no plan, 401 and 403 both mean a bad key, and
        // unparsable JSON, a body without the links field, server errors and redirects all become
        // unavailable.
        var result = await new PackLookupClient(new HttpClient(Answer(status, body))).LookupAsync(Key, "#12 34");
        Assert.Equal(expected, result.Status);
        Assert.Null(result.ViewUrl);
    }

    [Fact]
    public async Task Lookup_network_failure_and_timeout_are_unavailable_but_caller_cancellation_propagates()
    {
        var failing = new PackLookupClient(new HttpClient(new Responder((_, _) => throw new HttpRequestException("down"))));
        Assert.Equal(LookupStatus.Unavailable, (await failing.LookupAsync(Key, "1")).Status);

        // This handler waits forever unless its token fires, so the result depends on which
        // cancellation reaches it first.
        var slow = new Responder(async (_, token) => { await Task.Delay(Timeout.Infinite, token); return new HttpResponseMessage(); });
        // The client's own 50 ms timeout is reported as unavailable, whereas the caller's token
        // below, firing after 50 ms, surfaces as an OperationCanceledException.
        var timed = new PackLookupClient(new HttpClient(slow) { Timeout = TimeSpan.FromMilliseconds(50) });
        Assert.Equal(LookupStatus.Unavailable, (await timed.LookupAsync(Key, "1")).Status);

        using var cancel = new CancellationTokenSource(50);
        var waiting = new PackLookupClient(new HttpClient(slow));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting.LookupAsync(Key, "1", cancel.Token));
    }

    /// <summary>
    /// A 32-character key passes and a 31-character one fails, hyphens and underscores are allowed,
    /// and a space, a trailing newline, an empty key and null are all refused; 129 characters is
    /// refused in the next test.
    /// </summary>
    [Theory]
    [InlineData("abcdefghijklmnopqrstuvwxyz012345", true)]
    [InlineData("AB-cd_0123456789abcdefghijklmnopqrstuvwxyz", true)]
    [InlineData("abcdefghijklmnopqrstuvwxyz01234", false)]
    [InlineData("abcdefghijklmnop qrstuvwxyz012345", false)]
    [InlineData("abcdefghijklmnopqrstuvwxyz012345\n", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void Station_key_shape(string? key, bool expected) => Assert.Equal(expected, PackLookupClient.LooksLikeKey(key));

    [Fact]
    public void Key_longer_than_128_characters_is_refused() =>
        Assert.False(PackLookupClient.LooksLikeKey(new string('a', 129)));

    /// <summary>
    /// The default pattern takes a number after an order label or a hash, with or without a colon,
    /// but not a word after the label, and not a hash stuck to a preceding letter as in a language
    /// name.
    /// </summary>
    [Theory]
    [InlineData("Order #1234", "1234")]
    [InlineData("Order: AB-1234 shipped", "AB-1234")]
    [InlineData("Scan #1234 now", "1234")]
    [InlineData("Order: Pending", null)]
    [InlineData("Written in C#9", null)]
    public void Default_pattern_finds_the_usual_forms(string text, string? expected) =>
        Assert.Equal(expected, OrderNumber.Find([text], OrderNumber.PatternFor("")));

    [Fact]
    public void Labelled_order_beats_a_bare_number_and_two_different_of_a_kind_give_none()
    {
        // A labelled order wins over a bare hash number on another line, two differing bare
        // numbers give no answer, and so do two differing labelled ones; two labelled forms that
        // normalize alike count as one order, and the first is returned as written.
        var pattern = OrderNumber.PatternFor("");
        Assert.Equal("1234", OrderNumber.Find(["Order #1234", "Box #2 of 3"], pattern));
        Assert.Null(OrderNumber.Find(["Scan #1234", "Box #2 of 3"], pattern));
        Assert.Null(OrderNumber.Find(["Order #1234", "Order #5678"], pattern));
        Assert.Equal("ab-1", OrderNumber.Find(["Order: ab-1", "Order #AB-1"], pattern));
    }

    [Fact]
    public void Settings_pattern_is_used_when_valid_with_its_first_group()
    {
        // With a capture group the first group is returned, without one the whole match; a pattern
        // that fails to parse falls back to the default.
        Assert.Equal("77", OrderNumber.Find(["Ref SO-77"], OrderNumber.PatternFor(@"SO-(\d+)")));
        Assert.Equal("SO-77", OrderNumber.Find(["Ref SO-77"], OrderNumber.PatternFor(@"SO-\d+")));
        Assert.Equal("1234", OrderNumber.Find(["Order #1234"], OrderNumber.PatternFor("([unclosed")));
    }

    [Fact]
    public void Normalize_trims_upper_cases_and_drops_a_leading_hash() =>
        Assert.Equal("AB-12", OrderNumber.Normalize("  #ab-12 "));

    [Fact]
    public void Cache_entry_misses_after_thirty_seconds_and_after_clear()
    {
        // An entry misses at exactly 30 seconds, and Clear drops even a fresh entry.
        var cache = new LookupCache();
        var now = DateTimeOffset.UnixEpoch;
        cache.Put("1", new LookupResult(LookupStatus.NoPlan, null), now);
        Assert.False(cache.TryGet("1", now.AddSeconds(30), out _));
        cache.Put("1", new LookupResult(LookupStatus.NoPlan, null), now);
        cache.Clear();
        Assert.False(cache.TryGet("1", now, out _));
    }

    [Fact]
    public void Default_window_is_selected_only_when_exactly_one_matches()
    {
        WindowIdentity[] windows =
        [
            new(1, 10, "Mintsoft - Orders", "Mintsoft"),
            new(2, 11, "Mintsoft - Reports", "mintsoft"),
            new(3, 12, "Orders", "notepad"),
        ];
        // Process names compare without case and without the .exe suffix, so two windows share a
        // process and the title text narrows them to one; with no title filter both match and none
        // is selected, and an unknown process gives a count of zero.
        var one = DefaultWindowSelector.Match(windows, "MINTSOFT.exe", "orders");
        Assert.Equal((1L, 1), (one.Selected?.Handle, one.MatchCount));
        var two = DefaultWindowSelector.Match(windows, "Mintsoft", "");
        Assert.Equal((null, 2), (two.Selected, two.MatchCount));
        Assert.Equal(0, DefaultWindowSelector.Match(windows, "chrome", "").MatchCount);
    }
}
