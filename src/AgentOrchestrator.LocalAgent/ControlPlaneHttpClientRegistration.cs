using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// The Control Plane client for calls that add headers of their own to each request, registered
/// with the same base address, timeout and API key and node identity handlers as the
/// <see cref="ControlPlaneHttpClient.Name"/> client.
/// </summary>
internal static class ControlPlaneHttpClientRegistration
{
    internal const string HeaderClientName = "control-plane-headers";

    internal static IHttpClientBuilder AddControlPlaneHeaderClient(this IServiceCollection services)
        => services.AddHttpClient(HeaderClientName, client => client.Timeout = TimeSpan.FromSeconds(30))
            .AddHttpMessageHandler<OrganizationApiKeyHandler>()
            .AddHttpMessageHandler<NodeIdentityHandler>()
            .ConfigureHttpClient((provider, client) => client.BaseAddress = new Uri(
                provider.GetRequiredService<IOptions<LocalAgentOptions>>().Value.ControlPlaneBaseUrl!, UriKind.Absolute));
}
