/*
 * Settings for calls to the Claude Messages API: model name, per-response token cap and endpoint,
 * each with a default.
 */
namespace AgentOrchestrator.ExecutionPlane.Agents.ClaudeApi;

public sealed record ClaudeApiOptions
{
    public const string DefaultModel = "claude-sonnet-5";

    public string Model { get; init; } = DefaultModel;

    public int MaxTokens { get; init; } = 4_096;

    public Uri Endpoint { get; init; } = new("https://api.anthropic.com/v1/messages");
}
