using System.IO;
using System.Text.Json;
using BravoTra.Diagnostics;

namespace SomedayDesk;

/// <summary>How the board stands: over the windows, on the desktop under them, or drawn into the wallpaper.</summary>
internal enum DisplayMode { OnTop, OnDesktop, BehindIcons }

/// <summary>What the board shows behind its cards. Plain keeps the person's own wallpaper.</summary>
internal enum Backdrop { Plain, Cork, MorningSky, NightSky }

/// <summary>Light or dark colours.</summary>
internal enum Appearance { Light, Dark }

/// <summary>
/// Everything the program keeps between runs, as one JSON file in <see cref="DataFolder" />.
/// </summary>
internal sealed class Settings
{
    const string FileName = "settings.json";

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Where the settings, the log and the pictures live; --data replaces it.</summary>
    public static string DataFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SomedayDesk");

    public List<Widget> Widgets { get; set; } = [];
    public DisplayMode Display { get; set; }
    public Backdrop Backdrop { get; set; }
    public Appearance Appearance { get; set; }
    public string? LightColors { get; set; }
    public string? DarkColors { get; set; }
    public bool BoardHidden { get; set; }
    public bool PanelInWallpaper { get; set; }
    public string? PanelPicture { get; set; }
    public int? PanelX { get; set; }
    public int? PanelY { get; set; }
    public bool PlayIntro { get; set; } = true;

    /// <summary>Off until the person turns it on.</summary>
    public bool CheckForUpdates { get; set; }
    public bool Onboarded { get; set; }
    public bool TrayNoteShown { get; set; }
    public string? WeatherZip { get; set; }
    public DateOnly? Birthday { get; set; }

    /// <summary>The device names of the monitors the board stays off.</summary>
    public List<string> ScreensOff { get; set; } = [];

    /// <summary>The person's own wallpaper while the board is drawn into it.</summary>
    public SavedWallpaper? OwnWallpaper { get; set; }

    /// <summary>How solid the panel is, 1 fully.</summary>
    public double PanelOpacity { get; set; } = 1;

    /// <summary>The glow behind the panel's words; null lets it follow the opacity.</summary>
    public double? WordGlow { get; set; }
    public int AdIndex { get; set; }
    public bool AdsMuted { get; set; }
    public DateTime? NextCommercial { get; set; }

    static string FilePath => Path.Combine(DataFolder, FileName);

    /// <summary>
    /// The saved settings, or the defaults when there are none. A file that can't be read is
    /// logged and moved aside, so the next Save doesn't overwrite it.
    /// </summary>
    public static Settings Load()
    {
        var path = FilePath;
        try
        {
            if (!File.Exists(path)) return new Settings();
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json) ?? new Settings();
        }
        catch (Exception ex)
        {
            AppLog.Warn("The settings couldn't be read; starting fresh", ex);
            try { File.Move(path, path + $".unreadable-{DateTime.Now:yyyyMMdd-HHmmss}", true); }
            catch (Exception moveEx) { AppLog.Warn("The unreadable settings couldn't be set aside", moveEx); }
            return new Settings();
        }
    }

    /// <summary>Writes the whole file beside the old one, then swaps it in.</summary>
    public void Save()
    {
        var path = FilePath;
        var temporary = path + ".new";
        try
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
            File.Move(temporary, path, true);
        }
        catch (Exception ex) { AppLog.Warn("Saving the settings failed", ex); }
    }
}
