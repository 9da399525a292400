/*
 * Tests the policy that finds view links in free text and checks single links against a list of
 * allowed origins. The shared policy allows one HTTPS origin. Extract is run over mixed text,
 * TryValidate over single values, and the constructor over origin lists that contain one bad
 * entry.
 */
using IxneTor.Core;

namespace IxneTor.Tests;

public class ViewerUrlPolicyTests
{
    private readonly ViewerUrlPolicy _policy = new(["https://api.obdavio-i.com"]);

    [Fact]
    public void Extract_keeps_only_allowed_pack_view_links_once_each_in_order()
    {
        // Of all these, only B2 and a1 should survive. The uppercase-host repeat of a1 adds
        // nothing. Plain http, another host, a query, an extra path segment, a trailing ellipsis,
        // a glued prefix and a dot-only id are all dropped, and the commas and brackets around B2
        // and a1 are not taken into the link.
        var text = "See https://api.obdavio-i.com/pack/view/B2, (https://api.obdavio-i.com/pack/view/a1). " +
            "again https://API.obdavio-i.com/pack/view/a1 " +
            "http://api.obdavio-i.com/pack/view/c https://evil.example/pack/view/d " +
            "https://api.obdavio-i.com/pack/view/e?x=1 https://api.obdavio-i.com/pack/view/f/g " +
            "https://api.obdavio-i.com/pack/view/cut… https://api.obdavio-i.com/pack/view/cut2... " +
            "xhttps://api.obdavio-i.com/pack/view/glued https://api.obdavio-i.com/pack/view/..";
        // Results follow first appearance in the text, not sort order, so B2 comes before a1.
        Assert.Equal(["https://api.obdavio-i.com/pack/view/B2", "https://api.obdavio-i.com/pack/view/a1"], _policy.Extract(text));
    }

    [Fact]
    public void Extract_with_no_origins_or_text_finds_nothing()
    {
        // An empty origin list matches nothing, and null text gives an empty result instead of
        // throwing.
        Assert.Empty(new ViewerUrlPolicy([]).Extract("https://api.obdavio-i.com/pack/view/a"));
        Assert.Empty(_policy.Extract(null));
    }

    [Theory]
    [InlineData("https://api.obdavio-i.com/pack/view/a_b-c.d~e", true)]
    [InlineData("https://api.obdavio-i.com/pack/view/a%20b", false)]
    [InlineData("https://api.obdavio-i.com:443/pack/view/a", true)]
    [InlineData("https://user@api.obdavio-i.com/pack/view/a", false)]
    [InlineData("https://api.obdavio-i.com/pack/view/a#top", false)]
    [InlineData("https://api.obdavio-i.com/pack/view/", false)]
    [InlineData("https://api.obdavio-i.com/pack/view/.", false)]
    [InlineData("https://api.obdavio-i.com:8443/pack/view/a", false)]
    [InlineData("not a url", false)]
    public void TryValidate_accepts_only_canonical_view_links(string value, bool expected)
    {
        // An explicit port 443 passes. User info, fragments, percent escapes, an empty or dot-only
        // id and any other port are refused.
        Assert.Equal(expected, _policy.TryValidate(value, out var normalized));
        // On success the normalized value starts with the bare origin and view path, so an
        // explicit :443 is dropped.
        if (expected) Assert.StartsWith("https://api.obdavio-i.com/pack/view/", normalized);
    }

    /// <summary>
    /// Any one entry with http, a path, a query or user info makes the constructor throw, even
    /// beside a valid entry.
    /// </summary>
    [Theory]
    [InlineData("http://api.obdavio-i.com")]
    [InlineData("https://api.obdavio-i.com/path")]
    [InlineData("https://user@api.obdavio-i.com")]
    [InlineData("https://api.obdavio-i.com/?q")]
    public void One_bad_origin_rejects_the_whole_list(string bad) =>
        Assert.Throws<ArgumentException>(() => new ViewerUrlPolicy(["https://api.obdavio-i.com", bad]));
}
