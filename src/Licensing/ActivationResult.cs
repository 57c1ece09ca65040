namespace SomedayDesk.Licensing;

/// <summary>One activation attempt's outcome, and the message to show for it.</summary>
public readonly record struct ActivationResult(bool Ok, string Message);
