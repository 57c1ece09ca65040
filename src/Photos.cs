using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using BravoTra.Diagnostics;

namespace SomedayDesk;

/// <summary>
/// The pictures cards show: the program keeps its own copy of each one in a folder of its own,
/// so a card doesn't lose its picture when the original is moved or deleted.
/// </summary>
internal static class Photos
{
    /// <summary>How wide a picture is decoded for the editor's preview, twice its box for sharp screens.</summary>
    private const int PreviewPixels = 760;

    /// <summary>Where the copies live.</summary>
    public static string Folder => Path.Combine(Settings.DataFolder, "Pictures");

    /// <summary>The picture at <paramref name="path"/>, or null when there's none or it can't be read.</summary>
    public static BitmapSource? Load(string? path) =>
        string.IsNullOrEmpty(path) || !File.Exists(path) ? null : Decode(path, 0);

    /// <summary>A chosen file decoded small enough for the editor's preview, or null when it isn't a picture that can be read.</summary>
    public static BitmapSource? Preview(string file) => File.Exists(file) ? Decode(file, PreviewPixels) : null;

    /// <summary>
    /// Copies a chosen picture in among the program's own and returns where the copy is, or null
    /// when it can't be copied.
    /// </summary>
    public static string? Keep(string file)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // A fresh name for each copy, so choosing the same file twice never overwrites a card's picture.
            string stored = Path.Combine(Folder, Guid.NewGuid().ToString("N") + Path.GetExtension(file).ToLowerInvariant());
            File.Copy(file, stored);
            AppLog.Info("Chose a picture for a card");
            return stored;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            AppLog.Warn("A picture couldn't be copied in", ex);
            return null;
        }
    }

    /// <summary>
    /// Deletes a card's picture when it's one of the program's own copies; a picture anywhere else
    /// is the person's and stays.
    /// </summary>
    public static void Delete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            string full = Path.GetFullPath(path);
            string own = Path.GetFullPath(Folder) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(own, StringComparison.OrdinalIgnoreCase)) return;
            File.Delete(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            AppLog.Warn("A card's picture couldn't be deleted", ex);
        }
    }

    /// <summary>
    /// The largest rectangle of the card's shape (<paramref name="aspect"/> is its width over its
    /// height) that fits a picture <paramref name="width"/> by <paramref name="height"/>, centred
    /// on the focus as near as it can be while staying inside the picture. The focus and the
    /// rectangle are both fractions of the picture, from 0 to 1 each way.
    /// </summary>
    public static Rect Crop(double width, double height, double aspect, double focusX, double focusY)
    {
        // A picture wider than the card keeps its whole height and loses some of its sides; a
        // narrower one keeps its whole width.
        double picture = width / height;
        double cropWidth = picture > aspect ? aspect / picture : 1;
        double cropHeight = picture > aspect ? 1 : picture / aspect;
        return new Rect(
            Math.Clamp(focusX - cropWidth / 2, 0, 1 - cropWidth),
            Math.Clamp(focusY - cropHeight / 2, 0, 1 - cropHeight),
            cropWidth, cropHeight);
    }

    /// <summary>
    /// Reads a picture whole and lets the file go, so it can be deleted while it shows;
    /// <paramref name="decodeWidth"/> above zero decodes it at that width.
    /// </summary>
    private static BitmapSource? Decode(string path, int decodeWidth)
    {
        try
        {
            BitmapImage image = new();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;
            image.UriSource = new Uri(Path.GetFullPath(path));
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException
            or ArgumentException or FileFormatException or InvalidOperationException)
        {
            AppLog.Warn("A picture couldn't be read", ex);
            return null;
        }
    }
}
