using System.Runtime.InteropServices;

namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;

/// <summary>
/// Filesystem-safety primitive for the tool loop's built-in filesystem tools: keeps every path a
/// tool is asked for inside its configured workspace root. Especially important because these
/// tools are model-driven — a prompt-injected or simply-wrong model must not be able to read or
/// write arbitrary host paths by passing something like an absolute path or <c>../</c> segments.
/// </summary>
internal static class WorkspacePath
{
    /// <summary>
    /// Resolves <paramref name="relativePath"/> against <paramref name="workspaceRoot"/> as an
    /// absolute path, returning an error message instead of throwing for hostile or malformed
    /// input (absolute paths, traversal attempts, characters invalid in a path, etc.).
    /// </summary>
    /// <remarks>
    /// Normalizing a path is not by itself enough to prove the containment check's safety: an
    /// on-disk symbolic link inside the workspace root can point outside it, and
    /// <see cref="File.ReadAllText(string)"/>/<see cref="File.WriteAllText(string, string)"/> on
    /// an absolute path follow the link rather than the textual path. So this also refuses any
    /// candidate reached through a symbolic-link/reparse-point component below the root itself —
    /// the root alone is exempted (a symlinked root is still an explicit, operator-configured
    /// choice). See <see cref="ContainsSymbolicLink"/>.
    /// </remarks>
    public static bool TryResolveWithinRoot(string workspaceRoot, string? relativePath, out string fullPath, out string? error)
    {
        // Always set before returning, so a false result leaves fullPath empty rather than holding
        // a partly resolved path.
        fullPath = string.Empty;

        if (string.IsNullOrWhiteSpace(relativePath))
        {
            error = "path must not be empty.";
            return false;
        }

        string normalizedRoot;
        string candidate;
        try
        {
            // Checked inside the try because IsPathRooted can throw on some inputs on some
            // platforms, like GetFullPath below.
            if (Path.IsPathRooted(relativePath))
            {
                error = $"path '{relativePath}' must be relative to the workspace root, not absolute.";
                return false;
            }

            // Normalised again here because callers may pass a root that is not yet absolute.
            normalizedRoot = Path.GetFullPath(workspaceRoot);
            candidate = Path.GetFullPath(Path.Combine(normalizedRoot, relativePath));
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            // ex.Message for these is OS-derived and may quote the combined path, which would
            // leak host path material into the resulting error that is surfaced to the model.
            // Keep the message fixed, with only the caller-owned input (relativePath) quoted;
            // PathTooLongException stays distinguished since "too long" is a different situation.
            error = ex is PathTooLongException
                ? $"path '{relativePath}' is too long."
                : $"path '{relativePath}' contains characters that are not valid in a file path.";
            return false;
        }

        // GetFullPath normalizes ".." etc., so anything outside the normalized root (after
        // normalization) is a genuine traversal attempt.
        var underRoot = normalizedRoot.EndsWith(Path.DirectorySeparatorChar)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;

        // Ordinal and case-sensitive: on a case-insensitive filesystem a differently cased path
        // that names a place inside the root is refused, never let outside.
        if (!candidate.Equals(normalizedRoot, StringComparison.Ordinal)
            && !candidate.StartsWith(underRoot, StringComparison.Ordinal))
        {
            error = $"path '{relativePath}' escapes the workspace root.";
            return false;
        }

        // Runs only after containment holds, which ContainsSymbolicLink relies on for a relative
        // path without "..".
        if (ContainsSymbolicLink(normalizedRoot, candidate))
        {
            error = $"path '{relativePath}' traverses a symbolic link within the workspace root.";
            return false;
        }

        fullPath = candidate;
        error = null;
        return true;
    }

    /// <summary>
    /// True if any component of <paramref name="candidate"/> below <paramref name="normalizedRoot"/>
    /// is a symbolic link or other reparse point (junction, DFS link, …).
    /// <paramref name="candidate"/> is already a normalized absolute path inside
    /// <paramref name="normalizedRoot"/> at this point in <see cref="TryResolveWithinRoot"/>, so
    /// its <see cref="Path.GetRelativePath(string, string)"/> against the root is a plain
    /// "down the tree" relative path with no "..". Non-existent components (e.g. a filename passed
    /// to write_file that doesn't exist yet) are treated as safe, since there is nothing to read
    /// through yet.
    /// </summary>
    private static bool ContainsSymbolicLink(string normalizedRoot, string candidate)
    {
        // When the candidate equals the root, the relative path is ".", which is checked once
        // against the root's own entry.
        var relative = Path.GetRelativePath(normalizedRoot, candidate);
        var current = normalizedRoot;
        foreach (var part in relative.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            try
            {
                var attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
            }
            catch (FileNotFoundException)
            {
                // The first missing component stops the walk, since nothing deeper can exist to be
                // a link.
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // A component the process may not inspect cannot be read through either, so the
                // tool's own file access reports the error.
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps a filesystem exception to a short, stable, actionable description for the model —
    /// covers the common file-tool failure cases (directory-vs-file confusion, access denied,
    /// NUL/invalid path characters, path-format mismatches) without leaking raw exception
    /// messages.
    /// </summary>
    public static string DescribeFileSystemError(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "access denied (is it a directory, or is it read-only?).",
        NotSupportedException => "the path format is not supported (e.g. an unexpected ':' in the name).",
        ArgumentException => "the path contains characters that are not valid in a file path.",
        FileNotFoundException => "the file no longer exists (it may have been deleted concurrently).",
        DirectoryNotFoundException => "a parent directory does not exist.",
        PathTooLongException => "the resulting path is too long.",
        IOException => "an I/O error occurred (is the target a directory, or in use by another process?).",
        _ => "an unexpected filesystem error occurred.",
    };
}
