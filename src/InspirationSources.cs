namespace SomedayDesk;

/// <summary>
/// Where an Inspiration card's words come from, a bit each. The numbers are stored in settings.
/// Moon and SeasonMarkers are older bits that now go to a Time card.
/// </summary>
[Flags]
internal enum InspirationSources
{
    Verses = 1,
    Prompts = 1 << 1,
    Gems = 1 << 2,
    Zodiac = 1 << 3,
    SignStrengths = 1 << 4,
    Numerology = 1 << 5,
    NumberStrengths = 1 << 6,
    WisdomChristian = 1 << 7,
    WisdomStoic = 1 << 8,
    WisdomEastern = 1 << 9,
    WisdomAmerican = 1 << 10,
    WisdomFamousAmericans = 1 << 11,
    Moon = 1 << 12,
    SeasonMarkers = 1 << 13,
    AnyWisdom = WisdomChristian | WisdomStoic | WisdomEastern | WisdomAmerican | WisdomFamousAmericans,
}

/// <summary>The wisdom traditions, in the order the editor lists them.</summary>
internal enum WisdomTradition { Christian, Stoic, Eastern, American, FamousAmericans }
