namespace AgentOrchestrator.ExecutionPlane.Agents;

/// <summary>
/// Agent keys of the built-in runtime agents; each equals the key of its
/// <see cref="AgentOrchestrator.Domain.Agents.BuiltInAgentCatalog"/> entry.
/// </summary>
public static class AgentDefinitions
{
    public const string ClaudeCode = "claude-code";
    public const string Codex = "codex";
    public const string CursorCli = "cursor-cli";
    public const string CopilotCli = "copilot-cli";
    public const string ClaudeApi = "claude-api";
    public const string OpenAiApi = "openai-api";
}
