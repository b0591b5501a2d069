/*
 * Lets the Local Agent run shared execution logic against claims it received from the Control
 * Plane. RemoteClaimedExecutionCache holds each claim keyed by execution id. The repository,
 * coordination catalog and resource selection service answer reads only from that cache, while
 * writes become reporting calls or allocation-store releases.
 * RemoteExecutionRepository.GetByIdAsync records the loaded execution in an async-local slot, and
 * RemoteExecutionUnitOfWork.SaveChangesAsync reads that slot to decide which status transition to
 * report, so a load must come before a save in the same async flow. Creating executions or
 * allocating resources locally is refused.
 */
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Contracts.Executions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Workflows;
using AgentOrchestrator.Domain.Repositories;
using System.Collections.Concurrent;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Concurrent store of claims keyed by execution id. Storing a claim whose id is already present
/// replaces the earlier one, and removing an absent id does nothing.
/// </summary>
public sealed class RemoteClaimedExecutionCache
{
    private readonly ConcurrentDictionary<Guid, RemoteClaimedExecution> _items = new();
    public void Store(IEnumerable<ClaimedExecutionResponse> claims) { foreach (var claim in claims) _items[claim.ExecutionId] = RemoteClaimedExecution.Create(claim); }
    internal bool TryGet(Guid executionId, out RemoteClaimedExecution claimed) => _items.TryGetValue(executionId, out claimed!);
    public void Remove(Guid executionId) => _items.TryRemove(executionId, out _);
    internal IEnumerable<RemoteClaimedExecution> Values => _items.Values;
    /// <summary>
    /// These lookups scan every cached claim and return the first match. Dictionary enumeration
    /// order is not defined, so when two claims share a task, project, agent, resource or
    /// repository, which one comes back is not defined either. A miss leaves claimed null.
    /// </summary>
    internal bool TryGetByResource(Guid agentResourceId, out RemoteClaimedExecution claimed) => TryFind(x => x.Resource.Id == agentResourceId, out claimed);
    internal bool TryGetByTask(Guid taskId, out RemoteClaimedExecution claimed) => TryFind(x => x.Task.Id == taskId, out claimed);
    internal bool TryGetByProject(Guid projectId, out RemoteClaimedExecution claimed) => TryFind(x => x.Project.Id == projectId, out claimed);
    internal bool TryGetByAgent(Guid agentId, out RemoteClaimedExecution claimed) => TryFind(x => x.Agent.Id == agentId, out claimed);
    internal bool TryGetByRepository(Guid repositoryId, out RemoteClaimedExecution claimed) => TryFind(x => x.Repositories.ContainsKey(repositoryId), out claimed);
    /// <summary>The first cached claim that matches.</summary>
    private bool TryFind(Func<RemoteClaimedExecution, bool> match, out RemoteClaimedExecution claimed) => (claimed = _items.Values.FirstOrDefault(match)!) is not null;
}

public sealed class RemoteExecutionRepository : IExecutionRepository
{
    private readonly RemoteClaimedExecutionCache _cache;
    /// <summary>
    /// The field is static and async-local: all instances share one slot, but each async flow sees
    /// only the value set in its own flow.
    /// </summary>
    private static readonly AsyncLocal<Execution?> Current = new();
    public RemoteExecutionRepository(RemoteClaimedExecutionCache cache) { _cache = cache; }
    /// <summary>
    /// Every lookup overwrites the current execution, with null on a miss, so the unit of work
    /// reports whichever execution was loaded last in this flow. Because this method is not async,
    /// the value is set in the caller's own context.
    /// </summary>
    public Task<Execution?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) { cancellationToken.ThrowIfCancellationRequested(); var execution = _cache.TryGet(id, out var claim) ? claim.Execution : null; Current.Value = execution; return Task.FromResult(execution); }
    public Task AddAsync(Execution execution, CancellationToken cancellationToken = default) => throw new NotSupportedException("A Local Execution Agent only coordinates Control-Plane claims; it never creates executions.");
    public Task<bool> TryCancelIfPendingAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotSupportedException("A Local Execution Agent does not directly cancel executions.");
    internal static Execution? CurrentExecution => Current.Value;
}

