using AgentOrchestrator.ExecutionPlane.Coordination;

namespace AgentOrchestrator.ExecutionPlane.Environments;

/// <summary>Inputs for preparing an isolated workspace.</summary>
public sealed record WorkspacePreparationRequest(
    Guid ExecutionId,
    IReadOnlyList<WorkspaceRepositoryBinding> Repositories);

/// <summary>A prepared, isolated workspace ready for agent execution.</summary>
public sealed record PreparedWorkspace(
    string RootPath,
    IReadOnlyList<WorkspaceRepositoryBinding> Repositories);
