namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;

/// <summary>A model API behind the tool loop: given the conversation so far, returns the model's next turn.</summary>
public interface IToolLoopModelBackend
{
    Task<ModelTurnResponse> GetNextTurnAsync(IReadOnlyList<ToolLoopMessage> conversation, CancellationToken cancellationToken = default);
}
