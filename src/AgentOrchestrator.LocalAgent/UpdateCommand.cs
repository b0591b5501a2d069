/*
 * Runs a self-update of the local agent from the command line. RunAsync reads the process path,
 * build version and OS, then hands them to RunCoreAsync. RunCoreAsync works through a chain of
 * guard checks; each one writes a message and returns 1, or 0 for the harmless stops. Once an
 * artifact is found and confirmed, ApplyAsync owns a temporary folder through download, hash
 * check, extraction and swap, and turns each failure into an ApplyOutcome rather than an
 * exception. RunCoreAsync maps that outcome to a message and exit code, with 0 only for Applied.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Contracts.LocalAgents;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// <c>ao-local-agent update</c> — a one-shot, operator-driven download/verify/install cycle against
/// this build's release channel:
///   1. resolve a manifest URL (<c>ReleaseChannel__ManifestUrl</c>, else the compiled-in one) — none → stop;
///   2. fetch <see cref="ReleaseManifest"/> (<see cref="ReleaseManifestFetch.TryFetchAsync"/>) — unreachable → stop;
///   3. already on <c>LocalAgentVersion.Current</c> → say so, exit 0;
///   4. no artifact for this machine's own RID in the manifest → stop (does not guess another platform);
///   5. interactive → print the target version and prompt for a yes/no; anything but "y" → do not act;
///      non-interactive → no prompt;
///   6. download the artifact archive to a fresh temp folder and verify its SHA-256 against the manifest's
///      recorded value (a mismatch never installs anything); outcomes are reported, never swallowed into a
///      false success;
///   7. extract the native binary (<see cref="ReleaseArchiveExtractor"/>);
///   8. swap it in over this executable's own path (<see cref="LocalAgentBinarySwap"/>).
/// The temp folder is removed afterwards in every case.
/// </summary>
public static class UpdateCommand
{
    /// <summary>
    /// Reads the process path, build version and OS from the environment and passes them on, so
    /// RunCoreAsync takes them as arguments instead of reading them itself.
    /// </summary>
    public static Task<int> RunAsync(
        IReadOnlyList<string> args,
        TextWriter output,
        TextWriter error,
        HttpClient httpClient,
        ReleaseChannelOptions options,
        bool interactive,
        TextReader consoleIn,
        CancellationToken cancellationToken = default)
        => RunCoreAsync(
            args,
            output,
            error,
            httpClient,
            options,
            interactive,
            consoleIn,
            Environment.ProcessPath,
            LocalAgentVersion.Current,
            OperatingSystem.IsWindows(),
            cancellationToken);

    /// <summary>
    /// Returns 0 when already current, when the operator declines, or when the update is applied;
    /// every other stop writes to error and returns 1. The checks run in order, so a disabled
    /// channel is reported before any network call, and the executable path is checked only after
    /// the prompt.
    /// </summary>
    internal static async Task<int> RunCoreAsync(
        IReadOnlyList<string> args,
        TextWriter output,
        TextWriter error,
        HttpClient httpClient,
        ReleaseChannelOptions options,
        bool interactive,
        TextReader consoleIn,
        string? executablePath,
        string? currentVersion,
        bool isWindows,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(error);
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(consoleIn);

        // The command accepts no arguments; only the first extra one is named in the message.
        if (args.Count > 0)
        {
            error.WriteLine($"Unrecognised argument '{args[0]}'.");
            error.WriteLine("Usage: ao-local-agent update");
            return 1;
        }

        if (!options.Enabled)
        {
            error.WriteLine("The release channel is disabled (ReleaseChannel__Enabled=false). Enable it to use `update`.");
            return 1;
        }

        string? manifestUrl = options.ResolvedManifestUrl;
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            error.WriteLine("No release channel is configured (ReleaseChannel__ManifestUrl), and this build has none compiled in.");
            return 1;
        }

        ReleaseManifest? manifest = await ReleaseManifestFetch
            .TryFetchAsync(httpClient, manifestUrl, cancellationToken)
            .ConfigureAwait(false);
        if (manifest is null)
        {
            error.WriteLine($"Could not reach the release channel at {manifestUrl}.");
            return 1;
        }

        // This is an exact ordinal match with no version ordering. A manifest naming an older
        // version, or the same version written differently such as 1.2 versus 1.2.0, still leads
        // on to an update. A null current version skips this check.
        if (currentVersion is not null && string.Equals(currentVersion, manifest.Version, StringComparison.Ordinal))
        {
            output.WriteLine($"Already running the latest version ({currentVersion}).");
            return 0;
        }

        // The artifact is looked up by the runtime's own identifier, for example linux-x64, with
        // no fallback to another key.
        string runtimeIdentifier = RuntimeInformation.RuntimeIdentifier;
        if (!manifest.Artifacts.TryGetValue(runtimeIdentifier, out ReleaseManifestArtifact? artifact))
        {
            error.WriteLine($"The release channel has no artifact for this machine's platform ({runtimeIdentifier}).");
            return 1;
        }

        if (interactive)
        {
            output.Write($"Update to {manifest.Version}? [y/N]: ");
            output.Flush();
            // End of input gives an empty answer and so a refusal. After trimming, only y or Y
            // agrees, so yes or a blank line leaves the binary untouched and still exits 0.
            string response = (consoleIn.ReadLine() ?? string.Empty).Trim();
            if (!string.Equals(response, "y", StringComparison.OrdinalIgnoreCase))
            {
                output.WriteLine("Not updating.");
                return 0;
            }
        }

        // Nothing has been downloaded yet at this point, so stopping here leaves no files behind.
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            error.WriteLine("Could not determine this process's own executable path.");
            return 1;
        }

        output.WriteLine($"Downloading {manifest.Version} for {runtimeIdentifier}...");
        ApplyResult result = await ApplyAsync(httpClient, artifact, executablePath, isWindows, cancellationToken).ConfigureAwait(false);
        switch (result.Outcome)
        {
            case ApplyOutcome.Applied:
                output.WriteLine($"Updated to {manifest.Version}. Restart the agent to run it:");
                output.WriteLine(isWindows ? "  .\\ao-local-agent.exe" : "  ./ao-local-agent");
                return 0;
            case ApplyOutcome.DownloadFailed:
                error.WriteLine($"Could not download the update: {result.Detail}");
                return 1;
            case ApplyOutcome.ChecksumMismatch:
                error.WriteLine($"Checksum mismatch: {result.Detail}. Not installing it.");
                return 1;
            case ApplyOutcome.InstallFailed:
                error.WriteLine($"Could not install the update: {result.Detail}");
                return 1;
            // None of the four defined outcomes reaches this branch; it keeps any other value from
            // being reported as success.
            default:
                error.WriteLine($"Update failed for an unrecognised reason ({result.Outcome}): {result.Detail}");
                return 1;
        }
    }

    internal enum ApplyOutcome
    {
        Applied,
        DownloadFailed,
        ChecksumMismatch,
        InstallFailed
    }

    /// <summary>
    /// Detail carries the exception message or mismatch note for failures and is null for Applied.
    /// </summary>
    internal readonly record struct ApplyResult(ApplyOutcome Outcome, string? Detail);

    /// <summary>
    /// Downloads the release artifact, verifies its SHA-256, extracts its native binary and swaps it in
    /// over <paramref name="executablePath"/>. Every failure mode — a failed download or write, a checksum
    /// mismatch, or a rejected/malformed archive or failed swap — is reported, never as success; the whole
    /// working directory is removed afterwards in every case.
    /// </summary>
    internal static async Task<ApplyResult> ApplyAsync(
        HttpClient httpClient,
        ReleaseManifestArtifact artifact,
        string executablePath,
        bool isWindows,
        CancellationToken cancellationToken)
    {
        DirectoryInfo workingDirectory;
        try
        {
            // Creates a uniquely named folder under the temp path, so separate runs never share
            // files. Failure to create it is reported as DownloadFailed because nothing can be
            // fetched.
            workingDirectory = Directory.CreateTempSubdirectory("ao-local-agent-update-");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new ApplyResult(ApplyOutcome.DownloadFailed, exception.Message);
        }

        try
        {
            string archivePath;
            string actualSha256;
            try
            {
                // Names the local file after the last segment of the URL path, ignoring any query
                // string. A path ending in /releases/agent-linux-x64.tar.gz saves as
                // agent-linux-x64.tar.gz. A relative or malformed URL throws UriFormatException
                // here and counts as a download failure.
                string archiveFileName = Path.GetFileName(new Uri(artifact.Url, UriKind.Absolute).LocalPath);
                archivePath = Path.Combine(workingDirectory.FullName, archiveFileName);
                await DownloadAsync(httpClient, artifact.Url, archivePath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or UriFormatException)
            {
                return new ApplyResult(ApplyOutcome.DownloadFailed, exception.Message);
            }

            try
            {
                // Hashing reads the file back from disk, so the digest covers exactly the bytes
                // that extraction will use. Cancellation here is not among the caught types; it
                // propagates after the finally block runs.
                actualSha256 = await ComputeSha256Async(archivePath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new ApplyResult(ApplyOutcome.DownloadFailed, exception.Message);
            }

            // The comparison is case-insensitive because ComputeSha256Async yields lowercase hex
            // while the manifest value may be uppercase. A mismatch returns before extraction, so
            // the executable is never touched.
            if (!string.Equals(actualSha256, artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return new ApplyResult(ApplyOutcome.ChecksumMismatch, "the downloaded archive does not match the release manifest");
            }

            try
            {
                // The extraction target sits inside the working folder, so the finally block
                // removes it along with the archive.
                string extractionDirectory = Path.Combine(workingDirectory.FullName, "extracted");
                string nativeBinaryPath = ReleaseArchiveExtractor.Extract(archivePath, extractionDirectory, isWindows);
                // The swap runs only after extraction succeeds. InvalidDataException from a
                // malformed archive and IO errors from either step both become InstallFailed.
                LocalAgentBinarySwap.Swap(executablePath, nativeBinaryPath, isWindows);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                return new ApplyResult(ApplyOutcome.InstallFailed, exception.Message);
            }

            return new ApplyResult(ApplyOutcome.Applied, null);
        }
        finally
        {
            try
            {
                // The recursive delete removes the archive and extracted files whether a result
                // was returned or an exception is propagating.
                workingDirectory.Delete(recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Cleanup failure does not change the outcome recorded above.
            }
        }
    }

    /// <summary>
    /// ResponseHeadersRead returns once the headers arrive, so the body streams straight to disk
    /// rather than into memory. A non-success status throws HttpRequestException, which ApplyAsync
    /// reports as DownloadFailed.
    /// </summary>
    private static async Task DownloadAsync(HttpClient httpClient, string url, string destinationPath, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await httpClient
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // File.Create overwrites any existing file, and the stream is disposed when the method
        // ends, before hashing reopens the file.
        await using FileStream fileStream = File.Create(destinationPath);
        await response.Content.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        await using FileStream fileStream = File.OpenRead(filePath);
        byte[] hash = await SHA256.HashDataAsync(fileStream, cancellationToken).ConfigureAwait(false);
        // A 32-byte digest becomes 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash);
    }
}
