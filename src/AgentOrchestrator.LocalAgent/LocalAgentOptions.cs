using System.ComponentModel.DataAnnotations;
using AgentOrchestrator.Contracts.Identity;
using AgentOrchestrator.Domain.Executions;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Settings for a machine registered with THIS organization's Control Plane. The Control
/// Plane is the center of gravity: every registered machine is controlled by it.
/// </summary>
/// <remarks>
/// A machine belongs to exactly one organization, named by <see cref="OrganizationApiKey"/>
/// (bound from <c>LocalAgent__OrganizationApiKey</c>, shown once when the organization was
/// created). Registration needs no operator token: possessing the key IS the credential,
/// and the server derives the organization from it. To move a machine to a different
/// organization, clear its identity and hand it that organization's key.
///
/// <para>Setup (the packaged <c>setup</c> command) writes these values to a per-user
/// config file (<c>%APPDATA%\ao-local-agent\config.json</c> or
/// <c>~/.config/ao-local-agent/config.json</c>) that every entry point reads, so the
/// scheduled task, the background agent, Explorer, and the tray all see the same settings
/// with no environment variables. Precedence, highest first: command-line arguments,
/// explicit environment variables (<c>LocalAgent__ControlPlaneBaseUrl</c>,
/// <c>LocalAgent__OrganizationApiKey</c>), the per-user config file.</para>
/// </remarks>
public sealed class LocalAgentOptions
{
    /// <summary>The configuration section name: <c>LocalAgent</c>.</summary>
    public const string SectionName = "LocalAgent";

    /// <summary>The Control Plane this machine reports to.</summary>
    public string? ControlPlaneBaseUrl { get; init; }

    /// <summary>
    /// The organization API key (<c>ao_</c>-prefixed, as returned once by
    /// <c>POST /api/organizations</c>). Required: registration and every call after it
    /// authenticate with it, and the server binds the machine to the key's organization.
    /// </summary>
    public string? OrganizationApiKey { get; init; }

    /// <summary>
    /// This machine's persisted server-assigned identity. Registration writes it once after the
    /// first successful claim, so the process can recover from restarts and heartbeats can
    /// replay alerts after reported-ID changes.
    /// </summary>
    public string? NodeId { get; init; }

    /// <summary>The node name reported with <see cref="NodeId"/> for server-side recovery checks.</summary>
    public string? NodeName { get; init; }

    /// <summary>
    /// The only Control Plane user able to prepare this machine's Session0 work: the
    /// <c>Email</c> exactly as the orchestration dashboard shows it, or canonically
    /// <c>/api/me</c>, compared case-insensitively, never an id copied from elsewhere.
    /// Blank = no restriction (backwards-compatible default until an operator sets it,
    /// preferably before sessions start being prepared on the machine).
    /// </summary>
    /// <remarks>
    /// Hardening, not a security boundary: the agent sends this identity and the Control
    /// Plane enforces it (see <c>DirectNodeAssignmentAuthorizer</c>). The agent's own API
    /// key, held locally, can present any browser user identity, so a machine owner with
    /// enough filesystem access can clear this and impersonate the owner - full control of
    /// their own machine is inherent to the relay model and out of scope for this feature.
    /// </remarks>
    public string? SessionOwnerEmail { get; init; }

    /// <summary>True when both halves of the node identity are present and structurally plausible.</summary>
    public bool TryGetNodeIdentity(out Guid nodeId, out string nodeName)
    {
        // The out values are assigned first because the compiler requires both set on every path,
        // including the early false returns.
        nodeId = Guid.Empty;
        nodeName = string.Empty;
        // Name length is checked before the GUID parse so a too-long name fails without parsing;
        // nodeName is assigned only after every other test passed, so a false result leaves it
        // empty.
        return !string.IsNullOrWhiteSpace(NodeId)
            && !string.IsNullOrWhiteSpace(NodeName)
            && NodeName.Trim().Length <= ExecutionNode.MaxNameLength
            && Guid.TryParse(NodeId, out nodeId)
            && nodeId != Guid.Empty
            && (nodeName = NodeName.Trim()).Length <= ExecutionNode.MaxNameLength;
    }

    /// <summary>
    /// Fails host startup with a readable message listing every problem (option-validation
    /// pattern, like <c>AO_HOME</c> resolution and the stores' refuse-to-start rules).
    /// </summary>
    public void Validate()
    {
        // Collects every problem first so a single startup failure lists all of them instead of
        // one at a time.
        var problems = Problems();
        if (problems.Count > 0)
        {
            // Joined with spaces into one readable message, since each problem is already a full
            // sentence.
            throw new InvalidOperationException(string.Join(" ", problems));
        }
    }

    /// <summary>
    /// Every problem with these options as readable sentences; empty when the machine is
    /// correctly configured. Shared by <see cref="Validate"/> (host startup) and setup's
    /// precondition check, which must refuse to write a config file the agent would then
    /// fail to start from.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        var problems = new List<string>();

