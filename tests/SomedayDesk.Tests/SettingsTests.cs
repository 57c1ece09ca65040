/*
 * Checks that settings survive a save and load with many fields set, and that a file that fails to
 * parse is renamed aside while the defaults load. Each test points Settings.DataFolder at its own
 * temporary folder and deletes it afterwards.
 */
using System.Text.Json;

namespace SomedayDesk.Tests;

public class SettingsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("settings-").FullName;

    public SettingsTests() => Settings.DataFolder = folder;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void EverySettingSurvivesARestart()
    {
        var day = new DateOnly(2026, 3, 10);
        // Fields are set away from their defaults, so any field lost on the way would change the
        // JSON compared below.
        var saved = new Settings
        {
            Widgets =
            [
                new() { Kind = WidgetKind.Habits, X = 3, Y = 4, Habits = [new() { Name = "Read", Done = [day] }] },
                new() { Kind = WidgetKind.Steps, Row = 1, Column = 2, Steps = [new() { Text = "Pack", DoneOn = day }] },
                new()
                {
                    Kind = WidgetKind.Reminders, TodayOnly = true, Sources = InspirationSources.Verses | InspirationSources.Zodiac,
                    Reminders = [new() { Text = "Dentist", Date = day, Time = new TimeOnly(9, 30), Repeat = Repeat.Monthly, Before = 15, Start = day, Snoozed = new DateTime(2026, 3, 10, 9, 20, 0), RemindedFor = new DateTime(2026, 3, 10, 9, 15, 0) }],
                },
            ],
            Display = DisplayMode.BehindIcons, Backdrop = Backdrop.NightSky, Appearance = Appearance.Dark,
            LightColors = "Meadow", DarkColors = "Ember", BoardHidden = true, PanelInWallpaper = true,
            PanelPicture = "Lake", PanelX = -40, PanelY = 200, PlayIntro = false, CheckForUpdates = true,
            Onboarded = true, TrayNoteShown = true, WeatherZip = "02134", Birthday = new DateOnly(1990, 5, 17),
            ScreensOff = [@"\\.\DISPLAY2"],
            OwnWallpaper = new() { Pictures = new() { ["monitor-1"] = @"C:\pictures\lake.jpg" }, Position = 4, BackgroundColor = 0x102030 },
            PanelOpacity = 0.6, WordGlow = 0.3, AdIndex = 2, AdsMuted = true, NextCommercial = new DateTime(2026, 3, 11, 8, 0, 0),
        };
        saved.Save();

        var loaded = Settings.Load();

        // Comparing the serialized JSON checks every serialized property at once, including nested
        // widgets and reminders, without needing equality on each type.
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));
        // Save must leave only settings.json behind, with no temporary or backup file.
        Assert.Equal(["settings.json"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }

    [Fact]
    public void AnUnreadableFileIsKeptAsideAndTheDefaultsStart()
    {
        var path = Path.Combine(folder, "settings.json");
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(path, "{ \"Widgets\": [ broken");

        var settings = Settings.Load();
        // Saving the defaults to the same path must leave the set-aside copy in place.
        settings.Save();

        Assert.True(settings.PlayIntro);
        Assert.False(settings.CheckForUpdates);
        Assert.Equal(1, settings.PanelOpacity);
        var aside = Assert.Single(Directory.GetFiles(folder, "settings.json.unreadable-*"));
        // The broken text is kept exactly as it was.
        Assert.Equal("{ \"Widgets\": [ broken", File.ReadAllText(aside));
        // Reloading reads back the defaults that were just saved.
        Assert.True(Settings.Load().PlayIntro);
    }
}
