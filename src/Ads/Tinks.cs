using System.IO;
using System.Media;
using BravoTra.Diagnostics;

namespace SomedayDesk.Ads;

/// <summary>
/// The glow's little chimes: each one a short bell tone made here (no sound file ships), placed
/// at its offset and panned left or right, all mixed into one clip and played once.
/// </summary>
internal static class Tinks
{
    const int Rate = 44100;
    const double Ring = 0.35;       // seconds a chime rings
    const double Pitch = 2637;      // a high E
    const double Loudness = 0.25;

    /// <summary>Plays the chimes at their offsets (seconds) and pans (-1 left … 1 right); silent
    /// where there is no sound device.</summary>
    public static void Play(IReadOnlyList<(double Seconds, double Pan)> chimes)
    {
        if (chimes.Count == 0) return;
        try
        {
            var player = new SoundPlayer(new MemoryStream(Wave(chimes)));
            player.Play();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException or System.ComponentModel.Win32Exception)
        {
            AppLog.Warn("The chimes couldn't play", ex);
        }
    }

    /// <summary>The chimes as a 16-bit stereo WAV file.</summary>
    static byte[] Wave(IReadOnlyList<(double Seconds, double Pan)> chimes)
    {
        var frames = (int)((chimes.Max(c => c.Seconds) + Ring) * Rate) + 1;
        var left = new double[frames];
        var right = new double[frames];
        foreach (var (seconds, pan) in chimes)
        {
            // Equal-power panning keeps a chime as loud in the middle as at the sides.
            var angle = (Math.Clamp(pan, -1, 1) + 1) * Math.PI / 4;
            var (toLeft, toRight) = (Math.Cos(angle), Math.Sin(angle));
            var start = (int)(Math.Max(0, seconds) * Rate);
            for (var i = 0; i < Ring * Rate && start + i < frames; i++)
            {
                var t = (double)i / Rate;
                var tone = (Math.Sin(2 * Math.PI * Pitch * t) + 0.4 * Math.Sin(2 * Math.PI * Pitch * 2.76 * t))
                    * Math.Exp(-t * 14) * Loudness;
                left[start + i] += tone * toLeft;
                right[start + i] += tone * toRight;
            }
        }
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + frames * 4);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)2);
        writer.Write(Rate);
        writer.Write(Rate * 4);
        writer.Write((short)4);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(frames * 4);
        for (var i = 0; i < frames; i++)
        {
            writer.Write((short)(Math.Clamp(left[i], -1, 1) * short.MaxValue));
            writer.Write((short)(Math.Clamp(right[i], -1, 1) * short.MaxValue));
        }
        writer.Flush();
        return stream.ToArray();
    }
}
