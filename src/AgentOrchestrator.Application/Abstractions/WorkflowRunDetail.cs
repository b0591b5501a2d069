using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Everything a run-detail view needs about one workflow run, gathered in a single query: the run
/// itself, where it sits in its revision chain, its step runs, the transitions recorded between
/// those steps, and the structure each step belongs to.
/// </summary>
public sealed record WorkflowRunDetail(
    WorkflowRun RequestedRun,
    IReadOnlyList<WorkflowRun> Runs,
    IReadOnlyList<WorkflowStepRun> StepRuns,
    IReadOnlyList<WorkflowTransition> Transitions,
    IReadOnlyList<WorkflowStep> Steps,
    IReadOnlyList<WorkflowEdge> Edges,
    IReadOnlyList<DevelopmentTask> Tasks,
    IReadOnlyList<Execution> Executions,
    IReadOnlyDictionary<Guid, string> AgentKeysByResourceId);
