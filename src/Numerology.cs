namespace SomedayDesk;

/// <summary>
/// The numerology system: each number's Strengths, bound to the user's goals.
///
/// Two calendars run side by side. The universal calendar puts everyone on the same day,
/// the day of the month plus year plus month, reduced to a single digit. The personal
/// calendar adds the month and day of birth, so two people on the same date can carry
/// different numbers.
/// </summary>
static class Numerology
{
    /// <summary>
    /// withGoal holds a {0} slot for a goal's text, and plain has no slot.
    /// </summary>
    static Strengths.Strength S(string name, string withGoal, string plain) =>
        new(name, withGoal, plain);

    /// <summary>
    /// Only 1 to 9 are needed, because the day number always comes from a reduction that drops
    /// master numbers.
    /// </summary>
    static readonly Dictionary<int, string> DayThemes = new()
    {
        [1] = "a day for fresh starts and taking the first step",
        [2] = "a day for patience, partnership and listening",
        [3] = "a day for creativity, play and sharing your ideas",
        [4] = "a day for steady work, order and laying foundations",
        [5] = "a day for change, curiosity and trying something new",
        [6] = "a day for home, family and caring for others",
        [7] = "a day for rest, reflection and quiet thinking",
        [8] = "a day for ambition, decisions and getting things done",
        [9] = "a day for finishing, letting go and kindness",
    };

    /// Each number carries three Strengths; the turn picks one of them (see Strengths).
    static readonly Dictionary<int, Strengths.Strength[]> NumberStrengths = new()
    {
        [1] = new[] {
            S("Leadership", "Take the lead on {0}: decide the next step yourself.", "Take the lead today: decide the next step yourself."),
            S("Independence", "Trust your own judgment about {0}.", "Trust your own judgment today."),
            S("Originality", "Find the way to {0} that only you would think of.", "Try the way only you would think of."),
        },
        [2] = new[] {
            S("Cooperation", "Ask someone to join you on {0}.", "Ask someone to join you on something that matters."),
            S("Patience", "Give {0} time. Quiet progress counts.", "Give your plans time. Quiet progress counts."),
            S("Intuition", "Sense what {0} needs next, and gently do it.", "Sense what's needed next, and gently do it."),
        },
        [3] = new[] {
            S("Creativity", "Play with {0}: try an idea just for fun.", "Play with an idea just for fun."),
            S("Joy", "Find the fun in {0} today.", "Find the fun in what you're working toward."),
            S("Expression", "Write, sketch or say what {0} means to you.", "Write, sketch or say what your Someday looks like."),
        },
        [4] = new[] {
            S("Hard work", "Put in one honest hour on {0}.", "Put in one honest hour on what matters."),
            S("Order", "Lay out the steps to {0}, in order.", "Lay out the steps to a goal, in order."),
            S("Persistence", "Keep building {0}, brick by brick.", "Keep building, brick by brick."),
        },
        [5] = new[] {
            S("Adaptability", "If a plan for {0} isn't working, change it.", "If a plan isn't working, change it."),
            S("Adventure", "Try something new for {0}, however small.", "Try something new today, however small."),
            S("Freedom", "Shape {0} so it fits the life you want.", "Shape your goals so they fit the life you want."),
        },
        [6] = new[] {
            S("Care", "Tend {0} the way you tend the people you love.", "Tend your goals the way you tend the people you love."),
            S("Responsibility", "Do one thing you said you'd do for {0}.", "Do one thing you said you'd do."),
            S("Warmth", "Let the people close to you know about {0}.", "Let the people close to you know what you're working toward."),
        },
        [7] = new[] {
            S("Wisdom", "Think {0} through before the next step.", "Think things through before the next step."),
            S("Reflection", "Spend a quiet moment with {0}: why does it matter?", "Spend a quiet moment with what matters most."),
            S("Study", "Learn something that brings {0} closer.", "Learn something that brings your Someday closer."),
        },
        [8] = new[] {
            S("Ambition", "Think bigger about {0}.", "Think bigger about what you want."),
            S("Decisiveness", "Make the decision {0} has been waiting for.", "Make the decision you've been putting off."),
            S("Strength", "You can carry more than you think. Push {0} forward.", "You can carry more than you think. Push forward."),
        },
        [9] = new[] {
            S("Generosity", "How could {0} help someone else too?", "How could your goals help someone else too?"),
            S("Compassion", "Be gentle with yourself about {0}.", "Be gentle with yourself today."),
            S("Completion", "Finish one piece of {0}, and let it be done.", "Finish one thing, and let it be done."),
        },
        [11] = new[] {
            S("Vision", "Picture {0} clearly, as if it's already here.", "Picture your Someday clearly, as if it's already here."),
            S("Inspiration", "Share what inspires you about {0}.", "Share what inspires you."),
            S("Sensitivity", "Notice what feels right about {0}, and follow it.", "Notice what feels right, and follow it."),
        },
        [22] = new[] {
            S("Big dreams", "Dream big about {0}, then plan the first brick.", "Dream big, then plan the first brick."),
            S("Practical vision", "Turn {0} into something real you can see this week.", "Turn a dream into something real you can see this week."),
            S("Follow-through", "See {0} through: one more step today.", "See it through: one more step today."),
        },
        [33] = new[] {
            S("Teaching", "Teach someone what {0} has taught you.", "Teach someone something you've learned."),
            S("Encouragement", "Cheer yourself on about {0}, as you'd cheer a friend.", "Cheer yourself on, as you'd cheer a friend."),
            S("Service", "Let {0} lift others along with you.", "Let your goals lift others along with you."),
        },
    };

