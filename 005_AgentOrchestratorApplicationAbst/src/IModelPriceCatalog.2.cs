namespace AgentOrchestrator.Application.Abstractions;

public interface IModelPriceCatalog
{
    /// <summary>Exact match first (configured or built-in), then longest configured dated-version prefix; null when unpriced.</summary>
    ModelPrice? TryGetPrice(string model);
}
