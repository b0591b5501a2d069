/*
 * Checks how an execution node cleans up a capability report, and that a rejected report leaves
 * the earlier one in place. The first test passes messy input: a duplicate key, a padded key and
 * version, auth kinds for keys that were and were not reported, and an unknown override. It then
 * reads back the stored lists.
 */
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Tests.Domain;

public class ExecutionNodeCapabilityTests
{
    private static ExecutionNode Node() => ExecutionNode.Register(Guid.NewGuid(), Guid.NewGuid(), "laptop", ExecutionNodeKind.LocalDeveloper);

    [Fact]
    public void Report_keeps_sorted_keys_and_only_valid_auth_kinds_and_overrides()
    {
        var node = Node();

        var result = node.ReportCapabilities(
            ["codex", " claude-code ", "codex"],
            new Dictionary<string, string> { ["claude-code"] = "ApiKey", ["codex"] = "apikey", ["cursor-cli"] = "Subscription" },
            complianceOverrides: ["codex", "bogus"],
            agentVersion: " 1.2.3 ");

        Assert.True(result.IsSuccess);
        // Keys come back trimmed, deduplicated and sorted, so " claude-code " appears once and
        // sorts before codex.
        Assert.Equal(["claude-code", "codex"], node.ReportedAgentKeys);
        // Only claude-code's entry survives: the codex entry with lowercase "apikey" is dropped,
        // and cursor-cli was never reported as a key.
        Assert.Equal(new Dictionary<string, string> { ["claude-code"] = "ApiKey" }, node.ReportedAgentAuthKinds);
        Assert.Equal(["codex"], node.ReportedComplianceOverrides);
        Assert.Equal("1.2.3", node.ReportedAgentVersion);
    }

    [Fact]
    public void Bad_report_changes_nothing()
    {
        var node = Node();
        Assert.True(node.ReportCapabilities(["codex"]).IsSuccess);

        // Each of these reports is invalid in its own way: a blank key, one key over
        // MaxReportedAgentKeys, and a negative result protocol version.
        Assert.True(node.ReportCapabilities(["codex", " "]).IsFailure);
        Assert.True(node.ReportCapabilities(Enumerable.Range(0, ExecutionNode.MaxReportedAgentKeys + 1).Select(i => $"a{i}")).IsFailure);
        Assert.True(node.ReportCapabilities(["claude-code"], null, resultProtocolVersion: -1).IsFailure);

        // Only the first, valid report is visible, so each failing report was rejected whole.
        Assert.Equal(["codex"], node.ReportedAgentKeys);
    }
}
