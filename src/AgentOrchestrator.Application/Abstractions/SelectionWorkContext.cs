namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Holds per-execution selection state. A remembered submitter is valid only for the execution it
/// was resolved for.
/// </summary>
public sealed class SelectionWorkContext
{
    public Guid? ExecutionId { get; private set; }
    public Guid? ResolvedForExecutionId { get; private set; }
    public Guid? ResolvedCreatedByUserId { get; private set; }

    public void BeginSelection(Guid executionId)
    {
        ExecutionId = executionId;
        // The submitter is kept when the same execution begins selection again, so repeated calls
        // within one execution do not discard it.
        if (ResolvedForExecutionId != executionId)
        {
            ResolvedForExecutionId = null;
            ResolvedCreatedByUserId = null;
        }
    }
    public void RememberSubmitter(Guid executionId, Guid? createdByUserId)
    {
        ResolvedForExecutionId = executionId;
        ResolvedCreatedByUserId = createdByUserId;
    }
}
