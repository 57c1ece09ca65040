namespace SomedayDesk;

/// <summary>Which way an outlook leans from normal.</summary>
internal enum Lean { Above, Below, Near, EqualChances }

/// <summary>Which way an outlook leans, and how likely that is.</summary>
internal readonly record struct Odds(Lean Lean, int Chance);

/// <summary>One outlook period, with its temperature odds and its precipitation odds.</summary>
internal sealed record Outlook(string Period, Odds Temperature, Odds Precipitation);
