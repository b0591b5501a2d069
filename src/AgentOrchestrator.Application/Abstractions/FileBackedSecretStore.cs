/*
 * Parses the whole secrets file into a dictionary on each call and answers both lookups from it,
 * turning parse and read problems into Validation and Unavailable failures instead of exceptions.
 * ResolveAsync also checks the entry's kind against CredentialKind before it returns the entry's
 * variables; ExistsAsync checks only that an entry is present.
 */
using System.Text.Json;
using AgentOrchestrator.Domain.Common;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Secret store over a JSON file of the form
/// <c>{ "&lt;referenceId&gt;": { "Kind": "ApiKey", "EnvironmentVariables": { "&lt;NAME&gt;": "&lt;secret&gt;" } } }</c>.
/// The file is read again on every call, so secrets written while the host runs are seen. A missing
/// file holds no entries; a malformed one is an error.
/// </summary>
public sealed class FileBackedSecretStore : ISecretStore
{
    /// <summary>
    /// Case-insensitive matching lets the file spell Kind and EnvironmentVariables in any case; the
    /// reference keys themselves are compared exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _path;

    public FileBackedSecretStore(IOptions<FileSecretStoreOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Construction fails on a blank path, and the exception names the configuration key.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Value.Path, "SecretStore:File:Path");
        _path = options.Value.Path;
    }

    public async Task<Result<SecretMaterial>> ResolveAsync(string referenceId, CancellationToken cancellationToken = default)
    {
        var entries = await ReadAsync(cancellationToken).ConfigureAwait(false);
        if (entries.IsFailure)
        {
            return Result.Failure<SecretMaterial>(entries.Error!);
        }

        // Only the reference is trimmed before the lookup; a key mapped to JSON null counts as
        // missing, the same as an absent key.
        if (!entries.Value!.TryGetValue(referenceId.Trim(), out var entry) || entry is null)
        {
            return Result.Failure<SecretMaterial>(DomainError.NotFound("Secret", referenceId));
        }

        // Names match ignoring case. Enum.TryParse also accepts numeric strings, so IsDefined
        // rejects a number outside the enum, such as 99; a null Kind fails TryParse.
        if (!Enum.TryParse<CredentialKind>(entry.Kind, ignoreCase: true, out var kind) || !Enum.IsDefined(kind))
        {
            return Result.Failure<SecretMaterial>(DomainError.Validation(
                $"Secret '{referenceId}' in '{_path}' has an unknown kind '{entry.Kind}'."));
        }

        // A missing EnvironmentVariables object becomes an empty dictionary, so callers never
        // receive null.
        return Result.Success(new SecretMaterial(kind, entry.EnvironmentVariables ?? []));
    }

    public async Task<Result<bool>> ExistsAsync(string referenceId, CancellationToken cancellationToken = default)
    {
        var entries = await ReadAsync(cancellationToken).ConfigureAwait(false);
        return entries.IsFailure
            ? Result.Failure<bool>(entries.Error!)
            : Result.Success(entries.Value!.TryGetValue(referenceId.Trim(), out var entry) && entry is not null);
    }

    private async Task<Result<Dictionary<string, SecretEntry?>>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            // An ordinal comparer here matches the exact key comparison of a deserialized
            // dictionary.
            return Result.Success(new Dictionary<string, SecretEntry?>(StringComparer.Ordinal));
        }

        try
        {
            await using var stream = File.OpenRead(_path);
            var entries = await JsonSerializer
                .DeserializeAsync<Dictionary<string, SecretEntry?>>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A file holding just the JSON literal null deserializes to null and is treated as
            // empty.
            return Result.Success(entries ?? new Dictionary<string, SecretEntry?>(StringComparer.Ordinal));
        }
        catch (JsonException exception)
        {
            return Result.Failure<Dictionary<string, SecretEntry?>>(DomainError.Validation(
                $"The secrets file '{_path}' is malformed: {exception.Message}"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Read and permission errors become Unavailable; any other exception, cancellation
            // included, propagates.
            return Result.Failure<Dictionary<string, SecretEntry?>>(DomainError.Unavailable(
                $"The secrets file '{_path}' could not be read: {exception.Message}"));
        }
    }

    /// <summary>
    /// Both members are nullable because the file may leave either out; the Kind check happens in
    /// ResolveAsync.
    /// </summary>
    private sealed record SecretEntry(string? Kind, Dictionary<string, string>? EnvironmentVariables);
}
