using AgentOrchestrator.Contracts.LocalAgents;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Stamps every outbound control-plane request with who this host is, when a node identity is configured.
/// </summary>
public sealed class NodeIdentityHandler : DelegatingHandler
{
    private readonly string? _nodeId;
    private readonly string? _encodedNodeName;

    public NodeIdentityHandler(IOptions<LocalAgentOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Without an identity both fields stay null, and requests pass through without the
        // headers.
        if (options.Value.TryGetNodeIdentity(out var nodeId, out var nodeName))
        {
            // The "D" format gives 32 hex digits in hyphenated groups.
            _nodeId = nodeId.ToString("D");
            // Encoded once here rather than on every request. Options changes after construction
            // are therefore not picked up.
            _encodedNodeName = NodeIdentityHeaders.EncodeName(nodeName);
        }
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Both values are set together or not at all. Checking both keeps a half-stamped request
        // impossible.
        if (_nodeId is not null && _encodedNodeName is not null)
        {
            // TryAddWithoutValidation rather than Add: an annotation must not be able to fail the request it annotates.
            request.Headers.TryAddWithoutValidation("X-Node-Id", _nodeId);
            request.Headers.TryAddWithoutValidation("X-Node-Name", _encodedNodeName);
        }
        return base.SendAsync(request, cancellationToken);
    }
}
