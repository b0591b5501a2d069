namespace AgentOrchestrator.Contracts.Common;

/// <summary>
/// Web app configuration exposed to clients.
/// </summary>
/// <param name="WebAppBaseUrl">The WebApp base URL.</param>
public sealed record WebAppConfigResponse(
    string WebAppBaseUrl);
