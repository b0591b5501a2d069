/*
 * Registers the application layer's services and options in a dependency-injection container, with
 * most persistence and integration ports defaulting to Null implementations that a host replaces
 * by registering its own afterwards. AddApplication is the main entry point, and the other public
 * extensions add optional in-memory or file-backed implementations. Options are bound through
 * BindIfConfigured, which skips binding when no IConfiguration is passed, so those options keep
 * their defaults. Provider-compliance settings are checked key by key before binding, so a
 * misspelled key throws during AddApplication itself rather than at first use.
 */
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Application.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.Application;

public static class DependencyInjection
{
    /// <summary>
    /// Registers the layer with Null stores. The host registers its own stores after this call, and
    /// must supply <see cref="IUnitOfWork"/>, <see cref="IInteractionAlertService"/> and an
    /// <see cref="IResourceAllocationStore"/> (for example <see cref="AddInMemoryResourceAllocationStore"/>).
    /// </summary>
    public static IServiceCollection AddApplication(
        this IServiceCollection services,
        IConfiguration? configuration = null)
    {
        services.AddSingleton<ICallerContext>(AnonymousCallerContext.Instance);
        // These use AddScoped rather than TryAdd, and the container resolves the last registration
        // of a service. A host store registered before AddApplication would therefore be shadowed
        // by the Null one, which is why host registrations must come after this call.
        services.AddScoped<IExecutionRepository, NullExecutionRepository>();
        services.AddScoped<IExecutionQuotaService, NullExecutionQuotaService>();
        services.AddScoped<IPaymentComplianceService, PaymentComplianceService>();
        services.AddScoped<IExecutionCoordinationCatalog, NullExecutionCoordinationCatalog>();
        services.AddScoped<IAgentResourceManagementStore, NullAgentResourceManagementStore>();
        services.AddScoped<IProjectRepositoryManagementStore, NullProjectRepositoryManagementStore>();
        services.AddScoped<IOrganizationAuthorizationStore, NullOrganizationAuthorizationStore>();
        services.AddScoped<IOrganizationMembershipService, NullOrganizationMembershipService>();
        services.AddScoped<IUserProvisioningService, NullUserProvisioningService>();
        services.AddScoped<IEmailSender, NullEmailSender>();
        services.AddScoped<IPlatformRootService, NullPlatformRootService>();
        services.AddScoped<IOwnerInvitationClient, NullOwnerInvitationClient>();
        BindIfConfigured(services.AddOptions<RootUserOptions>(), configuration, RootUserOptions.SectionName);
        services.AddScoped<IOrganizationInvitationService, NullOrganizationInvitationService>();
        services.AddScoped<ITaskManagementStore, NullTaskManagementStore>();
        services.AddScoped<IWorkflowStore, NullWorkflowStore>();
        services.AddScoped<ITaskTemplateStore, NullTaskTemplateStore>();
        services.AddScoped<IWorkflowRunStore, NullWorkflowRunStore>();
        services.AddScoped<IWorkflowAdvancerService, NullWorkflowAdvancerService>();
        services.AddScoped<IWorkflowRunCancellationService, NullWorkflowRunCancellationService>();
        services.AddScoped<ITaskTemplateApplicationService, TaskTemplateApplicationService>();
        services.AddScoped<IWorkflowRunApplicationService, WorkflowRunApplicationService>();
        services.AddScoped<IWorkflowAuthoringApplicationService, WorkflowAuthoringApplicationService>();
        services.AddScoped<IExecutionCancellationService, ExecutionCancellationService>();
        // TryAddScoped is the only conditional registration here. It adds the Null event store
        // only when no IExecutionEventStore is registered yet, so a host event store wins whether
        // it is registered before or after this call.
        services.TryAddScoped<IExecutionEventStore, NullExecutionEventStore>();
        services.AddScoped<ICredentialResolver, CatalogCredentialResolver>();
        services.AddScoped<IAgentResourceAvailabilityProvider, CatalogAgentResourceAvailabilityProvider>();
        services.AddScoped<ClaimingNodeContext>();
        services.AddScoped<SelectionWorkContext>();
        // This call can throw, so an unrecognized ProviderCompliance key makes AddApplication fail
        // outright.
        AddProviderComplianceOptions(services, configuration);
        services.AddScoped<ExecutionRateLimitContext>();
        services.AddScoped<ExecutionUsageContext>();
        services.AddScoped<ExecutionProviderSessionContext>();

        BindIfConfigured(services.AddOptions<ModelPricingOptions>(), configuration, ModelPricingOptions.SectionName);
        services.AddSingleton<IModelPriceCatalog, ConfiguredModelPriceCatalog>();

        // The section path is written out here, so lease settings must sit under a Lease key
        // nested inside a ResourceAllocation parent in configuration.
        BindIfConfigured(
            services.AddOptions<ResourceAllocationLeaseOptions>(),
            configuration,
            "ResourceAllocation:Lease");
        services.AddScoped<IResourceAllocator, InMemoryResourceAllocator>();
        services.AddScoped<IAgentResourceCandidateProvider, CatalogAgentResourceCandidateProvider>();
        BindIfConfigured(
            services.AddOptions<RoutingPolicyOptions>(),
            configuration,
            RoutingPolicyOptions.SectionName);
        // Both policies are singletons, so one instance serves every scope and every concurrent
        // caller, unlike the scoped services around them.
        services.AddSingleton<IResourceRoutingPolicy, AccessModeWeightedRoutingPolicy>();
        services.AddSingleton<IAgentSelectionPolicy, EligibleAgentFirstSelectionPolicy>();
        services.AddScoped<IResourceSelectionService, ResourceSelectionService>();
        services.AddScoped<IResourceAllocationRecoveryService, ResourceAllocationRecoveryService>();

        BindIfConfigured(services.AddOptions<ExecutionTimeoutOptions>(), configuration, "ExecutionTimeout");
        BindIfConfigured(services.AddOptions<RetryPolicyOptions>(), configuration, RetryPolicyOptions.SectionName);

        return services;
    }

