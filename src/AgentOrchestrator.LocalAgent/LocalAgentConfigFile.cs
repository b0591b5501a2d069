using System.Text.Json;
using System.Text.Json.Serialization;
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Where the local agent keeps its configuration outside the repo — one place, so the running agent
/// and the commands that configure it cannot drift apart.
///
/// <para>
/// The config file holds the machine's API key, node identity and secret store path. On POSIX
/// every write clamps it to the caller's read/write bits (<c>0600</c>), so an API key a previous
/// release wrote with a wider mode cannot stay readable by other users through this path.
/// </para>
/// </summary>
public static class LocalAgentConfigFile
{
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>
    /// Every group and other bit; any one of them set on the config file counts as a permission
    /// problem.
    /// </summary>
    private const UnixFileMode DisallowedModes =
        UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
        | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // Indented on purpose: this file is hand-readable and hand-editable on a machine.
        WriteIndented = true,
    };

    /// <summary>
    /// The config file path: <c>AO_LOCAL_AGENT_CONFIG</c> when set, otherwise
    /// <c>ao-local-agent/config.json</c> under the user's application data folder.
    /// </summary>
    public static string Path
    {
        get
        {
            string? fromEnv = Environment.GetEnvironmentVariable("AO_LOCAL_AGENT_CONFIG");
            // A set but blank variable is treated as unset and the default location is used.
            if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv;

            // The application data folder, falling back to the user profile where
            // that folder is not available.
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(root)) root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return System.IO.Path.Combine(root, "ao-local-agent", "config.json");
        }
    }

    /// <summary>The machine's record of how to reach the Control Plane — exactly what the host reads back.</summary>
    public static void Write(string controlPlaneBaseUrl, string organizationApiKey, string nodeId, string nodeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(controlPlaneBaseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationApiKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeName);

        string path = Path;
        string directory = System.IO.Path.GetDirectoryName(path)!;
        // On POSIX a newly created directory is owner-only (0700); an existing directory keeps
        // whatever mode it already has.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory);
        else Directory.CreateDirectory(directory,
            UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);

        // Read first: rewriting the section must not drop a session owner email recorded earlier.
        // TryReadSessionOwnerEmail already fails soft to "unset".
        TryReadSessionOwnerEmail(out string? sessionOwnerEmail);

        // Only the LocalAgent section is rewritten: the SecretStore entry and any other sections are
        // carried over, and a file that cannot be read as a JSON object is replaced.
        Dictionary<string, JsonElement> whole = [];
        try { whole = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        whole[nameof(ConfigFileShape.LocalAgent)] = JsonSerializer.SerializeToElement(
            new LocalAgentSection(controlPlaneBaseUrl, organizationApiKey, nodeId, nodeName, sessionOwnerEmail));
        WriteOwnerOnly(path, JsonSerializer.Serialize(whole, JsonOptions));
    }

    /// <summary>
    /// Records the email the operator-session login should open with, or clears the record when
    /// <paramref name="email"/> is null.
    ///
    /// <para>
    /// A separate entry point rather than a parameter on <see cref="Write"/>: binding and login run
    /// at different times, on possibly different invocations, and neither may have to re-supply
    /// the other's state.
    /// </para>
    /// </summary>
    public static void WriteSessionOwnerEmail(string? email)
    {
        // The whole-file read, so a release that knew nothing of other entries cannot drop them.
        // A typed section (the shape Write uses) would drop anything else in it.
        string path = Path;
        if (!File.Exists(path))
        {
            throw new InvalidOperationException("This machine has not been set up yet: run `setup` first.");
        }

        // A file whose top level is not an object makes this deserialisation throw a
        // JsonException; a literal null reaches the exception below.
        Dictionary<string, JsonElement> whole = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))
            ?? throw new InvalidOperationException("The configuration file is not a JSON object.");
        if (!whole.TryGetValue(nameof(ConfigFileShape.LocalAgent), out JsonElement element) || element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("This machine has not been set up yet: run `setup` first.");
        }

        Dictionary<string, JsonElement> section = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(element.GetRawText())
            ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);

        // Clearing removes the key outright instead of writing a JSON null; readers treat the two
        // the same way.
        if (email is null) section.Remove(nameof(LocalAgentSection.SessionOwnerEmail));
        else section[nameof(LocalAgentSection.SessionOwnerEmail)] = JsonSerializer.SerializeToElement(email);

        whole[nameof(ConfigFileShape.LocalAgent)] = JsonSerializer.SerializeToElement(section);
        WriteOwnerOnly(path, JsonSerializer.Serialize(whole, JsonOptions));
    }

    /// <summary>
    /// The persisted email, or null when nothing is recorded.
    /// A missing file counts as nothing recorded; an unreadable one fails soft to null and returns
    /// false rather than throwing.
    /// </summary>
    public static bool TryReadSessionOwnerEmail(out string? email)
    {
        email = null;
        try
        {
            string path = Path;
            if (!File.Exists(path)) return true;

            string? value = JsonSerializer.Deserialize<ConfigFileShape>(File.ReadAllText(path))?.LocalAgent?.SessionOwnerEmail;
            // A blank recorded value reads as unset, and surrounding whitespace is trimmed, so "
            // a@b " is returned as "a@b".
            email = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // The out value is still null here; callers tell "nothing recorded" and "could not
            // read" apart only by the return value.
            return false;
        }
    }

    /// <summary>
    /// Writes <paramref name="contents"/> narrowed to the config's intended owner-only <c>0600</c>, on every
    /// write rather than only the first: a file a previous release left world-readable would otherwise
    /// keep that mode across a fresh <see cref="File.WriteAllText(string,string)"/>.
    /// </summary>
    private static void WriteOwnerOnly(string path, string contents)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Create the file owner-only up front, so it is never written under a wider default mode.
            using (new FileStream(path, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = OwnerOnly })) { }
        }

        File.WriteAllText(path, contents);

        if (!OperatingSystem.IsWindows())
        {
            // This final chmod is what narrows a file that already existed with wider bits.
            File.SetUnixFileMode(path, OwnerOnly);
        }
    }

    /// <summary>
    /// Makes the config file name the secret store, without disturbing anything already in the file.
    /// <para>
    /// This is the migration step: a machine that had a control-plane session holds it in the store the
    /// config names, and the local agent must open that same store — a default path would point it at
    /// an empty store instead.
    /// </para>
    /// </summary>
    public static void EnsureSecretStorePath(string secretStorePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(secretStorePath);

        string path = Path;
        string directory = System.IO.Path.GetDirectoryName(path)!;
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory);
        else Directory.CreateDirectory(directory, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);

        // A section this release knows nothing about must survive this one being written.
        // Reading it into a typed shape would drop it.
        Dictionary<string, JsonElement> whole = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) is { } existing
                ? new Dictionary<string, JsonElement>(existing, StringComparer.Ordinal)
                : []
            : [];

        JsonElement desired = JsonSerializer.SerializeToElement(new { File = new { Path = secretStorePath } });
        // Matching raw text means an identical entry leaves the file, and its mode, untouched; any
        // difference in formatting or extra fields triggers a rewrite.
        if (whole.TryGetValue("SecretStore", out JsonElement current)
            && current.GetRawText() == desired.GetRawText())
        {
            return;
        }

        whole["SecretStore"] = desired;

        WriteOwnerOnly(path, JsonSerializer.Serialize(whole, JsonOptions));
    }

    /// <summary>
    /// The message to print when the config grants other local users access, or null when the
    /// permissions are already owner-only, the file does not exist, the platform is Windows, or the
    /// mode cannot be read.
    /// </summary>
    public static string? DescribePermissionProblem()
    {
        string path = Path;
        if (OperatingSystem.IsWindows() || !File.Exists(path)) return null;

        try
        {
            // A mode of 0600 or 0400 passes; 0644 is flagged because of the group and other read
            // bits.
            return (File.GetUnixFileMode(path) & DisallowedModes) == 0
                ? null
                : path + " is readable by other users on this machine and holds your API key. Fix it with: chmod 600 " + path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The node's id and name as recorded in the config, decoded through this file's own section shape
    /// so the reads and the writes cannot drift on which section and which field hold them.
    /// </summary>
    public static (string? NodeId, string? NodeName) TryReadNodeIdentity()
    {
        try
        {
            // A missing file surfaces as an IOException (FileNotFoundException) and gives (null,
            // null) like any other read failure.
            LocalAgentSection? section = JsonSerializer.Deserialize<ConfigFileShape>(File.ReadAllText(Path))?.LocalAgent;

            // Only a well-formed Guid and a short non-blank name are reported: anything else is
            // simply unknown, not a thing to guess at.
            string? nodeId = !string.IsNullOrWhiteSpace(section?.NodeId)
                && Guid.TryParse(section.NodeId, out Guid id) && id != Guid.Empty
                ? section.NodeId
                : null;
            string? nodeName = section?.NodeName?.Trim();
            // A name is reported only when its trimmed length is 1 to 200 characters; anything
            // longer is reported as unknown rather than cut short.
            return (nodeId, !string.IsNullOrEmpty(nodeName) && nodeName.Length <= ExecutionNode.MaxNameLength ? nodeName : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// These property names are the on-disk keys; the untyped editors look sections and fields up
    /// by nameof, which only matches while each C# name equals its JSON name.
    /// </summary>
    private sealed record ConfigFileShape(
        [property: JsonPropertyName("LocalAgent")] LocalAgentSection? LocalAgent);

    private sealed record LocalAgentSection(
        [property: JsonPropertyName("ControlPlaneBaseUrl")] string ControlPlaneBaseUrl,
        [property: JsonPropertyName("OrganizationApiKey")] string OrganizationApiKey,
        [property: JsonPropertyName("NodeId")] string? NodeId = null,
        [property: JsonPropertyName("NodeName")] string? NodeName = null,
        [property: JsonPropertyName("SessionOwnerEmail")] string? SessionOwnerEmail = null);
}
