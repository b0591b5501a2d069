namespace AgentOrchestrator.Domain.Alerts;

/// <summary>
/// What an operator alert is about: a provider that cannot currently serve work, or a task
/// waiting for a human's input.
/// </summary>
public enum AlertCategory
{
    /// <summary>
    /// Explicit values suggest these numbers are stored; append new categories rather than
    /// renumber.
    /// </summary>
    ProviderUnavailable = 0,
    HumanInputRequired = 1,
}
