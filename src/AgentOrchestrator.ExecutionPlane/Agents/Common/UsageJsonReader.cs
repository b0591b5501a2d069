using System.Text.Json;

namespace AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>Reads the token counts a provider reply reports under its <c>usage</c> object.</summary>
public static class UsageJsonReader
{
    public static (int? InputTokens, int? OutputTokens) Read(JsonElement root, string inputProperty, string outputProperty) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty("usage", out var usage)
            ? ReadUsage(usage, inputProperty, outputProperty)
            : (null, null);

    /// <summary>The counts of a <c>usage</c> object already found; anything but an object reports none.</summary>
    public static (int? InputTokens, int? OutputTokens) ReadUsage(JsonElement? usage, string inputProperty, string outputProperty) =>
        usage is { ValueKind: JsonValueKind.Object } value
            ? (ReadCount(value, inputProperty), ReadCount(value, outputProperty))
            : (null, null);

    private static int? ReadCount(JsonElement usage, string property) =>
        usage.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var count)
            ? count
            : null;
}
