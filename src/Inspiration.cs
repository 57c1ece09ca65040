/*
 * Chooses one piece of daily inspiration from built-in lists, using only the calendar date and a
 * set of source flags. For turns the flags into an ordered list of offered kinds and takes the
 * date's day number modulo that list's length to choose the kind. It then uses the quotient to
 * choose an item within that kind, so for the list-based kinds the same date and flags give the
 * same item each time. The result is a Day record whose Words are paired with a credit line,
 * author, prompt marker or attached card, depending on the kind. ToKeep later flattens such a Day,
 * with an optional written answer, into one saved string. The moon helpers work on their own,
 * turning a Moon.Day into a heading and a short note.
 */
namespace SomedayDesk;

/// <summary>
/// Inspiration data for the top half of the desk: a fresh quote, prompt,
/// sky note or number theme each day. It all comes from local lists, so
/// nothing is fetched and nothing is sent anywhere.
/// </summary>
static class Inspiration
{
    /// <summary>
    /// A verse's Reference is copied into Day.Reference by For, and ToKeep checks Reference first,
    /// so a kept verse always ends with its reference on a new line after a dash, ahead of any
    /// author or answer.
    /// </summary>
    public readonly record struct Verse(string Text, string Reference);

    /// <summary>
    /// Combines the Moon and SeasonMarkers flags into a single value. Neither flag appears in Kinds
    /// or in the list For builds, so For does not produce anything for these bits.
    /// </summary>
    public const InspirationSources Sky =
        InspirationSources.Moon | InspirationSources.SeasonMarkers;

    /// <summary>The kinds a source value holds, in the order they come up.</summary>
    public static readonly InspirationSources[] Kinds =
    [
        InspirationSources.Verses, InspirationSources.Prompts,
        InspirationSources.Gems, InspirationSources.Zodiac,
        InspirationSources.SignStrengths, InspirationSources.Numerology,
        InspirationSources.NumberStrengths, InspirationSources.AnyWisdom,
    ];

    /// <summary>The kinds a value holds on its own — a tradition apiece.</summary>
    public static List<InspirationSources> Split(InspirationSources sources) =>
        Kinds.Select(kind => sources & kind).Where(part => part != 0).ToList();

    /// <summary>
    /// Maps a tradition to the flag that switches its quotes on, so For can keep a quote only when
    /// that flag is set. The default arm catches FamousAmericans and any other tradition value, so
    /// an unlisted tradition is filtered by the WisdomFamousAmericans flag.
    /// </summary>
    public static InspirationSources Flag(WisdomTradition tradition) => tradition switch
    {
        WisdomTradition.Christian => InspirationSources.WisdomChristian,
        WisdomTradition.Stoic => InspirationSources.WisdomStoic,
        WisdomTradition.Eastern => InspirationSources.WisdomEastern,
        WisdomTradition.American => InspirationSources.WisdomAmerican,
        _ => InspirationSources.WisdomFamousAmericans,
    };

    /// <summary>One day's column — words first, then the line that credits them.</summary>
    public readonly record struct Day(
        string Words, string? Reference,
        bool IsPrompt, string? Author = null, string? Work = null,
        Gems.Gem? Gem = null,
        Zodiac.Today? Sky = null,
        Numerology.Today? Numbers = null,
        Zodiac.SignCard? Sign = null,
        Numerology.NumberCard? NumberStrength = null);

