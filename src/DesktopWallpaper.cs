using System.IO;
using System.Runtime.InteropServices;

namespace SomedayDesk;

/// <summary>
/// One image per monitor, via IDesktopWallpaper. Filenames only (no slideshow object), so
/// Windows keeps serving whatever image path a monitor currently has.
/// </summary>
internal static partial class DesktopWallpaper
{
    private const int PositionFill = 4;
    private const uint SPI_SETDESKWALLPAPER = 20u;
    private const uint SaveAndTell = 3u;

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(uint action, uint param, string value, uint flags);

    public static SavedWallpaper Read()
    {
        var wall = Create();
        var saved = new SavedWallpaper();

        wall.GetMonitorDevicePathCount(out uint count);
        for (uint i = 0; i < count; i++)
        {
            wall.GetMonitorDevicePathAt(i, out string id);
            string pic;
            // A monitor whose wallpaper can't be read is not recorded, so Restore leaves it alone.
            try { wall.GetWallpaper(id, out pic); } catch (COMException) { continue; }
            saved.Pictures[id] = pic ?? "";
        }
        wall.GetPosition(out int position);
        wall.GetBackgroundColor(out uint color);
        saved.Position = position;
        saved.BackgroundColor = color;
        return saved;
    }

    public static void Set(Func<string, Native.RECT, string?> pictureFor)
    {
        var wall = Create();
        wall.GetMonitorDevicePathCount(out uint count);
        for (uint i = 0; i < count; i++)
        {
            wall.GetMonitorDevicePathAt(i, out string id);
            Native.RECT rect;
            try { wall.GetMonitorRECT(id, out rect); }
            catch (COMException) { continue; }
            // A null path from pictureFor keeps that monitor's current image.
            if (pictureFor(id, rect) is { } path)
                wall.SetWallpaper(id, path);
        }
        // The fit mode covers all monitors, so it is set once, after every picture.
        wall.SetPosition(PositionFill);
    }

    /// <summary>
    /// Puts back what <see cref="Read"/> recorded, so the desktop looks as it did before.
    /// </summary>
    public static void Restore(SavedWallpaper saved)
    {
        var wall = Create();
        // The colour is set first so that it is restored on the early-return path too.
        wall.SetBackgroundColor(saved.BackgroundColor);

        // Only monitors that were read count: with nothing recorded, every monitor is left alone.
        if (saved.Pictures.Count > 0 && saved.Pictures.Values.All(string.IsNullOrEmpty))
        {
            // Nothing was set at all; SPI_SETDESKWALLPAPER with an empty path is the way to
            // say "no wallpaper", which is all that there was.
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, "", SaveAndTell);
            return;
        }

        wall.GetMonitorDevicePathCount(out uint count);
        for (uint i = 0; i < count; i++)
        {
            wall.GetMonitorDevicePathAt(i, out string id);
            // Monitors added since Read, or recorded as empty, keep their current image.
            if (!saved.Pictures.TryGetValue(id, out var pic) || string.IsNullOrEmpty(pic))
                continue;
            // A picture file deleted since Read is skipped.
            if (File.Exists(pic))
                wall.SetWallpaper(id, pic);
        }
        wall.SetPosition(saved.Position);
    }

    private static IDesktopWallpaper Create() => (IDesktopWallpaper)new DesktopWallpaperClass();

    /// <summary>The Windows class that serves IDesktopWallpaper.</summary>
    [ComImport, Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD")]
    private class DesktopWallpaperClass
    {
    }

    /// <summary>
    /// Methods must stay in this exact order, because a COM interface declared this way is called
    /// by slot position rather than by name; the slideshow members that are never called still hold
    /// their slots.
    /// </summary>
    [ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDesktopWallpaper
    {
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId,
            [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
        void GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId,
            [MarshalAs(UnmanagedType.LPWStr)] out string wallpaper);
        void GetMonitorDevicePathAt(uint index, [MarshalAs(UnmanagedType.LPWStr)] out string monitorId);
        void GetMonitorDevicePathCount(out uint count);
        void GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorId, out Native.RECT rect);
        void SetBackgroundColor(uint color);
        void GetBackgroundColor(out uint color);
        void SetPosition(int position);
        void GetPosition(out int position);
        void SetSlideshow(nint items);
        void GetSlideshow(out nint items);
        void SetSlideshowOptions(int options, uint tick);
        void GetSlideshowOptions(out int options, out uint tick);
        void AdvanceSlideshow([MarshalAs(UnmanagedType.LPWStr)] string monitorId, int direction);
        void GetStatus(out int state);
        void Enable([MarshalAs(UnmanagedType.Bool)] bool enable);
    }
}

/// <summary>
/// Pictures is keyed by monitor device path.
/// </summary>
internal sealed class SavedWallpaper
{
    public Dictionary<string, string> Pictures { get; set; } = new();
    public int Position { get; set; }
    public uint BackgroundColor { get; set; }
}