public sealed class RemoteExecutionUnitOfWork : IUnitOfWork
{
    private readonly IExecutionReportingService _reporting;
    private readonly ExecutionRateLimitContext? _rateLimitContext;
    private readonly ExecutionUsageContext? _usageContext;
    private readonly ExecutionProviderSessionContext? _providerSessionContext;
    public RemoteExecutionUnitOfWork(IExecutionReportingService reporting, ExecutionRateLimitContext? rateLimitContext = null, ExecutionUsageContext? usageContext = null, ExecutionProviderSessionContext? providerSessionContext = null) { _reporting = reporting; _rateLimitContext = rateLimitContext; _usageContext = usageContext; _providerSessionContext = providerSessionContext; }
    /// <summary>
    /// Reports the execution's in-memory status to the Control Plane as a single transition call,
    /// and no other state is saved. Failed falls back to the reason "Execution failed." when none
    /// is set, while TimedOut passes a null reason through. Usage, rate limit and provider session
    /// id are sent as null when their optional context was not supplied.
    /// </summary>
    public async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Throws when no execution was loaded through GetByIdAsync in this async flow, or when the
        // last lookup missed.
        var execution = RemoteExecutionRepository.CurrentExecution ?? throw new InvalidOperationException("No claimed execution is active in this Local Agent scope.");
        // Pending has no report call and counts as success. States without an arm become a
        // conflict, which then surfaces as an exception.
        var result = execution.Status switch
        {
            ExecutionStatus.Pending => Result.Success(execution), ExecutionStatus.Preparing => await _reporting.MarkPreparingAsync(execution.Id, cancellationToken).ConfigureAwait(false),
            ExecutionStatus.Running => await _reporting.MarkRunningAsync(execution.Id, cancellationToken).ConfigureAwait(false),
            ExecutionStatus.Succeeded => await _reporting.MarkSucceededAsync(execution.Id, execution.ResultSnapshot, _usageContext?.Usage, _providerSessionContext?.ProviderSessionId, cancellationToken).ConfigureAwait(false),
            ExecutionStatus.Failed => await _reporting.MarkFailedAsync(execution.Id, execution.FailureReason ?? "Execution failed.", _rateLimitContext?.RateLimit, execution.ResultSnapshot, _usageContext?.Usage, _providerSessionContext?.ProviderSessionId, cancellationToken).ConfigureAwait(false),
            ExecutionStatus.TimedOut => await _reporting.MarkTimedOutAsync(execution.Id, execution.FailureReason, execution.ResultSnapshot, _usageContext?.Usage, _providerSessionContext?.ProviderSessionId, cancellationToken).ConfigureAwait(false),
            ExecutionStatus.Cancelled => await _reporting.MarkCancelledAsync(execution.Id, execution.ResultSnapshot, _usageContext?.Usage, _providerSessionContext?.ProviderSessionId, cancellationToken).ConfigureAwait(false),
            _ => Result.Failure<Execution>(DomainError.Conflict("Unsupported Local Agent execution state."))
        };
        // A rejected transition becomes an exception carrying only the error code, so a caller
        // treating the save as a commit sees it fail.
        if (result.IsFailure) throw new InvalidOperationException($"Control Plane rejected execution transition: {result.Error.Code}.");
        // One saved change is reported for every accepted transition, including Pending, where
        // nothing was sent.
        return 1;
    }
}

public sealed class RemoteExecutionCoordinationCatalog : IExecutionCoordinationCatalog
{
    private readonly RemoteClaimedExecutionCache _cache;
    public RemoteExecutionCoordinationCatalog(RemoteClaimedExecutionCache cache) { _cache = cache; }
    /// <summary>
    /// Each read is served from cached claims only. A miss returns null without contacting the
    /// Control Plane, and cancellation tokens are not observed.
    /// </summary>
    public Task<DevelopmentTask?> GetTaskAsync(Guid taskId, CancellationToken cancellationToken = default) => Task.FromResult(_cache.TryGetByTask(taskId, out var claim) ? claim.Task : null);
    public Task<Project?> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default) => Task.FromResult(_cache.TryGetByProject(projectId, out var claim) ? claim.Project : null);
    public Task<AgentResource?> GetAgentResourceAsync(Guid agentResourceId, CancellationToken cancellationToken = default) => Task.FromResult(_cache.TryGetByResource(agentResourceId, out var claim) ? claim.Resource : null);
    /// <summary>
    /// Always returns an empty list, whatever the organization and agent.
    /// </summary>
    public Task<IReadOnlyList<AgentResource>> ListAgentResourcesAsync(Guid organizationId, Guid agentId, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<AgentResource>>([]);
    public Task<Agent?> GetAgentAsync(Guid agentId, CancellationToken cancellationToken = default) => Task.FromResult(_cache.TryGetByAgent(agentId, out var claim) ? claim.Agent : null);
    /// <summary>
    /// The repository comes from the first claim whose Repositories map contains the id, indexed by
    /// that same id.
    /// </summary>
    public Task<Repository?> GetRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken = default) => Task.FromResult(_cache.TryGetByRepository(repositoryId, out var claim) ? claim.Repositories[repositoryId] : null);
    public Task<WorkflowStepContext?> GetInboundWorkflowContextAsync(Guid taskId, CancellationToken cancellationToken = default) => Task.FromResult(_cache.TryGetByTask(taskId, out var claim) ? claim.InboundContext : null);
    public Task<string?> GetRootWorkflowInputAsync(Guid taskId, CancellationToken cancellationToken = default) => Task.FromResult(_cache.TryGetByTask(taskId, out var claim) ? claim.RootInput : null);
}

