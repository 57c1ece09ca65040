namespace SomedayDesk;

/// <summary>
/// The zodiac: the signs the sun and the moon stand in on a day, read from their longitudes,
/// and each sign's Strengths, bound to the user's goals as Numerology binds a number's.
///
/// Your sun sign is the sign the sun stood in on your birthday. Without a birthday the card
/// reads from the sun's sign on the day alone.
/// </summary>
internal static class Zodiac
{
    /// <summary>The twelve signs, a twelfth of the sun's path each, from the spring equinox on.</summary>
    public enum Sign { Aries, Taurus, Gemini, Cancer, Leo, Virgo, Libra, Scorpio, Sagittarius, Capricorn, Aquarius, Pisces }

    /// <summary>
    /// The sky on a day: your sun sign (null without a birthday), the signs the sun and the moon
    /// stand in, and a thought drawn from them.
    /// </summary>
    public readonly record struct Today(Sign? Yours, Sign Sun, Sign Moon, string Reflection);

    /// <summary>
    /// The sign card: the sign in play, whether it is yours, one of its Strengths and the line it
    /// gives, bound to a goal where one is picked. <paramref name="Goal"/> is null when there was no goal.
    /// </summary>
    public readonly record struct SignCard(Sign Sign, bool Yours, Strengths.Strength Strength, string Line, string? Goal);

    /// <summary>
    /// Today, as the sky reads it: the signs at local noon in the zone (the machine's when none is
    /// given).
    /// </summary>
    public static Today For(DateOnly day, DateOnly? birthday, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var noon = Noon(day, zone);
        var sun = Of(SunLongitude(noon));
        var moon = Of(MoonLongitude(noon));
        Sign? yours = birthday is { } b ? Of(SunLongitude(Noon(b, zone))) : null;
        var reflection = sun == moon
            ? $"The sun and the moon are both in {sun}: a day for {Themes[(int)sun]}."
            : $"The sun in {sun} favors {Themes[(int)sun]}; the moon in {moon} adds {Themes[(int)moon]}.";
        return new Today(yours, sun, moon, reflection);
    }

    /// <summary>
    /// The sign card for a turn: your sun sign when there is a birthday, else the sun's sign on
    /// the day, with one of its Strengths picked by the turn (see Strengths).
    /// </summary>
    public static SignCard CardFor(int turn, DateOnly day, DateOnly? birthday, IReadOnlyList<string>? goals)
    {
        var sign = Of(SunLongitude(Noon(birthday ?? day, TimeZoneInfo.Local)));
        var pick = Strengths.For(SignStrengths[sign], turn, goals);
        return new SignCard(sign, birthday is not null, pick.Strength, pick.Line, pick.Goal);
    }

    /// <summary>What each sign stands for, in the words the reflection weaves in.</summary>
    static readonly string[] Themes =
    [
        "bold beginnings", "steady, patient work", "curiosity and conversation", "care for home and family",
        "confidence and play", "order and useful detail", "balance and partnership", "depth and focus",
        "adventure and big ideas", "ambition and structure", "fresh ideas and friendship", "imagination and compassion",
    ];

    /// <summary>
    /// withGoal holds a {0} slot for a goal's text, and plain has no slot.
    /// </summary>
    static Strengths.Strength S(string name, string withGoal, string plain) =>
        new(name, withGoal, plain);

