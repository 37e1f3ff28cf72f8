/*
 * Checks the shared player rules: colour parsing, slot bounds, palette formatting and value
 * equality, and the trimming and length limits of nicknames and chat text.
 */
using GShared.Networking.Packets;
using GShared.Players;

namespace GClient.Tests;

public sealed class PlayersTests
{
    [Fact]
    public void ColourRulesParseFormatAndCompareByValue()
    {
        // Spaces around the numbers are allowed. Each of the three parts must lie between 0 and
        // 255; null, empty input, wrong part counts, negatives and letters all fail.
        Assert.True(PlayerColors.TryParseColor(" 255 , 0,12 ", out var red));
        Assert.Equal(new Rgb(255, 0, 12), red);
        foreach (var bad in new[] { null, "", "256,0,0", "1,2", "1,2,3,4", "-1,2,3", "a,b,c" })
            Assert.False(PlayerColors.TryParseColor(bad, out _));
        Assert.True(PlayerColors.TryParseSlot("4", out var slot));
        // Slot 4 is accepted and slot 5 is refused.
        Assert.False(PlayerColors.TryParseSlot("5", out _));

        var colors = PlayerColors.Default.With(slot, red);
        Assert.Equal("255,0,12", colors.Format(4));
        Assert.True(colors == PlayerColors.Default.With(4, new Rgb(255, 0, 12)));
        Assert.False(colors == PlayerColors.Default);
        // Null or bad entries keep the default, extra entries are ignored.
        var fromScript = PlayerColors.FromStrings([null, "1,2,3", "bad", .. PlayerColors.Default.ToStrings()[3..], "9,9,9"]);
        // The null and "bad" entries keep the defaults for slots 0 and 2, slot 1 takes 1,2,3, the
        // entries from index 3 on are defaults again, and the trailing extra is ignored.
        Assert.Equal(PlayerColors.Default.With(1, new Rgb(1, 2, 3)), fromScript);
        Assert.Equal(colors, PlayerColors.FromStrings(colors.ToStrings()));
    }

    [Fact]
    public void NickAndChatAreTrimmedCleanedAndCut()
    {
        // Control characters such as the bell are dropped, and the ends are trimmed.
        Assert.Equal("Bob the Great", PlayerNick.Sanitize(" Bob\u0007 the Great \n"));
        Assert.Equal("", PlayerNick.Sanitize("  \t "));
        Assert.Equal(PlayerNick.MaxLength, PlayerNick.Sanitize(new string('n', 100)).Length);
        // The inner line break becomes a space, and the trailing carriage return is trimmed away.
        Assert.Equal("hi there", ChatText.Sanitize(" hi\nthere\r"));
        Assert.Equal(ChatText.MaxLength, ChatText.Sanitize(new string('c', 500)).Length);
    }
}