public sealed class PreclaimedResourceSelectionService : IResourceSelectionService
{
    private readonly RemoteClaimedExecutionCache _cache;
    public PreclaimedResourceSelectionService(RemoteClaimedExecutionCache cache) { _cache = cache; }
    /// <summary>
    /// Both overloads ignore the requested agents and the preferred resource and return the
    /// allocation already attached to the claim.
    /// </summary>
    public Task<Result<ResourceAllocation>> SelectAndAllocateAsync(Guid organizationId, Guid agentId, Guid executionId, Guid? preferredAgentResourceId = null, CancellationToken cancellationToken = default) => SelectAsync(organizationId, executionId, cancellationToken);
    public Task<Result<ResourceAllocation>> SelectAndAllocateAsync(Guid organizationId, IReadOnlyList<Guid> requestedAgentIds, Guid executionId, Guid? preferredAgentResourceId = null, CancellationToken cancellationToken = default) => SelectAsync(organizationId, executionId, cancellationToken);
    /// <summary>
    /// Succeeds only when the execution is cached and its allocation belongs to the given
    /// organization. For example, a claim allocated to organization A but requested for
    /// organization B yields the same NotFound as a missing claim.
    /// </summary>
    private Task<Result<ResourceAllocation>> SelectAsync(Guid organizationId, Guid executionId, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return _cache.TryGet(executionId, out var claim) && claim.Allocation.OrganizationId == organizationId ? Task.FromResult(Result.Success(claim.Allocation)) : Task.FromResult(Result.Failure<ResourceAllocation>(DomainError.NotFound("ClaimedExecution", executionId))); }
}

public sealed class PreclaimedResourceAllocator : IResourceAllocator
{
    private readonly HttpResourceAllocationStore _allocations;
    public PreclaimedResourceAllocator(HttpResourceAllocationStore allocations) { _allocations = allocations; }
    /// <summary>
    /// Always a conflict, so a new allocation is never made here; allocations only arrive with a
    /// claim.
    /// </summary>
    public Task<Result<ResourceAllocation>> AllocateAsync(Guid organizationId, Guid executionId, IReadOnlyList<Guid> candidateResourceIds, CancellationToken cancellationToken = default) => Task.FromResult(Result.Failure<ResourceAllocation>(DomainError.Conflict("Local Agents use allocations created atomically by the claim endpoint.")));
    public Task<Result> ReleaseAsync(Guid allocationId, CancellationToken cancellationToken = default) => _allocations.ReleaseKnownAsync(allocationId, cancellationToken);
    /// <summary>
    /// Finds the active allocation for the execution and releases it with its lease token. No
    /// active allocation gives success with false, so a second release is not an error. A store
    /// failure is passed on with its error, and true means a release happened.
    /// </summary>
    public async Task<Result<bool>> ReleaseForExecutionAsync(Guid executionId, CancellationToken cancellationToken = default) { var allocation = await _allocations.FindActiveByExecutionAsync(executionId, cancellationToken).ConfigureAwait(false); if (allocation is null) return Result.Success(false); var released = await _allocations.ReleaseAsync(allocation.Id, allocation.LeaseToken, cancellationToken).ConfigureAwait(false); return released.IsSuccess ? Result.Success(true) : Result.Failure<bool>(released.Error); }
}
