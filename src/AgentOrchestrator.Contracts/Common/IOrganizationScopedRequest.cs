/*
 * Contract for requests that expose the organization Guid they are scoped to.
 */
using System;

namespace AgentOrchestrator.Contracts.Common
{
    public interface IOrganizationScopedRequest
    {
        Guid OrganizationId { get; }
    }
}
