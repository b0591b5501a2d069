using System.Text;
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>One visit to one <see cref="WorkflowStep" /> inside one <see cref="WorkflowRun" />.</summary>
/// <remarks>
///     The inbound context is a frozen <see cref="WorkflowStepContext" /> value resolved
///     before creation; oversized values are truncated by that value type.
/// </remarks>
public sealed class WorkflowStepRun : Entity
{
    /// <summary>Combined StepRun root-input cap, counted in UTF-8 bytes.</summary>
    public const int MaxRootInputUtf8Bytes = 32_768;

    private WorkflowStepRun() { }

    public required Guid WorkflowRunId { get; init; }

    public required Guid WorkflowStepId { get; init; }

    public WorkflowStepContext? InboundContext { get; private init; }

    /// <summary>The run's root input, if any; empty input is stored as null.</summary>
    public string? RootInput { get; private init; }

    public DateTimeOffset? AdvancedAt { get; private set; }

    public static WorkflowStepRun Create(
        Guid workflowRunId,
        Guid workflowStepId,
        WorkflowStepContext? inboundContext = null,
        string? rootInput = null)
    {
        if (workflowRunId == Guid.Empty)
        {
            throw new ArgumentException("WorkflowRunId is required.", nameof(workflowRunId));
        }

        if (workflowStepId == Guid.Empty)
        {
            throw new ArgumentException("WorkflowStepId is required.", nameof(workflowStepId));
        }

        // Measured before empty input is turned into null, so only non-null input is counted.
        if (rootInput is not null && Encoding.UTF8.GetByteCount(rootInput) > MaxRootInputUtf8Bytes)
        {
            throw new ArgumentException(
                $"Root input must be at most {MaxRootInputUtf8Bytes} UTF-8 bytes.", nameof(rootInput));
        }

        return new WorkflowStepRun
        {
            WorkflowRunId = workflowRunId,
            WorkflowStepId = workflowStepId,
            InboundContext = inboundContext,
            RootInput = string.IsNullOrEmpty(rootInput) ? null : rootInput
        };
    }

    /// <summary>Records that this visit has been advanced; a visit advances only once.</summary>
    public Result MarkAdvanced()
    {
        // A second call returns a Conflict result and keeps the first AdvancedAt.
        if (AdvancedAt.HasValue)
        {
            return Result.Failure(DomainError.Conflict("This visit has already advanced."));
        }

        AdvancedAt = DateTimeOffset.UtcNow;
        return Result.Success();
    }
}
