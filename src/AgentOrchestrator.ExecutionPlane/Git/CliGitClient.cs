using System.Text.RegularExpressions;
using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.ExecutionPlane.Git;

/// <summary>Runs local Git via <see cref="IProcessExecutor"/>.</summary>
public sealed class CliGitClient : IGitClient
{
    // Restrict Git to file and HTTPS transports in automation.
    private static readonly IReadOnlyDictionary<string, string> RestrictedGitEnvironment =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["GIT_ALLOW_PROTOCOL"] = "file:https",
        };

    private static readonly Regex UrlUserInfoPattern = new(
        @"(?i)\b(https?://)([^/\s'""@]+)@",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Matches whole tokens with known provider prefixes; anything without one of these prefixes is
    /// left as it is.
    /// </summary>
    private static readonly Regex TokenLikePattern = new(
        @"(?i)\b(ghp_[A-Za-z0-9_]+|github_pat_[A-Za-z0-9_]+|glpat-[A-Za-z0-9_\-]+|xox[baprs]-[A-Za-z0-9\-]+)\b",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private readonly IProcessExecutor _processExecutor;
    private readonly string _gitExecutable;

    public CliGitClient(IProcessExecutor processExecutor, string? gitExecutable = null)
    {
        _processExecutor = processExecutor ?? throw new ArgumentNullException(nameof(processExecutor));
        _gitExecutable = string.IsNullOrWhiteSpace(gitExecutable) ? "git" : gitExecutable;
    }

    public async Task CloneAsync(string cloneUrl, string destinationPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cloneUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        // Transport is checked before any directory is created, so a rejected URL leaves nothing
        // on disk.
        EnsureSupportedTransport(cloneUrl);

        // Resolved through the full path so a relative destination such as "repo" still yields a
        // parent, namely the current directory.
        var parent = Path.GetDirectoryName(Path.GetFullPath(destinationPath))
                     ?? throw new GitClientException("clone", "Destination path has no parent directory.");
        Directory.CreateDirectory(parent);

        // Git refuses a non-empty target; checking here gives a clear error instead of a redacted
        // Git message.
        if (Directory.Exists(destinationPath) && Directory.EnumerateFileSystemEntries(destinationPath).Any())
        {
            throw new GitClientException("clone", "Destination directory is not empty.");
        }

        // Redirects are turned off only for HTTPS, so a server cannot send the clone to a
        // different host or transport.
        var cloneArgs = cloneUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? new[] { "-c", "http.followRedirects=false", "clone", "--", cloneUrl, destinationPath }
            : new[] { "clone", "--", cloneUrl, destinationPath };

        // Runs in the parent directory because the destination may not exist yet.
        await RunGitAsync(parent, cloneArgs, operation: "clone", cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> ResolveRevisionAsync(string repositoryPath, string revision, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(revision);

        EnsureGitRepository(repositoryPath);

        // Remote-tracking refs come first, so a branch name resolves to origin's tip even when a
        // stale local branch of the same name exists; the plain revision comes last so SHAs and
        // tags still resolve.
        GitClientException? lastFailure = null;
        foreach (var spec in new[] { $"refs/remotes/origin/{revision}", $"refs/heads/{revision}", revision })
        {
            try
            {
                var output = await RunGitCaptureAsync(
                    repositoryPath,
                    new[] { "rev-parse", "--verify", $"{spec}^{{commit}}" },
                    operation: "resolve-revision",
                    cancellationToken).ConfigureAwait(false);

                return NormalizeSha(output);
            }
            catch (GitClientException ex)
            {
                lastFailure = ex;
            }
        }

        // The last failure is kept as the inner exception; the revision in the message is cut to
        // 80 characters.
        throw new GitClientException("resolve-revision", $"Revision '{SanitizeRevisionForMessage(revision)}' could not be resolved.", lastFailure);
    }

    public async Task CheckoutCommitAsync(string repositoryPath, string commitSha, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(commitSha);

        EnsureGitRepository(repositoryPath);
        // Rejects anything that is not 7–64 hex characters, so a branch name or an option-like
        // string never reaches checkout.
        var normalized = NormalizeSha(commitSha);
        await RunGitAsync(repositoryPath, new[] { "checkout", "--detach", normalized }, operation: "checkout", cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> GetHeadCommitAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        EnsureGitRepository(repositoryPath);

        var output = await RunGitCaptureAsync(repositoryPath, new[] { "rev-parse", "HEAD" }, operation: "get-head", cancellationToken)
            .ConfigureAwait(false);
        return NormalizeSha(output);
    }

    /// <summary>
    /// Allows only HTTPS without embedded credentials, or a rooted local path; SSH forms get their
    /// own message.
    /// </summary>
    internal static void EnsureSupportedTransport(string cloneUrl)
    {
        var trimmed = cloneUrl.Trim();
        if (trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var authority = trimmed["https://".Length..];
            var at = authority.IndexOf('@');
            var slash = authority.IndexOf('/');
            if (at >= 0 && (slash < 0 || at < slash))
            {
                throw new GitClientException(
                    "clone",
                    "Clone URLs must not embed credentials. Use ambient Git auth or a future credential reference.");
            }

            return;
        }

        if (IsSupportedLocalPath(trimmed))
        {
            return;
        }

        // Checked after the local path, so a rooted path containing '@' and ':' is still accepted
        // as local.
        if (trimmed.StartsWith("git@", StringComparison.Ordinal) ||
            trimmed.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase) ||
            LooksLikeScpStyleSsh(trimmed))
        {
            throw new GitClientException(
                "clone",
                "MVP limitation: SSH remotes are not supported. Use HTTPS or a local path.");
        }

        throw new GitClientException(
            "clone",
            "Unsupported Git transport. MVP allows HTTPS URLs or local filesystem paths.");
    }

    private static bool IsSupportedLocalPath(string cloneUrl)
    {
        if (cloneUrl.Contains("://", StringComparison.Ordinal))
        {
            return false;
        }

        return Path.IsPathRooted(cloneUrl);
    }

    private static bool LooksLikeScpStyleSsh(string cloneUrl)
    {
        var atIndex = cloneUrl.IndexOf('@');
        // A leading '@' or no '@' at all is not scp-style.
        if (atIndex <= 0)
        {
            return false;
        }

        // Example: git@github.com:org/repo.git
        return cloneUrl.IndexOf(':', atIndex + 1) > atIndex + 1 &&
               !cloneUrl.Contains("://", StringComparison.Ordinal);
    }

    private static void EnsureGitRepository(string repositoryPath)
    {
        var gitDir = Path.Combine(repositoryPath, ".git");
        // ".git" may be a file as well as a directory, as in worktrees and submodules.
        if (!Directory.Exists(repositoryPath) || (!Directory.Exists(gitDir) && !File.Exists(gitDir)))
        {
            throw new GitClientException("repository", "Path is not a Git repository.");
        }
    }

    private static string NormalizeSha(string raw)
    {
        var trimmed = raw.Trim();
        // Length 7–64 covers abbreviated SHA-1 up to full SHA-256; mixed case is lowered so equal
        // SHAs compare equal.
        if (trimmed.Length is < 7 or > 64 || !trimmed.All(c => Uri.IsHexDigit(c)))
        {
            throw new GitClientException("parse", "Git did not return a valid commit SHA.");
        }

        return trimmed.ToLowerInvariant();
    }

    private async Task RunGitAsync(string workingDirectory, IReadOnlyList<string> args, string operation, CancellationToken cancellationToken)
    {
        await RunGitCaptureAsync(workingDirectory, args, operation, cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> RunGitCaptureAsync(
        string workingDirectory,
        IReadOnlyList<string> args,
        string operation,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var observer = new CapturingProcessObserver();
        var definition = new ProcessDefinition(
            Executable: _gitExecutable,
            Arguments: args,
            WorkingDirectory: workingDirectory,
            EnvironmentVariables: RestrictedGitEnvironment,
            Timeout: TimeSpan.FromMinutes(10));

        ProcessExecutionResult result;
        try
        {
            result = await _processExecutor.ExecuteAsync(definition, observer, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new GitClientException(operation, $"Git '{operation}' failed to start.", ex);
        }

        // A process cancelled by the executor is still surfaced as cancellation and not as a Git
        // failure.
        if (result.Completion == ProcessCompletionKind.Cancelled)
        {
            throw new OperationCanceledException($"Git '{operation}' was cancelled.");
        }

        if (result.Completion == ProcessCompletionKind.TimedOut)
        {
            throw new GitClientException(operation, $"Git '{operation}' timed out.");
        }

        if (!result.Succeeded)
        {
            var detail = SummarizeGitFailure(observer.Stderr, observer.Stdout);
            throw new GitClientException(operation, $"Git '{operation}' failed: {detail}");
        }

        return observer.Stdout.Trim();
    }

    internal static string SummarizeGitFailure(string stderr, string stdout)
    {
        // Stderr is preferred; stdout is used only when stderr is blank.
        var text = !string.IsNullOrWhiteSpace(stderr) ? stderr : stdout;
        // Output is flattened to one line and cut to 240 characters before redaction, so a secret
        // split by the cut may not be matched.
        text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (text.Length > 240)
        {
            text = text[..240] + "…";
        }

        text = RedactSecrets(text);

        // Any authentication hint replaces the whole text, so no header or prompt fragment reaches
        // the caller.
        if (text.Contains("Authorization", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Bearer ", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("authentication", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("could not read Username", StringComparison.OrdinalIgnoreCase))
        {
            return "authentication or authorization failed.";
        }

        return string.IsNullOrWhiteSpace(text) ? "non-zero exit code." : text;
    }

    internal static string RedactSecrets(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        text = UrlUserInfoPattern.Replace(text, "$1***@");
        text = TokenLikePattern.Replace(text, "***");
        return text;
    }

    private static string SanitizeRevisionForMessage(string revision)
    {
        var trimmed = revision.Trim();
        // Caps the echoed revision at 80 characters, so an overlong input cannot flood the error
        // message.
        return trimmed.Length > 80 ? trimmed[..80] + "…" : trimmed;
    }
}

/// <summary>Git operation failure.</summary>
public sealed class GitClientException : Exception
{
    public GitClientException(string operation, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Operation = operation;
    }

    public string Operation { get; }
}
