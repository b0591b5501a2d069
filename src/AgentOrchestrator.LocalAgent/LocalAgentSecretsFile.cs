using System.Text.Json;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// The per-user secrets file: named environment-variable secrets for this machine's own
/// remote workspaces -- a separate file from <c>config.json</c> deliberately, so
/// setup's wholesale rewrite of that file can never erase the secrets written here.
/// </summary>
/// <remarks>
/// <para>A machine with no file simply resolves no scoped workspaces -- the shipped,
/// backwards-compatible default everywhere.</para>
/// </remarks>
public static class LocalAgentSecretsFile
{
    /// <summary>
    /// Read and write for the owner only (0600); the directory adds UserExecute for 0700.
    /// </summary>
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    private static readonly JsonSerializerOptions JsonOptions =
        new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private sealed record SecretsFileEntry(
        string Kind,
        Dictionary<string, string> EnvironmentVariables);

    /// <summary>
    /// The secrets file's resolved path: <c>AO_LOCAL_AGENT_SECRETS</c> if set, otherwise a
    /// <c>secrets.json</c> next to the resolved <see cref="LocalAgentConfigFile.Path"/>
    /// (so the two files track the same per-user directory; the elevated machine agent's
    /// path lives in ITS profile, matching how that agent reads both files).
    /// </summary>
    public static string Path
    {
        get
        {
            var overridePath = Environment.GetEnvironmentVariable("AO_LOCAL_AGENT_SECRETS");
            // A blank override is treated as unset and falls back to the directory of the config
            // file.
            return string.IsNullOrWhiteSpace(overridePath)
                ? System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(LocalAgentConfigFile.Path)!,
                    "secrets.json")
                : overridePath;
        }
    }

    /// <summary>
    /// The reference ids with a stored secret, ordinally sorted. Empty when the file does
    /// not exist; a malformed file is a hard error -- this is an explicitly requested
    /// listing (log-in management), so hiding corruption would only defer the confusion a
    /// missing reference would cause at secret-resolution time anyway.
    /// </summary>
    public static IReadOnlyList<string> ListReferences()
    {
        // A null result means the file does not exist; a malformed file throws from Read rather
        // than listing nothing.
        var entries = Read();
        if (entries is null)
        {
            return Array.Empty<string>();
        }

        var ordered = new List<string>(entries.Keys);
        // Ordinal sort gives the same order on every machine and culture.
        ordered.Sort(StringComparer.Ordinal);
        return ordered;
    }

    /// <summary>
    /// Upserts <paramref name="environmentVariableName"/> -> <paramref name="secret"/> for
    /// <paramref name="referenceId"/>, rewriting the whole file; another reference's
    /// existing secret is never lost. Creates the file (and, on unix, its <c>0700</c>
    /// directory and <c>0600</c> file) as needed.
    /// </summary>
    public static void Set(string referenceId, string environmentVariableName, string secret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(referenceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(environmentVariableName);
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);

        // A missing file starts an empty map; read-modify-write keeps the other references'
        // entries intact.
        var entries = Read() ?? new Dictionary<string, SecretsFileEntry>(StringComparer.Ordinal);
        // Keys are trimmed, so " a" and "a" name the same reference, and an existing entry is
        // replaced whole, dropping its previous variables.
        entries[referenceId.Trim()] = new SecretsFileEntry(
            "ApiKey",
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [environmentVariableName.Trim()] = secret,
            });
        Write(entries);
    }

    /// <summary>
    /// Removes a reference's secret from the file; false when the file has no entry for
    /// it. Other references' entries are preserved.
    /// </summary>
    public static bool Remove(string referenceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(referenceId);

        var entries = Read();
        // A missing file and a missing key both return false without rewriting anything.
        if (entries is null || !entries.Remove(referenceId.Trim()))
        {
            return false;
        }

        Write(entries);
        return true;
    }

    private static Dictionary<string, SecretsFileEntry>? Read()
    {
        var file = Path;
        if (!File.Exists(file))
        {
            return null;
        }

        using var stream = File.OpenRead(file);
        // A literal JSON null deserializes to null and is treated as an empty map.
        return JsonSerializer.Deserialize<Dictionary<string, SecretsFileEntry>>(stream, JsonOptions)
            ?? new Dictionary<string, SecretsFileEntry>(StringComparer.Ordinal);
    }

    private static void Write(Dictionary<string, SecretsFileEntry> entries)
    {
        var file = Path;
        var directory = System.IO.Path.GetDirectoryName(file)!;

        // 0700 on unix (secrets live here); inherited from the profile on Windows.
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
        }
        else
        {
            // The mode applies only when the directory is created; an existing directory keeps its
            // permissions.
            Directory.CreateDirectory(
                directory,
                UnixFileMode.UserExecute | OwnerOnly);
        }

        if (!OperatingSystem.IsWindows())
        {
            // Create the destination with its final 0600 mode before writing sensitive
            // JSON, avoiding a world-readable window during a plain WriteAllText.
            using var _ = new FileStream(file, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = OwnerOnly,
            });
        }

        // WriteAllText truncates the file and keeps its existing inode mode; SetUnixFileMode below
        // also tightens a file that existed earlier with wider permissions.
        File.WriteAllText(file, JsonSerializer.Serialize(entries, JsonOptions));
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(file, OwnerOnly);
        }
    }
}
