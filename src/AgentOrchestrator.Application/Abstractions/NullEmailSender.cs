using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Safe default when no delivery provider is configured.
/// </summary>
public sealed class NullEmailSender : IEmailSender
{
    /// <summary>
    /// Reported as a conflict failure, not thrown, so invitation flows get a result they can show
    /// to the user.
    /// </summary>
    public Task<Result> SendOrganizationInvitationAsync(
        string toEmail,
        string organizationName,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(
            Result.Failure(
                DomainError.Conflict("Email sending is not configured.")));
}
