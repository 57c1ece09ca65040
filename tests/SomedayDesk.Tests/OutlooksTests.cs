/*
 * Checks the climate outlook reader against a local server that serves zipped KML for the 8-14 day
 * maps and plain KML for each seasonal lead. Box draws a closed square ring around a place, and
 * Map wraps named polygons in a KML document. Each test can therefore place shaded areas over or
 * away from the point it asks about. RefreshAsync fetches for a place, and the results are read
 * back with Week2For and SeasonsFor. Odds picks the shade at one point from a single map.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SomedayDesk.Tests;

public class OutlooksTests
{
    /// <summary>
    /// Latitude comes first here, while KML coordinates put longitude first, as Box writes them.
    /// </summary>
    private static readonly (double Latitude, double Longitude) Boston = (42.36, -71.07);

    /// <summary>A box of longitude,latitude pairs around a place.</summary>
    private static string Box((double Latitude, double Longitude) at, double half) =>
        FormattableString.Invariant($"{at.Longitude - half},{at.Latitude - half} {at.Longitude + half},{at.Latitude - half} {at.Longitude + half},{at.Latitude + half} {at.Longitude - half},{at.Latitude + half} {at.Longitude - half},{at.Latitude - half}");

    /// <summary>
    /// The title carries the validity span. Each placemark name carries a percent and a lean such
    /// as Above, Below, Near or EC.
    /// </summary>
    private static string Map(string title, params (string Name, string Ring)[] areas) =>
        $"""<?xml version="1.0" encoding="UTF-8"?><kml xmlns="http://www.opengis.net/kml/2.2"><Document><name>{title}</name>"""
        + string.Concat(areas.Select(a => $"<Placemark><name>{a.Name}</name><Polygon><outerBoundaryIs><LinearRing><coordinates>{a.Ring}</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>"))
        + "</Document></kml>";

    /// <summary>
    /// A ZIP with a single doc.kml entry. The archive is disposed before ToArray so that its
    /// central directory is written.
    /// </summary>
    private static byte[] Packed(string kml)
    {
        using var bytes = new MemoryStream();
        using (var archive = new ZipArchive(bytes, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("doc.kml").Open()))
            writer.Write(kml);
        return bytes.ToArray();
    }

    [Fact]
    public async Task OutlooksAreReadFromTheServedKmzAndKmlForThePlace()
    {
        // A fresh data folder, so nothing from an earlier run is read back.
        Settings.DataFolder = Directory.CreateTempSubdirectory("outlooks-tests").FullName;
        var files = new Dictionary<string, byte[]>
        {
            ["/814temp_latest.kmz"] = Packed(Map("8-14 Day Outlook Valid: 6/28/2026 - 7/11/2026",
                ("50% Chance of Below", Box((30, -90), 3)), ("40% Chance of Above", Box(Boston, 2)))),
            ["/814prcp_latest.kmz"] = Packed(Map("8-14 Day Outlook Valid: 6/28/2026 - 7/11/2026", ("33% Chance of EC", Box(Boston, 5)))),
        };
        // Each lead's title takes a three-letter window over "JASOND": lead 1 is JAS, lead 2 is
        // ASO, lead 3 is SON.
        for (int month = 1; month <= Outlooks.Seasons; month++)
        {
            files[$"/lead{month}_temp.kml"] = Encoding.UTF8.GetBytes(Map($"Valid: {"JASOND".Substring(month - 1, 3)} 2026", ("60% Chance of Above", Box(Boston, 4))));
            // The last lead's precipitation map holds no shade over the place, so that lead is left out.
            files[$"/lead{month}_prcp.kml"] = Encoding.UTF8.GetBytes(Map("Valid: JAS 2026", ("45% Chance of Below", Box(month < 3 ? Boston : (30, -90), 4))));
        }
        var listener = Serve(files, out string address);
        try
        {
            // The base address that each file path is appended to.
            Outlooks.Service = address;
            await Outlooks.RefreshAsync(Boston, true, true);
        }
        finally
        {
            listener.Close();
        }

        // The title's month/day range is reworded with short month names.
        Assert.Equal(new Outlook("Jun 28 – Jul 11", new(Lean.Above, 40), new(Lean.EqualChances, 33)), Outlooks.Week2For(Boston));
        // Every precipitation title says JAS, yet lead 2 comes out as Aug – Oct. The span is
        // therefore taken from the temperature map.
        Assert.Equal(
            [new("Jul – Sep", new(Lean.Above, 60), new(Lean.Below, 45)), new Outlook("Aug – Oct", new(Lean.Above, 60), new(Lean.Below, 45))],
            Outlooks.SeasonsFor(Boston));
        // This point lies in a temperature shade but outside the precipitation box, and it gets no
        // week-2 outlook.
        Assert.Null(Outlooks.Week2For((30, -90)));
    }

    [Fact]
    public async Task AClearMadeWhileARefreshIsUnderWayIsNotUndoneByIt()
    {
        Settings.DataFolder = Directory.CreateTempSubdirectory("outlooks-tests").FullName;
        string map = Map("8-14 Day Outlook Valid: 6/28/2026 - 7/11/2026", ("40% Chance of Above", Box(Boston, 2)));
        var listener = Serve(new() { ["/814temp_latest.kmz"] = Packed(map), ["/814prcp_latest.kmz"] = Packed(map) }, out string address);
        int changes = 0;
        Action changed = () => changes++;
        try
        {
            Outlooks.Service = address;
            // Not awaited, so the second call runs while the first is still fetching.
            Task pending = Outlooks.RefreshAsync(Boston, true, false);
            await Outlooks.RefreshAsync(Boston, false, false);
            // Subscribed after the second call, so any Changed raised when the first call finishes
            // is counted.
            Outlooks.Changed += changed;
            await pending;
        }
        finally
        {
            Outlooks.Changed -= changed;
            listener.Close();
        }

        // The first call, finishing last, neither brought its result back nor raised Changed.
        Assert.Null(Outlooks.Week2For(Boston));
        Assert.Equal(0, changes);
    }

    [Fact]
    public void ALeaningShadeOutranksEqualChancesAndTheStrongerLeanWins()
    {
        string kml = Map("Valid: DJF 2027",
            ("50% Chance of EC", Box(Boston, 6)),
            ("40% Chance of Below", Box(Boston, 4)),
            ("60% Chance of Above", Box(Boston, 2)),
            ("70% Chance of Near", Box((30, -90), 2)));

        // Boston lies in all three nested boxes. Above 60 wins over both Below 40 and the wider EC
        // 50.
        Assert.Equal(("Dec – Feb", new Odds(Lean.Above, 60)), Outlooks.Odds(kml, Boston));
        // A longitude 5.43 degrees from Boston's falls only inside the ±6 EC box.
        Assert.Equal(("Dec – Feb", new Odds(Lean.EqualChances, 50)), Outlooks.Odds(kml, (42.36, -76.5)));
        // Outside every box the span is still returned, with null odds.
        Assert.Equal(("Dec – Feb", (Odds?)null), Outlooks.Odds(kml, (10, -150)));
    }

    /// <summary>Serves fixed files on 127.0.0.1, and 404 for anything else.</summary>
    private static HttpListener Serve(Dictionary<string, byte[]> files, out string address)
    {
        // Borrows a free port from the OS and releases it for HttpListener.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        address = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The lookup uses AbsolutePath, so a query string does not affect it.
                bool found = files.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? body);
                context.Response.StatusCode = found ? 200 : 404;
                // A 404 reply gets an empty body.
                await context.Response.OutputStream.WriteAsync(body ?? []);
                context.Response.Close();
            }
        });
        return listener;
    }
}
