namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Scoped hand-over of the provider's session id, from the coordinator to the unit of work.
/// </summary>
public sealed class ExecutionProviderSessionContext
{
    public string? ProviderSessionId { get; set; }
}
