/*
 * Checks the daily inspiration picker. Each source must give the same words all day and different
 * words the next day. Wisdom must come only from the chosen traditions. Sources alternate by day
 * number, each keeping its own counter. Split groups the flags into one source per card, and
 * ToKeep joins a prompt's answer or a quote's author to the kept text.
 */
using SomedayDesk;

namespace SomedayDesk.Tests;

public class InspirationTests
{
    // The moon moves from Taurus into Gemini at 23:20 UTC on 2024-05-08, between the two noons
    // in every zone from UTC-11 to UTC+12, so the sky note changes overnight too.
    private static readonly DateOnly Day = new(2024, 5, 8);
    /// <summary>
    /// The birthday and goals are passed unchanged on every call, so only the day varies.
    /// </summary>
    private static readonly DateOnly Birthday = new(1990, 7, 4);
    private static readonly string[] Goals = ["Learn to paint"];

    [Fact]
    public void EachSourceGivesTheSameWordsAllDayAndOthersTheNext()
    {
        // Kinds is iterated so that every source is checked for repeating between two days.
        foreach (var source in Inspiration.Kinds)
        {
            var today = Inspiration.For(source, Day, Birthday, Goals);
            Assert.False(string.IsNullOrEmpty(today.Words));
            Assert.Equal(today.Words, Inspiration.For(source, Day, Birthday, Goals).Words);
            Assert.NotEqual(today.Words, Inspiration.For(source, Day.AddDays(1), Birthday, Goals).Words);
        }

        var prompt = Inspiration.For(InspirationSources.Prompts, Day);
        Assert.True(prompt.IsPrompt);
        // The answer is trimmed and placed on its own line under the prompt. A null answer keeps
        // the prompt alone.
        Assert.Equal($"{prompt.Words}\nA walk at lunch", Inspiration.ToKeep(prompt, "  A walk at lunch "));
        Assert.Equal(prompt.Words, Inspiration.ToKeep(prompt, null));
    }

    [Fact]
    public void WisdomComesOnlyFromTheChosenTraditions()
    {
        var sources = Inspiration.Flag(WisdomTradition.Stoic) | Inspiration.Flag(WisdomTradition.Eastern);
        for (var day = Day; day < Day.AddDays(20); day = day.AddDays(1))
        {
            var words = Inspiration.For(sources, day);
            // Quotes store line breaks as ' / ', and the picked words carry newlines instead. The
            // pick must match exactly one quote.
            var quote = Assert.Single(Inspiration.Quotes, q => q.Author == words.Author && words.Words == q.Text.Replace(" / ", "\n"));
            Assert.Contains(quote.Tradition, new[] { WisdomTradition.Stoic, WisdomTradition.Eastern });
            // A kept quote puts its author on a new line after an em dash.
            Assert.Equal($"{words.Words}\n— {words.Author}", Inspiration.ToKeep(words, null));
        }
    }

    [Fact]
    public void EachSourceRotatesOnItsOwnCounter()
    {
        // With verses and prompts offered, the verses come on even days and step one at a time.
        var both = InspirationSources.Verses | InspirationSources.Prompts;
        // An even DateOnly.DayNumber is chosen, so the test holds whatever Day is.
        var even = Day.DayNumber % 2 == 0 ? Day : Day.AddDays(1);
        // With two sources, DayNumber / 2 acts as the verse counter, so two days later gives the
        // next verse, wrapping at Verses.Length.
        Assert.Equal(Inspiration.Verses[even.DayNumber / 2 % Inspiration.Verses.Length].Text, Inspiration.For(both, even).Words);
        Assert.Equal(Inspiration.Verses[(even.DayNumber / 2 + 1) % Inspiration.Verses.Length].Text, Inspiration.For(both, even.AddDays(2)).Words);
        Assert.True(Inspiration.For(both, even.AddDays(1)).IsPrompt);
    }

    [Fact]
    public void NothingChosenGivesNoWords()
    {
        // Moon alone yields no words, and Split below gives it no card.
        Assert.Null(Inspiration.For(InspirationSources.Moon, Day).Words);
        Assert.Null(Inspiration.For(0, Day).Words);
    }

    [Fact]
    public void SplitGivesACardASourceWithTheTraditionsTogether()
    {
        // Verses and Gems each get their own card. The two wisdom traditions share one card,
        // placed last, and Moon gets none.
        var sources = InspirationSources.Verses | InspirationSources.WisdomStoic | InspirationSources.Gems
            | InspirationSources.WisdomEastern | InspirationSources.Moon;
        Assert.Equal(
            [InspirationSources.Verses, InspirationSources.Gems, InspirationSources.WisdomStoic | InspirationSources.WisdomEastern],
            Inspiration.Split(sources));
    }
}
