/*
 * Unit tests for the scrubber and the event builder, called directly without a host. They check
 * card redaction and clipping of single strings, the walk over nested context with its
 * sensitive-key, size and depth limits, how far an exception's inner chain is followed, and where
 * an unthrown AggregateException gets its frames.
 */
namespace TALNENIX.Monitor.Tests;

public class ScrubberTests
{
    /// <summary>
    /// Each row gives an input, a maximum length and the expected result. In "ab\U0001F600" the
    /// emoji is two UTF-16 units, so a cut at 3 would keep only its high surrogate; both units go.
    /// A NUL character is removed.
    /// </summary>
    [Theory]
    [InlineData("pay 4111-1111-1111-1111 now", 100, "pay [redacted] now")]
    [InlineData("order 4111 1111 1111 1112", 100, "order 4111 1111 1111 1112")] // fails Luhn
    [InlineData("ref 4111 1111 1111 1111 4111 1111 1111 1111", 8, "ref")] // a run cut at the margin is dropped
    [InlineData("ab\U0001F600", 3, "ab")] // no lone surrogate is left at the cut
    [InlineData("a\0b", 10, "ab")]
    public void ScrubClip_RedactsCardsAndCutsCleanly(string value, int max, string expected)
        => Assert.Equal(expected, Scrubber.ScrubClip(value, max));

    [Fact]
    public void Scrub_WalksContextWithinItsBudgets()
    {
        object deep = "bottom";
        // Twelve nested lists put the string deeper than the walk allows, so a [truncated] marker
        // must appear somewhere in the flattened result.
        for (var i = 0; i < 12; i++) deep = new List<object> { deep };
        var e = Scrubber.Scrub(new TalnenixEvent
        {
            RawContext = new Dictionary<string, object?>
            {
                ["db"] = new Dictionary<string, object> { ["connection_password"] = "x", ["port"] = 5432 },
                ["many"] = Enumerable.Range(0, 150).ToList(),
                ["deep"] = deep,
                ["card"] = 4111111111111111L,
            },
        });

        var context = e.Context!;
        Assert.Equal("[redacted]", ((Dictionary<string, object?>)context["db"]!)["connection_password"]);
        // Values under keys that are not sensitive keep their type, so the port stays an int.
        Assert.Equal(5432, ((Dictionary<string, object?>)context["db"]!)["port"]);
        var many = (List<object?>)context["many"]!;
        // The 150 items are cut to 100, followed by a [truncated] marker, making 101 entries.
        Assert.Equal((101, "[truncated]"), (many.Count, many[^1]));
        Assert.Contains("[truncated]", Flatten(context["deep"]));
        // A card number held as a long is redacted too, not only one held in a string.
        Assert.Equal("[redacted]", context["card"]);
        // Scrub is expected to clear RawContext once it has filled Context.
        Assert.Null(e.RawContext);
    }

    private static IEnumerable<object?> Flatten(object? value)
        => value is List<object?> list ? list.SelectMany(Flatten) : [value];
}

public class EventBuilderTests
{
    [Fact]
    public void FromException_InnerChainStopsAtFiveLinks()
    {
        var nested = new Exception("0");
        for (var i = 1; i <= 8; i++) nested = new Exception(i.ToString(), nested);

        // The exceptions are nested from 0 to 8 with 8 at the top; its inner chain is cut to five
        // entries, 7 down to 3.
        Assert.Equal(["7", "6", "5", "4", "3"],
            EventBuilder.FromException(nested, null, true, null).Exception!.Inner!.Select(x => x.Message));
    }

    [Fact]
    public void FromException_UnthrownAggregateTakesTheFramesOfItsInner()
    {
        Exception thrown;
        try { throw new InvalidOperationException("inner"); }
        catch (Exception e) { thrown = e; }

        // The AggregateException is never thrown, so it has no trace of its own; its frames are
        // expected to come from the inner exception, which was thrown in this method.
        var frames = EventBuilder.FromException(new AggregateException(thrown), null, true, null).Exception!.Frames;

        Assert.Contains(frames, f => f.Function!.EndsWith(nameof(FromException_UnthrownAggregateTakesTheFramesOfItsInner)));
    }
}
