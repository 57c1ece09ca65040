/*
 * Describes the house ads and picks which comes next. Each HouseAd record holds one ad's name, its
 * one-line pitch, its web page, an optional Store product id, its icon and an optional video file.
 * Link returns a Store product link only when the caller says the app came from the Store and the
 * ad has a StoreId; otherwise it returns the web page. HouseAds.All fixes the order the ads rotate
 * in, Next steps through that order, and IconCell names a row and slot pair.
 */
namespace SomedayDesk.Ads;

/// <summary>One house ad: its own game (or nothing), the page behind it, and the words around it.</summary>
internal sealed record HouseAd(string Name, string Line, string Page, string? StoreId, string Icon, string? Video = null)
{
    /// <summary>The Store's own link where the app is in it, the page otherwise.</summary>
    public string Link(bool fromStore) => fromStore && StoreId != null
        ? $@"ms-windows-store://pdp/?productid={StoreId}"
        : Page;
}

/// <summary>
/// The house ads, shown in turn.
/// </summary>
internal static class HouseAds
{
    /// <summary>The index of the ad after <paramref name="last"/>, wrapping round.</summary>
    public static int Next(int last) => ((last + 1) % All.Length + All.Length) % All.Length;

    /// <summary>
    /// The array's order is the rotation order that Next walks. With these 11 entries, Next(10)
    /// gives (11 % 11 + 11) % 11 = 0, so it wraps to the first ad. The added length keeps a
    /// negative index in range: Next(-5) gives (-4 + 11) % 11 = 7. Next needs at least one entry,
    /// since it takes the remainder by the count. Entries with a null StoreId always link to their
    /// Page.
    /// </summary>
    public static readonly HouseAd[] All =
    {
        new("Neon Rain", "Anti-grav street racing through neon cities at nearly 300 MPH.",
            "https://neonrain.example/", "NEONRAIN_STORE_ID", "neonrain.png", "neonrain.mp4"),
        new("LocoSim", "Lay a model railway across your monitors and run the trains.",
            "https://apps.example/locosim/", "LOCOSIM_STORE_ID", "locosim.png", "locosim.mp4"),
        new("Island Golf", "Golf across your whole desktop, on a fresh course of islands every round.",
            "https://apps.example/islandgolf/", "ISLANDGOLF_STORE_ID", "islandgolf.png", "islandgolf.mp4"),
        new("Chimney Run", "Fly Father Christmas over a snowy Victorian town.",
            "https://apps.example/chimneyrun/", "CHIMNEYRUN_STORE_ID", "chimneyrun.png", "chimneyrun.mp4"),
        new("TV Browser", "Thousands of free TV channels in one list you can search.",
            "https://apps.example/tvbrowser/", "TVBROWSER_STORE_ID", "tvbrowser.png", "tvbrowser.mp4"),
        new("FM Browser", "About 50,000 internet radio stations, by country, genre or language.",
            "https://apps.example/fmbrowser/", "FMBROWSER_STORE_ID", "fmbrowser.png", "fmbrowser.mp4"),
        new("Steampunk Jack's Video Poker", "Video poker you play by voice. Play money only.",
            "https://apps.example/steampunkjack/", "STEAMPUNKJACK_STORE_ID", "steampunkjack.png", "steampunkjack.mp4"),
        new("Icon Alive", "Turn a still icon or logo into a smooth looping animation.",
            "https://apps.example/iconalive/", "ICONALIVE_STORE_ID", "iconalive.png", "iconalive.mp4"),
        new("SpeakerSync", "Every speaker, one sound: play your PC on several speakers in step.",
            "https://apps.example/speakersync/", "SPEAKERSYNC_STORE_ID", "speakersync.png", "speakersync.mp4"),
        new("Ditty Bag Alert", "Track your makeup: when it expires, and if it's recalled.",
            "https://dittybagalert.example/", null, "dittybag.png", "dittybag.mp4"),
        new("Cave Dive", "Dive the cave hidden under your desktop, lit only by your lamp.",
            "https://apps.example/cavedive/", null, "cavedive.png", "cavedive.mp4"),
    };

    /// <summary>The cell the creative plays in.</summary>
    public static readonly (int Row, int Slot) IconCell = (1, 0);
}