    /// <summary>The quote, prompt, sky note or number theme for a day.</summary>
    public static Day For(InspirationSources sources,
                          DateOnly day, DateOnly? birthday = null,
                          IReadOnlyList<string>? goals = null)
    {
        var wisdom = Quotes.Where(q => sources.HasFlag(Flag(q.Tradition))).ToArray();

        var offered = new List<InspirationSources>();
        if (sources.HasFlag(InspirationSources.Verses)) offered.Add(InspirationSources.Verses);
        if (sources.HasFlag(InspirationSources.Prompts)) offered.Add(InspirationSources.Prompts);
        if (wisdom.Length > 0) offered.Add(InspirationSources.AnyWisdom);
        if (sources.HasFlag(InspirationSources.Gems)) offered.Add(InspirationSources.Gems);
        if (sources.HasFlag(InspirationSources.Zodiac)) offered.Add(InspirationSources.Zodiac);
        if (sources.HasFlag(InspirationSources.Numerology)) offered.Add(InspirationSources.Numerology);
        if (sources.HasFlag(InspirationSources.SignStrengths)) offered.Add(InspirationSources.SignStrengths);
        if (sources.HasFlag(InspirationSources.NumberStrengths)) offered.Add(InspirationSources.NumberStrengths);
        // With nothing offered, the Day carries a null Words despite its non-null type. ToKeep's
        // "?? \"\"" turns that into an empty string, but any other reader of Words must expect
        // null here.
        if (offered.Count == 0)
            return new Day(null!, null, false);

        // DayNumber counts days from 1 January of year 1, so it is never negative and the modulo
        // results below stay within each array's bounds.
        var i = day.DayNumber;
        // Low part of a two-level index: the remainder picks the kind. Example with Verses,
        // Prompts and wisdom offered (count 3) and DayNumber 739000: 739000 % 3 = 1, so offered[1]
        // is Prompts.
        var pick = offered[i % offered.Count];
        // High part of the index: the quotient then picks the item. In the example, i becomes
        // 246333, and 246333 % 30 = 3 selects Prompts[3]. A kind returns every count days, and
        // each return raises i by exactly one. So on 739003, i is 246334 and the next prompt comes
        // up, cycling through each list in order.
        i /= offered.Count;

        if (pick == InspirationSources.Verses)
        {
            // Uses the quotient, not the raw day number, so consecutive verse days walk the Verses
            // array one entry at a time and wrap after the last.
            var (text, reference) = Verses[i % Verses.Length];
            return new Day(text, reference, false);
        }
        // Prompts get IsPrompt and no Reference or Author. Because ToKeep falls through to the
        // answer only when both of those are null, a written answer is kept beneath the question.
        if (pick == InspirationSources.Prompts)
            return new Day(Prompts[i % Prompts.Length], null, IsPrompt: true);
        // The remaining kinds also leave Reference and Author null, so ToKeep treats them like
        // prompts and keeps an answer when one is given.
        if (pick == InspirationSources.Gems)
        {
            // The gem is chosen by the same quotient as the other lists. Its words come from
            // Gems.Sentence, and the gem itself rides along in Day.Gem.
            var gem = Gems.All[i % Gems.All.Length];
            return new Day(Gems.Sentence(gem), null, false, Gem: gem);
        }
        // The sky note does not use the quotient i. It depends only on the date and birthday
        // passed to Zodiac.For.
        if (pick == InspirationSources.Zodiac)
        {
            // Words is taken from the returned Reflection, and the full Zodiac.Today value is kept
            // in Day.Sky.
            var sky = Zodiac.For(day, birthday);
            return new Day(sky.Reflection, null, false, Sky: sky);
        }
        // The two card kinds receive the quotient i along with the date, birthday and goals,
        // unlike the sky and number themes, which receive only the date and birthday.
        if (pick == InspirationSources.SignStrengths)
        {
            // The card's Line becomes the Day's words, and the card itself is kept in Day.Sign.
            var sign = Zodiac.CardFor(i, day, birthday, goals);
            return new Day(sign.Line, null, false, Sign: sign);
        }
        // Mirrors the sign-strength branch, but draws the card from Numerology and stores it in
        // Day.NumberStrength.
        if (pick == InspirationSources.NumberStrengths)
        {
            // Day.NumberStrength holds the card, while its Line is shown as the words.
            var number = Numerology.CardFor(i, day, birthday, goals);
            return new Day(number.Line, null, false, NumberStrength: number);
        }
        // Like the sky note, this ignores the quotient and depends only on the date and birthday.
        if (pick == InspirationSources.Numerology)
        {
            // Theme must be at least one character long, because the next line reads Theme[0] and
            // slices from index 1.
            var number = Numerology.For(day, birthday);
            // Capitalises the first character and ends the theme with a full stop. For example,
            // "keep going" becomes "Keep going." A theme that already ends in a full stop would
            // get a second one.
            var words = char.ToUpperInvariant(number.Theme[0]) + number.Theme[1..] + ".";
            return new Day(words, null, false, Numbers: number);
        }

        // Only the wisdom pick reaches this point, since every other offered kind returned above.
        // The " / " markers inside a quote become line breaks, so the Dickinson and Whitman lines
        // print as verse. Author and Work are passed on, but the quote's Source is not.
        var q = wisdom[i % wisdom.Length];
        return new Day(q.Text.Replace(" / ", "\n"), null, false, q.Author, q.Work);
    }

