using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Human-step interactions that are shown to and answered by users.
/// </summary>
public interface IWorkflowInteractionStore
{
    /// <summary>Readable interactions in the project.</summary>
    Task<(IReadOnlyList<WorkflowInteraction> Items, int TotalCount)> ListByProjectAsync(
        Guid projectId, bool pendingOnly, int limit, int offset,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no interaction exists with this id.
    /// </summary>
    Task<WorkflowInteraction?> GetAsync(
        Guid interactionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Answers an interaction on behalf of the answering user
    /// (<c>docs/07</c> API Design — Workflow Interactions API).
    /// </summary>
    Task<Result<WorkflowInteraction>> AnswerAsync(
        Guid interactionId, bool approve, string? response, Guid answeredByUserId,
        CancellationToken cancellationToken = default);
}
