using AgentOrchestrator.Domain.Agents;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Resolves a model identifier to a published provider price when one is configured.
/// <para>
/// Implementations are best-effort and offline-only: the catalog is static configuration supplied through
/// <see cref="ModelPricingOptions"/>; it does not call provider APIs and never blocks
/// execution when no price is configured.
/// </para>
/// </summary>
public interface IModelPriceCatalog
{
    /// <summary>
    /// Returns the configured <see cref="ModelPrice"/> for <paramref name="model"/>, or <c>null</c> when no price is configured.
    /// </summary>
    ModelPrice? TryGetPrice(string model);
}

/// <summary>
/// Estimated-cost helpers that operate on an <see cref="IModelPriceCatalog"/>.
/// </summary>
public static class ModelPriceCatalogExtensions
{
    /// <summary>
    /// Estimates the USD cost of a run when applicable.
    /// <para>
    /// Returns <c>null</c> when <paramref name="accessMode"/> is not <see cref="AgentAccessMode.Api"/> (subscription sessions
    /// are billed flat monthly), when <paramref name="catalog"/> is unavailable, when <paramref name="model"/> has no
    /// configured price, or when both token counts are unspecified.
    /// </para>
    /// </summary>
    public static decimal? EstimateCostUsd(
        this IModelPriceCatalog? catalog,
        AgentAccessMode accessMode,
        string model,
        int? inputTokens,
        int? outputTokens)
    {
        // Only API access is priced per token; any other access mode returns null without
        // consulting the catalog.
        if (accessMode != AgentAccessMode.Api)
        {
            return null;
        }

        // The receiver is nullable so callers without a registered catalog can still call this and
        // get null rather than a NullReferenceException.
        if (catalog is null)
        {
            return null;
        }

        // A model with no configured price short-circuits to null here; how missing token counts
        // are treated is left to ModelPrice.EstimatedCostUsd.
        return catalog.TryGetPrice(model)?.EstimatedCostUsd(inputTokens, outputTokens);
    }
}
