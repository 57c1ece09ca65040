/*
 * Holds the fixed list of gemstones the desk draws and describes, with a lookup and wording built
 * from each entry. Each Gem carries a month, 1 to 12 for a birthstone or 0 for none, which
 * Sentence and Birthstone turn into an English month name through the Months table. Named finds an
 * entry by exact name, and GemArt reads the Color field as an 0xRRGGBB value.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SomedayDesk;

/// <summary>A desk of gemstones: wholesome, traditional, and each with something true to say about it.</summary>
internal static class Gems
{
    /// <summary>
    /// Month is 1 to 12 for a birthstone and 0 for a gem with none; Color is packed 0xRRGGBB.
    /// </summary>
    public readonly record struct Gem(string Name, int Month, uint Color, string Meaning, string Fact);

    /// <summary>
    /// The fifteen birthstone entries come first, in month order, with June, November and December
    /// having two each; the nine without a month follow. GemArt also matches these names to choose
    /// how each stone is drawn.
    /// </summary>
    public static readonly Gem[] All =
    [
        new("Garnet", 1, 0x8B1E2D, "commitment, friendship and constancy",
            "Its name comes from the Latin for pomegranate, whose seeds its red crystals resemble."),
        new("Amethyst", 2, 0x8D5CB5, "peace, clear thinking and balance",
            "Its name comes from the Greek amethystos, \"not drunk\": the Greeks thought it kept a wine drinker sober."),
        new("Aquamarine", 3, 0x7FC7D9, "calm, courage and clear speaking",
            "Its name is Latin for \"water of the sea\", and sailors once carried it for a safe voyage."),
        new("Diamond", 4, 0xDDE6EE, "strength and lasting love",
            "Its name comes from the Greek adamas, \"unconquerable\": it's the hardest natural mineral."),
        new("Emerald", 5, 0x1E8A4C, "renewal, hope and new beginnings",
            "It's green beryl, the same mineral as aquamarine, colored by a trace of chromium or vanadium."),
        new("Pearl", 6, 0xEDE6DA, "purity, wisdom and integrity",
            "It grows inside an oyster or mussel, layer on layer, around something that got inside the shell."),
        new("Moonstone", 6, 0xCFD8E6, "intuition, dreams and new beginnings",
            "Its soft glow, called adularescence, comes from light scattering between thin layers inside it."),
        new("Ruby", 7, 0xB0102E, "passion, courage and vitality",
            "It's red corundum, the same mineral as sapphire; only the red is called ruby."),
        new("Peridot", 8, 0x9CBF2B, "warmth, light and optimism",
            "Ancient Egyptians mined it on an island in the Red Sea, and it's been found in meteorites."),
        new("Sapphire", 9, 0x1F4FA0, "wisdom, truth and faithfulness",
            "It comes in nearly every color but red, which would make it a ruby."),
        new("Opal", 10, 0xCFE3EA, "hope, creativity and imagination",
            "Its play of color comes from tiny spheres of silica that bend light like a prism."),
        new("Topaz", 11, 0xE0902A, "strength, warmth and generosity",
            "Precious topaz is golden orange; most blue topaz is colored by treatment."),
        new("Citrine", 11, 0xE8B923, "joy, abundance and good cheer",
            "It's yellow quartz, named from the French citron, lemon."),
        new("Turquoise", 12, 0x36B5B0, "friendship, protection and good fortune",
            "Its name is old French for \"Turkish stone\": it reached Europe through Turkish traders."),
        new("Tanzanite", 12, 0x4E46A8, "transformation and new perspective",
            "It's found in only one place on earth, near Mount Kilimanjaro in Tanzania, and was discovered in 1967."),
        new("Jade", 0, 0x4F9A6A, "harmony, growth and good fortune",
            "Two different minerals are called jade, nephrite and jadeite; carvers in China have worked it for thousands of years."),
        new("Rose Quartz", 0, 0xF0B6BE, "love, compassion and kindness to yourself",
            "It's quartz, one of the commonest minerals on earth, tinted pink by traces of other minerals."),
        new("Labradorite", 0, 0x5D6E78, "transformation and intuition",
            "It's named for Labrador, in Canada, and the flash of color across it is called labradorescence."),
        new("Lapis Lazuli", 0, 0x26458F, "wisdom, truth and inner peace",
            "Ground to powder, it was ultramarine, the costliest blue of Renaissance painters."),
        new("Carnelian", 0, 0xC2502A, "courage, motivation and energy",
            "It's a reddish chalcedony that Romans carved into signet rings for sealing letters in wax."),
        new("Tiger's Eye", 0, 0xA86E26, "focus, confidence and courage",
            "Its shimmering band of light, called chatoyancy, comes from fine fibers lined up inside the quartz."),
        new("Onyx", 0, 0x2A2A2E, "strength, steadiness and self-control",
            "It's banded chalcedony, and cameos are carved through its light and dark layers."),
        new("Malachite", 0, 0x1F7A57, "growth, change and protection",
            "It's a green copper mineral, ground in ancient Egypt for eye paint."),
        new("Jasper", 0, 0xA2452E, "steadiness, patience and endurance",
            "It's an opaque chalcedony in reds, yellows and greens, often patterned like a landscape.")
    ];

    public static Gem? Named(string name)
    {
        // The match is exact and case-sensitive, and the first of any duplicates wins.
        var found = All.FirstOrDefault(g => g.Name == name);
        // FirstOrDefault yields an all-default Gem when nothing matches. Because no entry is
        // all-default, comparing to default separates a miss from a hit and turns the miss into
        // null.
        return found == default ? null : found;
    }

    /// <summary>
    /// These are English month names whatever the user's culture. MonthNames holds 13 entries, the
    /// last one empty, so indexing with Month - 1 maps 1 to January.
    /// </summary>
    static readonly string[] Months = CultureInfo.GetCultureInfo("en-US").DateTimeFormat.MonthNames;

    /// <summary>
    /// Garnet reads "Garnet, January's birthstone, is traditionally a stone of commitment,
    /// friendship and constancy.", while Jade, with Month 0, drops the middle clause.
    /// </summary>
    public static string Sentence(Gem gem) =>
        $"{gem.Name}{(gem.Month > 0 ? ", " + Months[gem.Month - 1] + "'s birthstone," : "")} is traditionally a stone of {gem.Meaning}.";

    /// <summary>
    /// Returns null for month 0 or less; Opal, with month 10, gives "October's birthstone".
    /// </summary>
    public static string? Birthstone(Gem gem) => gem.Month <= 0 ? null : Months[gem.Month - 1] + "'s birthstone";

}
