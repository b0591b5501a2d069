using System.IO;
using System.Text;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// <c>ao-local-agent setup</c> — the first-run configuration step.
///
/// A "registering" agent that gets a 401 from the Control Plane is not a registering agent, it is a broken one — so setup writes the minimum a
/// fresh machine needs, once, and says where it put it.
///
/// The node id is minted here once and kept, because the node's id is its durable identity and a reinstall that
/// minted a new one would orphan the node. The display name defaults to the machine's hostname; that is a suggestion, not the identity.
/// </summary>
public static class SetupCommand
{
    /// <param name="output">Usual stdout stream.</param>
    /// <param name="error">Usual stderr stream.</param>
    /// <param name="input">
    /// Where the API key is read from. Production leaves this <c>null</c> and it is asked for <em>interactively</em>, with echo off — reading the key
    /// from <paramref name="input"/> is accepted only alongside an explicit, non-blank <c>--control-plane</c>.
    ///
    /// The key deliberately is not a command-line argument: arguments are world-readable (<c>ps</c>, process listings) and end up in shell history.
    /// </param>
    public static int Run(IReadOnlyList<string> args, TextWriter output, TextWriter error, TextReader? input = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(error);

        var flags = ParseFlags(args, error);
        if (flags is null)
        {
            return 1;
        }

        var hasControlPlane = flags.TryGetValue("control-plane", out var controlPlane) && !string.IsNullOrWhiteSpace(controlPlane);
        // A piped key with no URL would otherwise fall into the console prompt for the URL, which
        // reads from the console rather than the pipe.
        if (!hasControlPlane && input is not null)
        {
            error.WriteLine("--control-plane is required when the key is piped in.");
            error.WriteLine("Usage: echo \"$KEY\" | ao-local-agent setup --control-plane <url>");
            return 1;
        }

        var controlPlaneUrl = hasControlPlane ? controlPlane!.Trim() : Prompt(output, "Control Plane URL (e.g. https://your-control-plane.example): ");
        var apiKey = ReadSecret(output, input, "Organization API key (input hidden): ");

        var (existingId, existingName) = LocalAgentConfigFile.TryReadNodeIdentity();
        // An existing id is reused, so re-running setup keeps the node's identity; a new GUID is
        // minted only on first run.
        var nodeId = existingId ?? Guid.NewGuid().ToString("D");
        // An explicit --name wins, then the stored name, then the hostname, so re-running setup
        // without --name keeps a custom name.
        var nodeName = flags.TryGetValue("name", out var name)
            ? name.Trim()
            : existingName ?? Environment.MachineName;

        // Validate the values the agent will read back, so `setup` cannot write a configuration the agent then refuses to start on.
        var problems = new LocalAgentOptions
        {
            ControlPlaneBaseUrl = controlPlaneUrl,
            OrganizationApiKey = apiKey,
            NodeId = nodeId,
            NodeName = nodeName,
        }.Problems();

        if (problems.Count > 0)
        {
            error.WriteLine("Nothing was saved:");
            foreach (var problem in problems)
            {
                error.WriteLine($"  - {problem}");
            }

            return 1;
        }

        // Read before the write, which replaces the whole LocalAgent section: after the write it could only ever read back the value this run just set.
        var ownerWasReadable = LocalAgentConfigFile.TryReadSessionOwnerEmail(out var sessionOwnerEmail);
        try
        {
            // Reached only after validation, so a rejected run leaves the previous file untouched.
            LocalAgentConfigFile.Write(controlPlaneUrl, apiKey, nodeId, nodeName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The personal-configuration directory can be on a volume that is read-only, or unwritable here. Say so rather than letting the exception out.
            error.WriteLine($"Could not write {LocalAgentConfigFile.Path}: {exception.Message}");
            return 1;
        }

        output.WriteLine();
        output.WriteLine($"Saved to {LocalAgentConfigFile.Path}");
        output.WriteLine($"This machine reports as '{nodeName}' (node {nodeId}).");
        // Only when the configuration that was just replaced could not be read: any session-owner declaration it held is lost.
        if (!ownerWasReadable)
        {
            output.WriteLine("The previous configuration could not be read, so any session-owner declaration it held is gone: this machine now runs any member's work. Re-run `session set-owner <email>` if it should run only yours.");
        }
        else if (sessionOwnerEmail is not null)
        {
            output.WriteLine($"Its CLI sessions stay declared as {sessionOwnerEmail}'s.");
        }

        if (!OperatingSystem.IsWindows())
        {
            output.WriteLine("Readable only by you (mode 600).");
        }

        output.WriteLine();
        output.WriteLine("Start it with:");
        output.WriteLine(OperatingSystem.IsWindows()
            ? "  .\\ao-local-agent.exe"
            : "  ./ao-local-agent");
        return 0;
    }

    private static Dictionary<string, string>? ParseFlags(IReadOnlyList<string> args, TextWriter error)
    {
        var flags = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            switch (arg)
            {
                case "--control-plane":
                    if (i + 1 >= args.Count)
                    {
                        error.WriteLine("--control-plane needs a URL after it.");
                        return null;
                    }

                    // The next argument is consumed as the URL even if it starts with --; a blank
                    // URL then falls back to the prompt.
                    flags["control-plane"] = args[++i];
                    break;
                case "--name":
                    // Unlike --control-plane, a blank name is refused here, since it has no
                    // interactive fallback.
                    if (i + 1 >= args.Count || string.IsNullOrWhiteSpace(args[i + 1]))
                    {
                        error.WriteLine("--name needs a value after it (how this machine appears in the UI).");
                        return null;
                    }

                    flags["name"] = args[++i];
                    break;
                default:
                    error.WriteLine($"Unrecognised argument '{arg}'.");
                    error.WriteLine("Usage: ao-local-agent setup [--control-plane <url>] [--name <machine name>]");
                    error.WriteLine("The API key is asked for interactively; it is never taken from the command line,");
                    error.WriteLine("because arguments are visible in shell history and to other processes.");
                    return null;
            }
        }

        return flags;
    }

    private static string Prompt(TextWriter output, string label)
    {
        output.Write(label);
        output.Flush();
        // An end of input is read as empty and then rejected by validation instead of throwing.
        return (Console.ReadLine() ?? string.Empty).Trim();
    }

    /// <summary>
    /// Reads a secret without echoing it, key by key from the console.
    /// An explicit <paramref name="input"/> (the test seam) is read as a single line instead.
    /// </summary>
    private static string ReadSecret(TextWriter output, TextReader? input, string label)
    {
        if (input is not null)
        {
            // A piped key is read as one line with surrounding whitespace trimmed, so a trailing
            // newline from echo is harmless.
            return (input.ReadLine() ?? string.Empty).Trim();
        }

        output.Write(label);
        output.Flush();
        var buffer = new StringBuilder();
        while (true)
        {
            // intercept: true keeps the key from echoing to the terminal.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                output.WriteLine();
                break;
            }

            if (key.Key == ConsoleKey.Backspace)
            {
                if (buffer.Length > 0)
                {
                    // Backspace on an empty buffer does nothing, so it never underflows.
                    buffer.Length--;
                }

                continue;
            }

            // Control characters such as Tab or Escape are dropped rather than stored in the key.
            if (!char.IsControl(key.KeyChar))
            {
                buffer.Append(key.KeyChar);
            }
        }

        return buffer.ToString().Trim();
    }
}