    /// <summary>Where the days are heading, in the sky's own terms.</summary>
    public static string MoonNote(Moon.Day moon) => moon.Phase switch
    {
        Moon.Phase.NewMoon => "A good night to set an intention",
        Moon.Phase.FullMoon => "A night for gratitude, and for letting go",
        _ => moon.DaysToFull <= moon.DaysToNew
            ? $"Full moon {InDays(moon.DaysToFull)}"
            : $"New moon {InDays(moon.DaysToNew)}",
    };

    /// <summary>The moon's own name when it has one, otherwise its phase.</summary>
    public static string MoonHeading(Moon.Day moon) =>
        moon.Name is null ? PhaseName(moon.Phase) : $"The {moon.Name}";

    /// <summary>
    /// Gives each phase its label for MoonHeading. The default arm returns "Waning crescent" for
    /// that phase and for any other unlisted value.
    /// </summary>
    public static string PhaseName(Moon.Phase phase) => phase switch
    {
        Moon.Phase.NewMoon => "New moon",
        Moon.Phase.WaxingCrescent => "Waxing crescent",
        Moon.Phase.FirstQuarter => "First quarter",
        Moon.Phase.WaxingGibbous => "Waxing gibbous",
        Moon.Phase.FullMoon => "Full moon",
        Moon.Phase.WaningGibbous => "Waning gibbous",
        Moon.Phase.LastQuarter => "Last quarter",
        _ => "Waning crescent",
    };

    /// <summary>
    /// Only a count of exactly 1 becomes "tomorrow"; any other count, including 0, reads "in N
    /// days". MoonNote passes whichever of DaysToFull or DaysToNew is smaller, and a tie goes to
    /// the full moon. For example, DaysToFull 3 and DaysToNew 3 gives "Full moon in 3 days".
    /// </summary>
    static string InDays(int days) => days == 1 ? "tomorrow" : $"in {days} days";

    /// <summary>What is kept of a day: its words, with their source or the
    /// answer written to them, when there is one.</summary>
    public static string ToKeep(Day day, string? answer) =>
        day.Reference is not null ? $"{day.Words}\n— {day.Reference}"
        : day.Author is not null ? $"{day.Words}\n— {day.Author}"
        : string.IsNullOrWhiteSpace(answer) ? day.Words ?? ""
        : $"{day.Words}\n{answer.Trim()}";

    /// <summary>
    /// Tradition decides which source flag turns the quote on, through Flag. Text may hold " / "
    /// line markers that For converts to line breaks. Source stays with the table and is not copied
    /// into Day.
    /// </summary>
    public readonly record struct Quote(
        WisdomTradition Tradition, string Text, string Author, string? Work, string Source);

