/*
 * Response to organization creation: the organization's id and name, plus an API key's id and
 * value.
 */
using System;

namespace AgentOrchestrator.Contracts.Organizations;

public sealed record CreatedOrganizationResponse(Guid Id, string Name, Guid ApiKeyId, string ApiKey);
