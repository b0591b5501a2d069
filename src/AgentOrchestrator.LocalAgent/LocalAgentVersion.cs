using System.Reflection;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// The version this build of the agent reports to the Control Plane in every identity
/// exchange, so operators can see which releases are out in the fleet and which are
/// behind the latest.
/// </summary>
public static class LocalAgentVersion
{
    /// <summary>
    /// The build's informational version, or <c>null</c> when none was stamped: the build
    /// did not resolve a real version from git, or this is a local build where the SDK
    /// auto-appends <c>+&lt;sourcelink-sha&gt;</c> to the unstamped <c>1.0.0</c> default
    /// (which then matches no release and can never be on the update feed).
    /// </summary>
    public static string? Current { get; } = Normalize(RawInformationalVersion());

    /// <summary>The normalization rule itself: a real version passes through unchanged, while a missing, <c>+</c>-suffixed, or stock <c>1.0.0</c> value is no version at all.</summary>
    internal static string? Normalize(string? rawInformationalVersion)
    {
        // Example: "1.2.3" passes; "1.0.0+abc123", "1.0.0" and blank all yield null.
        return string.IsNullOrWhiteSpace(rawInformationalVersion)
            || rawInformationalVersion.Contains('+', StringComparison.Ordinal)
            || rawInformationalVersion == "1.0.0"
                ? null
                : rawInformationalVersion;
    }

    private static string? RawInformationalVersion()
    {
        return Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
    }
}