    /// <summary>
    /// Quotes in English, with where they're from.
    /// </summary>
    public static readonly Quote[] Quotes =
    [
        // Christian.
        new(WisdomTradition.Christian, "Thou madest us for Thyself, and our heart is restless, until it repose in Thee.",
            "Saint Augustine", "Confessions", "tr. E. B. Pusey; Project Gutenberg #3296"),
        new(WisdomTradition.Christian, "Too late loved I Thee, O Thou Beauty of ancient days, yet ever new!",
            "Saint Augustine", "Confessions", "tr. E. B. Pusey; Project Gutenberg #3296"),
        new(WisdomTradition.Christian, "All shall be well, and all shall be well, and all manner of thing shall be well.",
            "Julian of Norwich", "Revelations of Divine Love", "ed. Grace Warrack, 1901; Project Gutenberg #52958"),
        new(WisdomTradition.Christian, "Thou shalt not be overcome.",
            "Julian of Norwich", "Revelations of Divine Love", "ed. Grace Warrack, 1901; Project Gutenberg #52958"),
        new(WisdomTradition.Christian, "First keep thyself in peace, and then shalt thou be able to be a peacemaker towards others.",
            "Thomas à Kempis", "The Imitation of Christ", "tr. William Benham; Project Gutenberg #1653"),
        new(WisdomTradition.Christian, "Remember always thine end, and how the time which is lost returneth not.",
            "Thomas à Kempis", "The Imitation of Christ", "tr. William Benham; Project Gutenberg #1653"),
        new(WisdomTradition.Christian, "Without care and diligence thou shalt never get virtue.",
            "Thomas à Kempis", "The Imitation of Christ", "tr. William Benham; Project Gutenberg #1653"),
        new(WisdomTradition.Christian, "Love is a great thing, a good above all others, which alone maketh every heavy burden light.",
            "Thomas à Kempis", "The Imitation of Christ", "tr. William Benham; Project Gutenberg #1653"),

        // Stoic.
        new(WisdomTradition.Stoic, "Very little indeed is necessary for living a happy life.",
            "Marcus Aurelius", "Meditations", "tr. George Long; Project Gutenberg #15877"),
        new(WisdomTradition.Stoic, "Such as are thy habitual thoughts, such also will be the character of thy mind; for the soul is dyed by the thoughts.",
            "Marcus Aurelius", "Meditations", "tr. George Long; Project Gutenberg #15877"),
        new(WisdomTradition.Stoic, "No longer talk at all about the kind of man that a good man ought to be, but be such.",
            "Marcus Aurelius", "Meditations", "tr. George Long; Project Gutenberg #15877"),
        new(WisdomTradition.Stoic, "Look within. Within is the fountain of good, and it will ever bubble up, if thou wilt ever dig.",
            "Marcus Aurelius", "Meditations", "tr. George Long; Project Gutenberg #15877"),
        new(WisdomTradition.Stoic, "The universe is transformation: life is opinion.",
            "Marcus Aurelius", "Meditations", "tr. George Long; Project Gutenberg #15877"),
        new(WisdomTradition.Stoic, "In the morning when thou risest unwillingly, let this thought be present,—I am rising to the work of a human being.",
            "Marcus Aurelius", "Meditations", "tr. George Long; Project Gutenberg #15877"),
        new(WisdomTradition.Stoic, "Men are disturbed not by the things which happen, but by the opinions about the things.",
            "Epictetus", "Enchiridion", "tr. George Long; Project Gutenberg #10661"),
        new(WisdomTradition.Stoic, "If you say to me now that you want a fig, I will answer to you that it requires time: let it flower first, then put forth fruit, and then ripen.",
            "Epictetus", "Discourses", "tr. George Long; Project Gutenberg #10661"),

        // Eastern.
        new(WisdomTradition.Eastern, "The journey of a thousand li commenced with a single step.",
            "Lao Tzu", "Tao Te Ching", "tr. James Legge, 1891; Project Gutenberg #216"),
        new(WisdomTradition.Eastern, "He who knows other men is discerning; he who knows himself is intelligent.",
            "Lao Tzu", "Tao Te Ching", "tr. James Legge, 1891; Project Gutenberg #216"),
        new(WisdomTradition.Eastern, "He who is satisfied with his lot is rich.",
            "Lao Tzu", "Tao Te Ching", "tr. James Legge, 1891; Project Gutenberg #216"),
        new(WisdomTradition.Eastern, "All that we are is the result of what we have thought: it is founded on our thoughts, it is made up of our thoughts.",
            "The Buddha", "The Dhammapada", "tr. F. Max Müller, 1881; Project Gutenberg #2017"),
        new(WisdomTradition.Eastern, "For hatred does not cease by hatred at any time: hatred ceases by love, this is an old rule.",
            "The Buddha", "The Dhammapada", "tr. F. Max Müller, 1881; Project Gutenberg #2017"),
        new(WisdomTradition.Eastern, "If one man conquer in battle a thousand times thousand men, and if another conquer himself, he is the greatest of conquerors.",
            "The Buddha", "The Dhammapada", "tr. F. Max Müller, 1881; Project Gutenberg #2017"),
        new(WisdomTradition.Eastern, "Is virtue a thing remote? I wish to be virtuous, and lo! virtue is at hand.",
            "Confucius", "The Analects", "tr. James Legge; Project Gutenberg #4094"),
        new(WisdomTradition.Eastern, "The superior man is modest in his speech, but exceeds in his actions.",
            "Confucius", "The Analects", "tr. James Legge; Project Gutenberg #4094"),
        new(WisdomTradition.Eastern, "Work is love made visible.",
            "Kahlil Gibran", "The Prophet", "Knopf, 1923; Project Gutenberg #58585"),

        // American.
        new(WisdomTradition.American, "Trust thyself: every heart vibrates to that iron string.",
            "Ralph Waldo Emerson", "Essays, First Series", "1841; Project Gutenberg #2944"),
        new(WisdomTradition.American, "Nothing can bring you peace but yourself.",
            "Ralph Waldo Emerson", "Essays, First Series", "1841; Project Gutenberg #2944"),
        new(WisdomTradition.American, "The only way to have a friend is to be one.",
            "Ralph Waldo Emerson", "Essays, First Series", "1841; Project Gutenberg #2944"),
        new(WisdomTradition.American, "Nothing great was ever achieved without enthusiasm.",
            "Ralph Waldo Emerson", "Essays, First Series", "1841; Project Gutenberg #2944"),
        new(WisdomTradition.American, "If one advances confidently in the direction of his dreams, and endeavors to live the life which he has imagined, he will meet with a success unexpected in common hours.",
            "Henry David Thoreau", "Walden", "1854; Project Gutenberg #205"),
        new(WisdomTradition.American, "If you have built castles in the air, your work need not be lost; that is where they should be. Now put the foundations under them.",
            "Henry David Thoreau", "Walden", "1854; Project Gutenberg #205"),
        new(WisdomTradition.American, "A little success is so inspiring.",
            "Louisa May Alcott", "Her Life, Letters, and Journals", "1889; Project Gutenberg #38049"),
        new(WisdomTradition.American, "Success is to be measured not so much by the position that one has reached in life as by the obstacles which he has overcome while trying to succeed.",
            "Booker T. Washington", "Up from Slavery", "1901; Project Gutenberg #2376"),

        // Famous Americans.
        new(WisdomTradition.FamousAmericans, "Lost time is never found again.",
            "Benjamin Franklin", "The Way to Wealth", "1758; Project Gutenberg #43855"),
        new(WisdomTradition.FamousAmericans, "Diligence is the mother of good luck.",
            "Benjamin Franklin", "The Way to Wealth", "1758; Project Gutenberg #43855"),
        new(WisdomTradition.FamousAmericans, "One to-day is worth two to-morrows.",
            "Benjamin Franklin", "The Way to Wealth", "1758; Project Gutenberg #43855"),
        new(WisdomTradition.FamousAmericans, "Never leave that till to-morrow, which you can do to-day.",
            "Benjamin Franklin", "The Way to Wealth", "1758; Project Gutenberg #43855"),
        new(WisdomTradition.FamousAmericans, "I do the very best I know how—the very best I can; and I mean to keep doing so until the end.",
            "Abraham Lincoln", "on his critics, as reported", "Speeches & Letters of Abraham Lincoln, 1832-1865, ed. Merwin Roe; Project Gutenberg #14721"),
        new(WisdomTradition.FamousAmericans, "Leave nothing for to-morrow which can be done to-day.",
            "Abraham Lincoln", "Note for a Law Lecture, 1850", "Speeches & Letters of Abraham Lincoln, 1832-1865, ed. Merwin Roe; Project Gutenberg #14721"),
        new(WisdomTradition.FamousAmericans, "Let us have faith that right makes might, and in that faith let us to the end dare to do our duty as we understand it.",
            "Abraham Lincoln", "Cooper Union Address, 1860", "Speeches & Letters of Abraham Lincoln, 1832-1865, ed. Merwin Roe; Project Gutenberg #14721"),
        new(WisdomTradition.FamousAmericans, "Let us endeavor so to live that when we come to die even the undertaker will be sorry.",
            "Mark Twain", "Pudd'nhead Wilson", "1894; Project Gutenberg #102"),
        new(WisdomTradition.FamousAmericans, "Make it a point to do something every day that you don't want to do. This is the golden rule for acquiring the habit of doing your duty without pain.",
            "Mark Twain", "Following the Equator", "1897; Project Gutenberg #2895"),
        new(WisdomTradition.FamousAmericans, "Let us be thankful for the fools. But for them the rest of us could not succeed.",
            "Mark Twain", "Following the Equator", "1897; Project Gutenberg #2895"),
        new(WisdomTradition.FamousAmericans, "I'm not afraid of storms, for I'm learning how to sail my ship.",
            "Louisa May Alcott", "Little Women", "1868-69; Project Gutenberg #514"),
        new(WisdomTradition.FamousAmericans, "Love is the only thing that we can carry with us when we go, and it makes the end so easy.",
            "Louisa May Alcott", "Little Women", "1868-69; Project Gutenberg #514"),
        new(WisdomTradition.FamousAmericans, "Hope is the thing with feathers / That perches in the soul, / And sings the tune without the words, / And never stops at all.",
            "Emily Dickinson", "Poems", "1890-96; Project Gutenberg #12242"),
        new(WisdomTradition.FamousAmericans, "Afoot and light-hearted I take to the open road, / Healthy, free, the world before me.",
            "Walt Whitman", "Leaves of Grass", "Project Gutenberg #1322"),
        new(WisdomTradition.FamousAmericans, "I exist as I am, that is enough.",
            "Walt Whitman", "Leaves of Grass", "Project Gutenberg #1322"),
        new(WisdomTradition.FamousAmericans, "The credit belongs to the man who is actually in the arena, whose face is marred by dust and sweat and blood; who strives valiantly.",
            "Theodore Roosevelt", "Citizenship in a Republic", "in History as Literature and Other Essays, Scribner, 1913; Project Gutenberg #75294"),
        new(WisdomTradition.FamousAmericans, "The only thing we have to fear is fear itself.",
            "Franklin D. Roosevelt", "First Inaugural Address, 1933", "U.S. Presidential Inaugural Addresses (federal government works); Project Gutenberg #4938"),
        new(WisdomTradition.FamousAmericans, "Ask not what your country can do for you—ask what you can do for your country.",
            "John F. Kennedy", "Inaugural Address, 1961", "U.S. Presidential Inaugural Addresses (federal government works); Project Gutenberg #4938"),
        new(WisdomTradition.FamousAmericans, "We are too great a nation to limit ourselves to small dreams.",
            "Ronald Reagan", "First Inaugural Address, 1981", "U.S. Presidential Inaugural Addresses (federal government works); Project Gutenberg #4938"),
        new(WisdomTradition.FamousAmericans, "Starting today, we must pick ourselves up, dust ourselves off, and begin again the work of remaking America.",
            "Barack Obama", "Inaugural Address, 2009", "U.S. Presidential Inaugural Addresses (federal government works); Project Gutenberg #4938"),
    ];

