namespace SomedayDesk;

/// <summary>
/// One colour-way: the colours of one light or dark theme, named after a gem.
/// </summary>
// A record, so that a copy with one colour changed can be made with `with`.
internal sealed record Palette(
    string Name, bool Dark,
    uint Middle, uint Edge,         // the two shades of the panel
    uint Ink, uint SoftInk,         // the writing, and a version of it that is not insistent
    uint Line,                      // a rule
    uint Field,                     // a writing area
    uint PillTop, uint PillBottom,  // the button faces
    uint PillOn,                    // the face a Choose button holds when its slot is the one filled
    uint Accent, uint AccentMark, uint CheckBorder, uint ChipQuiet, // line colours
    uint Vine,                      // the decorative vine
    uint Card)                      // the flick card
{
    /// <summary>
    /// This is 2/15, the share of ink mixed into the header's edge for the light Hardest.
    /// </summary>
    public const double LightShade = 0.13333333333333333;

    // ---- Each colour's hover and pressed shades.
    public uint PillHoverTop => Shift(PillTop, Dark ? 10 : -7);
    public uint PillHoverBottom => Shift(PillBottom, Dark ? 10 : -7);
    /// <summary>
    /// Pressed starts from the bottom face only, and it is darker than the face in both themes.
    /// </summary>
    public uint PillPressed => Shift(PillBottom, Dark ? -10 : -15);
    /// <summary>
    /// The accent is darkened on hover in dark themes too, and pressed goes twice as far as hover.
    /// </summary>
    public uint AccentHover => Shift(Accent, Dark ? -8 : -14);
    public uint AccentPressed => Shift(Accent, Dark ? -16 : -26);

    // ---- The header, the paper and the switched-off screen.
    public uint HeaderMiddle => Dark ? Shift(Middle, -6) : Mix(Middle, Edge, 0.55);
    public uint HeaderEdge => Dark ? Shift(Edge, -3) : Shift(Edge, -10);
    public uint PaperMiddle => Shift(Middle, Dark ? 3 : 5);
    public uint PaperEdge => Shift(Edge, Dark ? 3 : 6);
    /// <summary>
    /// In dark themes the switched-off screen is exactly the rule colour.
    /// </summary>
    public uint ScreenOff => Dark ? Line : Mix(Line, Edge, 0.4);

    // Light: the header's edge moved a little toward the ink.
    // Dark: the pill's hover top.
    public uint Hardest => Dark ? PillHoverTop : Mix(HeaderEdge, Ink, LightShade);

    /// <summary>
    /// The same amount is added to all three channels, and any byte above the low 24 bits is
    /// dropped. For example, Shift(0xDCE7D2, 5) is 0xE1ECD7.
    /// </summary>
    public static uint Shift(uint rgb, int by)
    {
        // The channel is cast to int before adding, so a negative amount cannot wrap around as a
        // uint. The clamp keeps one channel from carrying into the next.
        static uint Channel(uint c, int a) => (uint)Math.Clamp((int)c + a, 0, 255);
        return Channel(rgb >> 16 & 255, by) << 16 | Channel(rgb >> 8 & 255, by) << 8 | Channel(rgb & 255, by);
    }

    public static uint Mix(uint from, uint to, double by)
    {
        // A "by" of 0 gives "from" and 1 gives "to". Mix(0x000000, 0xFFFFFF, 0.4) gives 102 per
        // channel, so 0x666666.
        uint Channel(int shift) => (uint)Math.Round((from >> shift & 255) * (1 - by) + (to >> shift & 255) * by);
        return Channel(16) << 16 | Channel(8) << 8 | Channel(0);
    }

    public static double Contrast(uint a, uint b)
    {
        double la = Luminance(a), lb = Luminance(b);
        // The 0.05 added to each side keeps the ratio finite for black. The order of the arguments
        // does not matter, and the result runs from 1 for equal colours to 21 for black against
        // white.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    private static double Luminance(uint rgb)
    {
        // Each channel is turned from its stored gamma-encoded value into linear light before it
        // is weighted.
        static double Linear(uint c) { double v = c / 255.0; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
        // The weights add up to 1, so black gives 0 and white gives 1.
        return 0.2126 * Linear(rgb >> 16 & 255) + 0.7152 * Linear(rgb >> 8 & 255) + 0.0722 * Linear(rgb & 255);
    }

    /// <summary>The gem the colour-way is named after.</summary>
    public Gems.Gem Gem => Gems.Named(Name) ?? throw new InvalidOperationException($"No gem called {Name}");

    /// <summary>The colour-way of a gem, light or dark.</summary>
    public static Palette ForGem(string gem) =>
        Light.FirstOrDefault(p => p.Name == gem) ?? DarkOnes.FirstOrDefault(p => p.Name == gem);

    /// <summary>A colour-way by its name, in the light or the dark table,
    /// with an older name still answering; the table's first one otherwise.</summary>
    public static Palette Named(string name, bool dark)
    {
        var list = dark ? DarkOnes : Light;
        // The null check comes first because a Dictionary throws on a null key. A former name can
        // point into the other table: "Forest" with dark false finds no "Emerald" among the light
        // ones and falls back to "Jade".
        if (name != null && Former.TryGetValue(name, out var now)) name = now;
        // This never returns null, since both tables are non-empty. An unknown name, or null,
        // gives the table's first colour-way.
        return list.FirstOrDefault(p => p.Name == name) ?? list[0];
    }

    //            name        dark  mid     edge    ink     soft    line    field   tTop    tBot    tOn     accent  aMark   gBord   chipQ   vine    card
    public static readonly Palette[] Light =
    [
        new("Jade",          false, 0xDCE7D2, 0xBFD1B3, 0x1B2A1C, 0x2E432F, 0x8DA583, 0xF3F6EE, 0xE4D8BF, 0xD3C4A4, 0xA6C795, 0x2F6B3A, 0x2F6B3A, 0x4E6647, 0xA9BF9C, 0x2C5E34, 0xEDE4D0),
        new("Aquamarine",    false, 0xDDEAF3, 0xBCD2E3, 0x182838, 0x2B3F55, 0x8AA5BE, 0xF2F7FB, 0xE7DFCF, 0xD7CBB2, 0xA9C8E3, 0x2D5F8A, 0x2D5F8A, 0x4A6580, 0xA8C0D6, 0x2E5C85, 0xEEE7D9),
        new("Rose Quartz",   false, 0xF3E3E1, 0xE2C6C3, 0x2E1A1C, 0x4A2E31, 0xB98F8C, 0xFBF3F2, 0xEBDFCC, 0xDCCDB2, 0xE3B5B0, 0x9A3D4A, 0x9A3D4A, 0x7A5054, 0xD9BAB6, 0x8A3B48, 0xF0E6D8),
        new("Amethyst",      false, 0xE9E4F2, 0xCFC6E2, 0x221C33, 0x3A3150, 0xA398BF, 0xF6F3FA, 0xE9E0CF, 0xD9CDB4, 0xC3B4E3, 0x5B4594, 0x5B4594, 0x5E5280, 0xC2B8DA, 0x4F3D85, 0xEEE6D6),
        new("Diamond",       false, 0xE9EBED, 0xCFD4D9, 0x23282C, 0x3B4046, 0xA5ACB2, 0xF5F6F8, 0xE9E0CF, 0xD9CDB4, 0xC3CCD4, 0x5F6C7A, 0x5F6C7A, 0x616971, 0xC3C9CF, 0x54616E, 0xEEE6D6),
        new("Pearl",         false, 0xEFECE7, 0xDCD5CC, 0x2E2921, 0x494238, 0xB6ADA1, 0xF8F7F5, 0xE9E0CF, 0xD9CDB4, 0xD8CEBF, 0x6E5468, 0x6E5468, 0x766B5C, 0xD2CBC0, 0x6E5A50, 0xEEE6D6),
        new("Peridot",       false, 0xEEF2E4, 0xDAE2C6, 0x2C331C, 0x475031, 0xB3BF98, 0xF8FAF3, 0xE9E0CF, 0xD9CDB4, 0xD5E3B4, 0x647C2D, 0x7C9445, 0x728052, 0xD0DAB8, 0x6F853D, 0xEEE6D6),
        new("Opal",          false, 0xF4E9EE, 0xCBDDE8, 0x1F2A30, 0x36444B, 0x9EB0B9, 0xF4F7F9, 0xE9E0CF, 0xD9CDB4, 0xC9D6EC, 0x3F5E8C, 0x3F5E8C, 0x596E79, 0xBDCDD5, 0x48697A, 0xEEE6D6),
        new("Turquoise",     false, 0xE4F2F1, 0xC6E2E0, 0x1C3331, 0x31504E, 0x98BFBC, 0xF3FAFA, 0xE9E0CF, 0xD9CDB4, 0xB4E3E0, 0x307F7A, 0x45948F, 0x52807D, 0xB8DAD8, 0x3D8580, 0xEEE6D6),
        new("Moonstone",     false, 0xD7DAE2, 0xBABFCA, 0x1E2127, 0x33363E, 0x8B909D, 0xF0F1F4, 0xE4D8BF, 0xD3C4A4, 0xA0A8BC, 0x3D465E, 0x3D465E, 0x4E535F, 0xA4AAB7, 0x373F53, 0xEDE4D0),
        new("Citrine",       false, 0xE7E2D2, 0xD1CAB3, 0x2A261B, 0x433E2E, 0xA59D83, 0xF6F4EE, 0xE4D8BF, 0xD3C4A4, 0xC7BB95, 0x6B5D2F, 0x6B5D2F, 0x665F47, 0xBFB79C, 0x5E522C, 0xEDE4D0),
        new("Jasper",        false, 0xE4D8D5, 0xCDBBB7, 0x281F1D, 0x403431, 0xA18C87, 0xF5F0EF, 0xE4D8BF, 0xD3C4A4, 0xC1A39B, 0x644037, 0x644037, 0x62504B, 0xBBA6A0, 0x583A32, 0xEDE4D0)
    ];

    //             name     mid      edge     ink      soft     line     field    tTop     tBot     tOn      accnt    aMark    gBord    chipQ    vine     card
    public static readonly Palette[] DarkOnes =
    [
        new("Emerald",       true,  0x253829, 0x15211A, 0xE7F0DF, 0xB7C9AE, 0x34493A, 0x17231B, 0x435039, 0x37422F, 0x4E6B45, 0x457442, 0x5E9358, 0x84A07C, 0x33452F, 0xA4D295, 0x22342A),
        new("Sapphire",      true,  0x1F2A3D, 0x111825, 0xE4ECF7, 0xAFC0D6, 0x33425A, 0x141C2A, 0x3A465A, 0x2F394B, 0x3E5C85, 0x3B6A9E, 0x5C8BC2, 0x7F97B8, 0x2E3B50, 0x9FC2EE, 0x1E2838),
        new("Garnet",        true,  0x33222F, 0x1C121A, 0xF3E6EF, 0xCDB3C5, 0x523A4C, 0x22161F, 0x4E3A47, 0x42303C, 0x6E4462, 0x8A3F6E, 0xB0648F, 0xB08AA5, 0x46303F, 0xE3A8CF, 0x2E1F2A),
        new("Labradorite",   true,  0x2B2E33, 0x17191C, 0xECEDEF, 0xBCC0C6, 0x43474E, 0x1B1D21, 0x474B52, 0x3C4046, 0x5A6472, 0x2F7A72, 0x3F948A, 0x9AA1AA, 0x3A3E44, 0xC8D0D8, 0x26292E),
        new("Ruby",          true,  0x342124, 0x1C1213, 0xF4E5E8, 0xCEB2B6, 0x53393D, 0x231518, 0x4F393D, 0x432F32, 0x70424A, 0x8E3B49, 0xB4606E, 0xB2888F, 0x472F33, 0xE6A5B0, 0x2F1E21),
        new("Topaz",         true,  0x332B22, 0x1C1712, 0xF3EDE6, 0xCDC1B3, 0x52473A, 0x221C16, 0x4E453A, 0x423A30, 0x6E5A44, 0x8A673F, 0xAD8A61, 0xB09E8A, 0x463C30, 0xE3C7A8, 0x2E271F),
        new("Tanzanite",     true,  0x252233, 0x14121C, 0xE8E6F3, 0xB7B3CD, 0x3E3A52, 0x181622, 0x3D3A4E, 0x333042, 0x4B446E, 0x4B3F8A, 0x7164B0, 0x908AB0, 0x343046, 0xB2A8E3, 0x211F2E),
        new("Lapis Lazuli",  true,  0x20273D, 0x121624, 0xDBE1F4, 0xA7B1D0, 0x2F364E, 0x141826, 0x333B56, 0x2A3147, 0x3B4975, 0x79673D, 0x998452, 0x7380A9, 0x2A314A, 0xD8C28F, 0x1D2439),
        new("Carnelian",     true,  0x3B2922, 0x231713, 0xF3E2DC, 0xCDB3AA, 0x4C3831, 0x251915, 0x533E36, 0x45332C, 0x714C3F, 0x7C4C3A, 0x9C644F, 0xA58377, 0x48332C, 0xDBA18C, 0x37261F),
        new("Tiger's Eye",   true,  0x2B211B, 0x19130F, 0xF1E6DE, 0xCAB9AD, 0x382D26, 0x1B1511, 0x514238, 0x43362E, 0x6D5443, 0x976B1F, 0xBC882F, 0xA28A7A, 0x352A22, 0xFDC76A, 0x281F19),
        new("Onyx",          true,  0x252525, 0x161616, 0xE8E8E8, 0xBCBCBC, 0x323232, 0x171717, 0x444444, 0x393939, 0x585858, 0x5B5B5B, 0x767676, 0x8E8E8E, 0x2E2E2E, 0xB3B3B3, 0x222222),
        new("Malachite",     true,  0x203D32, 0x12241D, 0xDBF4EB, 0xA7D0C1, 0x2F4E43, 0x14261F, 0x335649, 0x2A473C, 0x3B7560, 0x368065, 0x49A281, 0x73A995, 0x2A4A3E, 0x86E1C0, 0x1D392F)
    ];

    /// <summary>
    /// The lookup is case-sensitive. Each old name maps into one table only.
    /// </summary>
    private static readonly Dictionary<string, string> Former = new()
    {
        ["Sage"] = "Jade", ["Sky"] = "Aquamarine", ["Rose"] = "Rose Quartz",
        ["Lavender"] = "Amethyst", ["Forest"] = "Emerald", ["Midnight"] = "Sapphire",
        ["Plum"] = "Garnet", ["Slate"] = "Labradorite",
    };
}
