/*
 * Immutable request and response records for execution endpoints: claiming executions, reporting a
 * created execution, exchanging credentials, and describing events and a predecessor step's
 * context. They carry data only and hold no logic.
 */
namespace AgentOrchestrator.Contracts.Executions;

public sealed record WorkflowStepContextResponse(
    Guid PredecessorWorkflowStepId,
    Guid PredecessorWorkflowStepRunId,
    string PredecessorOutcome,
    string Summary,
    string PullRequestUrl,
    bool Truncated);

public sealed record ClaimExecutionsRequest(int MaxCount);

public sealed record ExecutionCreatedResponse(
    Guid Id,
    Guid TaskId,
    string Status);

public sealed record ExecutionCredentialRequest(
    Guid AllocationId,
    Guid LeaseToken);

public sealed record ExecutionCredentialResponse(
    string Kind,
    IReadOnlyDictionary<string, string> EnvironmentVariables);

/// <summary>
/// The payload travels as raw JSON text, so any parsing is left to the consumer.
/// </summary>
public sealed record ExecutionEventResponse(
    Guid Id,
    int Sequence,
    string Type,
    DateTimeOffset OccurredAt,
    string Message,
    string PayloadJson);
