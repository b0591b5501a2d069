using AgentOrchestrator.Application;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.ExecutionPlane.Agents;
using AgentOrchestrator.ExecutionPlane.Agents.Capabilities;
using AgentOrchestrator.ExecutionPlane.Agents.ClaudeApi;
using AgentOrchestrator.ExecutionPlane.Agents.ClaudeCode;
using AgentOrchestrator.ExecutionPlane.Agents.Codex;
using AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;
using AgentOrchestrator.ExecutionPlane.Agents.CursorCli;
using AgentOrchestrator.ExecutionPlane.Agents.OpenAiApi;
using AgentOrchestrator.ExecutionPlane.Coordination;
using AgentOrchestrator.ExecutionPlane.Environments;
using AgentOrchestrator.ExecutionPlane.Git;
using AgentOrchestrator.ExecutionPlane.Processes;
using AgentOrchestrator.ExecutionPlane.Scheduling;
using AgentOrchestrator.ExecutionPlane.Workspaces;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.ExecutionPlane;

/// <summary>
/// Registers the Execution Plane services: the local execution environment; the process, git and
/// workspace abstractions; the agent resolver and context factory; and the coordinator behind
/// <see cref="IExecutionCoordinator"/>.
/// </summary>
public static class DependencyInjection
{
    public const string WorkspaceConfigurationSection = "Workspace";

    /// <summary>
    /// Registers the Execution Plane. <paramref name="configuration"/> is optional — when
    /// supplied, its <c>Workspace</c> section is bound onto <see cref="LocalWorkspaceOptions"/>;
    /// without it the options keep their defaults.
    /// </summary>
    public static IServiceCollection AddExecutionPlane(
        this IServiceCollection services,
        IConfiguration? configuration = null)
    {
        services.AddSingleton<IExecutionEnvironment, LocalExecutionEnvironment>();
        services.AddSingleton<IProcessExecutor, LocalProcessExecutor>();
        services.AddSingleton<IGitClient, CliGitClient>();
        // The factory runs on first resolution, so the Workspace section is read then; with no
        // configuration every option keeps its default.
        services.AddSingleton(_ =>
        {
            var options = new LocalWorkspaceOptions();
            configuration?.GetSection(WorkspaceConfigurationSection).Bind(options);
            return options;
        });
        services.AddSingleton<IWorkspaceManager, LocalWorkspaceManager>();
        // TryAdd keeps an event store the host registered before, such as the Local Agent's HTTP store.
        services.TryAddSingleton<IExecutionEventStore, NullExecutionEventStore>();
        services.AddSingleton<IAgentResolver, AgentResolver>();
        services.AddSingleton<AgentExecutionContextFactory>();
        // Scoped, unlike the singletons around it, so each scope gets its own coordinator;
        // resolving it from the root provider yields one shared for the process.
        services.AddScoped<IExecutionCoordinator, ExecutionCoordinator>();
        return services;
    }

    /// <summary>
    /// Registers the built-in agent adapters, each with its options: Claude Code CLI, Codex CLI,
    /// Cursor CLI, GitHub Copilot CLI, the Anthropic-compatible API adapter and the
    /// OpenAI-compatible API adapter, plus a shared <see cref="System.Net.Http.HttpClient"/>.
    /// </summary>
    public static IServiceCollection AddBuiltInAgentAdapters(this IServiceCollection services)
    {
        services.AddSingleton<ClaudeCodeOptions>();
        services.AddSingleton<IAgent, ClaudeCodeAgent>();
        services.AddSingleton<CodexOptions>();
        services.AddSingleton<IAgent, CodexAgent>();
        services.AddSingleton<CursorCliOptions>();
        services.AddSingleton<IAgent, CursorCliAgent>();
        services.AddSingleton<CopilotCliOptions>();
        services.AddSingleton<IAgent, CopilotCliAgent>();
        services.AddSingleton<ClaudeApiOptions>();
        // One instance is built at registration and handed out for the container's lifetime, so
        // every consumer that resolves HttpClient shares its handlers and default settings.
        services.AddSingleton(new System.Net.Http.HttpClient());
        services.AddSingleton<IAgent, ClaudeApiAgent>();
        services.AddSingleton<OpenAiApiOptions>();
        services.AddSingleton<IAgent, OpenAiApiAgent>();
        return services;
    }

