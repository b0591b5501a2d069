using System.IO;
using System.Text.Json;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Saves an API agent's key in the per-user secrets file under a credential reference, and points
/// the config file's secret store at that file so the agent reads it on its next start.
/// </summary>
public static class SecretCommand
{
    /// <summary>The environment variable each API agent reads its key from.</summary>
    public static IReadOnlyDictionary<string, string> EnvironmentVariableByAgent { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["claude-api"] = "ANTHROPIC_API_KEY",
        ["openai-api"] = "OPENAI_API_KEY",
    };

    /// <summary>
    /// True once the key is stored; otherwise a message on <paramref name="error"/>, which never
    /// holds the key itself.
    /// </summary>
    public static bool TrySave(string referenceId, string environmentVariableName, string secret, TextWriter error)
    {
        ArgumentNullException.ThrowIfNull(error);
        try
        {
            LocalAgentSecretsFile.Set(referenceId, environmentVariableName, secret);
            LocalAgentConfigFile.EnsureSecretStorePath(LocalAgentSecretsFile.Path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            error.WriteLine($"Could not save the API key under '{referenceId}': {exception.Message}");
            return false;
        }
    }
}
