/*
 * Checks SerialNumberFetcher's character filter, and checks that the effective serial is read from
 * a MemoryPermanentCache that holds one.
 */
using IXRIVIA.SerialNumber;
using Xunit;

public class SerialNumberTests
{
    [Fact]
    public void EffectiveSerialIsTakenFromThePermanentCache()
    {
        var cache = new MemoryPermanentCache();
        cache.SetItem("serial_number", "PF-2K4X9 Q");
        Assert.Equal("PF-2K4X9Q", SerialNumberFetcher.GetEffectiveSystemSerialNumber(cache));
    }

    [Theory]
    [InlineData("To Be Filled By O.E.M.")]
    [InlineData("A1-")]
    [InlineData("!! ??")]
    [InlineData("0000000")]
    [InlineData("4066")]
    [InlineData(null)]
    public void FilterRejectsPlaceholdersShortAndOneCharacterValues(string candidate)
    {
        // Each case must give null: placeholder text, a value too short once filtered, one
        // repeated character, or null.
        Assert.Null(SerialNumberFetcher.AugmentSerialNumberHeuristic(candidate));
    }

    [Fact]
    public void FilterKeepsAllowedCharactersInTheirCase()
    {
        // The space and the exclamation mark are dropped, while letters, digits, hyphen, slash,
        // underscore and dot stay as written.
        Assert.Equal("AB12-x", SerialNumberFetcher.AugmentSerialNumberHeuristic("AB 12-x!"));
        Assert.Equal("a/b_c.d", SerialNumberFetcher.AugmentSerialNumberHeuristic("a/b_c.d"));
    }
}
