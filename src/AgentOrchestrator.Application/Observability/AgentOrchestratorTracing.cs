using System.Diagnostics;

namespace AgentOrchestrator.Application.Observability;

/// <summary>
/// Manual trace instrumentation for the execution hot path. These are the custom spans needed to see a
/// single execution's stages (coordinate, prepare workspace, run agent) and a failure against its parent trace.
///
/// The top-level spans deliberately avoid a bare <c>execution</c> name, which is ambiguous next to the domain
/// vocabulary of tasks/executions/attempts. <c>execution.run_agent</c> wraps exactly the provider invoke.
/// </summary>
public static class AgentOrchestratorTracing
{
    /// <summary>The <see cref="ActivitySource"/>/meter name.</summary>
    public const string ActivitySourceName = "AgentOrchestrator";

    /// <summary>
    /// Span names are the contract with dashboards and queries; renaming one splits a span's
    /// history across two names.
    /// </summary>
    public const string CoordinateExecutionSpan = "execution.coordinate";
    public const string PrepareWorkspaceSpan = "execution.prepare_workspace";
    public const string RunAgentSpan = "execution.run_agent";

    /// <summary>
    /// Tag keys carry an ao. prefix so they never collide with OpenTelemetry semantic-convention
    /// attributes.
    /// </summary>
    public const string ExecutionIdTag = "ao.execution.id";
    public const string AgentKeyTag = "ao.agent.key";
    public const string AgentResourceIdTag = "ao.agent_resource.id";
    public const string OutcomeTag = "ao.execution.outcome";

    /// <summary>
    /// Only spans from a source whose name is registered with AddSource are exported; the tracing
    /// setup registers ActivitySourceName, so this name must stay in step with it.
    /// </summary>
    private static readonly ActivitySource Source = new(ActivitySourceName, "1.0.0");

    public static Activity? StartCoordinateExecution(Guid executionId)
    {
        // StartActivity returns null when no listener samples this source, so every caller must
        // accept a null span.
        var activity = Source.StartActivity(CoordinateExecutionSpan, ActivityKind.Internal);
        activity?.SetTag(ExecutionIdTag, executionId);
        return activity;
    }

    public static Activity? StartPrepareWorkspace(Guid executionId)
    {
        var activity = Source.StartActivity(PrepareWorkspaceSpan, ActivityKind.Internal);
        activity?.SetTag(ExecutionIdTag, executionId);
        return activity;
    }

    public static Activity? StartRunAgent(Guid executionId, string agentKey, Guid agentResourceId)
    {
        // The early return skips three SetTag calls when nothing is listening; the result matches
        // the null-conditional style of the other starters.
        var activity = Source.StartActivity(RunAgentSpan, ActivityKind.Internal);
        if (activity is null)
        {
            return null;
        }

        activity.SetTag(ExecutionIdTag, executionId);
        activity.SetTag(AgentKeyTag, agentKey);
        activity.SetTag(AgentResourceIdTag, agentResourceId);
        return activity;
    }

    /// <summary>
    /// Marks a span as a failure: the reason becomes the outcome tag and the status is <c>Error</c>.
    /// </summary>
    public static void RecordFailure(Activity? activity, string reason) =>
        RecordOutcome(activity, reason, succeeded: false);

    /// <summary>
    /// Records the outcome tag with an explicit status: <c>Ok</c> when <paramref name="succeeded"/>,
    /// otherwise <c>Error</c> with the outcome as its description.
    /// </summary>
    public static void RecordOutcome(Activity? activity, string outcome, bool succeeded)
    {
        // A null span means tracing is off, so recording an outcome is a no-op rather than an
        // error.
        if (activity is null)
        {
            return;
        }

        activity.SetTag(OutcomeTag, outcome);
        // The Ok status carries no description; only Error keeps the outcome as its description.
        activity.SetStatus(succeeded ? ActivityStatusCode.Ok : ActivityStatusCode.Error, succeeded ? null : outcome);
    }
}
