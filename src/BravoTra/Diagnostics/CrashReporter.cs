/*
 * Collects errors into reports, scrubs the user's profile path, user name and machine name from
 * their text, and posts them as JSON to a crash endpoint. Start must run first: it records the
 * product fields every report copies, loads the remembered auto-send choice and install id, and
 * hooks the process-wide error handlers. A fatal error builds a report, saves it to a pending
 * folder, runs BeforeClose, then sends at once or asks through the Ask callback. A report left on
 * disk is offered again by SendPendingAsync on a later start. Every send goes through SendAsync,
 * whose result decides whether a pending file is deleted or kept.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BravoTra.Diagnostics;

/// <summary>
/// What happens when something goes wrong: an unhandled error shows the
/// crash dialog, a handled error (API down, will retry) can be sent
/// silently, and reports that couldn't be sent go out next start.
/// </summary>
public static class CrashReporter
{
    /// <summary>
    /// camelCase and indented, used for the wire format and for the pending and settings files
    /// alike, so a saved report reads back with the same property names.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };
    /// <summary>
    /// Ten seconds per request; with SendAsync's two attempts and SendNow's 12-second wait, a dying
    /// app is held only briefly.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Keys of handled errors already sent in this process; locked because Handled can be called
    /// from any thread.
    /// </summary>
    static readonly HashSet<string> HandledSent = new();
    /// <summary>
    /// Becomes 1 at the first fatal error and stays 1, so only the first caller of Fatal builds a
    /// report and shows a dialog.
    /// </summary>
    static int _crashing;                      // nested unhandled errors can't stack dialogs
    const string DefaultEndpoint = "https://crash-reports.example/api/crash/";
    /// <summary>
    /// Pending reports beyond this many, counted newest first, are deleted unsent on the next
    /// start.
    /// </summary>
    const int KeepPending = 5;

    /// <summary>
    /// Set by Start; until then they are empty, and reports built earlier carry blank fields.
    /// </summary>
    public static string Product { get; private set; } = "";
    public static string AppName { get; private set; } = "";
    public static string Platform { get; private set; } = "";
    public static string Version { get; private set; } = "";

    /// <summary>Draws the dialog for an answer.</summary>
    public static Func<CrashPrompt, CrashAnswer?>? Ask { get; set; }

    /// <summary>Saves settings when the app is about to close on its own.</summary>
    public static Action? BeforeClose { get; set; }

    /// <summary>Dev override: an environment variable replaces the endpoint.</summary>
    public static string Endpoint =>
        Environment.GetEnvironmentVariable("CALVINIX_CRASH_ENDPOINT") is { Length: > 0 } v
            ? v : DefaultEndpoint;

    /// <summary>Remembered answer: true/false, null means ask.</summary>
    public static bool? AutoSend
    {
        // The setter writes the file at once, so the choice survives a crash that follows right
        // after.
        get => _settings.AutoSend;
        set { _settings.AutoSend = value; SaveSettings(); }
    }

    /// <summary>
    /// Reports and the auto-send choice are both kept under AppLog.BaseFolder, beside the log.
    /// </summary>
    static string PendingFolder =>
        Path.Combine(AppLog.BaseFolder, "Pending");
    static string SettingsFile =>
        Path.Combine(AppLog.BaseFolder, "error-reporting.json");

    /// <summary>
    /// Fills the fields every report copies and loads settings, so it belongs before any report is
    /// built or sent.
    /// </summary>
    public static void Start(string product, string appName, string platform)
    {
        Product = product;
        AppName = appName;
        Platform = platform;
        Version = ReadVersion();
        LoadSettings();
        AppLog.Info($"{appName} {Version} starting on {OsText()}, {RuntimeInformation.FrameworkDescription}");

        // Under a debugger neither global handler is installed, so unhandled errors reach the
        // debugger instead.
        if (Debugger.IsAttached) return;         // developer's call instead

        // canAsk is false here: the report is only saved to the pending folder and waits for the
        // next start. ExceptionObject need not be an Exception, so anything else is wrapped in
        // one.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Fatal(e.ExceptionObject as Exception
                  ?? new Exception(e.ExceptionObject?.ToString()), "background thread", false);
        // Unobserved task errors are logged and marked observed, so they neither end the process
        // nor produce a report.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLog.Error("Unobserved task error", e.Exception);
            e.SetObserved();
        };
        // Only logs the request; the throw happens where a caller checks TestCrashRequested.
        if (Environment.GetEnvironmentVariable("CALVINIX_TEST_CRASH") == "1"
            || Environment.GetCommandLineArgs().Contains("--test-crash"))
            AppLog.Warn("Test crash requested: the first UI action will throw (ThrowTestCrash).");
    }

    public static bool TestCrashRequested =>
        Environment.GetEnvironmentVariable("CALVINIX_TEST_CRASH") == "1"
        || Environment.GetCommandLineArgs().Contains("--test-crash");

    public static void ThrowTestCrash() =>
        throw new InvalidOperationException("Test crash (--test-crash), not a real problem.");

    // ------------------------------------------------------------------ fatal

    public static void Fatal(Exception ex, string where, bool canAsk = true)
    {
        AppLog.Error($"Unhandled error ({where})", ex);
        // The log line above is written for every error, nested ones included; only the first goes
        // on to a report.
        if (Interlocked.Exchange(ref _crashing, 1) == 1) return;   // already handling one
        try
        {
            var report = Build(ex, "crash");
            // Saved before BeforeClose and before any network use, so the next start still finds
            // the report if the process dies during either. SavePending returns null on failure,
            // and the delete steps check for that.
            string pending = SavePending(report);
            // A failure while saving settings is logged and swallowed so it can't stop the report.
            try { BeforeClose?.Invoke(); }
            catch (Exception saveEx) { AppLog.Error("Saving before closing failed", saveEx); }

            if (!canAsk) return;                                   // the app is dying

            // With auto-send on, the report goes first and the dialog only confirms it; if that
            // send fails, the usual crash dialog follows with always-send pre-set.
            if (AutoSend == true && SendNow(report, pending))
            {
                Ask?.Invoke(new CrashPrompt(CrashPromptMode.CrashAlreadySent,
                    AppName, Preview(report), true));
                return;
            }
            // A null answer, meaning no dialog handler, leaves the pending file for the next
            // start.
            Apply(Ask?.Invoke(new CrashPrompt(CrashPromptMode.Crash,
                AppName, Preview(report), AutoSend == true)), report, pending);
        }
        catch (Exception reportEx)
        {
            AppLog.Error("Crash reporting failed", reportEx);
        }
    }

    // -------------------------------------------------------------- handled

    /// <summary>
    /// An error the app handled on its own. Only sent when auto-send is on,
    /// never shown to the user, never twice for the same cause.
    /// </summary>
    public static void Handled(Exception ex, string what)
    {
        AppLog.Error(what, ex);
        if (AutoSend != true || Debugger.IsAttached) return;
        // A cause is the caller's description plus exception type plus throwing method, so repeats
        // of one fault are sent once per process.
        string key = what + "|" + ex.GetType().FullName + "|" + ex.TargetSite;
        lock (HandledSent)
        {
            // At most five distinct causes per process; after that even new ones are only logged.
            if (HandledSent.Count >= 5 || !HandledSent.Add(key)) return;
        }
        var report = Build(ex, "error");
        // Fire and forget: the caller never waits on the network, and a failed send is not saved
        // for a retry.
        _ = Task.Run(async () =>
        {
            try { await SendAsync(report); }
            catch (Exception) { /* not delivered; the log has it */ }
        });
    }

    // -------------------------------------------------------------- pending

    /// <summary>
    /// Next start: sends what didn't go out last time (the five newest),
    /// asking for each unless auto-send is on. A refused or broken report is
    /// dropped, never retried forever; if the server can't be reached the
    /// rest wait for the next start.
    /// </summary>
    public static async Task SendPendingAsync()
    {
        try
        {
            if (!Directory.Exists(PendingFolder)) return;
            // File names carry a yyyyMMdd-HHmmss-fff timestamp, so sorting names descending puts
            // the newest first.
            var files = new DirectoryInfo(PendingFolder).GetFiles("*.json")
                .OrderByDescending(f => f.Name).ToList();
            foreach (var old in files.Skip(KeepPending)) TryDelete(old.FullName);

            foreach (var file in files.Take(KeepPending))
            {
                CrashReport? report;
                try
                {
                    // A file that can't be read or parsed is deleted, not retried.
                    report = JsonSerializer.Deserialize<CrashReport>(
                        File.ReadAllText(file.FullName), Json);
                }
                catch (Exception) { TryDelete(file.FullName); continue; }
                if (report is null) { TryDelete(file.FullName); continue; }

                if (AutoSend != true)
                {
                    var answer = Ask?.Invoke(new CrashPrompt(CrashPromptMode.Pending,
                        AppName, Preview(report), false));
                    // Returning here leaves this file and all later ones on disk.
                    if (answer is null) return;          // no dialog handler: wait for next start
                    if (answer.AlwaysSend) AutoSend = true;
                    if (!answer.Send)
                    {
                        // Both null and false lead to asking, so this only records that a choice
                        // was made; it never overwrites a stored answer.
                        AutoSend ??= false;
                        TryDelete(file.FullName);
                        continue;
                    }
                    // The note and contact are set on the report before sending and are not
                    // written back to the file.
                    report.UserNote = answer.Note;
                    report.Contact = answer.Contact;
                }

                // A done result (sent, or refused with 400) deletes the file; otherwise the loop
                // stops and this and later files wait.
                var result = await SendAsync(report);
                if (result.Done) TryDelete(file.FullName);
                else return;                             // server away: keep the queue, try later
            }
        }
        catch (Exception ex) { AppLog.Error("Sending pending reports failed", ex); }
    }

    /// <summary>
    /// Sends the app's recent log, same report as a crash but not an
    /// error: the user's own button in the about window.
    /// </summary>
    public static async Task<(SendLogsOutcome Outcome, int Id)> SendLogsAsync()
    {
        // No exception, so ExceptionType, Message and Stack are empty and the preview shows only
        // the header and the log.
        var report = Build(null, "report");
        var answer = Ask?.Invoke(new CrashPrompt(CrashPromptMode.LogsReport,
            AppName, Preview(report), AutoSend == true));
        if (answer is null || !answer.Send) return (SendLogsOutcome.Canceled, 0);
        report.UserNote = answer.Note;
        report.Contact = answer.Contact;
        var result = await SendAsync(report);
        // Id is set only after a success status (0 when the body carries no id), so every other
        // outcome is Failed.
        return result.Id is int id ? (SendLogsOutcome.Sent, id)
                                   : (SendLogsOutcome.Failed, 0);
    }

    // ---------------------------------------------------------------- build

    public static CrashReport Build(Exception? ex, string kind)
    {
        // OccurredAt uses invariant culture and the local offset, so its format doesn't follow the
        // user's locale.
        var report = new CrashReport
        {
            Product = Product,
            Version = Version,
            Platform = Platform,
            Kind = kind,
            OccurredAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
            Os = OsText(),
            Runtime = RuntimeInformation.FrameworkDescription,
            InstallId = _settings.InstallId,
            ExceptionType = ex?.GetType().FullName ?? "",
            Message = ex?.Message ?? "",
            Stack = ex?.ToString() ?? "",
            Log = AppLog.Tail(),
        };
        // Scrubbed after the fields are filled, so Preview shows the text that is actually sent.
        report.Message = Scrub(report.Message);
        report.Stack = Scrub(report.Stack);
        report.Log = Scrub(report.Log);
        return report;
    }

    /// <summary>All report text goes through this one method.</summary>
    public static string Scrub(string? text)
    {
        // Null and empty text come back unchanged.
        if (string.IsNullOrEmpty(text)) return text!;
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Skips profile paths of three characters or fewer, such as a drive root like "C:\", which
        // would match the start of every path.
        if (profile.Length > 3)
        {
            text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            // Also catches the forward-slash form, such as C:/Users/name, which some paths use.
            text = text.Replace(profile.Replace('\\', '/'), "%USERPROFILE%",
                                StringComparison.OrdinalIgnoreCase);
        }
        foreach (string name in new[] { Environment.UserName, Environment.MachineName })
        {
            // For example a two-letter user name would otherwise replace those letters wherever
            // they stand alone in the text.
            if (name.Length < 3) continue;           // short names match everything
            // No word character may touch either side: a user named "sam" turns "sam.txt" into
            // "<user>.txt" but leaves "sample" alone.
            text = Regex.Replace(text, @"(?<![\w])" + Regex.Escape(name) + @"(?![\w])",
                                 name == Environment.UserName ? "<user>" : "<pc>",
                                 RegexOptions.IgnoreCase);
        }
        return text;
    }

    // ----------------------------------------------------------------- send

    /// <summary>Outcome of one send: false = will retry later (network/server),
    /// true = done (sent or refused, retrying won't help).</summary>
    readonly record struct SendResult(bool Done, int? Id);

    /// <summary>
    /// A null answer means no handler was set, so nothing is sent and the pending file stays.
    /// </summary>
    static void Apply(CrashAnswer? answer, CrashReport report, string pending)
    {
        if (answer is null) return;
        if (answer.AlwaysSend) AutoSend = true;
        if (!answer.Send)
        {
            AutoSend ??= false;
            // pending is null when SavePending failed.
            if (pending != null) TryDelete(pending);
            return;
        }
        report.UserNote = answer.Note;
        report.Contact = answer.Contact;
        SendNow(report, pending);
    }

    /// <summary>Called while dying: at most a few seconds, never twice.</summary>
    static bool SendNow(CrashReport report, string pending)
    {
        try
        {
            // Runs on the thread pool and waits with a deadline, so the crash path blocks at most
            // 12 seconds whatever the network does.
            var task = Task.Run(() => SendAsync(report));
            if (!task.Wait(TimeSpan.FromSeconds(12))) return false;
            // The file is deleted on any done result, a 400 refusal included, but true is returned
            // only when the send succeeded.
            if (task.Result.Done && pending != null) TryDelete(pending);
            return task.Result.Id is not null;
        }
        catch (Exception) { return false; }
    }

    static async Task<SendResult> SendAsync(CrashReport report)
    {
        // At most two tries; the second exists only for the payload-too-large case below.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var content = new StringContent(
                    JsonSerializer.Serialize(report, Json), Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync(Endpoint, content).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    int id = 0;
                    try
                    {
                        // A missing or non-integer id leaves 0; the send still counts as success.
                        using var doc = JsonDocument.Parse(body);
                        if (doc.RootElement.ValueKind == JsonValueKind.Object
                            && doc.RootElement.TryGetProperty("id", out var idEl)
                            && idEl.TryGetInt32(out int n)) id = n;
                    }
                    catch (JsonException) { }
                    AppLog.Info($"Report sent (#{id})");
                    return new SendResult(true, id);
                }
                AppLog.Warn($"Report refused: {(int)response.StatusCode} {body}");
                if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge && attempt == 0)
                {
                    report.Log = string.Join('\n', report.Log.Split('\n').TakeLast(50));
                    continue;
                }
                // 400 counts as done, since resending the same content can't change the answer;
                // every other refusal counts as try-later.
                return new SendResult(response.StatusCode == HttpStatusCode.BadRequest, null);
            }
            catch (Exception ex)
            {
                // Network errors and timeouts return not-done, so a pending file is kept.
                AppLog.Warn("Report not sent: " + ex.Message);   // it will be asked again next start
                return new SendResult(false, null);
            }
        }
        return new SendResult(false, null);
    }

    static string SavePending(CrashReport report)
    {
        try
        {
            Directory.CreateDirectory(PendingFolder);
            // The millisecond timestamp in the name gives the order SendPendingAsync sorts by.
            string file = Path.Combine(PendingFolder,
                $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
            File.WriteAllText(file, JsonSerializer.Serialize(report, Json));
            return file;
        }
        catch (Exception) { return null!; }
    }

    // ------------------------------------------------------------- settings

    sealed class Settings
    {
        public bool? AutoSend { get; set; }
        /// <summary>
        /// Made once: LoadSettings writes the file when none exists, so the same id is reused on
        /// later starts.
        /// </summary>
        public string InstallId { get; set; } = Guid.NewGuid().ToString();
    }

    static Settings _settings = new();

    /// <summary>
    /// A missing file is created with defaults; an unreadable one falls back to defaults in memory,
    /// a new install id included.
    /// </summary>
    static void LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsFile))
                _settings = JsonSerializer.Deserialize<Settings>(
                    File.ReadAllText(SettingsFile), Json) ?? new Settings();
            else
                SaveSettings();
        }
        catch (Exception) { _settings = new Settings(); }
    }

    static void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(AppLog.BaseFolder);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(_settings, Json));
        }
        catch (Exception ex)
        {
            AppLog.Warn("Couldn't save error-reporting settings", ex);
        }
    }

    // -------------------------------------------------------------- helpers

    /// <summary>The version without the "+commit" suffix.</summary>
    static string ReadVersion()
    {
        var a = Assembly.GetEntryAssembly();
        string? info = a?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                        ?.InformationalVersion;
        // "1.4.2+abc123" becomes "1.4.2"; without the attribute the assembly version is used, then
        // "0.0.0".
        if (!string.IsNullOrEmpty(info)) return info.Split('+')[0];
        return a?.GetName().Version?.ToString() ?? "0.0.0";
    }

    /// <summary>
    /// Architecture names are lower-cased to x64 and arm64.
    /// </summary>
    static string OsText() =>
        ($"Windows {Environment.OSVersion.Version} " +
         $"{RuntimeInformation.OSArchitecture}")
        .Replace("X64", "x64").Replace("Arm64", "arm64");

    /// <summary>
    /// A file that can't be deleted is ignored and is simply found again on the next start.
    /// </summary>
    static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (Exception) { }
    }

    /// <summary>The exact text the user approves, for the dialog and About.</summary>
    public static string Preview(CrashReport r) =>
        $"{r.Product} {r.Version} ({r.Platform}) on {r.Os}, {r.Runtime}{Environment.NewLine}" +
        $"Install id: {r.InstallId} (random, not linked to you){Environment.NewLine}{Environment.NewLine}" +
        (r.Stack.Length > 0 ? r.Stack + Environment.NewLine + Environment.NewLine : "") +
        "Recent log:" + Environment.NewLine + r.Log;
}
