using System.IO;
using System.Text;

namespace BravoTra.Diagnostics;

/// <summary>
/// The program's log: a text file a day under the data folder's Logs. Safe from any thread,
/// never throws, and opened for sharing, so a second copy of the program appends to the same file.
/// </summary>
public static class AppLog
{
    const int TailLines = 200;
    static readonly object Gate = new();

    /// <summary>The folder the log was started in; crash reports keep their files here too.</summary>
    public static string BaseFolder { get; private set; } = Path.Combine(Path.GetTempPath(), "SomedayDesk");

    /// <summary>Where the log files are.</summary>
    public static string Folder => Path.Combine(BaseFolder, "Logs");

    static string Today => Path.Combine(Folder, DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".log");

    /// <summary>Starts the log in the given folder, before anything is written.</summary>
    public static void Init(string folder)
    {
        BaseFolder = folder;
        try { Directory.CreateDirectory(Folder); } catch (Exception) { }
    }

    /// <summary>Writes what the person did or what the program is doing.</summary>
    public static void Info(string message) => Write("INFO", message, null);

    /// <summary>Writes something that went wrong and was got round, with its error when there is one.</summary>
    public static void Warn(string message, Exception? exception = null) => Write("WARN", message, exception);

    /// <summary>Writes an error the program couldn't get round.</summary>
    public static void Error(string message, Exception exception) => Write("ERROR", message, exception);

    /// <summary>The last lines of today's log, for a crash report.</summary>
    public static string Tail()
    {
        try
        {
            lock (Gate)
            {
                using var stream = new FileStream(Today, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var lines = reader.ReadToEnd().Split('\n');
                return string.Join('\n', lines.TakeLast(TailLines)).TrimEnd();
            }
        }
        catch (Exception) { return ""; }
    }

    static void Write(string level, string message, Exception? exception)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{Environment.CurrentManagedThreadId}] {message}"
                + (exception is null ? "" : Environment.NewLine + exception) + Environment.NewLine;
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                using var stream = new FileStream(Today, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                var bytes = Encoding.UTF8.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        catch (Exception) { }
    }
}
