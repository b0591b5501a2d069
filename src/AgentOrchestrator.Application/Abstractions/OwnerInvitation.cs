/*
 * Holds an invitation's email, status, optional url and optional expiry.
 */
namespace AgentOrchestrator.Application.Abstractions;

public sealed record OwnerInvitation(
    string Id,
    string Email,
    string Status,
    string? Url,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt);
