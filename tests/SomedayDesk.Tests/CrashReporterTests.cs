/*
 * Checks crash and log reporting against a local HTTP receiver that the endpoint environment
 * variable points at. A fatal error is saved to a Pending folder, offered through the Ask hook at
 * the next start, posted, and then removed or kept depending on the reply. Each test redirects
 * AppLog to its own temporary folder. Dispose restores the earlier log folder, clears the endpoint
 * and the Ask hook, and deletes the folder. The first saved crash is cached in a static, so only
 * the first SaveCrash goes through Fatal.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BravoTra.Diagnostics;

namespace SomedayDesk.Tests;

public class CrashReporterTests : IDisposable
{
    /// <summary>
    /// Each Receiver sets this to its own URL, and Dispose clears it so a later test does not post
    /// to a listener that has closed.
    /// </summary>
    const string EndpointVariable = "CALVINIX_CRASH_ENDPOINT";
    /// <summary>
    /// Serializes the check and set of savedCrash, so only one caller ever runs Fatal.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Text of the first report Fatal wrote. Later SaveCrash calls copy this text instead of
    /// reporting again.
    /// </summary>
    static string? savedCrash;

    readonly string folder = Directory.CreateTempSubdirectory("crash-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the log folder before
    /// AppLog is pointed at the temporary one, and Dispose can put it back.
    /// </summary>
    readonly string logFolder = AppLog.BaseFolder;

    string Pending => Path.Combine(folder, "Pending");

    public CrashReporterTests() => AppLog.Init(folder);

    public void Dispose()
    {
        // Every static the tests touch is reset. The folder is deleted last, after AppLog has been
        // pointed away from it.
        Environment.SetEnvironmentVariable(EndpointVariable, null);
        CrashReporter.Ask = null;
        AppLog.Init(logFolder);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task ACrashIsSavedOfferedAtTheNextStartSentAndRemoved()
    {
        using var receiver = new Receiver(HttpStatusCode.OK, """{ "id": 7 }""");
        // With AutoSend left null, the test expects Ask to be consulted with a Pending prompt.
        CrashReporter.AutoSend = null;
        CrashPrompt? offered = null;
        // Captures the prompt for the asserts and answers yes with a note, which must appear as
        // userNote in the posted body.
        CrashReporter.Ask = prompt => { offered = prompt; return new CrashAnswer { Send = true, Note = "Dragging a card" }; };

        SaveCrash();
        await CrashReporter.SendPendingAsync();

        Assert.Equal(CrashPromptMode.Pending, offered?.Mode);
        Assert.Contains("Test crash, not a real problem", offered!.Preview);
        var sent = Assert.Single(receiver.Bodies);
        Assert.Contains("\"userNote\": \"Dragging a card\"", sent);
        Assert.Contains("\"kind\": \"crash\"", sent);
        // A report that was posted successfully must be deleted.
        Assert.Empty(Directory.GetFiles(Pending));
    }

    /// <summary>
    /// OK and BadRequest both drop the report. Only ServiceUnavailable keeps it for another try.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "Thanks", false)]
    [InlineData(HttpStatusCode.BadRequest, "{}", false)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "{}", true)]
    public async Task APendingReportIsKeptOnlyWhileTheReceiverIsAway(HttpStatusCode status, string body, bool kept)
    {
        using var receiver = new Receiver(status, body);
        // AutoSend true posts without asking, so no Ask hook is set.
        CrashReporter.AutoSend = true;
        SaveCrash();

        // Two start-ups: a report still kept after the first is posted again by the second. Kept
        // reports therefore give two bodies and the others give one.
        await CrashReporter.SendPendingAsync();
        await CrashReporter.SendPendingAsync();

        Assert.Equal(kept ? 2 : 1, receiver.Bodies.Count);
        Assert.Equal(kept ? 1 : 0, Directory.GetFiles(Pending).Length);
    }

    [Fact]
    public async Task SendLogsTellsSentFailedAndCanceled()
    {
        // One answer serves both sends below. The asserts look only at the outcome, the id and the
        // kind.
        CrashReporter.Ask = _ => new CrashAnswer { Send = true, Contact = "me@home.example" };
        using (var receiver = new Receiver(HttpStatusCode.OK, """{ "id": 12 }"""))
        {
            // The returned id is read from the receiver's JSON reply, 12 here.
            Assert.Equal((SendLogsOutcome.Sent, 12), await CrashReporter.SendLogsAsync());
            Assert.Contains("\"kind\": \"report\"", Assert.Single(receiver.Bodies));
        }
        // An InternalServerError reply gives Failed with id 0.
        using (new Receiver(HttpStatusCode.InternalServerError, "{}"))
            Assert.Equal((SendLogsOutcome.Failed, 0), await CrashReporter.SendLogsAsync());
        // A null answer is taken as the user declining, giving Canceled with id 0.
        CrashReporter.Ask = _ => null;
        Assert.Equal((SendLogsOutcome.Canceled, 0), await CrashReporter.SendLogsAsync());
    }

    [Fact]
    public void AReportIsStampedTheSameWayInEveryCulture()
    {
        var before = CultureInfo.CurrentCulture;
        // A culture whose time separator is '.'. A stamp formatted with the current culture's
        // separator would then fail the exact parse below, which expects ':'.
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.DateTimeFormat.TimeSeparator = ".";
        CultureInfo.CurrentCulture = culture;
        try
        {
            var report = CrashReporter.Build(new InvalidOperationException("x"), "error");
            // The stamp is passed as the failure message, so a wrong format shows in the test
            // output.
            Assert.True(DateTimeOffset.TryParseExact(report.OccurredAt, "yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out _), report.OccurredAt);
        }
        finally { CultureInfo.CurrentCulture = before; }
    }

    /// <summary>
    /// Leaves a crash report in this test's Pending folder. An unhandled error is reported once a run,
    /// so the first call saves one through Fatal and later calls lay down a copy of it.
    /// </summary>
    void SaveCrash()
    {
        // Only the first save is locked. Copying afterwards writes into this test's own folder.
        lock (Gate)
        {
            if (savedCrash is null)
            {
                CrashReporter.Fatal(new InvalidOperationException("Test crash, not a real problem."), "test", canAsk: false);
                savedCrash = File.ReadAllText(Assert.Single(Directory.GetFiles(Pending)));
                return;
            }
        }
        // A fresh test folder has no Pending subfolder yet, and CreateDirectory does nothing when
        // it already exists.
        Directory.CreateDirectory(Pending);
        // The copy uses a fixed name, which cannot clash because each test has its own folder.
        File.WriteAllText(Path.Combine(Pending, "crash-20260310-091500-000.json"), savedCrash);
    }

    /// <summary>A report receiver on this machine that answers every report the same way and keeps what it got.</summary>
    sealed class Receiver : IDisposable
    {
        readonly HttpListener listener = new();

        public List<string> Bodies { get; } = [];

        public Receiver(HttpStatusCode status, string answer)
        {
            // Port 0 makes the OS pick a free port. The probe is stopped at once so HttpListener
            // can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // HttpListener requires the prefix to end with '/'.
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/api/crash/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            Environment.SetEnvironmentVariable(EndpointVariable, url);
            // Serves one request at a time on a pool thread until Dispose closes the listener.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    using var reader = new StreamReader(context.Request.InputStream);
                    var body = await reader.ReadToEndAsync();
                    // Bodies is filled from the pool thread while the test thread reads it.
                    lock (Bodies) Bodies.Add(body);
                    context.Response.StatusCode = (int)status;
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}
