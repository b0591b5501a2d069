/*
 * Starts a run of a workflow, with or without a root input string, and returns the new WorkflowRun
 * inside a Result.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Workflows;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

public interface IWorkflowRunApplicationService
{
    Task<Result<WorkflowRun>> StartRunAsync(
        Guid workflowId, CancellationToken cancellationToken = default);

    Task<Result<WorkflowRun>> StartRunAsync(
        Guid workflowId, string? rootInput, CancellationToken cancellationToken = default);
}
