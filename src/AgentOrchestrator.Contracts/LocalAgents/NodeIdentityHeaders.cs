/*
 * Names the headers a node sends to identify itself and percent-encodes the node name so it can be
 * carried as a header value; decoding yields null when unescaping throws UriFormatException.
 */
namespace AgentOrchestrator.Contracts.LocalAgents;

public static class NodeIdentityHeaders
{
    public const string NodeId = "X-Node-Id";
    public const string NodeName = "X-Node-Name";

    public static string EncodeName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Escaping a name such as "my node" gives "my%20node".
        return Uri.EscapeDataString(name);
    }

    public static string? TryDecodeName(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch (UriFormatException)
        {
            return null;
        }
    }
}
