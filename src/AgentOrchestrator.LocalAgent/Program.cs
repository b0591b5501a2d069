using AgentOrchestrator.Application;
using AgentOrchestrator.Application.Observability;
using AgentOrchestrator.ExecutionPlane;
using AgentOrchestrator.ExecutionPlane.Agents.ClaudeApi;
using AgentOrchestrator.ExecutionPlane.Agents.ClaudeCode;
using AgentOrchestrator.ExecutionPlane.Agents.Codex;
using AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;
using AgentOrchestrator.ExecutionPlane.Agents.CursorCli;
using AgentOrchestrator.ExecutionPlane.Agents.OpenAiApi;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Resolves credentials for API-mode claimed executions from the Control Plane.
/// A 403/409 refusal means this agent no longer holds the execution's lease and
/// becomes a Conflict; an unreachable Control Plane or an unusable payload falls
/// back to the locally configured resolver.
/// </summary>
internal sealed partial class ControlPlaneCredentialResolver : AgentOrchestrator.Application.Abstractions.ICredentialResolver
{
    /// <summary>
    /// Holds the executions this agent has claimed, keyed by resource, with their lease and
    /// attempt.
    /// </summary>
    private readonly RemoteClaimedExecutionCache _cache;
    private readonly IHttpClientFactory _clients;
    private readonly AgentOrchestrator.Application.Abstractions.ICredentialResolver _local;
    private readonly ILogger<ControlPlaneCredentialResolver> _logger;

    public ControlPlaneCredentialResolver(RemoteClaimedExecutionCache cache, IHttpClientFactory clients,
        AgentOrchestrator.Application.Abstractions.ICredentialResolver local, ILogger<ControlPlaneCredentialResolver> logger)
        => (_cache, _clients, _local, _logger) = (cache, clients, local, logger);

