namespace BravoTra.Diagnostics;

/// <summary>How "Send logs" ended.</summary>
public enum SendLogsOutcome
{
    /// <summary>The receiver took the report.</summary>
    Sent,

    /// <summary>The report couldn't be delivered.</summary>
    Failed,

    /// <summary>The person didn't send it.</summary>
    Canceled,
}
