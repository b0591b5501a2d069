/*
 * Defines the application's metric instruments as static fields on one Meter, so any component can
 * record a value by calling Add on a field without injecting anything. Most instruments are
 * monotonic counters covering allocation, scheduling, execution retries, workflow advancement,
 * alerting and billing. The single gauge receives its value through RecordPendingReevaluationMax
 * and is read back whenever a collector observes it. Listeners and exporters only see these
 * instruments after subscribing to the meter by the MeterName string.
 */
using System.Diagnostics.Metrics;

namespace AgentOrchestrator.Application.Observability;

/// <summary>
/// Application-wide instruments on a single <see cref="Meter"/>, without
/// tenant dimensions.
/// </summary>
public static class AgentOrchestratorMetrics
{
    /// <summary>
    /// Collectors match on this exact string, so changing it disconnects any listener or exporter
    /// configured with the old name.
    /// </summary>
    public const string MeterName = "AgentOrchestrator";

    /// <summary>
    /// Static fields initialize in textual order, so Meter must stay declared above every
    /// instrument. A counter moved above it would call CreateCounter on null and fail the type
    /// initializer, making the whole class unusable.
    /// </summary>
    private static readonly Meter Meter = new(MeterName, "1.0.0");

    /// <summary>
    /// Counter&lt;long&gt; records non-negative deltas and may be called from concurrent threads.
    /// The running total is kept by the collector, not in this class, and each instrument name
    /// becomes the exported series name, so renaming one starts a new series.
    /// </summary>
    public static readonly Counter<long> AllocationConflicts = Meter.CreateCounter<long>(
        "agent_orchestrator.allocation.conflicts",
        description: "Allocation attempts that found a candidate resource already actively held.");

    public static readonly Counter<long> LeaseLosses = Meter.CreateCounter<long>(
        "agent_orchestrator.allocation.lease_losses",
        description: "Coordinator heartbeat renewals that observed lease ownership loss.");

    /// <summary>
    /// Incremented per expired-but-still-<c>Active</c> allocation reclaimed by
    /// the background lease sweeper.
    /// </summary>
    public static readonly Counter<long> AllocationsRecovered = Meter.CreateCounter<long>(
        "agent_orchestrator.allocation.recovered",
        description: "Active+expired ResourceAllocations reclaimed by the background lease sweeper.");

    public static readonly Counter<long> ExecutionsReconciled = Meter.CreateCounter<long>(
        "agent_orchestrator.execution.reconciled",
        description: "Orphaned Preparing/Running Executions terminalized to Failed by restart reconciliation.");

    public static readonly Counter<long> RoutingDecisions = Meter.CreateCounter<long>(
        "agent_orchestrator.routing.decisions",
        description: "Resource routing decisions made by the configured IResourceRoutingPolicy.");

    public static readonly Counter<long> StarvedClaimTicks = Meter.CreateCounter<long>(
        "agent_orchestrator.scheduler.starved_claim_ticks",
        description: "Claim ticks that found Pending candidates but could allocate none of them.");

    public static readonly Counter<long> SchedulerClaims = Meter.CreateCounter<long>(
        "agent_orchestrator.scheduler.claims",
        description: "Pending Executions claimed by the scheduler per tick.");

    public static readonly Counter<long> CredentialAvailabilityFailures = Meter.CreateCounter<long>(
        "agent_orchestrator.credential.availability_failures",
        description: "Credential availability checks that failed to reach the secret store.");

    public static readonly Counter<long> SchedulerDispatchFailures = Meter.CreateCounter<long>(
        "agent_orchestrator.scheduler.dispatch_failures",
        description: "Scheduler-dispatched CoordinateAsync calls that threw an unhandled exception.");

    /// <summary>
    /// This counter and the four retry counters below all describe a Failed or TimedOut Execution,
    /// each naming a different outcome: requeued, attempts exhausted, retries disabled, workflow
    /// cancelling, or payment overdue.
    /// </summary>
    public static readonly Counter<long> ExecutionsTimedOut = Meter.CreateCounter<long>(
        "agent_orchestrator.execution.timed_out",
        description: "Executions terminalized to TimedOut because their configured deadline elapsed.");

    public static readonly Counter<long> ExecutionsRetried = Meter.CreateCounter<long>(
        "agent_orchestrator.execution.retried",
        description: "Failed/TimedOut Executions requeued to Pending for another attempt.");

    public static readonly Counter<long> ExecutionRetriesExhausted = Meter.CreateCounter<long>(
        "agent_orchestrator.execution.retry_exhausted",
        description: "Failed/TimedOut Executions left in their terminal status after exhausting retry attempts.");

