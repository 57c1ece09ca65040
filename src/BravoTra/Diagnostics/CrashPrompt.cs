namespace BravoTra.Diagnostics;

/// <summary>Why the report dialog is shown.</summary>
public enum CrashPromptMode
{
    /// <summary>The program has just crashed; the report waits to be sent.</summary>
    Crash,

    /// <summary>The program has just crashed and the report already went out on its own.</summary>
    CrashAlreadySent,

    /// <summary>A report from an earlier run wasn't sent.</summary>
    Pending,

    /// <summary>The person asked to send the log.</summary>
    LogsReport,
}

/// <summary>What the dialog shows: why, for which program, the exact text, and whether reports go out on their own.</summary>
public sealed record CrashPrompt(CrashPromptMode Mode, string AppName, string Preview, bool AutoSendOn);

/// <summary>What the person chose in the dialog.</summary>
public sealed class CrashAnswer
{
    /// <summary>Send this report.</summary>
    public bool Send { get; set; }

    /// <summary>Send every later report without asking.</summary>
    public bool AlwaysSend { get; set; }

    /// <summary>What the person was doing, in their words.</summary>
    public string? Note { get; set; }

    /// <summary>How the person may be reached.</summary>
    public string? Contact { get; set; }
}
