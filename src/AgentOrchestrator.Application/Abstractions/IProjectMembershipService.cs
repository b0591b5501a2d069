using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Identity;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>Per-project membership lifecycle (OA spec §3.8): grant/list/revoke project assignments. Organization Owner/Admin only (endpoints.md); a foreign project, an ineligible target, or a non-member caller all collapse to the same not-found/forbidden shape at the endpoint layer, never an unconditional 404.</summary>
public interface IProjectMembershipService
{
    /// <summary>
    /// Grant and revoke take projectId and userId, not a membership id.
    /// </summary>
    Task<Result<ProjectMemberDetail>> GrantAsync(
        Guid projectId,
        Guid userId,
        CancellationToken cancellationToken = default);

    Task<Result> RevokeAsync(
        Guid projectId,
        Guid userId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProjectMemberDetail>> ListAsync(
        Guid projectId,
        CancellationToken cancellationToken = default);
}