    /// Each sign carries three Strengths; the turn picks one of them (see Strengths).
    static readonly Dictionary<Sign, Strengths.Strength[]> SignStrengths = new()
    {
        [Sign.Aries] = [
            S("Courage", "Take the bold first step on {0}.", "Take one bold first step today."),
            S("Energy", "Put today's energy into {0}.", "Put today's energy into what matters."),
            S("Initiative", "Start something new for {0} without waiting.", "Start something new without waiting."),
        ],
        [Sign.Taurus] = [
            S("Patience", "Let {0} grow at its own pace.", "Let your plans grow at their own pace."),
            S("Reliability", "Show up for {0} again today.", "Show up for your goals again today."),
            S("Determination", "Hold steady on {0}, whatever the day brings.", "Hold steady, whatever the day brings."),
        ],
        [Sign.Gemini] = [
            S("Curiosity", "Ask one new question about {0}.", "Ask one new question today."),
            S("Wit", "Find a lighter, cleverer way into {0}.", "Find a lighter, cleverer way in."),
            S("Communication", "Talk {0} over with someone.", "Talk your plans over with someone."),
        ],
        [Sign.Cancer] = [
            S("Nurture", "Look after {0} the way you look after the people you love.", "Look after your goals the way you look after the people you love."),
            S("Loyalty", "Stay true to {0}.", "Stay true to what you've set out to do."),
            S("Intuition", "Trust your feelings about {0}.", "Trust your feelings today."),
        ],
        [Sign.Leo] = [
            S("Confidence", "Believe in {0} out loud.", "Believe in yourself out loud."),
            S("Generosity", "Share {0} with someone who'd be glad of it.", "Share something good with someone today."),
            S("Creativity", "Put your own stamp on {0}.", "Put your own stamp on the day."),
        ],
        [Sign.Virgo] = [
            S("Care for detail", "Get one detail of {0} just right.", "Get one detail just right."),
            S("Service", "Make {0} useful to someone besides you.", "Be useful to someone today."),
            S("Method", "Write the next three steps to {0}.", "Write down your next three steps."),
        ],
        [Sign.Libra] = [
            S("Balance", "Make room for {0} without crowding out the rest.", "Make room for what matters without crowding out the rest."),
            S("Fairness", "Be fair to yourself about {0}.", "Be fair to yourself today."),
            S("Harmony", "Find a partner in {0}.", "Find someone to share the work with."),
        ],
        [Sign.Scorpio] = [
            S("Focus", "Give {0} your full attention for an hour.", "Give one thing your full attention for an hour."),
            S("Resolve", "Decide that {0} will happen.", "Decide what will happen, and mean it."),
            S("Depth", "Ask what {0} really means to you.", "Ask what you really want."),
        ],
        [Sign.Sagittarius] = [
            S("Optimism", "Expect {0} to go well.", "Expect the day to go well."),
            S("Adventure", "Take {0} somewhere new.", "Go somewhere new today, however near."),
            S("Vision", "Look past today and see {0} done.", "Look past today and see your Someday."),
        ],
        [Sign.Capricorn] = [
            S("Discipline", "Do the part of {0} you'd rather put off.", "Do the part you'd rather put off."),
            S("Ambition", "Aim {0} a little higher.", "Aim a little higher today."),
            S("Patience", "Climb toward {0} one step at a time.", "Climb one step at a time."),
        ],
        [Sign.Aquarius] = [
            S("Originality", "Try an idea for {0} nobody else would.", "Try an idea nobody else would."),
            S("Independence", "Do {0} your own way.", "Do things your own way today."),
            S("Friendship", "Tell a friend about {0}.", "Tell a friend what you're working toward."),
        ],
        [Sign.Pisces] = [
            S("Imagination", "Daydream about {0}, then note what you saw.", "Daydream a while, then note what you saw."),
            S("Compassion", "Be kind to yourself about {0}.", "Be kind to yourself today."),
            S("Intuition", "Follow a hunch about {0}.", "Follow a hunch today."),
        ],
    };

    /// <summary>Local noon of a day in the zone, in UTC.</summary>
    static DateTime Noon(DateOnly day, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(new TimeOnly(12, 0)), zone);

    /// <summary>The sign a longitude in degrees falls in, whatever turn of the circle it is on.</summary>
    static Sign Of(double longitude) => (Sign)(int)((longitude % 360 + 360) % 360 / 30);

    /// <summary>Julian centuries from JD 2451545.0 (2000 January 1, noon) to an instant in UTC.</summary>
    static double Centuries(DateTime utc) => ((utc - DateTime.UnixEpoch).TotalDays + 2440587.5 - 2451545.0) / 36525;

    /// <summary>
    /// The sun's apparent longitude in degrees (Meeus, chapter 25): its mean longitude, the
    /// equation of the centre, and the aberration and nutation in longitude.
    /// </summary>
    static double SunLongitude(DateTime utc)
    {
        var t = Centuries(utc);
        var mean = 280.46646 + 36000.76983 * t + 0.0003032 * t * t;
        var m = Radians(357.52911 + 35999.05029 * t - 0.0001537 * t * t);
        var centre = (1.914602 - 0.004817 * t - 0.000014 * t * t) * Math.Sin(m)
                     + (0.019993 - 0.000101 * t) * Math.Sin(2 * m) + 0.000289 * Math.Sin(3 * m);
        return mean + centre - 0.00569 - 0.00478 * Math.Sin(Radians(125.04 - 1934.136 * t));
    }

