/*
 * Contract for requests that expose the project Guid they are scoped to.
 */
using System;

namespace AgentOrchestrator.Contracts.Common
{
    public interface IProjectScopedRequest
    {
        Guid ProjectId { get; }
    }
}
