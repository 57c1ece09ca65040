using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace SomedayDesk;

/// <summary>
/// NOAA's forecasts for the weeks and months ahead — fetched, read, and kept.
///
/// The Climate Prediction Center publishes these as maps of United States
/// territory, one for temperature and one for rain and snow. Each map shades
/// the whole country by how the odds lean, so this reads the KML, opens the
/// shaded areas the file keeps, and asks which one holds the place.
///
/// The eight-to-fourteen-day outlook is a KMZ; the three seasonal leads are
/// KML, and each is its own request. Each one is fetched and read on its own,
/// and the ones that made it in carry the screen.
/// </summary>
internal static class Outlooks
{
    private static string Week2At = "https://ftp.cpc.ncep.noaa.gov/GIS/us_tempprcpfcst/";
    private static string SeasonAt = "https://www.cpc.ncep.noaa.gov/products/predictions/90day/";

    /// <summary>Points both NOAA addresses at one server standing in for them (--outlook-service), which
    /// serves the week-two and the seasonal files side by side.</summary>
    internal static string Service
    {
        set => Week2At = SeasonAt = value.TrimEnd('/') + "/";
    }

    /// <summary>
    /// This is raised after RefreshAsync's awaits. A caller on the UI thread gets it there.
    /// </summary>
    public static event Action? Changed;

    /// <summary>The most recent week-two outlook, if it was worked out for this place.</summary>
    public static Outlook? Week2For((double Latitude, double Longitude)? place) =>
        place == latestPlace
            ? week2
            : null;

    /// <summary>
    /// The longer-range outlooks worked out for a place, the nearest lead first and no more
    /// than <see cref="Seasons"/> of them.
    /// </summary>
    public static IReadOnlyList<Outlook> SeasonsFor((double Latitude, double Longitude)? place) =>
        place == latestPlace
            ? seasons
            : [];