    /// <summary>
    /// These keys must stay in step with NumberStrengths: the twelve numbers LifePath can return.
    /// </summary>
    static readonly Dictionary<int, (string Name, string Nature)> LifePaths = new()
    {
        [1] = ("the leader", "independent, driven and original"),
        [2] = ("the peacemaker", "gentle, cooperative and intuitive"),
        [3] = ("the creator", "expressive, joyful and imaginative"),
        [4] = ("the builder", "steady, practical and hardworking"),
        [5] = ("the adventurer", "curious, restless and freedom-loving"),
        [6] = ("the nurturer", "caring, responsible and devoted to home"),
        [7] = ("the seeker", "thoughtful, inward and wise"),
        [8] = ("the achiever", "ambitious, capable and strong-willed"),
        [9] = ("the humanitarian", "generous, compassionate and big-hearted"),
        [11] = ("the visionary", "inspired, sensitive and intuitive"),
        [22] = ("the master builder", "practical and visionary, turning big dreams into real things"),
        [33] = ("the master teacher", "selfless, nurturing and uplifting"),
    };

    /// <summary>
    /// The number card: the number in play, one of its Strengths and the line it gives,
    /// bound to a goal where one is picked.
    ///
    /// Without a birthday there is no Life Path, so the card reads from the universal day
    /// alone.
    /// </summary>
    public static NumberCard CardFor(
        int turn, DateOnly day, DateOnly? birthday, IReadOnlyList<string>? goals)
    {
        // A birthday gives the Life Path, which can be 11, 22 or 33. Without one, the universal
        // day is always 1 to 9. With a birthday the number does not change from day to day, so
        // only the turn varies the pick.
        var number = birthday is { } bd ? LifePath(bd) : UniversalDay(day);
        var pick = Strengths.For(NumberStrengths[number], turn, goals);
        // LifePaths and NumberStrengths are both indexed by the same number, so they must share
        // the same keys. Adding a number to one table without the other throws
        // KeyNotFoundException here.
        return new NumberCard(number, LifePaths[number].Name, birthday is not null,
            pick.Strength, pick.Line, pick.Goal);
    }

    public readonly record struct NumberCard(
        int Number, string Name, bool Yours, Strengths.Strength Strength, string Line, string? Goal);

    /// <summary>
    /// Today, as the numbers read it.
    /// </summary>
    public static Today For(DateOnly day, DateOnly? birthday)
    {
        if (birthday is not { } b)
            return new Today(null, UniversalDay(day), false);

        return new Today(LifePath(b), PersonalDay(b, day), true);
    }

    public readonly record struct Today(int? LifePath, int DayNumber, bool Personal)
    {
        /// <summary>
        /// These are null exactly when no birthday was given.
        /// </summary>
        public string? LifePathName => LifePath is { } n ? LifePaths[n].Name : null;
        public string? LifePathNature => LifePath is { } n ? LifePaths[n].Nature : null;
        /// <summary>
        /// DayNumber is always 1 to 9 when built by For, so this lookup finds a theme.
        /// </summary>
        public string Theme => DayThemes[DayNumber];
    }

    /// <summary>
    /// The Life Path: month, day and year of birth each reduced, then summed and reduced
    /// again, keeping the master numbers.
    /// </summary>
    public static int LifePath(DateOnly birthday) =>
        Reduce(Reduce(birthday.Month) + Reduce(birthday.Day) + Reduce(birthday.Year));

    /// <summary>
    /// The day's number for one person: the birth month and day plus the current year,
    /// reduced, then the date's month and day added and reduced to a single digit.
    /// </summary>
    public static int PersonalDay(DateOnly birthday, DateOnly day)
    {
        // Every Reduce here passes false, so the result is always 1 to 9, which DayThemes covers.
        // For a 7/4 birthday on 2024-03-15: 2024 gives 8, then 7+4+8=19 gives 1, and 1+3+15=19
        // gives 1.
        var personalYear = Reduce(birthday.Month + birthday.Day + Reduce(day.Year, false), false);
        return Reduce(personalYear + day.Month + day.Day, false);
    }

    /// <summary>
    /// The same day for everyone, with no birthday needed: reduce the date itself, because there
    /// is no birthday to add.
    /// </summary>
    public static int UniversalDay(DateOnly day) =>
        Reduce(day.Month + day.Day + Reduce(day.Year, false), false);

    /// Reduce to a single digit, keeping the master numbers 11, 22, 33 apart unless told not to.
    public static int Reduce(int n, bool keepMasters = true)
    {
        // The loop stops at a single digit or, when keepMasters is true, at 11, 22 or 33. A master
        // number can also appear mid-way: 29 sums to 11 and is kept, but 38 goes to 11 only when
        // masters are kept, otherwise on to 2. Values of 9 or below, including zero, come back
        // unchanged.
        while (n > 9 && !(keepMasters && (n == 11 || n == 22 || n == 33)))
        {
            var sum = 0;
            // This sums the decimal digits, leaving n at zero before it is replaced by the sum.
            for (; n > 0; n /= 10) sum += n % 10;
            n = sum;
        }

        return n;
    }
}
