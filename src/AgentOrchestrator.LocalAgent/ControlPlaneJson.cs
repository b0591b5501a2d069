using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AgentOrchestrator.LocalAgent;

/// <summary>Request bodies in the Control Plane's JSON: web defaults, enums as their names.</summary>
internal static class ControlPlaneJson
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    internal static HttpContent Content<T>(T value) => JsonContent.Create(value, options: Options);
}
