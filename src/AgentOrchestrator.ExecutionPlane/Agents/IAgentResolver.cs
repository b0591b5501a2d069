using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.ExecutionPlane.Agents;

/// <summary>Returns the runtime agent registered under an agent key.</summary>
public interface IAgentResolver
{
    Result<IAgent> Resolve(string agentKey);
}
