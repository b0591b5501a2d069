namespace AgentOrchestrator.LocalAgent;

using System.IO;

/// <summary>
/// <c>service install</c>, <c>service uninstall</c> and <c>service status</c>: registers, removes or inspects the artifact that makes this machine's agent start again by itself at
/// login, on whichever platform this process is running under — see <see cref="ServiceArtifactGenerator"/> and <see cref="ServiceArtifactPaths"/> for the template per
/// platform and where it is written.
///
/// None of this can register the artifact in the supervisor it names: a file under <c>~/Library/LaunchAgents</c> is ignored by launchd until it is loaded with
/// <c>launchctl load</c>, a user unit until its user manager is told to reload and the unit enabled. Writing or removing the artifact does not, by itself, change whether the agent comes back
/// after a reboot — the printed follow-up command is what does, so it is printed rather than run.
/// </summary>
public static class ServiceCommand
{
    /// <summary>Runs the verb in <paramref name="args"/> (which starts at the verb, after <c>service</c>).</summary>
    public static int Run(IReadOnlyList<string> args, TextWriter output, TextWriter error)
    {
        // Rejecting null here means the verb handlers below never check their writers.
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(error);
        if (args.Count == 0)
        {
            WriteUsage(error);
            return 1;
        }

        var verb = args[0];
        return verb switch
        {
            "install" => RunInstall(output, error),
            "uninstall" => RunUninstall(output, error),
            "status" => RunStatus(output, error),
            _ => Unrecognised(verb, error),
        };
    }

    private static int RunInstall(TextWriter output, TextWriter error)
    {
        // Detection maps every other OS to Linux, so this guard is what stops a systemd unit being
        // written on, say, FreeBSD.
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
        {
            error.WriteLine("`service install` is not supported on this operating system.");
            return 1;
        }

        // The artifact points at this exact binary, so running install from a different copy
        // repoints autostart at that copy.
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            error.WriteLine("Could not determine this process's own executable path.");
            return 1;
        }

        // Platform and layout come from one call so the generated template and the path it is
        // written to always agree.
        var (platform, layout) = ServiceArtifactPaths.ResolveWithPlatform();
        var content = ServiceArtifactGenerator.Generate(platform, executablePath, layout.LogPath);
        // Sampled before the write solely to choose the message; the write overwrites either way.
        var existed = File.Exists(layout.ArtifactPath);
        try
        {
            // The parent directory may not exist yet on a fresh home directory.
            Directory.CreateDirectory(Path.GetDirectoryName(layout.ArtifactPath)!);
            // Overwrites in full, so re-running install after moving the binary refreshes the path
            // it names.
            File.WriteAllText(layout.ArtifactPath, content);
        }
        catch (Exception exception) when (IsFileProblem(exception))
        {
            error.WriteLine($"Could not write {layout.ArtifactPath}: {exception.Message}");
            return 1;
        }

        output.WriteLine(existed
            ? $"Replaced the existing service artifact at {layout.ArtifactPath}."
            : $"Wrote a new service artifact to {layout.ArtifactPath}.");
        // Registration is left to the operator; without the printed command the file alone changes
        // nothing at login.
        output.WriteLine("This only writes the file -- run this to actually register it:");
        output.WriteLine($"  {layout.FollowUpCommand}");
        return 0;
    }

    private static int RunUninstall(TextWriter output, TextWriter error)
    {
        // Only the layout is needed here, but it is resolved the same way as install, including
        // the override variable, so both look at the same file.
        var layout = ServiceArtifactPaths.Resolve();
        if (!File.Exists(layout.ArtifactPath))
        {
            output.WriteLine($"No service artifact at {layout.ArtifactPath}: nothing to remove.");
            // A missing file counts as success, so uninstall can be repeated safely.
            return 0;
        }

        try
        {
            File.Delete(layout.ArtifactPath);
        }
        catch (Exception exception) when (IsFileProblem(exception))
        {
            error.WriteLine($"Could not remove {layout.ArtifactPath}: {exception.Message}");
            return 1;
        }

        output.WriteLine($"Removed {layout.ArtifactPath}.");
        // Deleting the file does not unload an agent launchd or Task Scheduler already holds,
        // hence the removal command.
        output.WriteLine("The supervisor may still have it registered -- unload/disable it there too:");
        output.WriteLine($"  {layout.RemovalCommand}");
        return 0;
    }

    private static int RunStatus(TextWriter output, TextWriter error)
    {
        var layout = ServiceArtifactPaths.Resolve();
        if (!File.Exists(layout.ArtifactPath))
        {
            output.WriteLine($"Not installed: no service artifact at {layout.ArtifactPath}.");
            output.WriteLine("Run `service install` to write one.");
            return 0;
        }

        string content;
        try
        {
            content = File.ReadAllText(layout.ArtifactPath);
        }
        catch (Exception exception) when (IsFileProblem(exception))
        {
            error.WriteLine($"A service artifact exists at {layout.ArtifactPath} but could not be read: {exception.Message}");
            return 1;
        }

        // An empty or whitespace-only file exists but is useless, so it is reported as a failure
        // rather than as installed.
        if (string.IsNullOrWhiteSpace(content))
        {
            error.WriteLine($"The service artifact at {layout.ArtifactPath} is empty -- re-run `service install`.");
            return 1;
        }

        output.WriteLine($"Installed: {layout.ArtifactPath}");
        output.WriteLine("This only reports the file; it does not query launchd/systemd/Task Scheduler for whether");
        output.WriteLine("it is actually loaded. If the agent is not showing as connected, re-run:");
        output.WriteLine($"  {layout.FollowUpCommand}");
        return 0;
    }

    /// <summary>
    /// Only I/O, permission and unsupported-path errors become messages; anything else still
    /// propagates.
    /// </summary>
    private static bool IsFileProblem(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or NotSupportedException;

    private static int Unrecognised(string argument, TextWriter error)
    {
        error.WriteLine($"Unrecognised argument '{argument}'.");
        WriteUsage(error);
        return 1;
    }

    private static void WriteUsage(TextWriter output)
    {
        var executableName = OperatingSystem.IsWindows() ? ".\\ao-local-agent.exe" : "./ao-local-agent";
        output.WriteLine($"  {executableName} service install     Write and print how to register the autostart artifact");
        output.WriteLine($"  {executableName} service uninstall   Remove the artifact this wrote");
        output.WriteLine($"  {executableName} service status      Report whether one is currently written");
    }
}