    /// <summary>
    /// Registers the repository URL reachability probe: <see cref="CliRepositoryUrlProbe"/>
    /// unless the optional <c>RepositoryUrlProbe:Enabled</c> setting is <c>false</c>, in which
    /// case the null probe is registered. Registered independently of
    /// <see cref="AddExecutionPlane"/> so a host can depend on <see cref="IRepositoryUrlProbe"/>
    /// alone.
    /// </summary>
    public static IServiceCollection AddRepositoryUrlProbe(
        this IServiceCollection services,
        IConfiguration? configuration = null)
    {
        // Only the literal "false", in any casing, selects the null probe; a missing section, a
        // missing key or any other value such as "0" or "no" keeps the CLI probe.
        var enabled = configuration?.GetSection("RepositoryUrlProbe")["Enabled"];
        if (enabled is null || !string.Equals(enabled, "false", StringComparison.OrdinalIgnoreCase))
        {
            services.AddSingleton<IRepositoryUrlProbe, CliRepositoryUrlProbe>();
        }
        else
        {
            services.AddSingleton<IRepositoryUrlProbe, NullRepositoryUrlProbe>();
        }
        return services;
    }

    /// <summary>
    /// Registers the agent capability detection service: one <see cref="IAgentCapabilityProbe"/>
    /// per CLI provider, an <see cref="IAgentCapabilityDetector"/> that consults them, the
    /// <see cref="LatestNodeCapabilities"/> singleton (only if not already registered) and the
    /// <see cref="AgentCapabilityDetectionHostedService"/> background service. Its options are
    /// bound from the optional <paramref name="configuration"/>'s <c>CapabilityDetection</c>
    /// section.
    /// </summary>
    public static IServiceCollection AddAgentCapabilityDetection(
        this IServiceCollection services,
        IConfiguration? configuration = null)
    {
        // Bound only when configuration is given; otherwise the options hold the defaults of
        // CapabilityDetectionOptions.
        var detectionOptions = services.AddOptions<CapabilityDetectionOptions>();
        if (configuration is not null)
        {
            detectionOptions.Bind(configuration.GetSection("CapabilityDetection"));
        }

        // Each AddSingleton appends rather than replaces, so a consumer of IEnumerable of
        // IAgentCapabilityProbe receives all four in this order.
        services.AddSingleton<IAgentCapabilityProbe, ClaudeCodeCapabilityProbe>();
        services.AddSingleton<IAgentCapabilityProbe, CodexCapabilityProbe>();
        services.AddSingleton<IAgentCapabilityProbe, CursorCliCapabilityProbe>();
        services.AddSingleton<IAgentCapabilityProbe, CopilotCliCapabilityProbe>();
        services.AddSingleton<IAgentCapabilityDetector, AgentCapabilityDetector>();
        // TryAdd leaves an earlier registration of LatestNodeCapabilities in place, so a host that
        // registered its own keeps that instance.
        services.TryAddSingleton<LatestNodeCapabilities>();
        services.AddHostedService<AgentCapabilityDetectionHostedService>();
        return services;
    }

    /// <summary>
    /// Registers the execution scheduler: the singleton
    /// <see cref="ExecutionSchedulerHostedService"/>, registered as both an
    /// <see cref="IHostedService"/> (start/stop) and resolvable as the
    /// <see cref="IExecutionIdleSignal"/>. Its options are bound from the optional
    /// <c>ExecutionScheduler</c> section.
    /// </summary>
    public static IServiceCollection AddExecutionScheduler(
        this IServiceCollection services,
        IConfiguration? configuration = null)
    {
        Application.DependencyInjection.BindIfConfigured(
            services.AddOptions<ExecutionSchedulerOptions>(), configuration, "ExecutionScheduler");

        // The concrete singleton is the single instance; both registrations below forward to it,
        // so the idle signal and the hosted service are the same object and share state.
        services.AddSingleton<ExecutionSchedulerHostedService>();
        services.AddSingleton<IExecutionIdleSignal>(provider =>
            provider.GetRequiredService<ExecutionSchedulerHostedService>());
        // A factory that forwards to the singleton; registering the type directly as a hosted
        // service would build a second, separate instance.
        services.AddHostedService(provider =>
            provider.GetRequiredService<ExecutionSchedulerHostedService>());
        return services;
    }
}