    /// <summary>
    /// Bible verses from the King James Version (1769).
    /// </summary>
    public static readonly Verse[] Verses =
    [
        new("And the LORD answered me, and said, Write the vision, and make it plain upon tables, that he may run that readeth it.",
            "Habakkuk 2:2"),
        new("For the vision is yet for an appointed time, but at the end it shall speak, and not lie: though it tarry, wait for it; because it will surely come, it will not tarry.",
            "Habakkuk 2:3"),
        new("For I know the thoughts that I think toward you, saith the LORD, thoughts of peace, and not of evil, to give you an expected end.",
            "Jeremiah 29:11"),
        new("Commit thy works unto the LORD, and thy thoughts shall be established.",
            "Proverbs 16:3"),
        new("I can do all things through Christ which strengtheneth me.",
            "Philippians 4:13"),
        new("But they that wait upon the LORD shall renew their strength; they shall mount up with wings as eagles; they shall run, and not be weary; and they shall walk, and not faint.",
            "Isaiah 40:31"),
        new("Trust in the LORD with all thine heart; and lean not unto thine own understanding. In all thy ways acknowledge him, and he shall direct thy paths.",
            "Proverbs 3:5–6"),
        new("Delight thyself also in the LORD; and he shall give thee the desires of thine heart.",
            "Psalm 37:4"),
        new("Commit thy way unto the LORD; trust also in him; and he shall bring it to pass.",
            "Psalm 37:5"),
        new("Have not I commanded thee? Be strong and of a good courage; be not afraid, neither be thou dismayed: for the LORD thy God is with thee whithersoever thou goest.",
            "Joshua 1:9"),
        new("And let us not be weary in well doing: for in due season we shall reap, if we faint not.",
            "Galatians 6:9"),
        new("To every thing there is a season, and a time to every purpose under the heaven.",
            "Ecclesiastes 3:1"),
        new("A man's heart deviseth his way: but the LORD directeth his steps.",
            "Proverbs 16:9"),
        new("I press toward the mark for the prize of the high calling of God in Christ Jesus.",
            "Philippians 3:14"),
        new("Being confident of this very thing, that he which hath begun a good work in you will perform it until the day of Jesus Christ.",
            "Philippians 1:6"),
        new("Ask, and it shall be given you; seek, and ye shall find; knock, and it shall be opened unto you.",
            "Matthew 7:7"),
        new("Jesus said unto him, If thou canst believe, all things are possible to him that believeth.",
            "Mark 9:23"),
        new("And we know that all things work together for good to them that love God, to them who are the called according to his purpose.",
            "Romans 8:28"),
        new("For God hath not given us the spirit of fear; but of power, and of love, and of a sound mind.",
            "2 Timothy 1:7"),
        new("This is the day which the LORD hath made; we will rejoice and be glad in it.",
            "Psalm 118:24"),
        new("It is of the LORD's mercies that we are not consumed, because his compassions fail not. They are new every morning: great is thy faithfulness.",
            "Lamentations 3:22–23"),
        new("Behold, I will do a new thing; now it shall spring forth; shall ye not know it? I will even make a way in the wilderness, and rivers in the desert.",
            "Isaiah 43:19"),
        new("The thoughts of the diligent tend only to plenteousness; but of every one that is hasty only to want.",
            "Proverbs 21:5"),
        new("And whatsoever ye do, do it heartily, as to the Lord, and not unto men.",
            "Colossians 3:23"),
        new("Now faith is the substance of things hoped for, the evidence of things not seen.",
            "Hebrews 11:1"),
        new("And let the beauty of the LORD our God be upon us: and establish thou the work of our hands upon us; yea, the work of our hands establish thou it.",
            "Psalm 90:17"),
        new("Rejoicing in hope; patient in tribulation; continuing instant in prayer.",
            "Romans 12:12"),
        new("But Jesus beheld them, and said unto them, With men this is impossible; but with God all things are possible.",
            "Matthew 19:26"),
        new("Let thine eyes look right on, and let thine eyelids look straight before thee.",
            "Proverbs 4:25"),
        new("Wait on the LORD: be of good courage, and he shall strengthen thine heart: wait, I say, on the LORD.",
            "Psalm 27:14"),
        new("If any of you lack wisdom, let him ask of God, that giveth to all men liberally, and upbraideth not; and it shall be given him.",
            "James 1:5"),
        new("I will lift up mine eyes unto the hills, from whence cometh my help. My help cometh from the LORD, which made heaven and earth.",
            "Psalm 121:1–2"),
        new("Hope deferred maketh the heart sick: but when the desire cometh, it is a tree of life.",
            "Proverbs 13:12"),
        new("For with God nothing shall be impossible.",
            "Luke 1:37"),
        new("Fear thou not; for I am with thee: be not dismayed; for I am thy God: I will strengthen thee; yea, I will help thee; yea, I will uphold thee with the right hand of my righteousness.",
            "Isaiah 41:10"),
        new("I will instruct thee and teach thee in the way which thou shalt go: I will guide thee with mine eye.",
            "Psalm 32:8"),
        new("Where there is no vision, the people perish: but he that keepeth the law, happy is he.",
            "Proverbs 29:18"),
        new("The LORD will perfect that which concerneth me: thy mercy, O LORD, endureth for ever: forsake not the works of thine own hands.",
            "Psalm 138:8"),
        new("Arise, shine; for thy light is come, and the glory of the LORD is risen upon thee.",
            "Isaiah 60:1"),
        new("Take therefore no thought for the morrow: for the morrow shall take thought for the things of itself. Sufficient unto the day is the evil thereof.",
            "Matthew 6:34"),
    ];

