namespace BravoTra.Diagnostics;

/// <summary>
/// One report as it is saved, previewed and sent: what the program is, where it runs, what went
/// wrong, the recent log, and what the person added.
/// </summary>
public sealed class CrashReport
{
    /// <summary>The product the report is about.</summary>
    public string Product { get; set; } = "";

    /// <summary>The version that was running.</summary>
    public string Version { get; set; } = "";

    /// <summary>The user interface it ran on.</summary>
    public string Platform { get; set; } = "";

    /// <summary>A crash, a handled error, or a report the person sent on their own.</summary>
    public string Kind { get; set; } = "";

    /// <summary>When the report was made, with its offset from UTC.</summary>
    public string OccurredAt { get; set; } = "";

    /// <summary>The operating system and its architecture.</summary>
    public string Os { get; set; } = "";

    /// <summary>The .NET runtime.</summary>
    public string Runtime { get; set; } = "";

    /// <summary>The random id of this install, so reports from one machine can be told apart.</summary>
    public string InstallId { get; set; } = "";

    /// <summary>The full name of the error's type; empty when there was no error.</summary>
    public string ExceptionType { get; set; } = "";

    /// <summary>The error's message.</summary>
    public string Message { get; set; } = "";

    /// <summary>The error with its stack.</summary>
    public string Stack { get; set; } = "";

    /// <summary>The last lines of the log.</summary>
    public string Log { get; set; } = "";

    /// <summary>What the person wrote about what they were doing.</summary>
    public string? UserNote { get; set; }

    /// <summary>How the person may be reached, when they chose to say.</summary>
    public string? Contact { get; set; }
}
