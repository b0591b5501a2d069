namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Bound from <c>SecretStore:File</c>: the JSON secrets file the local agent's <c>secrets</c> commands write.
/// </summary>
public sealed class FileSecretStoreOptions
{
    public string Path { get; set; } = string.Empty;
}
