using System.IO;
using System.Text.Json;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// <c>session set-owner</c>, <c>session clear</c> and <c>session show</c>: the operator's own designation of this machine's
/// subscription session owner, before the agent is running to report it.
///
/// This only writes <see cref="LocalAgentConfigFile"/> — the same JSON the agent reads at start. It does not change what the
/// Control Plane attributes this machine's sessions to. Until the agent next starts and <em>reports</em> the change, that session's control-plane
/// record, and therefore any quota snapshot or usage preflight already taken, still reflects whatever was last reported.
/// </summary>
public static class SessionCommand
{
    /// <summary>Runs the verb in <paramref name="args"/> (which starts at the verb, after <c>session</c>).</summary>
    public static int Run(IReadOnlyList<string> args, TextWriter output, TextWriter error)
    {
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
            "set-owner" => RunSetOwner([.. args.Skip(1)], output, error),
            "clear" => RunClear(output, error),
            "show" => RunShow(output, error),
            _ => Unrecognised(verb, error),
        };
    }

    private static int RunSetOwner(IReadOnlyList<string> args, TextWriter output, TextWriter error)
    {
        // A leading dash is refused so a mistyped flag is not stored as an owner address.
        if (args.Count != 1 || string.IsNullOrWhiteSpace(args[0]) || args[0].StartsWith('-'))
        {
            error.WriteLine("session set-owner takes exactly one argument: the owner's email address.");
            WriteUsage(error);
            return 1;
        }

        // Only enough care to catch an obvious slip at the keyboard: the Control Plane (or the Operating Console in front of it) is
        // what actually decides whether this address belongs to a verified account.
        var email = args[0].Trim();
        // 320 is the usual maximum length of an address (64 local + 1 + 255 domain); this is only
        // a sanity check, not validation.
        if (email.Length > 320 || !email.Contains('@', StringComparison.Ordinal))
        {
            error.WriteLine("That does not look like an email address.");
            return 1;
        }

        try
        {
            LocalAgentConfigFile.WriteSessionOwnerEmail(email);
        }
        catch (Exception exception) when (IsConfigProblem(exception))
        {
            error.WriteLine(Describe(exception));
            return 1;
        }

        output.WriteLine($"This machine's CLI sessions are now declared as {email}'s.");
        output.WriteLine("Only that person's work will run on this machine's Subscription seats for claude-code, codex and cursor-cli -- once the Control Plane recognizes the address (a verified login of a current member of your organization); until then, none.");
        output.WriteLine("Restart the agent to report it: until it does, the Control Plane still applies whatever this machine reported last.");
        return 0;
    }

    private static int RunClear(TextWriter output, TextWriter error)
    {
        try
        {
            // Null clears the declaration, which means any member's work runs here.
            LocalAgentConfigFile.WriteSessionOwnerEmail(null);
        }
        catch (Exception exception) when (IsConfigProblem(exception))
        {
            error.WriteLine(Describe(exception));
            return 1;
        }

        output.WriteLine("This machine no longer declares a session owner: it runs any member's work.");
        output.WriteLine("Restart the agent to report it: until it does, the Control Plane still applies whatever this machine reported last.");
        return 0;
    }

    private static int RunShow(TextWriter output, TextWriter error)
    {
        // Reading can fail as well as find nothing; a false return is a failure, while a null
        // owner just means no declaration.
        if (!LocalAgentConfigFile.TryReadSessionOwnerEmail(out var owner))
        {
            error.WriteLine($"The configuration at {LocalAgentConfigFile.Path} could not be read.");
            return 1;
        }

        output.WriteLine(owner is null
            ? "No session owner is declared: this machine runs any member's work."
            : $"This machine's CLI sessions are declared as {owner}'s.");
        return 0;
    }

    /// <summary>
    /// JsonException is listed so a corrupt config file becomes a message pointing at setup instead
    /// of a crash.
    /// </summary>
    private static bool IsConfigProblem(Exception exception) =>
        exception is InvalidOperationException or IOException or UnauthorizedAccessException or JsonException;

    private static string Describe(Exception exception) => exception is JsonException
        ? $"The configuration at {LocalAgentConfigFile.Path} is not readable JSON: repair it with `setup`."
        : exception.Message;

    private static int Unrecognised(string argument, TextWriter error)
    {
        error.WriteLine($"Unrecognised argument '{argument}'.");
        WriteUsage(error);
        return 1;
    }

    private static void WriteUsage(TextWriter output)
    {
        var executableName = OperatingSystem.IsWindows() ? ".\\ao-local-agent.exe" : "./ao-local-agent";
        output.WriteLine($"  {executableName} session set-owner <email>   Run only this person's work on this machine");
        output.WriteLine($"  {executableName} session clear               Run any member's work again");
        output.WriteLine($"  {executableName} session show                Show the current declaration");
    }
}
