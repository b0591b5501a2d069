/*
 * Pairs a list of items with a separate total count for paged results.
 */
namespace AgentOrchestrator.Application.Abstractions;

using AgentOrchestrator.Domain.Identity;

public sealed record Page<T>(IReadOnlyList<T> Items, int TotalCount);