    public static IServiceCollection AddInMemoryResourceAllocationStore(this IServiceCollection services)
    {
        // The concrete type is the singleton, and the interface resolves through it, so code
        // asking for InMemoryResourceAllocationStore and code asking for IResourceAllocationStore
        // share one instance. A plain AddSingleton<IResourceAllocationStore,
        // InMemoryResourceAllocationStore> would create a second, independent store.
        services.AddSingleton<InMemoryResourceAllocationStore>();
        services.AddSingleton<IResourceAllocationStore>(sp => sp.GetRequiredService<InMemoryResourceAllocationStore>());
        return services;
    }

    public static IServiceCollection AddFileBackedSecretStore(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Only an explicitly configured SecretStore:File:Path registers the
        // file-backed store; otherwise no ISecretStore is registered here.
        if (string.IsNullOrWhiteSpace(configuration["SecretStore:File:Path"]))
        {
            return services;
        }

        // The whole SecretStore:File section is bound, not just the Path key, so sibling keys
        // under it can also populate FileSecretStoreOptions.
        BindIfConfigured(
            services.AddOptions<FileSecretStoreOptions>(),
            configuration,
            "SecretStore:File");
        services.AddSingleton<ISecretStore, FileBackedSecretStore>();
        return services;
    }

    public static IServiceCollection AddInMemoryAgentResourceAvailabilityProvider(this IServiceCollection services)
    {
        // This follows the same forwarding pattern as the allocation store. AddApplication already
        // registers a scoped CatalogAgentResourceAvailabilityProvider for this interface, so
        // calling this afterwards makes the in-memory singleton the injected one. Enumerating
        // every IAgentResourceAvailabilityProvider still yields both.
        services.AddSingleton<InMemoryAgentResourceAvailabilityProvider>();
        services.AddSingleton<IAgentResourceAvailabilityProvider>(
            sp => sp.GetRequiredService<InMemoryAgentResourceAvailabilityProvider>());
        return services;
    }

    public static void BindIfConfigured<TOptions>(
        OptionsBuilder<TOptions> optionsBuilder,
        IConfiguration? configuration,
        string sectionName)
        where TOptions : class
    {
        // With null configuration the options stay unbound and resolve to their property defaults.
        // If configuration is present but the named section is absent, binding an empty section
        // also leaves the defaults in place.
        if (configuration is not null)
        {
            optionsBuilder.Bind(configuration.GetSection(sectionName));
        }
    }

    private static void AddProviderComplianceOptions(IServiceCollection services, IConfiguration? configuration)
    {
        // AddOptions runs before the null check, so IOptions<ProviderComplianceOptions> still
        // resolves, with defaults, when no configuration is given.
        var optionsBuilder = services.AddOptions<ProviderComplianceOptions>();
        if (configuration is null)
        {
            return;
        }

        var section = configuration.GetSection("ProviderCompliance");

        // A typo'd provider key (e.g. "ProviderCompliance:Codx") would otherwise
        // be silently dropped by options binding. Refuse to start instead.
        foreach (var providerSection in section.GetChildren())
        {
            // Keys are compared case-insensitively, in line with configuration's own key lookup.
            // So "codex" and "CODEX" are accepted, while "Codx" throws.
            if (!providerSection.Key.Equals("Codex", StringComparison.OrdinalIgnoreCase)
                && !providerSection.Key.Equals("CursorIndividual", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"'ProviderCompliance:{providerSection.Key}' is not a recognized provider " +
                    "override. Only 'Codex' and 'CursorIndividual' exist (ADR-066 §5) — claude-code has no " +
                    "override anywhere by design, and an unrecognized key is refused at startup rather than " +
                    "silently ignored.");
            }

            // Each accepted provider may contain only Override. For example,
            // ProviderCompliance:Codex:Override passes, while ProviderCompliance:Codex:Overide
            // throws before anything is bound.
            foreach (var setting in providerSection.GetChildren())
            {
                if (!setting.Key.Equals("Override", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"'ProviderCompliance:{providerSection.Key}:{setting.Key}' is not a " +
                        "recognized setting — the only one is 'Override' (ADR-066 §5). Refused at startup so a typo " +
                        "cannot leave an operator believing they attested to a risk while the restriction quietly " +
                        "stayed in force.");
                }
            }
        }

        // Binding runs only after every child key has passed, so a rejected section never reaches
        // the options.
        optionsBuilder.Bind(section);
    }
}
