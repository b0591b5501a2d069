namespace AgentOrchestrator.Domain.Agents;

/// <summary>
/// Whether a built-in agent is driven as a subscription-backed CLI or through an API key.
/// Aligned 1:1 with <see cref="AgentAccessMode"/>; ADR-020 §1 types the built-in rows separately.
/// </summary>
public enum AgentFamily
{
    /// <summary>
    /// Numeric values match AgentAccessMode, so the two can be mapped one to one by value.
    /// </summary>
    Subscription = 0,
    Api = 1,
}

/// <summary>
/// One row of the built-in agent catalog: the stable id the DB seed writes into <c>Agent.Id</c>,
/// plus the key/name/family/description that the provider registry and onboarding UI own elsewhere.
/// </summary>
public sealed record BuiltInAgentCatalogEntry(
    Guid Id,
    string Key,
    string Name,
    AgentFamily Family,
    string Description);

/// <summary>
/// The six built-in agents — a seed concern per ADR-020 §1, not an aggregate invariant, which is
/// why <c>Agent</c> keeps its hand-written constructor and gains no factory.
///
/// Ids are fixed literals rather than random: a hardcoded catalog is the only generation scheme
/// that is identical across every database without a lookup at boot. The repeated
/// <c>b1a7f9c2-…</c> prefix makes the rows obvious in a dump. Ids 1–6 are assigned; ids 7–11 are
/// deliberately unassigned (ADR-020 §1).
///
/// Keys and names are already baked into shipped migrations, so they MUST NOT change.
/// </summary>
public static class BuiltInAgentCatalog
{
    /// <summary>
    /// The reference clock for built-in rows: <c>Agent.CreatedAt</c>, and <c>AgentResource.CreatedAt</c>
    /// for the pooled resources that advertise them. Entirely arbitrary — chosen as a calendar-round
    /// instant, so that dumps read as something other than defaults. Exposed so a migration that must
    /// write rows of exactly this shape derives them from here rather than hardcoding the same instant
    /// a second time.
    /// </summary>
    public static readonly DateTimeOffset SeededAt = new(2026, 8, 22, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Entry Ids are persisted as Agent.Id; changing a Guid or a Key would orphan existing rows.
    /// </summary>
    public static readonly BuiltInAgentCatalogEntry ClaudeCode = new(
        new Guid("b1a7f9c2-0000-4000-8000-000000000001"),
        "claude-code",
        "Claude Code",
        AgentFamily.Subscription,
        "Anthropic's Claude Code CLI, driven as a subscription-backed local process.");

    public static readonly BuiltInAgentCatalogEntry Codex = new(
        new Guid("b1a7f9c2-0000-4000-8000-000000000002"),
        "codex",
        "Codex",
        AgentFamily.Subscription,
        "OpenAI's Codex CLI, driven as a subscription-backed local process.");

    // Id 3..4 were shipped for claude-api / openai-api and MUST NOT be reused; cursor-cli ships at 5.
    public static readonly BuiltInAgentCatalogEntry CursorCli = new(
        new Guid("b1a7f9c2-0000-4000-8000-000000000005"),
        "cursor-cli",
        "Cursor",
        AgentFamily.Subscription,
        "Cursor's agent CLI (cursor-agent), driven as a subscription-backed local process.");

    // Id 6 — copilot-cli ships here. Ids 7–11 remain deliberately unassigned (ADR-020 §1).
    public static readonly BuiltInAgentCatalogEntry CopilotCli = new(
        new Guid("b1a7f9c2-0000-4000-8000-000000000006"),
        "copilot-cli",
        "Copilot",
        AgentFamily.Subscription,
        "GitHub's Copilot CLI, driven as a subscription-backed local process.");

    /// <summary>
    /// The API entries keep ids 3 and 4, so declaration order differs from id order.
    /// </summary>
    public static readonly BuiltInAgentCatalogEntry ClaudeApi = new(
        new Guid("b1a7f9c2-0000-4000-8000-000000000003"),
        "claude-api",
        "Claude API",
        AgentFamily.Api,
        "Anthropic's Messages API, driven through the workspace-scoped tool loop.");

    public static readonly BuiltInAgentCatalogEntry OpenAiApi = new(
        new Guid("b1a7f9c2-0000-4000-8000-000000000004"),
        "openai-api",
        "OpenAI API",
        AgentFamily.Api,
        "OpenAI's Responses API, driven through the workspace-scoped tool loop.");

    /// <summary>
    /// Listed in declaration order of the fields, not by id; consumers must not infer the id from
    /// the position.
    /// </summary>
    public static IReadOnlyList<BuiltInAgentCatalogEntry> Entries { get; } =
    [
        ClaudeCode,
        Codex,
        CursorCli,
        CopilotCli,
        ClaudeApi,
        OpenAiApi,
    ];
}
