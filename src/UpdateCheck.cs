using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Windows.Threading;
using BravoTra.Diagnostics;

namespace SomedayDesk;

/// <summary>
/// Is there a newer SomedayDesk than the one you're running, and where to get it?
///
/// Off by default. SomedayDesk watches your idle time and keeps your keyboard still, so
/// the one thing it must never do is phone home without your asking. Anything in this
/// class that reaches the network now does it because you switched it into "Auto" or hit
/// "Check now" -- never on its own.
///
/// The answer comes from one small JSON file we publish next to the installer and from
/// nowhere else: no analytics, no install id, no update endpoint that recognises you
/// between checks.
/// </summary>
internal sealed class UpdateCheck
{
    public enum Status
    {
        /// <summary>Off: we haven't been asked to look.</summary>
        Off,

        /// <summary>Auto is on, but this session hasn't looked yet.</summary>
        NotYet,

        /// <summary>
        /// Checking is set while a request is out. Latest and Available are set only after a
        /// readable file has been compared with Running.
        /// </summary>
        Checking,
        Latest,
        Available,

        /// <summary>We looked and couldn't get an answer (no network, bad file, ...).</summary>
        Unknown,

        /// <summary>Store build -- the Microsoft Store owns updates.</summary>
        Store
    }

    /// <summary>
    /// The timers are made in Start, so an instance that only checks when asked needs no
    /// dispatcher.
    /// </summary>
    private DispatcherTimer? timer;

    /// <summary>
    /// The version this copy was built as, cut to three parts (see <see cref="Trim"/>).
    /// </summary>
    public static Version Running { get; } = Trim(Assembly.GetEntryAssembly()?.GetName().Version);

    private readonly string versionUrl;

    private DispatcherTimer? first;
    /// <summary>
    /// A DispatcherTimer ticks on the dispatcher thread, so this flag alone keeps a tick from
    /// starting a second request while one is still awaited.
    /// </summary>
    private bool busy;
    private bool enabled;

    /// <summary>False inside a Store package: the Store offers the update there.</summary>
    public bool IsOffered { get; } = !IsPackaged();

    /// <summary>Where the current state stands. The settings button redraws from this.</summary>
    public Status State { get; private set; }

    /// <summary>The newest version we were pointed at (null if we never heard back).</summary>
    public Version? Newest { get; private set; }

    /// <summary>Where to get it: the versions page on our site.</summary>
    public string PageUrl { get; private set; } = UpdateCheck.DownloadUrl;

    /// <summary>When we last looked. Never null once a check has run.</summary>
    public DateTime? CheckedAt { get; private set; }

    /// <summary>Why the last check failed, for "Check now" to repeat (empty if it didn't fail).</summary>
    public string Problem { get; private set; } = "";

    /// <summary>The download page, and the bare JSON file that names the latest version.</summary>
    public const string DownloadUrl = "https://mivira.com/somedaydesk/";
    public const string VersionUrl = "https://mivira.com/somedaydesk/downloads/version.json";

    private static readonly TimeSpan FirstLook = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A larger body fails the buffered read with HttpRequestException, which ends as Unknown.
    /// </summary>
    private const long MostBytes = 64 * 1024;

