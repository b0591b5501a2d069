using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Workflows;
using AgentOrchestrator.ExecutionPlane.Workspaces;

namespace AgentOrchestrator.ExecutionPlane.Agents;

public sealed class AgentExecutionContextFactory
{
    /// <summary>
    /// Builds the agent's view of one execution: the task with the workspace layout, root input and inbound
    /// context appended to its description, the resource's settings, and the session to resume when it was
    /// recorded under this agent (or under no agent key).
    /// </summary>
    public AgentExecutionContext Create(
        Execution execution,
        DevelopmentTask task,
        AgentResource resource,
        string agentKey,
        PhysicalWorkspace workspace,
        WorkflowStepContext? inboundContext = null,
        string? rootInput = null)
    {
        var layout = (execution.Workspace?.Repositories ?? [])
            .Select(entry => DescribeRepository(
                workspace.RootPath,
                workspace.RepositoryLocations[entry.RepositoryId],
                entry.RequestedRevisionKind,
                entry.RequestedRevisionValue))
            .ToList();
        var description = ComposeDescription(task.Description, layout, inboundContext, rootInput);
        var snapshot = AgentTaskSnapshot.Create(task.Id, task.Title, description, workspace.Repositories.Select(r => r.RepositoryId));
        var resumes = execution.ResumeFromAgentKey is null
            || string.Equals(execution.ResumeFromAgentKey, agentKey, StringComparison.OrdinalIgnoreCase);

        return new AgentExecutionContext(execution.Id, resource.Id, agentKey, snapshot, workspace)
        {
            Settings = AgentExecutionSettings.FromResource(resource),
            ResumeFromSessionId = resumes ? execution.ResumeFromSessionId : null,
        };
    }

    /// <summary>
    /// Appends the workspace layout, the root input and the inbound <see cref="WorkflowStepContext"/> to the
    /// agent's task description. The layout tells the agent that repositories live in subdirectories of the
    /// workspace root rather than at the root itself.
    /// </summary>
    private static string ComposeDescription(
        string? description,
        List<string> workspaceLayout,
        WorkflowStepContext? inboundContext,
        string? rootInput)
    {
        // Section order is fixed: layout, then root input, then previous-step context, each
        // separated by a blank line.
        var sections = new List<string>();
        if (workspaceLayout.Count > 0)
        {
            sections.Add(RenderWorkspaceLayout(workspaceLayout));
        }
        // An empty root input still adds its header, since only null is skipped.
        if (rootInput is not null)
        {
            sections.Add("--- Root input for this workflow run ---\n" + rootInput);
        }
        if (inboundContext is not null)
        {
            sections.Add(RenderInboundContext(inboundContext));
        }

        if (sections.Count == 0)
        {
            // With nothing to append the description is returned as given, which may be null
            // despite the non-null return type.
            return description!;
        }

        var rendered = string.Join("\n\n", sections);
        // A blank description is dropped rather than prefixed, so the result starts directly with
        // the first section header.
        return string.IsNullOrWhiteSpace(description) ? rendered : description + "\n\n" + rendered;
    }

    private static string RenderWorkspaceLayout(List<string> repositories)
    {
        var lines = new List<string>
        {
            "--- Workspace layout ---",
            "Your working directory is the workspace root. Each repository is checked out into its",
            "own subdirectory below, so repository-relative paths must be prefixed accordingly:",
        };
        lines.AddRange(repositories.Select(repository => "- " + repository));
        return string.Join("\n", lines);
    }

    private static string DescribeRepository(
        string rootPath,
        string repositoryPath,
        RepositoryRevisionKind revisionKind,
        string? revisionValue)
    {
        // For example root /w and repository /w/api/src give "api/src", rendered as "api/src/
        // (branch main)" when a revision value is present.
        var relative = Path.GetRelativePath(rootPath, repositoryPath);
        // Defensive: a repository path outside the root would make the relative path useless as a prefix.
        if (string.IsNullOrEmpty(relative)
            || relative == "."
            || Path.IsPathRooted(relative)
            || relative.StartsWith("..", StringComparison.Ordinal))
        {
            relative = Path.GetFileName(
                repositoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        // Forward slashes regardless of platform.
        var normalized = relative.Replace(Path.DirectorySeparatorChar, '/');
        // The kind is only shown alongside a non-blank value; a blank value renders the bare
        // "name/" prefix.
        return string.IsNullOrWhiteSpace(revisionValue)
            ? normalized + "/"
            : $"{normalized}/ ({revisionKind.ToString().ToLowerInvariant()} {revisionValue})";
    }

    private static string RenderInboundContext(WorkflowStepContext context)
    {
        var lines = new List<string>
        {
            "--- Context from the previous workflow step ---",
            $"Outcome: {context.PredecessorOutcome}",
        };
        if (!string.IsNullOrWhiteSpace(context.Summary))
        {
            lines.Add("Summary: " + context.Summary);
        }
        if (context.Artifacts?.PullRequestUrl is { } pullRequestUrl)
        {
            lines.Add("Pull request: " + pullRequestUrl);
        }
        if (context.Truncated)
        {
            lines.Add("(Some of this context was truncated to fit size limits.)");
        }

        return string.Join('\n', lines);
    }
}
