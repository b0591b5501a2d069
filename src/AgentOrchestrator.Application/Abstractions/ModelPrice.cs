namespace AgentOrchestrator.Application.Abstractions;

/// <summary>The rate one model charges.</summary>
/// <param name="InputPerMillionTokensUsd">What one million input tokens cost, in US dollars.</param>
/// <param name="OutputPerMillionTokensUsd">What one million output tokens cost, in US dollars.</param>
public sealed record ModelPrice(decimal InputPerMillionTokensUsd, decimal OutputPerMillionTokensUsd)
{
    /// <summary>
    /// Prices an exchange, or null when either count is missing. The absence stays visible rather
    /// than being priced as zero, which would understate both the exchange and anything summed from it.
    /// </summary>
    public decimal? EstimatedCostUsd(int? inputTokens, int? outputTokens) =>
        inputTokens is { } input && outputTokens is { } output
            ? input * InputPerMillionTokensUsd / 1_000_000m + output * OutputPerMillionTokensUsd / 1_000_000m
            : null;
}
