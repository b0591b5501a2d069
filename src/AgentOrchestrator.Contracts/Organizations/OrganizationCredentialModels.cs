/*
 * Records for creating an organization credential from a kind and environment variables, and for
 * returning only credential names.
 */
using System.Collections.Generic;

namespace AgentOrchestrator.Contracts.Organizations;

public sealed record CreateOrganizationCredentialRequest(
    string CredentialReferenceId,
    string Kind,
    IReadOnlyDictionary<string, string> EnvironmentVariables);

public sealed record OrganizationCredentialNamesResponse(IReadOnlyList<string> Names);
