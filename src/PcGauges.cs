using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace SomedayDesk;

/// <summary>
/// What a PC card reads from Windows: the processor's load, the memory in use, the
/// network's speeds, the drives' free space and the battery. The processor and the
/// network are worked out between two readings, so they are kept from one to the next.
/// </summary>
internal static class PcGauges
{
    /// <summary>A drive: its name, the space free to the person, and its size, in bytes.</summary>
    public readonly record struct Drive(string Name, long Free, long Size);

    /// <summary>The power: on the mains or not, the battery's charge (null without one or when
    /// unknown), whether it charges, and the time left on the battery when Windows knows it.</summary>
    public readonly record struct Power(bool Plugged, int? Charge, bool Charging, TimeSpan? Left);

    /// <summary>Readings closer together than this give the last worked-out value again.</summary>
    static readonly TimeSpan Shortest = TimeSpan.FromMilliseconds(500);

    static (long Idle, long Busy, DateTime At)? lastTimes;
    static double lastLoad;
    static (long Received, long Sent, DateTime At)? lastBytes;
    static (double Down, double Up) lastSpeeds;

    /// <summary>How busy the processor was since the last reading, 0 to 1; null when Windows won't say.</summary>
    public static double? Processor()
    {
        if (!GetSystemTimes(out long idle, out long kernel, out long user)) return null;
        // Kernel time includes the idle time, so what was busy is kernel plus user less idle.
        var now = (Idle: idle, Busy: kernel + user - idle, At: DateTime.UtcNow);
        if (lastTimes is { } last)
        {
            if (now.At - last.At < Shortest) return lastLoad;
            long busy = now.Busy - last.Busy, total = busy + now.Idle - last.Idle;
            if (total > 0) lastLoad = Math.Clamp((double)busy / total, 0, 1);
            else return lastLoad;
        }
        // The first reading has nothing to compare with, so it gives the share since Windows started.
        else if (now.Busy + now.Idle > 0) lastLoad = (double)now.Busy / (now.Busy + now.Idle);
        lastTimes = now;
        return lastLoad;
    }

    /// <summary>The memory in use and all there is, in bytes; null when Windows won't say.</summary>
    public static (ulong Used, ulong Total)? Memory()
    {
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GlobalMemoryStatusEx(ref status)) return null;
        return (status.TotalPhysical - status.AvailablePhysical, status.TotalPhysical);
    }

    /// <summary>Bytes a second coming in and going out, over every network connection that is up,
    /// since the last reading.</summary>
    public static (double Down, double Up) Network()
    {
        long received = 0, sent = 0;
        foreach (var link in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (link.OperationalStatus != OperationalStatus.Up || link.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var statistics = link.GetIPStatistics();
            received += statistics.BytesReceived;
            sent += statistics.BytesSent;
        }
        var now = DateTime.UtcNow;
        if (lastBytes is { } last)
        {
            if (now - last.At < Shortest) return lastSpeeds;
            double seconds = (now - last.At).TotalSeconds;
            // A connection that went away makes the totals drop; that reads as nothing moving.
            lastSpeeds = (Math.Max(0, received - last.Received) / seconds, Math.Max(0, sent - last.Sent) / seconds);
        }
        lastBytes = (received, sent, now);
        return lastSpeeds;
    }

    /// <summary>The fixed drives that are ready, in the order Windows lists them.</summary>
    public static List<Drive> Drives() =>
        DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => new Drive(d.Name.TrimEnd('\\'), d.AvailableFreeSpace, d.TotalSize)).ToList();

    /// <summary>The power as Windows reports it; null when it won't say.</summary>
    public static Power? Battery()
    {
        if (!GetSystemPowerStatus(out var status)) return null;
        // 128 in the flags means no battery (255, unknown, has it too), 255 a charge Windows
        // doesn't know, and -1 seconds a time left it doesn't know.
        bool none = (status.BatteryFlag & 128) != 0;
        return new Power(status.LineStatus == 1,
            none || status.BatteryLifePercent == 255 ? null : status.BatteryLifePercent,
            !none && (status.BatteryFlag & 8) != 0,
            status.BatteryLifeTime < 0 ? null : TimeSpan.FromSeconds(status.BatteryLifeTime));
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PowerStatus
    {
        public byte LineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetSystemPowerStatus(out PowerStatus status);
}
