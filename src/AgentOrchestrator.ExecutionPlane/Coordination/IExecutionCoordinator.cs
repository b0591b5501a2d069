using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.ExecutionPlane.Agents;

namespace AgentOrchestrator.ExecutionPlane.Coordination;

/// <summary>Runs one claimed execution end to end and returns the agent's result.</summary>
public interface IExecutionCoordinator
{
    Task<Result<AgentResult>> CoordinateAsync(ExecutionCoordinationRequest request, CancellationToken cancellationToken = default);
}
