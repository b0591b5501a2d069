/*
 * Immutable record holding an execution event's type, message and payload JSON string.
 */
namespace AgentOrchestrator.Contracts.Executions;

public sealed record AppendExecutionEventRequest(string Type, string Message, string PayloadJson);
