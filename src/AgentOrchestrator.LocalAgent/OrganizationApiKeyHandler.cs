/*
 * Puts the configured organization API key, trimmed of surrounding whitespace, into an X-Api-Key
 * header on every request sent through the Control Plane client.
 */
namespace AgentOrchestrator.LocalAgent;

using Microsoft.Extensions.Options;

/// <summary>Adds the organization API key to outgoing Control Plane requests.</summary>
public sealed class OrganizationApiKeyHandler : DelegatingHandler
{
    private readonly string _apiKey;

    public OrganizationApiKeyHandler(IOptions<LocalAgentOptions> options)
    {
        // A null options object or a null key throws here, so the handler can never send a request
        // without a key value.
        _apiKey = options?.Value.OrganizationApiKey?.Trim()
            ?? throw new ArgumentNullException(nameof(options));
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // TryAddWithoutValidation skips header format checks on the key.
        request.Headers.TryAddWithoutValidation("X-Api-Key", _apiKey);
        return base.SendAsync(request, cancellationToken);
    }
}