    /// <summary>
    /// One question a day, about the day ahead.
    /// </summary>
    public static readonly string[] Prompts =
    [
        "What's one small step toward Someday today?",
        "What are you thankful for this week?",
        "Who helped you get here? Think of them for a moment.",
        "What would make today a good day?",
        "Which goal on your board feels closest right now?",
        "What's something you did lately that you're proud of?",
        "What would you try if you knew it would work out?",
        "What can you let go of, to make room for what you want?",
        "Picture one goal already reached. How does it feel?",
        "What's one kind thing you can do for yourself today?",
        "What made you smile yesterday?",
        "Which of your goals matters most this month, and why?",
        "What's a strength you can lean on today?",
        "What would you a year from now thank you for doing today?",
        "What's one thing you're looking forward to?",
        "Where did you see progress this week, however small?",
        "What does your ideal ordinary day look like?",
        "Who could you share one of your goals with?",
        "What's something a setback taught you?",
        "What's already enough, just as it is, today?",
        "What's one thing you can finish today?",
        "What are three good things about where you are now?",
        "What would make your space feel more like your Someday?",
        "What's a word you want to carry through this week?",
        "What's one habit that's helping you?",
        "What are you learning right now?",
        "Who inspires you, and what would they do next?",
        "What would you tell a friend who had your goals?",
        "What can wait, so today can be lighter?",
        "What has today already given you?",
    ];
}
