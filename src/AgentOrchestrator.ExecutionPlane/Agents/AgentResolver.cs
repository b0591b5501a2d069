/*
 * Indexes the injected runtime agents by their key and resolves a requested key to its agent, or
 * to a failure Result carrying the not-registered code.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.ExecutionPlane.Agents;

/// <summary>A definition names an <c>AgentKey</c>; the resolver returns the runtime agent registered under it.</summary>
public sealed class AgentResolver : IAgentResolver
{
    public const string AgentNotRegisteredCode = "agent_not_registered";

    private readonly Dictionary<string, IAgent> _agents;

    /// <summary>
    /// Lookup ignores case, and two agents whose keys differ only by case make ToDictionary throw
    /// here.
    /// </summary>
    public AgentResolver(IEnumerable<IAgent> agents) => _agents = agents.ToDictionary(a => a.AgentKey, StringComparer.OrdinalIgnoreCase);

    public Result<IAgent> Resolve(string agentKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentKey);
        // The key is trimmed before lookup, so " Coder " finds "coder", but the error message
        // quotes the untrimmed key.
        return _agents.TryGetValue(agentKey.Trim(), out var agent)
            ? Result.Success(agent)
            : Result.Failure<IAgent>(new DomainError(AgentNotRegisteredCode, $"No runtime agent registered for key '{agentKey}'."));
    }
}
