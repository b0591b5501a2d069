using System.Reflection;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Where this build of the local agent looks for the release channel's manifest, read from the
/// <c>ReleaseManifestUrl</c> assembly metadata compiled into this build.
/// </summary>
public static class ReleaseManifestLocation
{
    /// <summary>
    /// The compiled-in manifest URL, or <see langword="null"/> when this build carries no such metadata.
    /// </summary>
    public static string? CompiledInUrl { get; } = ReadCompiledInUrl();

    /// <summary>
    /// Read once, when the type is first used. The first metadata entry with the key wins, and an
    /// empty or whitespace value counts as absent.
    /// </summary>
    private static string? ReadCompiledInUrl()
    {
        var url = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "ReleaseManifestUrl")?.Value;
        return string.IsNullOrWhiteSpace(url) ? null : url;
    }
}
