using System.IO;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Where each supported platform's autostart artifact is written, and how to register it afterwards.
///
/// Like <see cref="ServiceArtifactGenerator"/>, kept separate from the command so the paths can be pinned by tests on any host: a macOS LaunchAgents path and a systemd user unit
/// path under a home directory that does not exist at test time must still come out right.
/// </summary>
public static class ServiceArtifactPaths
{
    /// <summary>Where one platform wants its artifact, and what the operator must run for it to be picked up.</summary>
    public readonly record struct Layout(string ArtifactPath, string FollowUpCommand, string RemovalCommand, string? LogPath = null);

    /// <summary>Path under <paramref name="libraryDirectory"/> (the user's <c>Library</c> folder).</summary>
    public static Layout MacOs(string libraryDirectory)
    {
        // The file name is the launchd label's conventional form; install, uninstall and status
        // all derive the same path from here, so changing it strands any plist already written
        // under the old name.
        var plist = Path.Combine(libraryDirectory, "LaunchAgents", "com.ai-agent-orchestrator.local-agent.plist");
        return new Layout(plist, $"launchctl load {Quote(plist)}", $"launchctl unload {Quote(plist)}",
            Path.Combine(libraryDirectory, "Logs", "ao-local-agent.log"));
    }

    /// <summary>Path under <paramref name="configDirectory"/> — the <c>systemd/user</c> directory is picked up on the next <c>systemctl --user daemon-reload</c> with no configuration of ours to write.</summary>
    public static Layout Linux(string configDirectory) => new(
        Path.Combine(configDirectory, "systemd", "user", "ao-local-agent.service"),
        "systemctl --user daemon-reload && systemctl --user enable --now ao-local-agent",
        "systemctl --user disable --now ao-local-agent");

    /// <summary>Where the task-definition file that <c>schtasks /create /xml</c> imports is written.</summary>
    public static Layout Windows(string appDataDirectory)
    {
        // The task XML lives under the application's own folder beneath the roaming data
        // directory, not in a system location, so writing it needs no elevation.
        var task = Path.Combine(appDataDirectory, "ao-local-agent", "service-task.xml");
        return new Layout(task, $"schtasks /create /tn ao-local-agent /xml {Quote(task)}", "schtasks /delete /tn ao-local-agent /f");
    }

    /// <summary>Paths for an explicit platform and a root standing in for that platform's user-scoped home directory (<c>$HOME</c>, <c>%APPDATA%</c>), so a test can use a temporary directory instead.</summary>
    public static Layout For(LocalAgentPlatform platform, string root) => platform switch
    {
        LocalAgentPlatform.MacOs => MacOs(root),
        LocalAgentPlatform.Windows => Windows(root),
        _ => Linux(root),
    };

    /// <summary>
    /// Which platform this process is running on: macOS and Windows are recognized as such, and any other operating system is treated as Linux.
    /// </summary>
    public static LocalAgentPlatform DetectPlatform()
    {
        // Checked before Windows and Linux so that macOS, which is not Linux, never falls through
        // to the systemd layout.
        if (OperatingSystem.IsMacOS())
        {
            return LocalAgentPlatform.MacOs;
        }

        // Anything neither macOS nor Windows gets the Linux layout, so on an unsupported system
        // these paths still resolve even though install refuses to write.
        return OperatingSystem.IsWindows() ? LocalAgentPlatform.Windows : LocalAgentPlatform.Linux;
    }

    /// <summary>This machine's paths, from the platform the process is running under.</summary>
    /// <remarks>
    /// Under test the system's <c>$HOME</c>/<c>%APPDATA%</c> must not be written into, so the test passes a root outside the home.
    /// </remarks>
    public static Layout Resolve() => ResolveWithPlatform().Layout;

    /// <summary>
    /// This machine's paths and the platform they are for.
    ///
    /// Deciding on the platform and resolving the path have to agree on the answer, or — when it is overridden for a test — two independent calls to
    /// <see cref="DetectPlatform"/> could disagree, and <c>uninstall</c>/<c>status</c> would look for an artifact that was written somewhere else. Anything that needs both (the
    /// commands below) takes them in one call.
    /// </summary>
    public static (LocalAgentPlatform Platform, Layout Layout) ResolveWithPlatform()
    {
        var platform = DetectPlatform();
        // A non-blank override replaces only the root; the platform still comes from the running
        // OS, so a test on Windows cannot get a macOS layout through this variable.
        var overridden = Environment.GetEnvironmentVariable("AO_LOCAL_AGENT_SERVICE_ARTIFACT_ROOT");
        if (!string.IsNullOrWhiteSpace(overridden))
        {
            return (platform, For(platform, overridden));
        }

        // Each platform's root differs: macOS appends Library to the profile, Windows uses roaming
        // application data, and Linux uses the config home.
        var root = platform switch
        {
            LocalAgentPlatform.MacOs => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library"),
            LocalAgentPlatform.Windows => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            // XDG_CONFIG_HOME is what a systemd user unit lives under; ".config" is elsewhere under the home directory, so `UserProfile` is only the fallback for when it is not set.
            _ => LinuxConfigHome(),
        };
        return (platform, For(platform, root));
    }

    /// <summary>This process's own <c>ApplicationData</c> on Windows and <c>XDG_CONFIG_HOME</c>/<c>~/.config</c> on Linux.</summary>
    private static string LinuxConfigHome()
    {
        // On Unix, .NET maps ApplicationData to XDG_CONFIG_HOME or ~/.config, so this normally
        // already yields the systemd config root; the explicit fallback only covers an empty
        // result.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return string.IsNullOrWhiteSpace(appData)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
            : appData;
    }

    // Quoting both the written file and the follow-up command is what keeps a path containing a space from being split into the wrong arguments — the file is correct on its own either way (nothing in the body is shell-quoted), but the command the operator is told to run may be entirely correct and the message still be unusable if it cannot be copied verbatim.
    private static string Quote(string path) => path.Contains(' ', StringComparison.Ordinal) ? $"\"{path}\"" : path;
}
