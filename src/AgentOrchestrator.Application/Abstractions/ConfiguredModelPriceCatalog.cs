using Microsoft.Extensions.Options;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// <see cref="IModelPriceCatalog"/> backed by the configured <see cref="ModelPricingOptions"/>.
/// </summary>
public sealed class ConfiguredModelPriceCatalog : IModelPriceCatalog
{
    private readonly IOptions<ModelPricingOptions> _options;

    /// <summary>Initializes the catalog over the host's <see cref="IOptions{ModelPricingOptions}" /> snapshot.</summary>
    public ConfiguredModelPriceCatalog(IOptions<ModelPricingOptions> options)
    {
        _options = options;
    }

    /// <inheritdoc />
    public ModelPrice? TryGetPrice(string model)
    {
        // Blank model names are rejected before lookup, since a null key would make
        // Dictionary.TryGetValue throw; key matching follows the comparer
        // ModelPricingOptions.Models was built with.
        if (string.IsNullOrWhiteSpace(model) || !_options.Value.Models.TryGetValue(model, out ModelPrice? price))
        {
            return null;
        }

        return price;
    }
}
