using System.Collections.Generic;

namespace AgentOrchestrator.Contracts.Common;

/// <summary>
/// Generic response wrapper for paged list responses.
/// </summary>
/// <param name="Items">The items on the current page.</param>
/// <param name="TotalCount">Total number of records matching the filter.</param>
/// <param name="Limit">Effective limit that was applied.</param>
/// <param name="Offset">Effective offset that was applied.</param>
public sealed record PagedResponse<T>(
    IReadOnlyList<T> Items,
    int TotalCount,
    int Limit,
    int Offset);
