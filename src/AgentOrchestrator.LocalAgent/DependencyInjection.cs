/*
 * Wires the Local Agent so its execution, event, reporting, resource and credential abstractions
 * reach the Control Plane over one named HTTP client instead of local storage. That client carries
 * the organization API key and node identity handlers, and takes its base address from validated
 * LocalAgent options. A singleton claimed-execution cache connects the claim service to the
 * credential resolver across scopes. The other two extension methods add release-channel checking
 * and auto-update as separate opt-in hosted services.
 */
namespace AgentOrchestrator.LocalAgent;

using AgentOrchestrator.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AgentOrchestrator.ExecutionPlane.Agents.Capabilities;
using AgentOrchestrator.LocalAgent.ReleaseChannel;

public static class DependencyInjection
{
    public static IServiceCollection AddLocalAgentControlPlane(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // A null configuration fails here, before any section is bound.
        ArgumentNullException.ThrowIfNull(configuration);
        // ValidateOnStart, together with the validator registered below, makes bad LocalAgent
        // settings stop the host at startup instead of failing on the first request.
        services.AddOptions<LocalAgentOptions>()
            .Bind(configuration.GetSection("LocalAgent"))
            .ValidateOnStart();
        services.AddSingleton<
            IValidateOptions<LocalAgentOptions>,
            LocalAgentOptionsValidator>();
        services.AddTransient<OrganizationApiKeyHandler>();
        services.AddTransient<NodeIdentityHandler>();
        // Message handlers run in registration order, so the API key handler sees each outgoing
        // request before the node identity handler does; the 30 second timeout covers each whole
        // call.
        services.AddHttpClient(ControlPlaneHttpClient.Name, client =>
            {
                client.Timeout = TimeSpan.FromSeconds(30);
            })
            .AddHttpMessageHandler<OrganizationApiKeyHandler>()
            .AddHttpMessageHandler<NodeIdentityHandler>()
            .ConfigureHttpClient((provider, client) =>
            {
                var options = provider.GetRequiredService<IOptions<LocalAgentOptions>>().Value;
                // The base address is read from options each time a client is created, so a
                // relative or malformed ControlPlaneBaseUrl throws here; relative paths such as
                // "/api/executions/claim" resolve against it.
                client.BaseAddress = new Uri(options.ControlPlaneBaseUrl, UriKind.Absolute);
            });
        services.AddControlPlaneHeaderClient();

        // A singleton, so payloads stored by the claim service in one scope stay readable by the
        // credential resolver in later scopes.
        services.AddSingleton<RemoteClaimedExecutionCache>();
        services.AddScoped<IExecutionClaimService, HttpExecutionClaimService>();
        services.AddScoped<IExecutionRepository, RemoteExecutionRepository>();
        services.AddScoped<IExecutionCoordinationCatalog, RemoteExecutionCoordinationCatalog>();
        services.AddScoped<IUnitOfWork, RemoteExecutionUnitOfWork>();
        services.AddScoped<IExecutionEventStore, HttpExecutionEventStore>();
        services.AddScoped<HttpResourceAllocationStore>();
        // Forwarding the interface to the concrete registration makes both resolve to the same
        // instance within a scope.
        services.AddScoped<IResourceAllocationStore>(provider =>
            provider.GetRequiredService<HttpResourceAllocationStore>());
        services.AddScoped<IResourceSelectionService, PreclaimedResourceSelectionService>();
        services.AddScoped<IResourceAllocator, PreclaimedResourceAllocator>();
        services.AddScoped<IExecutionReportingService, HttpExecutionReportingService>();
        // Built by hand to pass in a CatalogCredentialResolver over the scoped catalog; GetService
        // leaves the secret store null when none is registered.
        services.AddScoped<ICredentialResolver>(provider => new ControlPlaneCredentialResolver(
            provider.GetRequiredService<RemoteClaimedExecutionCache>(),
            provider.GetRequiredService<IHttpClientFactory>(),
            new CatalogCredentialResolver(
                provider.GetRequiredService<IExecutionCoordinationCatalog>(),
                provider.GetService<ISecretStore>()),
            provider.GetRequiredService<ILogger<ControlPlaneCredentialResolver>>()));

        // TryAdd keeps any earlier registration of the capabilities holder.
        services.TryAddSingleton<LatestNodeCapabilities>();
        // Unlike the other option sets here, these options have no start-up validation.
        services.AddOptions<CapabilityReportingOptions>()
            .Bind(configuration.GetSection("CapabilityReporting"));
        services.AddHostedService<NodeCapabilityReportingHostedService>();
        services.AddHostedService<ProviderComplianceDisclaimerHostedService>();

        services.AddOptions<LogRelayOptions>()
            .Bind(configuration.GetSection("LogRelay"))
            .ValidateOnStart();
        services.AddSingleton<
            IValidateOptions<LogRelayOptions>,
            LogRelayOptionsValidator>();
        // The buffer capacity is read once, when the singleton is first resolved, so later option
        // changes do not resize it.
        services.AddSingleton(provider => new LogRelayBuffer(
            provider.GetRequiredService<IOptions<LogRelayOptions>>().Value.Capacity));
        // Registering as an ILoggerProvider puts the relay into the logging pipeline, writing into
        // the singleton buffer above.
        services.AddSingleton<ILoggerProvider>(provider => new LogRelayLoggerProvider(
            provider.GetRequiredService<LogRelayBuffer>(),
            provider.GetRequiredService<IOptions<LogRelayOptions>>().Value));
        services.AddHostedService<LogRelayHostedService>();
        return services;
    }

    public static IServiceCollection AddLocalAgentReleaseChannel(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        services.AddOptions<ReleaseChannelOptions>()
            .Bind(configuration.GetSection("ReleaseChannel"))
            .ValidateOnStart();
        services.AddSingleton<
            IValidateOptions<ReleaseChannelOptions>,
            ReleaseChannelOptionsValidator>();
        // This client has no API key or node identity handlers and no base address; its five
        // minute timeout is longer than the Control Plane client's.
        services.AddHttpClient("release-artifacts", client =>
        {
            client.Timeout = TimeSpan.FromMinutes(5);
        });
        services.AddHostedService<ReleaseUpdateCheckHostedService>();
        return services;
    }

    public static IServiceCollection AddLocalAgentAutoUpdate(
        this IServiceCollection services)
    {
        // Needs no configuration and can be added on its own.
        services.AddHostedService<AutoUpdateHostedService>();
        return services;
    }
}
