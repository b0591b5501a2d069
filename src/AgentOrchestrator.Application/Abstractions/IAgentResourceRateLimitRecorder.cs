/*
 * Records a rate-limit hit for one resource; the reset time may be absent.
 */
namespace AgentOrchestrator.Application.Abstractions;

public interface IAgentResourceRateLimitRecorder
{
    Task RecordAsync(
        Guid agentResourceId,
        DateTimeOffset? resetAt,
        CancellationToken cancellationToken = default);
}
