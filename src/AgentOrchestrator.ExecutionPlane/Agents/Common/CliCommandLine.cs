using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>
/// The parts of a coding-CLI command line that the four CLI builders share: the prompt, the model, extra
/// arguments with protected flags refused, and the credential environment.
/// </summary>
internal static class CliCommandLine
{
    /// <summary>The title, then a blank line and the description when there is one, e.g. "Fix bug\n\nDetails" on Unix.</summary>
    public static string BuildPrompt(AgentTaskSnapshot task)
    {
        ArgumentNullException.ThrowIfNull(task);
        var description = task.Description?.Trim();
        return string.IsNullOrEmpty(description)
            ? task.Title.Trim()
            : task.Title.Trim() + Environment.NewLine + Environment.NewLine + description;
    }

    /// <summary>A per-execution model beats the configured default.</summary>
    public static void AppendModel(List<string> args, AgentExecutionSettings settings, string? defaultModel)
    {
        var model = string.IsNullOrWhiteSpace(settings.Model) ? defaultModel : settings.Model;
        if (!string.IsNullOrWhiteSpace(model))
        {
            args.Add("--model");
            args.Add(model.Trim());
        }
    }

    /// <summary>Empty entries are skipped; one protected flag (any casing, <c>--x=y</c> too) rejects the build.</summary>
    public static void AppendAdditionalArguments(
        List<string> args,
        IReadOnlyList<string>? additionalArguments,
        IReadOnlyCollection<string> protectedArgumentNames,
        string cliName)
    {
        foreach (var argument in additionalArguments ?? [])
        {
            if (string.IsNullOrEmpty(argument))
            {
                continue;
            }

            var trimmed = argument.Trim();
            var equalsIndex = trimmed.IndexOf('=');
            var name = equalsIndex > 0 ? trimmed[..equalsIndex] : trimmed;
            if (protectedArgumentNames.Any(p => name.Equals(p, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(
                    $"AdditionalArguments cannot override protected {cliName} flag '{argument}'.",
                    nameof(additionalArguments));
            }

            args.Add(argument);
        }
    }

    /// <summary>
    /// Null (inherit the host environment unchanged) for a missing or host-ambient credential. Otherwise the
    /// competing auth variables are blanked and the credential's own variables laid over them.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? BuildEnvironmentOverrides(
        CredentialMaterial? credential,
        IReadOnlyList<string> competingAuthEnvironmentVariableNames)
    {
        if (credential is null || credential.Kind == CredentialKind.HostAmbient)
        {
            return null;
        }

        var merged = competingAuthEnvironmentVariableNames.ToDictionary(name => name, _ => string.Empty, StringComparer.Ordinal);
        foreach (var (key, value) in credential.EnvironmentVariables)
        {
            merged[key] = value;
        }

        return merged;
    }

    /// <summary>Runs the executable in the workspace root; throws for a blank executable or root.</summary>
    public static ProcessDefinition CreateDefinition(
        string executablePath,
        AgentExecutionContext context,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? environment)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            throw new ArgumentException("ExecutablePath is required.", nameof(executablePath));
        }

        if (string.IsNullOrWhiteSpace(context.Workspace.RootPath))
        {
            throw new ArgumentException("Workspace.RootPath is required.", nameof(context));
        }

        return new ProcessDefinition(
            Executable: executablePath.Trim(),
            Arguments: arguments,
            WorkingDirectory: context.Workspace.RootPath,
            EnvironmentVariables: environment);
    }
}