    private static string Folder => Path.Combine(Settings.DataFolder, "outlooks");
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(60),
        MaxResponseContentBufferSize = MostBytes
    };
    // How long a downloaded file is kept before it's fetched again.
    private static readonly TimeSpan Week2Age = TimeSpan.FromHours(12);
    private static readonly TimeSpan SeasonAge = TimeSpan.FromDays(3);
    /// <summary>Bytes: a downloaded map can't be read into memory without limit.</summary>
    private const long MostBytes = 4 * 1024 * 1024;
    /// <summary>Month initials, running on past December, to find a season's three letters.</summary>
    private const string Initials = "JFMAMJJASONDJF";
    public const int Seasons = 3;
    /// <summary>The place the kept outlooks were worked out for.</summary>
    private static (double Latitude, double Longitude)? latestPlace;
    private static Outlook? week2;
    private static IReadOnlyList<Outlook> seasons = [];
    private static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");
    private static bool busy;
    /// <summary>Counts the clears, so a refresh that was under way during one keeps nothing.</summary>
    private static int clears;

    /// <summary>Whether a refresh is under way; a call made meanwhile is dropped.</summary>
    public static bool Busy => busy;

    /// <summary>
    /// With DTDs prohibited, a map carrying a DOCTYPE fails to load with XmlException. Read logs
    /// that and leaves the map out.
    /// </summary>
    private static readonly XmlReaderSettings MapXml = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null
    };
    private const int MostMapChars = 16 * 1024 * 1024;
    private static readonly Regex Area = new(
        @"([\d.]+)%\s*Chance of\s+(Above|Below|Near|EC)\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex Valid = new(
        @"Valid:?\s*(\d{1,2}/\d{1,2}/\d{4})\s*-\s*(\d{1,2}/\d{1,2}/\d{4})",
        RegexOptions.CultureInvariant);
    private static readonly Regex Months = new(
        @"Valid:?\s*([JFMASOND]{3})\b", RegexOptions.CultureInvariant);

    /// <summary>Works out the outlooks that should be shown for a place — the week-two one
    /// if <paramref name="wantWeek2"/>, up to <see cref="Seasons"/> seasonal ones if
    /// <paramref name="wantSeasons"/> — fetching the files that are missing or old.</summary>
    public static async Task RefreshAsync(
        (double Latitude, double Longitude)? place, bool wantWeek2, bool wantSeasons)
    {
        // Clearing still records the place, even a null one. Changed fires only if something was
        // being shown. A refresh still under way then keeps nothing it reads.
        if (place is not (double latitude, double longitude) || (!wantWeek2 && !wantSeasons))
        {
            clears++;
            bool had = week2 is not null || seasons.Count > 0;
            week2 = null;
            seasons = [];
            latestPlace = place;
            if (had)
                Changed?.Invoke();
            return;
        }
        // A call arriving while another runs is dropped, even for a new place. Its place gets
        // worked out only on a later call.
        if (busy)
            // One request at a time — none while another is under way.
            return;
        busy = true;
        int clearsBefore = clears;
        try
        {
        Directory.CreateDirectory(Folder);
        var wanted = new List<(string Address, string File, TimeSpan Age)>();
        if (wantWeek2)
            foreach (string kind in new[] { "temp", "prcp" })
                wanted.Add(($"{Week2At}814{kind}_latest.kmz", $"814{kind}.kmz", Week2Age));
        if (wantSeasons)
            for (int month = 1; month <= Seasons; month++)
                foreach (string kind in new[] { "temp", "prcp" })
                    wanted.Add(($"{SeasonAt}lead{month}_{kind}.kml",
                        $"lead{month}_{kind}.kml", SeasonAge));
        foreach ((string address, string file, TimeSpan age) in wanted)
        {
            string path = Path.Combine(Folder, file);
            // Age runs from the last write, and a download replaces the file, so age is measured
            // from the last successful fetch.
            if (File.Exists(path) && DateTime.Now - File.GetLastWriteTime(path) < age)
                continue;
            try
            {
                await Download(address, path);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                // One that failed leaves the rest alone, and whatever was kept before is
                // what the screen carries until the next try does better.
                BravoTra.Diagnostics.AppLog.Warn(
                    "Outlook failed: " + file + ": " + (e is TaskCanceledException
                        ? "NOAA didn't answer in time"
                        : e.Message.TrimEnd('.')), null);
            }
        }
        (Outlook? result, IReadOnlyList<Outlook> lookahead) = await Task.Run(() =>
        {
            // This reads whatever is on disk, so a failed download falls back to the file kept
            // before, however old it is.
            Outlook? read = wantWeek2
                ? Read(Path.Combine(Folder, "814temp.kmz"),
                       Path.Combine(Folder, "814prcp.kmz"), (latitude, longitude))
                : null;
            var ahead = new List<Outlook>();
            if (wantSeasons)
                for (int month = 1; month <= Seasons; month++)
                    if (Read(Path.Combine(Folder, $"lead{month}_temp.kml"),
                        Path.Combine(Folder, $"lead{month}_prcp.kml"),
                        (latitude, longitude)) is Outlook outlook)
                        ahead.Add(outlook);
            return (read, ahead);
        });
        if (clears != clearsBefore)
            return;
        // This is true when the kept place is missing or isn't this exact place. A move alone is
        // enough to raise Changed.
        bool moved = latestPlace is not (double la, double lo) || la != latitude || lo != longitude;
        bool different = moved || result != week2 || !lookahead.SequenceEqual(seasons);
        (week2, seasons, latestPlace) = (result, lookahead, (latitude, longitude));
        if (different)
            Changed?.Invoke();
        }
        finally
        {
            busy = false;
        }
    }

    private static async Task Download(string address, string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        // The app names itself to NOAA's servers.
        request.Headers.UserAgent.ParseAdd($"SomedayDesk/{UpdateCheck.Running} (someday-desk.example)");
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // Content past MostBytes makes this read fail. It fails like a request would and is
        // handled with them.
        byte[] data = await response.Content.ReadAsByteArrayAsync();
        // Whole then moved — half a package would blow up the next Refresh.
        string part = path + ".part";
        await File.WriteAllBytesAsync(part, data);
        // The move happens only after the write finished, so path holds either the old file or the
        // whole new one.
        File.Move(part, path, overwrite: true);
    }

    /// <summary>The two maps as one outlook — the area chances only, no report
    /// around them. Null when there's nothing real to work out.</summary>
    private static Outlook? Read(
        string temperatureFile, string precipitationFile, (double Latitude, double Longitude) at)
    {
        try
        {
            if (!File.Exists(temperatureFile) || !File.Exists(precipitationFile))
                return null;
            (string period, Odds? temperature) =
                Odds(Load(temperatureFile), at);
            // Only the temperature map's title gives the period. The precipitation period is
            // dropped.
            Odds? precipitation =
                Odds(Load(precipitationFile), at).Chances;
            // If either map has no shade holding the place, there is no outlook.
            return temperature is Odds t && precipitation is Odds p
                ? new Outlook(period, t, p)
                : null;
        }
        catch (Exception e) when (e is IOException or XmlException
            or InvalidDataException or FormatException)
        {
            // A map that's there but can't be read is logged and left out.
            BravoTra.Diagnostics.AppLog.Warn("Outlook couldn't be read: " + Path.GetFileName(temperatureFile) + ": " + e.Message.TrimEnd('.'), null);
            return null;
        }
    }

    /// <summary>The file's map as text — the KML itself, or the one inside a KMZ.</summary>
    private static string Load(string file)
    {
        if (!file.EndsWith(".kmz", StringComparison.OrdinalIgnoreCase))
            return File.ReadAllText(file);
        using ZipArchive archive = ZipFile.OpenRead(file);
        // Only the first .kml entry in the package is read.
        ZipArchiveEntry? entry = archive.Entries
            .FirstOrDefault(e => e.FullName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            throw new InvalidDataException("no map in the file");
        // This rejects the entry early on its declared size. The read below still counts what
        // actually comes out.
        if (entry.Length > MostMapChars)
            throw new InvalidDataException("the map is too big");
        using var reader = new StreamReader(entry.Open());
        // The package's own claim of its size isn't trusted — the reads count
        // what actually came out of it, and a map that runs on stops the read
        // where it stands rather than growing without limit.
        var letters = new char[MostMapChars + 1];
        int total = 0, read;
        while (total < letters.Length
            && (read = reader.Read(letters, total, letters.Length - total)) > 0)
            total += read;
        if (total > MostMapChars)
            throw new InvalidDataException("the map is too big");
        return new string(letters, 0, total);
    }

    /// <summary>The strongest shade holding the place and the odds it says — null when
    /// no shade holds it — along with the map's own validity period.</summary>
    internal static (string Period, Odds? Chances) Odds(string kml, (double Latitude, double Longitude) at)
    {
        XDocument document;
        using (var reader = XmlReader.Create(new StringReader(kml), MapXml))
            document = XDocument.Load(reader, LoadOptions.None);
        // Names are looked up in the root's own namespace, so the same lookups work whatever
        // namespace the file declares.
        XNamespace ns = document.Root?.Name.Namespace ?? XNamespace.None;
        string title = document.Descendants(ns + "Document")
            .Elements(ns + "name").FirstOrDefault()?.Value ?? "";
        Odds? held = null;
        foreach (XElement area in document.Descendants(ns + "Placemark"))
        {
            Match info = Area.Match(area.Element(ns + "name")?.Value ?? "");
            if (!info.Success)
                continue;
            // The chance is rounded to a whole percent, with halves going to even: "40.5" becomes
            // 40 and "33.3" becomes 33.
            int percent = (int)Math.Round(double.Parse(
                info.Groups[1].Value, CultureInfo.InvariantCulture));
            Lean lean = info.Groups[2].Value.ToUpperInvariant() switch
            {
                "ABOVE" => Lean.Above,
                "BELOW" => Lean.Below,
                "NEAR" => Lean.Near,
                _ => Lean.EqualChances
            };
            // A placemark can hold more than one outer ring; any one holding the place counts.
            if (!area.Descendants(ns + "outerBoundaryIs").Descendants(ns + "coordinates")
                .Any(c => Contains(c.Value, at)))
                continue;
            // Equal chances rank as zero, so any leaning shade holding the place outranks it. The
            // stored Odds still keep the parsed percent.
            int chance = lean == Lean.EqualChances ? 0 : percent;
            // Only a strictly higher chance replaces the shade held.
            if (held is Odds h && chance <= (h.Lean == Lean.EqualChances ? 0 : h.Chance))
                // A tie keeps the shade found first.
                continue;
            held = new Odds(lean, percent);
        }
        return (Period(title), held);
    }

    /// <summary>
    /// Whether a placemark's ring holds the coordinates, by ray casting. Rings
    /// are comma-separated longitude,latitude pairs separated by whitespace.
    /// </summary>
    internal static bool Contains(string coordinates, (double Latitude, double Longitude) at)
    {
        // X is longitude and Y is latitude. Pairs that don't parse are skipped, and any third
        // value is ignored. An empty ring holds nothing.
        var ring = new List<(double X, double Y)>();
        foreach (string pair in coordinates.Split([' ', '\n', '\r', '\t'],
            StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split(',');
            if (parts.Length >= 2 && double.TryParse(parts[0],
                NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                && double.TryParse(parts[1],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                ring.Add((x, y));
        }
        bool inside = false;
        // j starts at the last point so the closing edge is tested too. A ring that repeats its
        // first point adds a zero-length edge, and that edge never crosses.
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var (xi, yi) = ring[i];
            var (xj, yj) = ring[j];
            // The first test only passes when yi and yj differ, so the division below never
            // divides by zero.
            if ((yi > at.Latitude) != (yj > at.Latitude) &&
                at.Longitude < (xj - xi) * (at.Latitude - yi) / (yj - yi) + xi)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>The span a map's title says it covers — a run of days, or three months
    /// from their initials — or empty when the title says neither.</summary>
    internal static string Period(string title)
    {
        // Name takes a zero-based index into Initials, and the % 12 wraps the running-on letters.
        // For example, "NDJ" sits at 10, giving Nov – Jan, and "DJF" sits at 11, giving Dec – Feb.
        string Name(int month) => new DateTime(2001, month % 12 + 1, 1).ToString("MMM", US);

        Match days = Valid.Match(title);
        if (days.Success
            && DateTime.TryParseExact(days.Groups[1].Value, "M/d/yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime from)
            && DateTime.TryParseExact(days.Groups[2].Value, "M/d/yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime to))
        {
            // Across months this reads "Jun 28 – Jul 11", and within one month "Jun 3 – 16". No
            // year is shown.
            if (from.Month != to.Month)
                return from.ToString("MMM d", US) + " – " + to.ToString("MMM d", US);
            return $"{from.ToString("MMM d", US)} – {to.Day}";
        }
        Match months = Months.Match(title);
        if (months.Success)
        {
            // The comparison is ordinal, and the Months pattern only takes upper-case initials.
            int first = Initials.IndexOf(months.Groups[1].Value, StringComparison.Ordinal);
            if (first >= 0)
                return Name(first) + " – " + Name(first + 2);
        }
        return "";
    }
}
