namespace AgentOrchestrator.ExecutionPlane.Coordination;

public sealed record WorkspaceRepositoryBinding(
    Guid RepositoryId,
    string Name,
    string CloneUrl,
    string RelativePath,
    string DefaultBranch,
    string? RequestedRevisionKind = null,
    string? RequestedRevisionValue = null);

public sealed record ExecutionCoordinationRequest(
    Guid ExecutionId,
    TimeSpan? Timeout = null);

internal sealed class LeaseHeartbeatState
{
    // 0 = running, 1 = agent won the terminal race, 2 = lease lost. A single int so both guards share one
    // compare-exchange domain.
    private int _phase;

    public bool LeaseLost => Volatile.Read(ref _phase) == 2;

    // Set only by the call that won the transition from running to lease lost.
    public string? LossReason { get; private set; }

    public bool AgentFinishedFirst => Volatile.Read(ref _phase) == 1;

    // Returns true only when this call won the transition. Both guards compare against 0 (running); whichever
    // fires first wins and everyone else stops. Publishing a LossReason without owning the transition would
    // let a late call relabel an execution that already ended for a different reason.
    public bool TryMarkLeaseLost(string reason)
    {
        // Only a transition from running (0) succeeds; after the agent finished (1) or another
        // loss (2) this returns false and LossReason stays untouched.
        if (Interlocked.CompareExchange(ref _phase, 2, 0) != 0)
        {
            return false;
        }

        // Written after the exchange, so a reader that sees LeaseLost true may briefly still read
        // a null LossReason.
        LossReason = reason;
        return true;
    }

    public void MarkAgentFinished()
    {
        // The result is ignored on purpose: if the lease was already lost, the phase stays 2 and
        // the agent's finish does not override it.
        Interlocked.CompareExchange(ref _phase, 1, 0);
    }
}