    /// <summary>
    /// There is one client for the process, so connections can be reused between checks.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = Patience,
        MaxResponseContentBufferSize = MostBytes
    };

    /// <param name="enabled">Auto: look now (soon, not at once) and every few hours after.</param>
    public UpdateCheck(bool enabled, string? versionUrl = null)
    {
        this.enabled = enabled && IsOffered;
        this.versionUrl = versionUrl ?? VersionUrl;
        State = !IsOffered ? Status.Store : enabled ? Status.NotYet : Status.Off;
    }

    /// <summary>The result, whenever it is. The settings button redraws on this.</summary>
    public event Action? Changed;

    /// <summary>Begin looking (call once, after the rest of the shell is up).</summary>
    public void Start()
    {
        if (!IsOffered) return;
        timer = new DispatcherTimer { Interval = Every };
        first = new DispatcherTimer { Interval = FirstLook };
        // The first timer stops itself, so it fires once. The 6-hour timer keeps going.
        first.Tick += async (_, _) => { first.Stop(); await CheckAsync();          };
        timer.Tick += async (_, _) =>                       await CheckAsync();
        // This starts even when Auto is off. Its ticks then only report Off, and turning Auto on
        // later needs no restart.
        timer.Start();
        if (enabled) first.Start();   // first look at T+10s, then every 6h
    }

    public void Stop()
    {
        first?.Stop();
        timer?.Stop();
    }

    /// <summary>Turn automatic checks on or off (the settings checkbox).</summary>
    public async Task SetEnabledAsync(bool on)
    {
        if (!IsOffered) return;
        enabled = on;
        if (on) await CheckAsync();
        else Set(Status.Off);
    }

    /// <summary>Look now, regardless of the switch (the "Check now" button).</summary>
    public async Task CheckAsync(bool asked = false)
    {
        // A press while a look is running is dropped, not queued. The running look's result still
        // arrives through Changed.
        if (busy || !IsOffered) return;
        if (!asked && !enabled) { Set(Status.Off); return; }   // tick fires that raced a turn-off

        // This is set before the first await, so a tick during the request sees it.
        busy = true;
        Set(Status.Checking);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, versionUrl);
            request.Headers.UserAgent.ParseAdd($"SomedayDesk/{Running}");
            // Caches on the way are asked to fetch the file again rather than serve a stored copy.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();

            // Newest and PageUrl are filled before Set, so Changed handlers read the new values.
            var (version, page) = Read(await response.Content.ReadAsStringAsync());
            Newest = version;
            PageUrl = page;
            Problem = "";
            CheckedAt = DateTime.Now;
            Set(IsNewer(version, Running) ? Status.Available : Status.Latest);
        }
        catch (Exception error) when (
            error is HttpRequestException or TaskCanceledException
               or JsonException or FormatException or InvalidOperationException)
        {
            // No network, a site still building, a file we can't read: all Unknown, and
            // "Check now" will say which. This class never throws -- a failed look must
            // not take SomedayDesk anywhere.
            Problem = error is TaskCanceledException
                          ? $"{SiteHost} didn't answer in time"
                          : error.Message.TrimEnd('.');
            AppLog.Warn("Update check failed: " + Problem);
            // This is set on failure too, so it is the time of the last attempt, not of the last
            // answer.
            CheckedAt = DateTime.Now;
            Set(Status.Unknown);
        }
        finally
        {
            busy = false;
        }
    }

    private void Set(Status state)
    {
        State = state;
        Changed?.Invoke();
    }

    /// <summary>One refusal, one place: the JSON's `page` must be an https URL on the site
    /// this app ships from -- anything else stays the canned endpoint above, so a bad file can
    /// never send Explorer somewhere we didn't choose.</summary>
    private const string SiteHost = "mivira.com";
    private const string PagePath = "/somedaydesk/";

    /// <summary>Read version.json: a version the file must name, and may name a page.</summary>
    public static (Version Version, string Page) Read(string json)
    {
        // Malformed JSON throws JsonException here, which CheckAsync turns into Unknown.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        var spoken = root.ValueKind == JsonValueKind.Object
                  && root.TryGetProperty("version", out var value)
                  && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

        // A leading "v" is dropped, so "v1.4.2" reads as 1.4.2. A lone "1" fails, since Version
        // needs at least two parts.
        if (string.IsNullOrWhiteSpace(spoken) || !Version.TryParse(spoken.Trim().TrimStart('v', 'V'), out var version))
            throw new FormatException($"The version file names no version SomedayDesk can read (\"{spoken}\").");

        var page = DownloadUrl;
        // This is reached only with an object root, because any other root has already thrown
        // above.
        if (root.TryGetProperty("page", out var named) && named.ValueKind == JsonValueKind.String)
        {
            var candidate = named.GetString();
            // A page on another host, on a subdomain other than www, or over plain http is ignored
            // without error, and the default page stays.
            if (candidate is not null && Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && (uri.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase)
                    || uri.Host.Equals("www." + SiteHost, StringComparison.OrdinalIgnoreCase))
                && uri.AbsolutePath.StartsWith(PagePath, StringComparison.OrdinalIgnoreCase))
            {
                page = uri.ToString();
            }
        }

        return (Trim(version), page);
    }

    /// <summary>Newer means newer, not "different": rolling a version back isn't news.</summary>
    public static bool IsNewer(Version? published, Version running)
        => Trim(published) > Trim(running);

    /// <summary>Only three parts are compared; a fourth is ignored, so a four-part version
    /// (`1.2.12.0`) compares equal to the three-part one it names.</summary>
    private static Version Trim(Version? version) => version is null
        ? new Version(0, 0, 0)
        : new Version(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build));

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    /// <summary>APPMODEL_ERROR_NO_PACKAGE (15700) outside a package; anything else means
    /// we run inside one.</summary>
    private static bool IsPackaged()
    {
        try
        {
            // With zero length and no buffer, only the return code is wanted.
            var length = 0;
            return GetCurrentPackageFullName(ref length, null) != 15700;
        }
        catch (Exception error) when (error is EntryPointNotFoundException or DllNotFoundException)
        {
            return false;   // not Windows (tests), so not a package
        }
    }
}