        // TryCreate fails on null, so an unset URL reaches the same message as a malformed one;
        // relative paths and other schemes such as ftp are also refused.
        if (!Uri.TryCreate(ControlPlaneBaseUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            problems.Add("LocalAgent__ControlPlaneBaseUrl must be an absolute http:// or https:// URL (the address of your Control Plane).");
        }

        // Whitespace-only counts as missing; the format check below sees the trimmed key so stray
        // padding from a copy and paste does not fail it.
        if (string.IsNullOrWhiteSpace(OrganizationApiKey))
        {
            problems.Add("LocalAgent__OrganizationApiKey is required (shown once when your organization was created).");
        }
        else if (!OrganizationApiKeyFormat.IsWellFormed(OrganizationApiKey.Trim()))
        {
            problems.Add(
                $"LocalAgent__OrganizationApiKey does not look like a key: it should start with " +
                $"'{OrganizationApiKeyFormat.Prefix}' and be {OrganizationApiKeyFormat.Length} " +
                "characters long. Copy it again from where it was shown; it is only displayed once.");
        }

        // Presence is judged on non-blank text, so a whitespace-only value counts as unset for the
        // pairing rule.
        var hasNodeId = !string.IsNullOrWhiteSpace(NodeId);
        var hasNodeName = !string.IsNullOrWhiteSpace(NodeName);
        // The GUID rule only applies when an id is present; an all-zero GUID is rejected like an
        // unparsable one.
        if (hasNodeId && (!Guid.TryParse(NodeId, out var nodeId) || nodeId == Guid.Empty))
        {
            problems.Add("LocalAgent__NodeId must be a GUID (re-run setup to generate one).");
        }

        // One half without the other is reported separately from a bad format, so a lone malformed
        // id yields two problems.
        if (hasNodeId != hasNodeName)
        {
            problems.Add("LocalAgent__NodeId and LocalAgent__NodeName go together; set both or neither (re-run setup to write them).");
        }

        // The limit is measured after trimming, matching TryGetNodeIdentity, so surrounding spaces
        // do not count toward the 200.
        if (hasNodeName && NodeName!.Trim().Length > ExecutionNode.MaxNameLength)
        {
            problems.Add("LocalAgent__NodeName must be at most 200 characters.");
        }

        if (!string.IsNullOrWhiteSpace(SessionOwnerEmail))
        {
            // A loose shape check only: at most 320 characters after trimming and containing an
            // '@'; the address is not otherwise parsed.
            if (SessionOwnerEmail.Trim().Length > 320
                || !SessionOwnerEmail.Contains('@', StringComparison.Ordinal))
            {
                problems.Add("LocalAgent__SessionOwnerEmail must be an email address (run `session set-owner <email>` again, or `session clear`).");
            }

            // The agent only SENDS this identity; the Control Plane enforces it through the
            // node's persisted identity (DirectNodeAssignmentAuthorizer). Unset half and the
            // Control Plane falls back to honoring whatever browser user identity the node
            // reports - a silent downgrade to "allowed", the exact opposite of what this
            // setting means - so insist the restriction is genuinely in force rather than
            // half-configured.
            if (!TryGetNodeIdentity(out _, out _))
            {
                problems.Add("LocalAgent__SessionOwnerEmail is set, but this machine has no usable node identity, so the Control Plane cannot apply the restriction: it would run anyone's work here. Re-run `setup` to repair the identity, or `session clear` to lift the restriction.");
            }
        }

        return problems;
    }

    /// <summary>
    /// Example shell-profile commands for operating this machine out of band (exports on
    /// Unix, <c>$env:</c> assignments on Windows). They name only the settings an operator
    /// would set out of band, using the <c>LocalAgent__</c> environment-variable prefix the
    /// host binds.
    /// </summary>
    /// <remarks>
    /// Setup no longer writes a shell profile (it writes <see cref="LocalAgentConfigFile"/>
    /// instead, so double-clicked and scheduled-task processes see the same settings); these
    /// examples remain for anyone starting the host outside the packaged install.
    /// </remarks>
    public static IReadOnlyList<string> ExampleShellCommands(bool forWindows)
    {
        return forWindows
            ? new[]
            {
                "$env:LocalAgent__ControlPlaneBaseUrl = 'https://your-control-plane.example'",
                "$env:LocalAgent__OrganizationApiKey  = '<the key shown when your organization was created>'",
            }
            : new[]
            {
                "export LocalAgent__ControlPlaneBaseUrl='https://your-control-plane.example'",
                "export LocalAgent__OrganizationApiKey='<the key shown when your organization was created>'",
            };
    }
}

/// <summary>Validates agent options at host startup (see <c>ValidateOnStart</c> in <c>DependencyInjection</c>).</summary>
internal sealed class LocalAgentOptionsValidator : IValidateOptions<LocalAgentOptions>
{
    /// <summary>
    /// The name argument is ignored: every named instance gets the same rules, and all problems go
    /// back together.
    /// </summary>
    public ValidateOptionsResult Validate(string? name, LocalAgentOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var problems = options.Problems();
        return problems.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(problems);
    }
}
