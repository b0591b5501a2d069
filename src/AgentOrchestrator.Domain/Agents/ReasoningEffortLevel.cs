namespace AgentOrchestrator.Domain.Agents;

/// <summary>
/// ADR-048: the reasoning-effort knob named for humans — <i>how hard should the model think</i>,
/// one of a small declared set. These four are the levels OpenAI specified (minimal / low /
/// medium / high; ADR-012); not every provider supports all four, so the provider executor
/// drops a value its provider never declared.
///
/// This is a <i>selection</i>, not a passthrough: a raw provider-native string blob was rejected
/// (it is an escape hatch past every invariant; it would give every provider a new way to
/// silently do something else).
/// </summary>
public static class ReasoningEffortLevel
{
    /// <summary>
    /// Values are lower-case, and Normalize returns these exact instances, so stored values are
    /// always one of these four spellings.
    /// </summary>
    public const string Minimal = "minimal";
    public const string Low = "low";
    public const string Medium = "medium";
    public const string High = "high";

    public static readonly IReadOnlyList<string> All = [Minimal, Low, Medium, High];

    /// <summary>
    /// Convention for .NET predicates (ADR-048 §5): <c>IsRecognized</c>, never <c>Is</c>.
    /// With a <c>using static … ReasoningEffortLevel</c>, a bare <c>Is(x)</c> is
    /// indistinguishable from <c>x is …</c> pattern matching at the call site and fails with an
    /// opaque wrong-argument-count diagnostic rather than a one-line definition clash.
    /// </summary>
    public static bool IsRecognized(string? value) => Normalize(value) is not null;

    /// <summary>
    /// Trim and lower-case; <c>null</c> for anything unrecognized. Null deliberately collapses two
    /// different cases — "never set" and "set to something this build does not know" — because both
    /// mean the same thing operationally: send nothing, and let the provider decide.
    /// </summary>
    public static string? Normalize(string? value)
    {
        // For example, " HIGH " becomes "high", while "  " and "extreme" both become null.
        var normalized = value?.Trim();
        if (string.IsNullOrEmpty(normalized)) return null;
        foreach (var candidate in All)
        {
            // The comparison ignores case, so mixed-case input still maps to the canonical
            // lower-case constant.
            if (string.Equals(candidate, normalized, StringComparison.OrdinalIgnoreCase))
                return candidate;
        }

        return null;
    }
}
