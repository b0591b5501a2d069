using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.ExecutionPlane.Agents;
using AgentOrchestrator.ExecutionPlane.Agents.ClaudeCode;
using AgentOrchestrator.ExecutionPlane.Agents.Codex;
using AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;
using AgentOrchestrator.ExecutionPlane.Agents.CursorCli;
using AgentOrchestrator.ExecutionPlane.Processes;
using AgentOrchestrator.ExecutionPlane.Workspaces;

namespace AgentOrchestrator.Tests.ExecutionPlane.Cli;

internal static class CliTestSupport
{
    public static AgentExecutionContext Context(
        string rootPath,
        AgentExecutionMode? mode = null,
        string? resume = null,
        string? description = null) =>
        new(Guid.NewGuid(), Guid.NewGuid(), "cli", AgentTaskSnapshot.Create(Guid.NewGuid(), "Fix bug", description),
            new PhysicalWorkspace(Guid.NewGuid(), Guid.NewGuid(), rootPath, [], new Dictionary<Guid, string>(), new Dictionary<Guid, string>()))
        {
            Settings = new AgentExecutionSettings(Model: "m1", ExecutionMode: mode),
            ResumeFromSessionId = resume,
        };

    /// <summary>Builds the command line of one CLI with its options' executable and extra arguments.</summary>
    public static ProcessDefinition Build(string cli, AgentExecutionContext context, string executable, IReadOnlyList<string> extra, CredentialMaterial? credential = null) => cli switch
    {
        "claude" => ClaudeCodeCommandBuilder.Build(context, new ClaudeCodeOptions { ExecutablePath = executable, AdditionalArguments = extra }, credential),
        "codex" => CodexCommandBuilder.Build(context, new CodexOptions { ExecutablePath = executable, AdditionalArguments = extra }, credential),
        "copilot" => CopilotCliCommandBuilder.Build(context, new CopilotCliOptions { ExecutablePath = executable, AdditionalArguments = extra }, credential),
        _ => CursorCliCommandBuilder.Build(context, new CursorCliOptions { ExecutablePath = executable, AdditionalArguments = extra }, credential),
    };
}

/// <summary>Records every notification as one line: started, message:Kind:text, progress:text, completed:Status:summary.</summary>
internal sealed class RecordingObserver : IAgentObserver
{
    public List<string> Lines { get; } = [];

    public Task OnStartedAsync(AgentStartedNotification notification, CancellationToken cancellationToken = default) => Add("started");

    public Task OnMessageAsync(AgentMessageNotification notification, CancellationToken cancellationToken = default) =>
        Add($"message:{notification.Kind}:{notification.Text}");

    public Task OnProgressAsync(AgentProgressNotification notification, CancellationToken cancellationToken = default) =>
        Add($"progress:{notification.Message}");

    public Task OnCompletedAsync(AgentCompletedNotification notification, CancellationToken cancellationToken = default) =>
        Add($"completed:{notification.Status}:{notification.Summary}");

    private Task Add(string line)
    {
        lock (Lines)
        {
            Lines.Add(line);
        }

        return Task.CompletedTask;
    }
}
