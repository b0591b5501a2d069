using System.Text.Json;

namespace AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>Reads the token counts a provider reply reports under its <c>usage</c> object.</summary>
public static class UsageJsonReader
{
    public static (int? InputTokens, int? OutputTokens) Read(JsonElement root, string inputProperty, string outputProperty)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("usage", out var usage)
            || usage.ValueKind != JsonValueKind.Object)
        {
            return (null, null);
        }

        return (ReadCount(usage, inputProperty), ReadCount(usage, outputProperty));
    }

    private static int? ReadCount(JsonElement usage, string property) =>
        usage.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var count)
            ? count
            : null;
}