    /// <summary>
    /// The moon's longitude in degrees (Meeus, chapter 47): its mean longitude and the main
    /// periodic terms in the elongation D, the sun's anomaly M, the moon's anomaly M' and its
    /// argument of latitude F, with the additive terms of Venus, Jupiter and the earth's flattening.
    /// </summary>
    static double MoonLongitude(DateTime utc)
    {
        var t = Centuries(utc);
        var t2 = t * t;
        var t3 = t2 * t;
        var t4 = t3 * t;
        var mean = 218.3164477 + 481267.88123421 * t - 0.0015786 * t2 + t3 / 538841 - t4 / 65194000;
        var d = 297.8501921 + 445267.1114034 * t - 0.0018819 * t2 + t3 / 545868 - t4 / 113065000;
        var m = 357.5291092 + 35999.0502909 * t - 0.0001536 * t2 + t3 / 24490000;
        var mPrime = 134.9633964 + 477198.8675055 * t + 0.0089970 * t2 + t3 / 69699 - t4 / 14712000;
        var f = 93.2720950 + 483202.0175233 * t - 0.0036539 * t2 - t3 / 3526000 + t4 / 863310000;
        // The terms in M shrink as the earth's orbit grows rounder.
        var e = 1 - 0.002516 * t - 0.0000074 * t2;

        var sum = 3958 * Math.Sin(Radians(119.75 + 131.849 * t)) + 1962 * Math.Sin(Radians(mean - f))
                  + 318 * Math.Sin(Radians(53.09 + 479264.290 * t));
        foreach (var (inD, inM, inMPrime, inF, amplitude) in Terms)
            sum += amplitude * Math.Pow(e, Math.Abs(inM)) * Math.Sin(Radians(inD * d + inM * m + inMPrime * mPrime + inF * f));
        // The amplitudes are in millionths of a degree.
        return mean + sum / 1e6;
    }

    /// <summary>
    /// Degrees to radians, wrapped into a full circle first so the large arguments stay small.
    /// </summary>
    static double Radians(double degrees) => degrees % 360 * Math.PI / 180;

    // Meeus's table 47.A, its terms of two thousandths of a degree or more: the multiples of D,
    // M, M' and F, and the amplitude in millionths of a degree.
    static readonly (int D, int M, int MPrime, int F, int Amplitude)[] Terms =
    [
        (0, 0, 1, 0, 6288774), (2, 0, -1, 0, 1274027), (2, 0, 0, 0, 658314), (0, 0, 2, 0, 213618),
        (0, 1, 0, 0, -185116), (0, 0, 0, 2, -114332), (2, 0, -2, 0, 58793), (2, -1, -1, 0, 57066),
        (2, 0, 1, 0, 53322), (2, -1, 0, 0, 45758), (0, 1, -1, 0, -40923), (1, 0, 0, 0, -34720),
        (0, 1, 1, 0, -30383), (2, 0, 0, -2, 15327), (0, 0, 1, 2, -12528), (0, 0, 1, -2, 10980),
        (4, 0, -1, 0, 10675), (0, 0, 3, 0, 10034), (4, 0, -2, 0, 8548), (2, 1, -1, 0, -7888),
        (2, 1, 0, 0, -6766), (1, 0, -1, 0, -5163), (1, 1, 0, 0, 4987), (2, -1, 1, 0, 4036),
        (2, 0, 2, 0, 3994), (4, 0, 0, 0, 3861), (2, 0, -3, 0, 3665), (0, 1, -2, 0, -2689),
        (2, 0, -1, 2, -2602), (2, -1, -2, 0, 2390), (1, 0, 1, 0, -2348), (2, -2, 0, 0, 2236),
        (0, 1, 2, 0, -2120), (0, 2, 0, 0, -2069), (2, -2, -1, 0, 2048),
    ];
}
