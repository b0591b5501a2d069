namespace AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>
/// Transport-neutral description of an external process to launch. No shell, platform or automation
/// assumptions: the concrete runner launches <see cref="Executable"/> directly (<c>UseShellExecute = false</c>)
/// with an explicit argument collection — never a single composed command string.
/// </summary>
/// <remarks>
/// No semantic validation here (e.g. non-empty executable, timeout &gt; 0): a constructed definition is a
/// plain data value. Callers validate intent at the point of use.
/// </remarks>
public sealed record ProcessDefinition(
    string Executable,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    IReadOnlyDictionary<string, string>? EnvironmentVariables = null,
    TimeSpan? Timeout = null,
    string? StandardInput = null);
