/*
 * Runs UpdateCheck against a loopback HTTP listener that answers a single request, or against a
 * port nothing listens on. It then checks the resulting State, Newest, Problem, CheckedAt and
 * PageUrl. CheckAgainst serves the given JSON to exactly one request and returns the state and the
 * newest version. FreePort supplies the unused port for both kinds of test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SomedayDesk.Tests;

public class UpdateCheckTests
{
    [Fact]
    public async Task ANewerPublishedVersionIsOffered()
    {
        // One major version above the running one, so 3.x running gives 4.0.0, is newer whatever
        // the minor and build parts are; the test expects the "v" prefix in the file to be
        // accepted.
        var newer = new Version(UpdateCheck.Running.Major + 1, 0, 0);
        var (state, newest) = await CheckAgainst($$"""{ "version": "v{{newer}}", "page": "https://elsewhere.example/" }""");
        Assert.Equal(UpdateCheck.Status.Available, state);
        Assert.Equal(newer, newest);
    }

    [Fact]
    public async Task TheSameVersionIsTheLatestAndAnUnreadableFileIsUnknown()
    {
        // A fourth component after the running version still counts as the latest, while a lone
        // "1" cannot be read as a version.
        Assert.Equal(UpdateCheck.Status.Latest, (await CheckAgainst($$"""{ "version": "{{UpdateCheck.Running}}.7" }""")).State);
        Assert.Equal(UpdateCheck.Status.Unknown, (await CheckAgainst("""{ "version": "1" }""")).State);
    }

    [Fact]
    public async Task NoAnswerIsUnknownWithItsReason()
    {
        // The port is released as soon as it is found, so the request has nothing to connect to
        // and must fail.
        var check = new UpdateCheck(false, $"http://127.0.0.1:{FreePort()}/version.json");
        await check.CheckAsync(asked: true);
        Assert.Equal(UpdateCheck.Status.Unknown, check.State);
        Assert.NotEqual("", check.Problem);
        Assert.NotNull(check.CheckedAt);
    }

    /// <summary>Serves the given version.json once on this machine and checks against it, as "Check now" does.</summary>
    static async Task<(UpdateCheck.Status State, Version? Newest)> CheckAgainst(string versionJson)
    {
        var url = $"http://127.0.0.1:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var bytes = Encoding.UTF8.GetBytes(versionJson);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });
        var check = new UpdateCheck(false, url + "version.json");
        await check.CheckAsync(asked: true);
        // Awaiting the serving task before the listener is disposed makes sure the one request was
        // answered; the page named in the file does not replace DownloadUrl.
        await served;
        Assert.Equal(UpdateCheck.DownloadUrl, check.PageUrl);
        return (check.State, check.Newest);
    }

    /// <summary>
    /// Binding to port 0 makes the system pick an unused port, which is read back and released for
    /// the caller to use.
    /// </summary>
    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