    public async Task<AgentOrchestrator.Domain.Common.Result<AgentOrchestrator.Application.Abstractions.CredentialMaterial>> ResolveAsync(Guid agentResourceId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Resources that are not claimed, or that are not in API mode, never contact the Control
        // Plane and use the local resolver directly.
        if (!_cache.TryGetByResource(agentResourceId, out var claimed)
            || claimed.Resource.AccessMode != AgentOrchestrator.Domain.Agents.AgentAccessMode.Api)
            return await _local.ResolveAsync(agentResourceId, cancellationToken).ConfigureAwait(false);

        var fetch = await TryFetchAsync(claimed, cancellationToken).ConfigureAwait(false);
        // A central credential takes priority over any locally stored key.
        if (fetch.Material is { } material)
            return AgentOrchestrator.Domain.Common.Result.Success(material);
        // A refused lease is a hard failure, so an agent that has lost the lease cannot go on with
        // a local key.
        if (fetch.OwnershipRefused)
            return AgentOrchestrator.Domain.Common.Result.Failure<AgentOrchestrator.Application.Abstractions.CredentialMaterial>(
                AgentOrchestrator.Domain.Common.DomainError.Conflict("This agent no longer holds the lease for this execution."));
        return await _local.ResolveAsync(agentResourceId, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CentralFetch> TryFetchAsync(RemoteClaimedExecution claimed, CancellationToken cancellationToken)
    {
        try
        {
            using var client = _clients.CreateClient(ControlPlaneHttpClientRegistration.HeaderClientName);
            using var request = new HttpRequestMessage(HttpMethod.Put,
                $"/api/executions/{claimed.ExecutionId:D}/credential-reference") { Content = ControlPlaneJson.Content(new
                {
                    executionId = claimed.ExecutionId, accessMode = claimed.Resource.AccessMode,
                    credentialReference = claimed.Resource.CredentialReferenceId
                })};
            // The lease id and attempt headers let the Control Plane check that this agent still
            // owns this attempt of the execution.
            request.Headers.Add(ControlPlaneHeaders.ExecutionLeaseId, claimed.LeaseId.ToString());
            request.Headers.Add(ControlPlaneHeaders.ExecutionAttempt, claimed.Attempt.ToString(System.Globalization.CultureInfo.InvariantCulture));
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Only 403 and 409 count as ownership refusal; every other non-success status falls
            // back to local.
            if (response.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Conflict)
            {
                LogCentralRefused(_logger, (int)response.StatusCode, claimed.ExecutionId);
                return new CentralFetch(null, true);
            }
            if (response is not { IsSuccessStatusCode: true })
            { LogCentralUnreachable(_logger, new HttpRequestException("bad status")); return new CentralFetch(null, false); }
            var body = await ControlPlaneHttp.ReadSuccessEnvelopeJsonAsync<AgentOrchestrator.Contracts.Executions.ExecutionCredentialResponse>(
                response, nameof(AgentOrchestrator.Contracts.Executions.ExecutionCredentialResponse), cancellationToken).ConfigureAwait(false);
            // The payload must name a known credential kind and carry at least one environment
            // variable (the agent's key); anything else is treated like an unreachable Control Plane.
            if (body is not { EnvironmentVariables.Count: > 0 } || !Enum.TryParse<AgentOrchestrator.Application.Abstractions.CredentialKind>(body.Kind, out var kind) || !Enum.IsDefined(kind))
            { LogCentralMalformed(_logger, claimed.ExecutionId); return new CentralFetch(null, false); }
            return new CentralFetch(AgentOrchestrator.Application.Abstractions.CredentialMaterial.FromEnvironmentOverrides(kind, body.EnvironmentVariables), false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && ex is HttpRequestException or TimeoutException or ControlPlaneException or TaskCanceledException or OperationCanceledException or IOException or InvalidOperationException or System.Text.Json.JsonException or ArgumentException or FormatException or KeyNotFoundException)
        { LogCentralUnreachable(_logger, ex); return new CentralFetch(null, false); }
    }

    /// <summary>
    /// Material set means success; OwnershipRefused set means fail with Conflict; neither set means
    /// fall back to local.
    /// </summary>
    private readonly record struct CentralFetch(AgentOrchestrator.Application.Abstractions.CredentialMaterial? Material, bool OwnershipRefused);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Control Plane refused the credential for execution {ExecutionId} with status {StatusCode}. 403/409 mean this agent does not hold the lease and the execution fails; anything else falls back to a locally stored key.")]
    private static partial void LogCentralRefused(ILogger logger, int statusCode, Guid executionId);
    [LoggerMessage(Level = LogLevel.Warning, Message = "Control Plane returned an unusable credential payload for execution {ExecutionId}; falling back to local.")]
    private static partial void LogCentralMalformed(ILogger logger, Guid executionId);
    [LoggerMessage(Level = LogLevel.Warning, Message = "Control Plane could not be reached for a credential; falling back to local.")]
    private static partial void LogCentralUnreachable(ILogger logger, Exception exception);
}

/// <summary>
/// <c>ao-local-agent</c>: with a verb, runs that command and exits with its code; with none (or
/// only <c>--Section:Key=value</c> settings) runs the agent host until it is stopped.
/// </summary>
public static class Program
{
    public static Task<int> Main(string[] args)
        => RunAsync(args, Console.Out, Console.Error, Console.IsInputRedirected ? Console.In : null);

    /// <param name="pipedInput">Standard input when it is not a terminal: <c>setup</c> then reads the key from it, and <c>update</c> does not prompt.</param>
    internal static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, TextReader? pipedInput)
    {
        var verb = args.Length > 0 && !args[0].StartsWith('-') ? args[0] : null;
        string[] rest = [.. args.Skip(1)];
        try
        {
            return verb switch
            {
                null => await RunHostAsync(args, error).ConfigureAwait(false),
                "setup" => SetupCommand.Run(rest, output, error, pipedInput),
                "configure" => await ConfigureCommand.RunAsync(
                    Bind<LocalAgentOptions>(LocalAgentOptions.SectionName, rest), output, error).ConfigureAwait(false),
                "session" => SessionCommand.Run(rest, output, error),
                "service" => ServiceCommand.Run(rest, output, error),
                "update" => await RunUpdateAsync(rest, output, error, pipedInput).ConfigureAwait(false),
                _ => Usage(verb, error),
            };
        }
        catch (OptionsValidationException exception)
        {
            return Refused(exception.Failures, error);
        }
        catch (AggregateException exception) when (exception.InnerExceptions.All(x => x is OptionsValidationException))
        {
            // Several option sections failed at host start.
            return Refused(exception.InnerExceptions.Cast<OptionsValidationException>().SelectMany(x => x.Failures), error);
        }
        catch (InvalidOperationException exception)
        {
            // Settings that cannot be bound, or that a registration or the release channel refuses.
            error.WriteLine(exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// The host's configuration is the per-user config file, then environment variables, then the
    /// command line (highest); the file is loaded first because some registrations read settings.
    /// </summary>
    internal static HostApplicationBuilder CreateHostBuilder(string[] args)
    {
        var configuration = new ConfigurationManager();
        configuration.AddJsonFile(LocalAgentConfigFile.Path, optional: true, reloadOnChange: false);
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args, Configuration = configuration, ApplicationName = "ao-local-agent",
        });
        var services = builder.Services;
        // The Local Agent's HTTP stores come after the Application's and the Execution Plane's
        // defaults, so theirs win.
        services.AddApplication(configuration);
        services.AddFileBackedSecretStore(configuration);
        services.AddExecutionPlane(configuration);
        services.AddBuiltInAgentAdapters();
        // Agent settings (CLI executables, API base URLs) from the Agents section, e.g.
        // Agents__ClaudeApi__Endpoint; an absent section keeps the defaults.
        services.AddSingleton(configuration.GetSection("Agents:ClaudeCode").Get<ClaudeCodeOptions>() ?? new());
        services.AddSingleton(configuration.GetSection("Agents:Codex").Get<CodexOptions>() ?? new());
        services.AddSingleton(configuration.GetSection("Agents:CopilotCli").Get<CopilotCliOptions>() ?? new());
        services.AddSingleton(configuration.GetSection("Agents:CursorCli").Get<CursorCliOptions>() ?? new());
        services.AddSingleton(configuration.GetSection("Agents:ClaudeApi").Get<ClaudeApiOptions>() ?? new());
        services.AddSingleton(configuration.GetSection("Agents:OpenAiApi").Get<OpenAiApiOptions>() ?? new());
        services.AddAgentCapabilityDetection(configuration);
        services.AddExecutionScheduler(configuration);
        services.AddLocalAgentControlPlane(configuration);
        services.AddLocalAgentReleaseChannel(configuration);
        services.AddLocalAgentAutoUpdate();
        services.AddAgentOrchestratorObservability(configuration, "ao-local-agent");
        services.AddLocalAgentServiceLifetime();
        return builder;
    }

    private static async Task<int> RunHostAsync(string[] args, TextWriter error)
    {
        if (LocalAgentConfigFile.DescribePermissionProblem() is { } problem)
            error.WriteLine(problem);
        // A secrets file written earlier is named as the secret store before configuration is read.
        if (File.Exists(LocalAgentSecretsFile.Path))
            LocalAgentConfigFile.EnsureSecretStorePath(LocalAgentSecretsFile.Path);
        using var host = CreateHostBuilder(args).Build();
        // Settings are checked before the host starts, so a refused one reads as a message rather
        // than as the host's logged start failure.
        host.Services.GetService<IStartupValidator>()?.Validate();
        await host.RunAsync().ConfigureAwait(false);
        return 0;
    }

    private static async Task<int> RunUpdateAsync(string[] args, TextWriter output, TextWriter error, TextReader? pipedInput)
    {
        // The host validates these at start; update runs without a host, so it validates here.
        var options = Bind<ReleaseChannelOptions>(ReleaseChannelOptions.SectionName, []);
        options.Validate();
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        return await UpdateCommand.RunAsync(args, output, error, client, options, pipedInput is null, pipedInput ?? Console.In).ConfigureAwait(false);
    }

    /// <summary>One section of the host's configuration (file, environment, then <paramref name="args"/>).</summary>
    private static T Bind<T>(string section, string[] args) where T : new()
        => new ConfigurationBuilder()
            .AddJsonFile(LocalAgentConfigFile.Path, optional: true, reloadOnChange: false)
            .AddEnvironmentVariables()
            .AddCommandLine(args)
            .Build().GetSection(section).Get<T>() ?? new T();

    private static int Refused(IEnumerable<string> failures, TextWriter error)
    {
        foreach (var failure in failures)
            error.WriteLine(failure);
        error.WriteLine("Run `ao-local-agent setup` to write a working configuration.");
        return 1;
    }

    private static int Usage(string verb, TextWriter error)
    {
        error.WriteLine($"Unrecognised command '{verb}'.");
        error.WriteLine("Usage:");
        error.WriteLine("  ao-local-agent [--Section:Key=value ...]                          Run the agent");
        error.WriteLine("  ao-local-agent setup [--control-plane <url>] [--name <machine name>]");
        error.WriteLine("  ao-local-agent configure                                          Save an API key through a local page");
        error.WriteLine("  ao-local-agent session set-owner <email> | clear | show");
        error.WriteLine("  ao-local-agent service install | uninstall | status");
        error.WriteLine("  ao-local-agent update");
        return 1;
    }
}
