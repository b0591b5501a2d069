namespace AgentOrchestrator.Domain.Common;

/// <summary>
/// A refused operation: a stable code that callers compare, and a message for people.
/// </summary>
public sealed record DomainError(string Code, string Message)
{
    /// <summary>
    /// Callers compare Code. The message text may vary between calls.
    /// </summary>
    public static DomainError Validation(string message) => new("validation", message);

    public static DomainError Conflict(string message) => new("conflict", message);

    /// <summary>
    /// The id is written in the Guid's default hyphenated form.
    /// </summary>
    public static DomainError NotFound(string entityName, Guid id) => NotFound(entityName, id.ToString());

    public static DomainError NotFound(string entityName, string? id) => new("not_found", $"{entityName} '{id}' was not found.");

    /// <summary>
    /// Carries a fixed message with no detail about the refused operation.
    /// </summary>
    public static DomainError Forbidden() => new("forbidden", "The operation is not permitted.");

    public static DomainError Unavailable(string message) => new("unavailable", message);

    public static DomainError Cancelled(string message) => new("cancelled", message);

    /// <summary>
    /// A specific code for edge refusals, so callers can tell them apart from general validation.
    /// </summary>
    public static DomainError ContinuationEdgeNotAllowed(string message) => new("continuation_edge_not_allowed", message);
}
