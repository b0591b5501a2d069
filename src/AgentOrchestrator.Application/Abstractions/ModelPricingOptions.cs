namespace AgentOrchestrator.Application.Abstractions;

/// <summary>Configuration root for the model pricing table.</summary>
public sealed class ModelPricingOptions
{
    /// <summary>The configuration section these options bind from.</summary>
    public const string SectionName = "ModelPricing";

    /// <summary>
    /// Gets or sets a pricing entry per model id. Matched case-insensitively.
    /// </summary>
    public Dictionary<string, ModelPrice> Models { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