    public static readonly Counter<long> ExecutionRetriesDisabled = Meter.CreateCounter<long>(
        "agent_orchestrator.execution.retries_disabled",
        description: "Failed/TimedOut Executions dead-lettered because retries are disabled for this deployment.");

    public static readonly Counter<long> ExecutionRetriesAbandonedForWorkflowCancellation = Meter.CreateCounter<long>(
        "agent_orchestrator.execution.retries_abandoned_workflow_cancelling",
        description: "Failed/TimedOut Executions dead-lettered because their owning WorkflowRun is cancelling.");

    public static readonly Counter<long> ExecutionRetriesBlockedPaymentOverdue = Meter.CreateCounter<long>(
        "agent_orchestrator.execution.retries_blocked_payment_overdue",
        description: "Failed/TimedOut Executions dead-lettered on retry because their organization is hard-blocked for overdue payment.");

    public static readonly Counter<long> WorkflowAdvancePaymentOverdueBlocked = Meter.CreateCounter<long>(
        "agent_orchestrator.workflow.advance_payment_overdue_blocked",
        description: "Workflow successor materializations refused because their organization is hard-blocked for overdue payment.");

    /// <summary>
    /// No tags are defined on any instrument here. The per-code breakdown this description mentions
    /// exists only if callers pass the code as a tag on each Add.
    /// </summary>
    public static readonly Counter<long> WorkflowAdvanceMaterializationRefused = Meter.CreateCounter<long>(
        "agent_orchestrator.workflow.advance_materialization_refused",
        description: "Workflow successor materializations refused, by DomainError code.");

    public static readonly Counter<long> AlertsProviderUnavailableRaised = Meter.CreateCounter<long>(
        "agent_orchestrator.alerts.provider_unavailable_raised",
        description: "Alerts raised because a previously-reported Subscription CLI provider disappeared from a node's capability report.");

    public static readonly Counter<long> AlertStoreFailures = Meter.CreateCounter<long>(
        "agent_orchestrator.alerts.store_failures",
        description: "Alert raise/resolve attempts that failed for a reason other than the expected open-alert race.");

    /// <summary>
    /// The billing counters count failures only, so a silent counter means either success or no
    /// billing traffic. The two cases cannot be told apart from these instruments alone.
    /// </summary>
    public static readonly Counter<long> StripeCheckoutFailures = Meter.CreateCounter<long>(
        "agent_orchestrator.billing.stripe_checkout_failures",
        description: "Stripe API calls during self-serve checkout that failed (StripeException or transport failure).");

    public static readonly Counter<long> StripeWebhookFailures = Meter.CreateCounter<long>(
        "agent_orchestrator.billing.stripe_webhook_failures",
        description: "Verified Stripe webhook events whose processing failed after signature verification succeeded.");

    public static readonly Counter<long> SeatQuantityReconciliationFailures = Meter.CreateCounter<long>(
        "agent_orchestrator.billing.seat_reconciliation_failures",
        description: "Per-organization Stripe seat-quantity synchronization attempts that failed during the daily reconciliation tick.");

    public static readonly Counter<long> StripePortalFailures = Meter.CreateCounter<long>(
        "agent_orchestrator.billing.stripe_portal_failures",
        description: "Stripe API calls to create a Billing Portal session that failed (StripeException or transport failure).");

    /// <summary>
    /// Exchange stores the value as given, so the gauge shows the most recent sample, not the
    /// largest ever recorded. For example, recording 7 and then 3 leaves 3, so the maximum across
    /// pending executions must be computed by the caller. Interlocked keeps the 64-bit write atomic
    /// even on 32-bit platforms.
    /// </summary>
    public static void RecordPendingReevaluationMax(long value) =>
        Interlocked.Exchange(ref _pendingReevaluationMax, value);

    /// <summary>
    /// The field starts at 0, so the gauge reports 0 until the first sample is recorded.
    /// </summary>
    private static long _pendingReevaluationMax;

    /// <summary>
    /// Highest <c>AgentRoutingDecided</c> count for any single Execution that
    /// was still <c>Pending</c> as of the last recorded sample.
    /// </summary>
    public static readonly ObservableGauge<long> PendingReevaluationMax =
        Meter.CreateObservableGauge(
            "agent_orchestrator.execution.pending_reevaluation_max",
            observeValue: () => Interlocked.Read(ref _pendingReevaluationMax),
            description: "Highest AgentRoutingDecided count for any single Execution still Pending, as of the last sample.");
}
