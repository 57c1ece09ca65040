namespace SomedayDesk;

/// <summary>The strengths the deck proposes, each with a line that can carry one of the user's goals.</summary>
internal static class Strengths
{
    /// <param name="WithGoal">the line the seat speaks, with the goal's grammar as the template's own — takes {0}, the goal quoted</param>
    /// <param name="Plain">the same thought without a goal, used when there is none</param>
    public readonly record struct Strength(string Name, string WithGoal, string Plain);

    /// <summary>What a strength is holding on one turn: the strength, the line that comes with it,
    /// and the goal woven into that line. <paramref name="Goal"/> is null when there was no goal.</summary>
    public readonly record struct Pick(Strength Strength, string Line, string? Goal);

    /// <summary>Past this a goal is cut short and ends in an ellipsis.</summary>
    private const int LongestGoal = 48;

    /// <summary>
    /// Strengths must be non-empty and turn non-negative, or the modulo divides by zero or indexes
    /// below zero.
    /// </summary>
    public static Pick For(Strength[] strengths, int turn, IReadOnlyList<string>? goals)
    {
        // Placed on turn.
        var strength = strengths[turn % strengths.Length];

        // Null or all-blank goals fall back to the plain line.
        var given = (goals ?? Array.Empty<string>()).Select(g => g.Trim()).Where(g => g.Length > 0).ToArray();
        if (given.Length == 0) return new Pick(strength, strength.Plain, null);

        // Each full round through the strengths moves on to the next goal.
        string text = given[(turn / strengths.Length) % given.Length].TrimEnd('.', '!', ' ');

        // A goal longer than 48 characters keeps 47, drops trailing spaces and gains an ellipsis,
        // so it never exceeds 48; a 60-character goal becomes 47 characters plus "…".
        if (text.Length > LongestGoal) text = text[..(LongestGoal - 1)].TrimEnd() + "…";

        string g = "“" + text + "”";
        string line = string.Format(strength.WithGoal, g);
        int at = line.StartsWith('“') ? 1 : 0; // a goal may lead a sentence with a lower-case word, past its quote mark
        char head = char.ToUpperInvariant(line[at]);
        // The pick carries the goal unquoted.
        return new Pick(strength, line[..at] + head + line[(at + 1)..], text);
    }
}
