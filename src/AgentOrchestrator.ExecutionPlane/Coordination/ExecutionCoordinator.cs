/*
 * Drives one execution through resource allocation, workspace preparation, the agent run and
 * terminal recording. It also holds helpers for lease renewal, outcome persistence, failure or
 * cancellation, and best-effort cleanup. CoordinateAsync validates the request, takes a
 * per-execution semaphore from the static Gates map and hands off to CoordinateCoreAsync,
 * recording a tracing outcome around it. EnsureResourceAllocatedAsync selects, assigns and saves
 * an AgentResource. RunLeaseHeartbeatAsync renews that allocation on a timer and cancels the
 * agent's token source when the store reports that ownership was lost. Entity changes are saved
 * through PersistAsync (the unit of work), and most event-log writes through AppendAsync are
 * wrapped so that a failed append does not change the result.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Application.Observability;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Usage;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Repositories;
using AgentOrchestrator.ExecutionPlane.Agents;
using AgentOrchestrator.ExecutionPlane.Workspaces;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.ExecutionPlane.Coordination;

/// <summary>
/// Coordinates an execution from <c>Pending</c> through
/// <c>Workspace.Prepare</c> to <c>Agent.Execute</c> and terminal observation.
/// </summary>
/// <remarks>
/// <para><b>Concurrency:</b> the process-local <see cref="Gates"/> dictionary ensures at most
/// one coordination runs per execution inside a single host. Repeated calls for
/// the same id observe one in-process gate and cannot overlap.</para>
/// </remarks>
public sealed partial class ExecutionCoordinator(
    IExecutionRepository executionRepository,
    IExecutionCoordinationCatalog catalog,
    IWorkspaceManager workspaceManager,
    AgentExecutionContextFactory contextFactory,
    IAgentResolver agentResolver,
    IExecutionEventStore eventStore,
    IUnitOfWork unitOfWork,
    IResourceSelectionService resourceSelection,
    IResourceAllocator resourceAllocator,
    IResourceAllocationStore allocationStore,
    IOptions<ResourceAllocationLeaseOptions> leaseOptions,
    ExecutionRateLimitContext? rateLimitContext = null,
    IAgentResourceRateLimitRecorder? rateLimitRecorder = null,
    IUsageRecordStore? usageRecordStore = null,
    ExecutionUsageContext? usageContext = null,
    IModelPriceCatalog? priceCatalog = null,
    ExecutionProviderSessionContext? providerSessionContext = null)
    : IExecutionCoordinator
{
    /// <summary>
    /// Resolved once per instance. A null Value falls back to default options, and Validate runs
    /// during construction, so anything it throws surfaces when the coordinator is built rather
    /// than during a heartbeat.
    /// </summary>
    private readonly ResourceAllocationLeaseOptions _leaseOptions =
        CreateValidatedLeaseOptions(leaseOptions);

    private static ResourceAllocationLeaseOptions CreateValidatedLeaseOptions(
        IOptions<ResourceAllocationLeaseOptions> leaseOptions)
    {
        ArgumentNullException.ThrowIfNull(leaseOptions);

        var options = leaseOptions.Value ?? new ResourceAllocationLeaseOptions();
        options.Validate();
        return options;
    }

    /// <summary>
    /// Static, so all coordinator instances in the process share these gates. There is one
    /// SemaphoreSlim per execution id, created with a count of 1, so a second caller for the same
    /// id waits until the first one releases.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Gates = new();

    /// <summary>
    /// Camel-case naming for the artifacts payload stored with the terminal event, so a
    /// PullRequestUrl property is written as pullRequestUrl.
    /// </summary>
    private static readonly JsonSerializerOptions ArtifactsPayloadJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Returns a failure Result for invalid input, a successful Cancelled AgentResult if
    /// cancellation arrives while waiting for the gate, and otherwise whatever CoordinateCoreAsync
    /// yields. Exceptions from the core are recorded on the activity and rethrown.
    /// </summary>
    public async Task<Result<AgentResult>> CoordinateAsync(
        ExecutionCoordinationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Guid.Empty is rejected before any gate is created, so no semaphore is keyed by the empty
        // id.
        if (request.ExecutionId == Guid.Empty)
        {
            return Result.Failure<AgentResult>(DomainError.Validation(
                "ExecutionId is required."));
        }

        // A null Timeout passes; only a supplied zero or negative span is rejected, so
        // TimeSpan.Zero yields a validation failure.
        if (request.Timeout is { } explicitTimeout && explicitTimeout <= TimeSpan.Zero)
        {
            return Result.Failure<AgentResult>(DomainError.Validation(
                $"Timeout must be positive when supplied (was '{explicitTimeout}')."));
        }

        var gate = Gates.GetOrAdd(request.ExecutionId, _ => new SemaphoreSlim(initialCount: 1, maxCount: 1));
        try
        {
            // Cancellation during the wait is reported as success with a Cancelled result. The
            // gate was not acquired in that case, so it must not be released, which is why this
            // wait sits outside the try/finally below.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Result.Success(AgentResult.Cancelled("Coordination cancelled before start."));
        }

        // The activity starts only after the gate is held, so its duration covers the coordination
        // itself and not the time spent queueing.
        using var activity = AgentOrchestratorTracing.StartCoordinateExecution(request.ExecutionId);
        try
        {
            var result = await CoordinateCoreAsync(
                request.ExecutionId,
                request.Timeout,
                cancellationToken).ConfigureAwait(false);
            // The tag is the agent status name on success or the error code on failure. The
            // boolean is true only for a successful Result whose agent outcome also succeeded.
            AgentOrchestratorTracing.RecordOutcome(
                activity,
                result.IsSuccess ? result.Value.Status.ToString() : result.Error.Code,
                result.IsSuccess && result.Value.Succeeded);
            return result;
        }
        catch (Exception exception)
        {
            AgentOrchestratorTracing.RecordFailure(activity, exception.GetType().Name);
            throw;
        }
        finally
        {
            // Released on every path after acquisition, including rethrown exceptions, so the next
            // caller for this id is not blocked forever.
            gate.Release();
        }
    }

    /// <summary>
    /// Loops until stopToken is cancelled, renewing the lease every HeartbeatInterval by
    /// LeaseDuration. Thrown errors and non-ownership failures are retried on the next tick. An
    /// ownership-loss code marks the shared state, emits a metric and an event, cancels
    /// agentLeaseCts so the running agent stops, and ends the loop.
    /// </summary>
    private async Task RunLeaseHeartbeatAsync(
        Guid executionId,
        ResourceAllocation allocation,
        CancellationTokenSource agentLeaseCts,
        LeaseHeartbeatState state,
        CancellationToken stopToken)
    {
        // Interval, extension, id, token and resource are read once before the loop, and every
        // renewal and the loss event use these captured values.
        var interval = _leaseOptions.HeartbeatInterval;
        var extendBy = _leaseOptions.LeaseDuration;
        var allocationId = allocation.Id;
        var leaseToken = allocation.LeaseToken;
        var agentResourceId = allocation.AgentResourceId;

        while (!stopToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first renewal happens one interval after start and
                // not immediately.
                await Task.Delay(interval, stopToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
            {
                break;
            }

            Result<ResourceAllocation> renewResult;
            try
            {
                renewResult = await allocationStore.RenewAsync(
                        allocationId,
                        leaseToken,
                        extendBy,
                        stopToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                // A single transient validation or persistence fault must not
                // immediately fence the agent; the next tick will retry, and
                // a real ownership loss surfaces as a Result failure with an
                // ownership-loss code.
                continue;
            }

            if (renewResult.IsSuccess)
            {
                continue;
            }

            // A failure whose code is not one of the four ownership-loss codes is treated like a
            // transient fault and retried on the next tick.
            var code = renewResult.Error.Code;
            if (!IsOwnershipLossCode(code))
            {
                continue;
            }

            var reason = MapLeaseLossReason(code);
            // When TryMarkLeaseLost returns false, the loop exits without emitting the metric, the
            // event or the cancellation.
            if (!state.TryMarkLeaseLost(reason))
            {
                return;
            }

            AgentOrchestratorMetrics.LeaseLosses.Add(1, new KeyValuePair<string, object?>("reason", reason));

            try
            {
                // Uses CancellationToken.None so the loss event is still written even if stopToken
                // is cancelled. Any append error is swallowed so it cannot prevent the agent from
                // being cancelled.
                await AppendAsync(executionId, ExecutionEventType.ResourceLeaseLost,
                    FormatLeaseLostEventMessage(allocationId, agentResourceId, reason),
                    CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch { }

            try
            {
                // The agent's token source may already be disposed when the loss is seen; that
                // case is ignored.
                agentLeaseCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            return;
        }
    }

    /// <summary>
    /// Signals the heartbeat to stop and then awaits it, swallowing every exception, so callers can
    /// stop it from a finally block without masking their own outcome.
    /// </summary>
    private static async Task StopHeartbeatAsync(CancellationTokenSource heartbeatCts, Task heartbeatTask)
    {
        try
        {
            await heartbeatCts.CancelAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            await heartbeatTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Renewal or release failures with these codes mean the lease is no longer held for this
    /// execution. Any other code is treated as retryable or reportable.
    /// </summary>
    private static bool IsOwnershipLossCode(string code) => code
        is "lease_expired"
            or "lease_fenced"
            or "lease_not_active"
            or "not_found";

    /// <summary>
    /// Turns a store error code into the short reason used in the metric tag and events; for
    /// example, lease_fenced becomes fenced. Unknown codes map to equivalent.
    /// </summary>
    private static string MapLeaseLossReason(string code) => code switch
    {
        "lease_expired" => "expired",
        "lease_fenced" => "fenced",
        "lease_not_active" => "not_active",
        "not_found" => "not_found",
        _ => "equivalent",
    };

    /// <summary>
    /// A null reason prints as equivalent, matching the default in MapLeaseLossReason, so an
    /// expired lease reads "Resource lease lost (expired).".
    /// </summary>
    private static string FormatLeaseLostSummary(string? reason) =>
        "Resource lease lost (" + (reason ?? "equivalent") + ").";

    private static string FormatDeadlineExceededSummary(TimeSpan deadline) =>
        $"Execution exceeded its configured deadline of {deadline}.";

    /// <summary>
    /// Key=value pairs separated by semicolons, with Guids in D format (hyphenated, no braces).
    /// </summary>
    private static string FormatLeaseLostEventMessage(Guid allocationId, Guid agentResourceId, string reason) =>
        $"allocation={allocationId:D}; resource={agentResourceId:D}; reason={reason}";

    /// <summary>
    /// Loads the task and project, selects and allocates an AgentResource, assigns it on the
    /// execution and saves. Any failure from the selection call onward releases the execution's
    /// allocations with CancellationToken.None, so a cancelled caller still releases them. The
    /// ResourceAllocated event is best-effort.
    /// </summary>
    private async Task<Result<ResourceAllocation>> EnsureResourceAllocatedAsync(
        Execution execution,
        CancellationToken cancellationToken)
    {
        var task = await catalog.GetTaskAsync(execution.TaskId, cancellationToken).ConfigureAwait(false);
        if (task is null)
        {
            return Result.Failure<ResourceAllocation>(DomainError.NotFound(nameof(DevelopmentTask), execution.TaskId));
        }

        var project = await catalog.GetProjectAsync(task.ProjectId, cancellationToken).ConfigureAwait(false);
        if (project is null)
        {
            return Result.Failure<ResourceAllocation>(DomainError.NotFound(nameof(Project), task.ProjectId));
        }

        // Checked before selection, so a request that is already cancelled returns without
        // allocating and without a release call.
        if (cancellationToken.IsCancellationRequested)
        {
            return Result.Failure<ResourceAllocation>(DomainError.Cancelled(
                "Resource selection was cancelled."));
        }

        Result<ResourceAllocation> selected;
        try
        {
            // A resource id already set on the execution takes precedence over the task's
            // preferred resource.
            selected = await resourceSelection.SelectAndAllocateAsync(
                project.OrganizationId,
                task.RequestedAgentIds,
                execution.Id,
                execution.AgentResourceId ?? task.PreferredAgentResourceId,
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await resourceAllocator.ReleaseForExecutionAsync(execution.Id, CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<ResourceAllocation>(DomainError.Cancelled(
                "Resource selection was cancelled."));
        }
        catch (Exception exception)
        {
            await resourceAllocator.ReleaseForExecutionAsync(execution.Id, CancellationToken.None).ConfigureAwait(false);
            // An unexpected selection exception becomes a Validation failure carrying the
            // exception type name and message.
            return Result.Failure<ResourceAllocation>(DomainError.Validation(
                "Resource selection failed: " + exception.GetType().Name + ": " + exception.Message));
        }

        if (selected.IsFailure)
        {
            await resourceAllocator.ReleaseForExecutionAsync(execution.Id, CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<ResourceAllocation>(selected.Error);
        }

        // Assigned before saving. If the save throws, the in-memory assignment is cleared so the
        // entity does not point at a resource whose allocation has just been released.
        var assign = execution.AssignAgentResource(selected.Value.AgentResourceId);
        if (assign.IsFailure)
        {
            await resourceAllocator.ReleaseForExecutionAsync(execution.Id, CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<ResourceAllocation>(assign.Error);
        }

        try
        {
            await PersistAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            execution.ClearAgentResourceAssignment();
            await resourceAllocator.ReleaseForExecutionAsync(execution.Id, CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<ResourceAllocation>(DomainError.Cancelled(
                "Resource selection was cancelled."));
        }
        catch (Exception exception)
        {
            execution.ClearAgentResourceAssignment();
            await resourceAllocator.ReleaseForExecutionAsync(execution.Id, CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<ResourceAllocation>(DomainError.Validation(
                "Failed to persist AgentResource assignment: " + exception.GetType().Name + ": " + exception.Message));
        }

        try
        {
            // The event message is the resource id in D format. Any append error is swallowed
            // because the allocation has already been saved.
            await AppendAsync(execution.Id, ExecutionEventType.ResourceAllocated,
                selected.Value.AgentResourceId.ToString("D"), cancellationToken).ConfigureAwait(false);
        }
        catch { }

        return Result.Success(selected.Value);
    }

    /// <summary>
    /// Releases one known allocation by id and lease token, or falls back to
    /// ReleaseForExecutionAsync when none is given. It appends ResourceReleased only when something
    /// was released. It never throws: ownership-loss results are silent, other failures become
    /// CleanupFailed events, and unexpected exceptions are caught by the outer handler.
    /// </summary>
    private async Task TryReleaseAllocationAsync(Guid executionId, ResourceAllocation? allocation)
    {
        try
        {
            bool released;
            if (allocation is not null)
            {
                // Reads the allocation again first. If it is gone, no longer Active, or carries a
                // different lease token, this call does not own it, so it returns without an
                // event.
                var current = await allocationStore.GetByIdAsync(allocation.Id, CancellationToken.None).ConfigureAwait(false);
                if (current is null
                    || current.Status != ResourceAllocationStatus.Active
                    || current.LeaseToken != allocation.LeaseToken)
                {
                    return;
                }

                var recorded = await allocationStore.ReleaseAsync(
                        allocation.Id,
                        allocation.LeaseToken,
                        CancellationToken.None)
                    .ConfigureAwait(false);

                if (recorded.IsFailure)
                {
                    // Losing ownership during release means the lease already ended elsewhere, so
                    // no cleanup failure is recorded.
                    if (IsOwnershipLossCode(recorded.Error.Code))
                    {
                        return;
                    }

                    try
                    {
                        await AppendAsync(executionId, ExecutionEventType.CleanupFailed,
                            "resource_release_failed: " + recorded.Error.Code + ": " + recorded.Error.Message,
                            CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch { }

                    return;
                }

                released = true;
            }
            else
            {
                var recorded = await resourceAllocator.ReleaseForExecutionAsync(
                        executionId, CancellationToken.None)
                    .ConfigureAwait(false);

                if (recorded.IsFailure)
                {
                    if (IsOwnershipLossCode(recorded.Error.Code))
                    {
                        return;
                    }

                    try
                    {
                        await AppendAsync(executionId, ExecutionEventType.CleanupFailed,
                            "resource_release_failed: " + recorded.Error.Code + ": " + recorded.Error.Message,
                            CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch { }

                    return;
                }

                // The allocator reports whether anything was released; false means there was
                // nothing to release, so no event is written.
                released = recorded.Value;
            }

            if (!released)
            {
                return;
            }

            try
            {
                await AppendAsync(executionId, ExecutionEventType.ResourceReleased, message: null,
                    CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch { }
        }
        catch (Exception cleanupException)
        {
            try
            {
                await AppendAsync(executionId, ExecutionEventType.CleanupFailed,
                    "resource_release_fault: " + cleanupException.GetType().Name + ": " + cleanupException.Message,
                    CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch { }
        }
    }

    /// <summary>
    /// Checks that the execution is ready for coordination and gathers its inputs. The checks run
    /// in a fixed order and the first failure wins: the workspace is present and Requested, a
    /// resource is assigned, and the task, resource and project are found. Then the organizations
    /// match, the resource's agent is among the task's requested agents, the resource is enabled,
    /// the agent is found, and each workspace repository is found.
    /// </summary>
    private async Task<Result<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>>
        LoadCoordinationInputsAsync(Execution execution, CancellationToken cancellationToken)
    {
        if (execution.Workspace is null)
        {
            return Result.Failure<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>(
                DomainError.Conflict("Execution has no logical Workspace assigned."));
        }

        if (execution.Workspace.Status != WorkspaceStatus.Requested)
        {
            return Result.Failure<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>(
                DomainError.Conflict($"Logical Workspace must be Requested before coordination (was '{execution.Workspace.Status}')."));
        }

        if (execution.AgentResourceId is not { } agentResourceId)
        {
            return Result.Failure<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>(
                DomainError.Conflict("Execution has no AgentResource assigned."));
        }

        var task = await catalog.GetTaskAsync(execution.TaskId, cancellationToken).ConfigureAwait(false);
        if (task is null)
        {
            return Result.Failure<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>(
                DomainError.NotFound(nameof(DevelopmentTask), execution.TaskId));
        }

        var resource = await catalog.GetAgentResourceAsync(agentResourceId, cancellationToken).ConfigureAwait(false);
        if (resource is null)
        {
            return Result.Failure<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>(
                DomainError.NotFound(nameof(AgentResource), agentResourceId));
        }

        var project = await catalog.GetProjectAsync(task.ProjectId, cancellationToken).ConfigureAwait(false);
        if (project is null)
        {
            return Result.Failure<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>(
                DomainError.NotFound(nameof(Project), task.ProjectId));
        }

        if (resource.OrganizationId != project.OrganizationId)
        {
            return Result.Failure<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>(
                DomainError.Conflict("Assigned AgentResource organization does not match Task project organization."));
        }

        if (!task.RequestedAgentIds.Contains(resource.AgentId))
        {
            return Result.Failure<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>(
                DomainError.Conflict("Assigned AgentResource does not match DevelopmentTask.RequestedAgentIds."));
        }

        if (!resource.IsEnabled)
        {
            return Result.Failure<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>(
                DomainError.Conflict("AgentResource is disabled."));
        }

        var agent = await catalog.GetAgentAsync(resource.AgentId, cancellationToken).ConfigureAwait(false);
        if (agent is null)
        {
            return Result.Failure<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>(
                DomainError.NotFound(nameof(Agent), resource.AgentId));
        }

        // One binding per logical workspace repository, in the workspace's order. RelativePath is
        // left empty and the requested revision kind is passed as its enum name.
        var bindings = new List<WorkspaceRepositoryBinding>(execution.Workspace.Repositories.Count);
        foreach (var entry in execution.Workspace.Repositories)
        {
            var repository = await catalog.GetRepositoryAsync(entry.RepositoryId, cancellationToken).ConfigureAwait(false);
            if (repository is null)
            {
                return Result.Failure<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>(
                    DomainError.NotFound(nameof(Repository), entry.RepositoryId));
            }

            bindings.Add(new WorkspaceRepositoryBinding(
                entry.RepositoryId,
                repository.Name,
                repository.CloneUrl,
                RelativePath: string.Empty,
                repository.DefaultBranch,
                entry.RequestedRevisionKind.ToString(),
                entry.RequestedRevisionValue));
        }

        return Result.Success<(DevelopmentTask, AgentResource, Agent, IReadOnlyList<WorkspaceRepositoryBinding>)>(
            (task, resource, agent, bindings));
    }

    /// <summary>
    /// Copies each resolved commit SHA from the physical workspace into the logical one, then marks
    /// it Ready. A repository missing from ResolvedCommitShas fails before MarkReady is reached,
    /// and entries resolved before that failure stay resolved in memory.
    /// </summary>
    private static Result ApplyResolvedCommits(Workspace logical, PhysicalWorkspace physical)
    {
        foreach (var entry in logical.Repositories)
        {
            if (!physical.ResolvedCommitShas.TryGetValue(entry.RepositoryId, out var sha))
            {
                return Result.Failure(DomainError.Validation(
                    $"Physical workspace did not resolve a commit for repository '{entry.RepositoryId}'."));
            }

            var resolved = logical.ResolveRepository(entry.RepositoryId, sha);
            if (resolved.IsFailure)
            {
                return resolved;
            }
        }

        return logical.MarkReady();
    }

    /// <summary>
    /// Publishes the agent's rate limit, usage and provider session to the optional scoped contexts
    /// and records the rate limit. It then moves the execution to its terminal status, appends one
    /// usage record per attempt, saves, and appends the terminal event. A failed status transition
    /// or save is returned as a failure; the terminal event is best-effort.
    /// </summary>
    private async Task<Result> PersistAgentOutcomeAsync(
        Execution execution,
        AgentResource resource,
        Agent agent,
        AgentResult agentResult,
        bool timedOut,
        CancellationToken cancellationToken)
    {
        if (rateLimitContext is not null)
        {
            // A null RateLimit clears any earlier value on the context instead of leaving it in
            // place.
            rateLimitContext.RateLimit = agentResult.RateLimit is null
                ? null
                : new ReportedRateLimit(agentResult.RateLimit.ResetAt);
        }

        if (usageContext is not null)
        {
            usageContext.Usage = new ReportedUsage(agentResult.InputTokens, agentResult.OutputTokens);
        }

        if (providerSessionContext is not null)
        {
            providerSessionContext.ProviderSessionId = agentResult.ProviderSessionId;
        }

        // Runs only when the agent reported a rate limit and the execution has a resource. The
        // exception filter below still lets cancellation propagate.
        if (rateLimitRecorder is not null && agentResult.RateLimit is { } rateLimit)
        {
            var resourceId = execution.AgentResourceId;
            if (resourceId is not null)
            {
                try
                {
                    await rateLimitRecorder
                        .RecordAsync(resourceId.Value, rateLimit.ResetAt, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Persisting the rate-limit observation is best-effort: a
                    // failure here does not change the agent's outcome, so it
                    // must not crash the coordination workflow.
                }
            }
        }

        // A blank or whitespace error falls back to "Agent failed.", and the same text is used by
        // MarkFailed and as the snapshot summary.
        var failureReason = string.IsNullOrWhiteSpace(agentResult.Error) ? "Agent failed." : agentResult.Error;
        var snapshot = BuildResultSnapshot(agentResult, failureReason);

        // A Cancelled result is recorded as TimedOut only when timedOut is true. An unknown status
        // produces a validation failure and nothing is saved.
        var statusResult = agentResult.Status switch
        {
            AgentCompletionStatus.Succeeded => execution.MarkSucceeded(snapshot),
            AgentCompletionStatus.Failed => execution.MarkFailed(failureReason, snapshot),
            AgentCompletionStatus.Cancelled when timedOut => execution.MarkTimedOut(agentResult.Summary, snapshot),
            AgentCompletionStatus.Cancelled => execution.MarkCancelled(snapshot),
            _ => Result.Failure(DomainError.Validation($"Unknown agent completion status '{agentResult.Status}'.")),
        };

        if (statusResult.IsFailure)
        {
            return statusResult;
        }

        if (timedOut)
        {
            AgentOrchestratorMetrics.ExecutionsTimedOut.Add(1);
        }

        // ExistsAsync is keyed by execution id and attempt count, so a second pass for the same
        // attempt does not append another usage record.
        if (usageRecordStore is not null &&
            !await usageRecordStore.ExistsAsync(execution.Id, execution.AttemptCount, cancellationToken).ConfigureAwait(false))
        {
            var estimatedCostUsd = priceCatalog.EstimateCostUsd(
                resource.AccessMode,
                resource.Model,
                agentResult.InputTokens,
                agentResult.OutputTokens);
            var usageRecord = UsageRecord.Capture(
                execution,
                resource,
                agent,
                agentResult.InputTokens,
                agentResult.OutputTokens,
                estimatedCostUsd);
            await usageRecordStore.AppendAsync(usageRecord, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            await PersistAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The error text includes the agent status, summary and error so the outcome is not
            // lost when the save fails.
            return Result.Failure(DomainError.Validation(
                $"Failed to persist execution outcome (agent={agentResult.Status}, summary={agentResult.Summary}, error={agentResult.Error}): " +
                exception.GetType().Name + ": " + exception.Message));
        }

        // Mirrors the status switch above. An unknown status cannot reach this point because that
        // switch already returned a failure.
        var terminalEvent = agentResult.Status switch
        {
            AgentCompletionStatus.Succeeded => ExecutionEventType.ExecutionCompleted,
            AgentCompletionStatus.Failed => ExecutionEventType.ExecutionFailed,
            AgentCompletionStatus.Cancelled when timedOut => ExecutionEventType.ExecutionTimedOut,
            AgentCompletionStatus.Cancelled => ExecutionEventType.ExecutionCancelled,
            _ => ExecutionEventType.ExecutionFailed,
        };

        try
        {
            // The summary is preferred over the error as the message. Artifacts go into the JSON
            // payload, or null when they are absent or empty.
            await AppendAsync(
                execution.Id,
                terminalEvent,
                agentResult.Summary ?? agentResult.Error,
                SerializeArtifacts(agentResult.Artifacts),
                cancellationToken).ConfigureAwait(false);
        }
        catch { }

        return Result.Success();
    }

    /// <summary>
    /// Marks the logical workspace failed unconditionally, then leaves the execution failure, save
    /// and event to FailExecutionAsync.
    /// </summary>
    private async Task FailAfterPrepareAsync(
        Execution execution,
        Workspace logical,
        string reason,
        CancellationToken cancellationToken)
    {
        logical.MarkFailed(reason);
        await FailExecutionAsync(execution, reason, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The workspace is failed only while it is still Requested or Preparing, and the execution is
    /// cancelled only if it is not already terminal, so a late cancel does not overwrite a recorded
    /// outcome. The ExecutionCancelled event is appended in either case, and save and append errors
    /// are swallowed.
    /// </summary>
    private async Task CancelExecutionAsync(
        Execution execution,
        Workspace logical,
        string reason,
        CancellationToken cancellationToken)
    {
        if (logical.Status is WorkspaceStatus.Requested or WorkspaceStatus.Preparing)
        {
            logical.MarkFailed(reason);
        }

        if (execution.Status is not (ExecutionStatus.Cancelled or ExecutionStatus.TimedOut or
            ExecutionStatus.Failed or ExecutionStatus.Succeeded))
        {
            execution.MarkCancelled(resultSnapshot: null);
        }

        try
        {
            await PersistAsync(cancellationToken).ConfigureAwait(false);
        }
        catch { }

        try
        {
            await AppendAsync(execution.Id, ExecutionEventType.ExecutionCancelled, reason, cancellationToken).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// Uses the same guards as CancelExecutionAsync but marks the execution Failed. If the save
    /// throws, a single ExecutionFailed event carries both the persistence error and the original
    /// reason instead of the plain reason.
    /// </summary>
    private async Task FailExecutionAsync(Execution execution, string? reason, CancellationToken cancellationToken)
    {
        var logical = execution.Workspace;
        if (logical is not null && logical.Status is WorkspaceStatus.Requested or WorkspaceStatus.Preparing)
        {
            logical.MarkFailed(reason);
        }

        if (execution.Status is not (ExecutionStatus.Cancelled or ExecutionStatus.TimedOut or
            ExecutionStatus.Failed or ExecutionStatus.Succeeded))
        {
            execution.MarkFailed(reason, resultSnapshot: null);
        }

        try
        {
            await PersistAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception persistenceException)
        {
            try
            {
                await AppendAsync(
                    execution.Id,
                    ExecutionEventType.ExecutionFailed,
                    $"Persistence failed while recording failure: {persistenceException.GetType().Name}: {persistenceException.Message}. Original: {reason}",
                    cancellationToken).ConfigureAwait(false);
            }
            catch { }
            return;
        }

        try
        {
            await AppendAsync(execution.Id, ExecutionEventType.ExecutionFailed, reason, cancellationToken).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// Asks the workspace manager to clean up with CancellationToken.None. If that fails,
    /// CleanupFailed is recorded and the logical workspace is not disposed. On success, a Ready or
    /// Failed logical workspace is marked Disposed and saved, and WorkspaceDisposed is appended
    /// with the root path.
    /// </summary>
    private async Task TryCleanupAsync(Execution execution, PhysicalWorkspace physical)
    {
        try
        {
            var handle = new PhysicalWorkspaceHandle(physical.WorkspaceId, physical.ExecutionId, physical.RootPath);
            await workspaceManager.CleanupAsync(
                    handle,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception cleanupException)
        {
            var failureSummary = "Workspace cleanup failed: " + cleanupException.GetType().Name + ": " +
                                 cleanupException.Message;
            try
            {
                await AppendAsync(physical.ExecutionId, ExecutionEventType.CleanupFailed,
                    failureSummary, CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
            return;
        }

        var logical = execution.Workspace;
        if (logical is not null && logical.Status is WorkspaceStatus.Ready or WorkspaceStatus.Failed)
        {
            logical.MarkDisposed();
            try
            {
                await PersistAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }

        try
        {
            await AppendAsync(physical.ExecutionId, ExecutionEventType.WorkspaceDisposed,
                physical.RootPath, CancellationToken.None).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// Single save point through the unit of work; callers in this class ignore the returned count.
    /// </summary>
    private Task<int> PersistAsync(CancellationToken cancellationToken) => unitOfWork.SaveChangesAsync(cancellationToken);

    /// <summary>
    /// Overload without a payload; it forwards to the event store with payloadJson set to null.
    /// </summary>
    private Task AppendAsync(
        Guid executionId,
        ExecutionEventType type,
        string? message,
        CancellationToken cancellationToken) =>
        eventStore.AppendAsync(executionId, type, message, payloadJson: null, cancellationToken);

    private Task AppendAsync(
        Guid executionId,
        ExecutionEventType type,
        string? message,
        string? payloadJson,
        CancellationToken cancellationToken) =>
        eventStore.AppendAsync(executionId, type, message, payloadJson, cancellationToken);

    /// <summary>
    /// Null for absent or empty artifacts, so events without artifacts carry no payload.
    /// </summary>
    private static string? SerializeArtifacts(AgentResultArtifacts? artifacts) =>
        artifacts is null || artifacts.IsEmpty
            ? null
            : JsonSerializer.Serialize(artifacts, ArtifactsPayloadJsonOptions);

    /// <summary>
    /// A Failed result uses the normalized failure reason as its summary, and other results use the
    /// agent summary. The pull request URL is taken only from non-empty artifacts.
    /// </summary>
    private static ExecutionResultSnapshot? BuildResultSnapshot(AgentResult agentResult, string? failureReason)
    {
        var summary = agentResult.Status == AgentCompletionStatus.Failed
            ? failureReason
            : agentResult.Summary;

        string? pullRequestUrl = null;
        var artifacts = agentResult.Artifacts;
        if (artifacts is not null && !artifacts.IsEmpty)
        {
            pullRequestUrl = artifacts.PullRequestUrl;
        }

        return ExecutionResultSnapshot.Create(summary, pullRequestUrl);
    }
}
