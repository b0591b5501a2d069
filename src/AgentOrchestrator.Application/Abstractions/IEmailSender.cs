/*
 * Sends organization invitations by email and reports the outcome through a Result.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

public interface IEmailSender
{
    Task<Result> SendOrganizationInvitationAsync(
        string toEmail,
        string organizationName,
        CancellationToken cancellationToken = default);
}
