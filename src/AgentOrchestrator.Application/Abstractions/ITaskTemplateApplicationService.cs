/*
 * Covers a task template's life: creating it, editing and archiving it against an expected
 * version, and copying it into either a new development task or a step of a workflow draft.
 * Outcomes come back as Results rather than as return values checked by the caller.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Workflows;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

public interface ITaskTemplateApplicationService
{
    Task<Result<TaskTemplate>> CreateAsync(
        Guid projectId, string title, string instructions, IReadOnlyList<Guid> requestedAgentIds,
        IReadOnlyList<Guid> repositoryIds, Guid? preferredAgentResourceId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller passes the version it last read; archiving below takes the same value.
    /// </summary>
    Task<Result> UpdateAsync(
        Guid templateId, int expectedVersion, string title, string instructions,
        IReadOnlyList<Guid> requestedAgentIds, IReadOnlyList<Guid> repositoryIds,
        Guid? preferredAgentResourceId, CancellationToken cancellationToken = default);
    Task<Result> ArchiveAsync(
        Guid templateId, int expectedVersion, CancellationToken cancellationToken = default);
    Task<Result<DevelopmentTask>> ApplyToNewTaskAsync(
        Guid templateId, Guid? createdByUserId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Besides the template, this needs the workflow's expected draft version and whether the new
    /// step is an entry step.
    /// </summary>
    Task<Result<WorkflowDraftStep>> ApplyToDraftTaskStepAsync(
        Guid templateId, Guid workflowId, int expectedDraftVersion,
        bool isEntry, CancellationToken cancellationToken = default);
}
