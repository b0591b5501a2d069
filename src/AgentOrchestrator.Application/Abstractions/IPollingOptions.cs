/*
 * Polling settings: an on/off switch, an interval, and a Validate check.
 */
namespace AgentOrchestrator.Application.Abstractions;

public interface IPollingOptions
{
    bool Enabled { get; }
    TimeSpan Interval { get; }

    void Validate();
}
