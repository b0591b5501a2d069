namespace AgentOrchestrator.Application.Observability;

/// <summary>
/// The <c>Observability:Otel</c> configuration section: where to export telemetry. It backs both hosts,
/// so this class is their single source of truth for the telemetry settings.
/// </summary>
public sealed class ObservabilityOptions
{
    /// <summary>
    /// The colon is the configuration path separator, so this binds the Otel subsection under
    /// Observability.
    /// </summary>
    public const string SectionName = "Observability:Otel";

    /// <summary>The <c>Protocol</c> value selecting OTLP over HTTP/protobuf; any other value exports as gRPC.</summary>
    public const string HttpProtobufProtocol = "HttpProtobuf";

    /// <summary>The <c>Protocol</c> value selecting OTLP over gRPC — what the exporter assumes when <c>Protocol</c> is unset.</summary>
    public const string GrpcProtocol = "Grpc";

    /// <summary>OTLP endpoint, including the scheme and port.</summary>
    public string? OtlpEndpoint { get; set; }

    /// <summary>The <c>service.name</c> resource attribute; each host substitutes its own service name when unset.</summary>
    public string? ServiceName { get; set; }

    /// <summary>The <c>deployment.environment</c> resource attribute; omitted when unset.</summary>
    public string? DeploymentEnvironment { get; set; }

    /// <summary>
    /// Wire protocol for the OTLP endpoint: <c>Grpc</c> (the <c>4317</c> port, assumed when this is unset)
    /// or <c>HttpProtobuf</c> (the <c>4318</c> port).
    /// </summary>
    public string? Protocol { get; set; }

    /// <summary>
    /// Whether <see cref="Protocol"/> selects OTLP over HTTP/protobuf; the export wiring branches on this.
    /// </summary>
    public bool UsesHttpProtobuf => string.Equals(Protocol, HttpProtobufProtocol, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Optional Azure Monitor (Application Insights) connection string — when set, the trace/log/metric
    /// pipelines also export through the Azure Monitor exporter, alongside OTLP if that is configured too.
    /// </summary>
    public string? AzureMonitorConnectionString { get; set; }

    /// <summary>True when an OTLP endpoint is configured — the OTLP exporter sink on/off switch.</summary>
    public bool HasOtlpEndpoint => !string.IsNullOrWhiteSpace(OtlpEndpoint);

    /// <summary>True when an Azure Monitor (Application Insights) connection string is configured — the Azure Monitor exporter sink on/off switch.</summary>
    public bool HasAzureMonitor => !string.IsNullOrWhiteSpace(AzureMonitorConnectionString);

    /// <summary>True when at least one telemetry sink (OTLP endpoint and/or Azure Monitor) is configured.</summary>
    public bool IsConfigured => HasOtlpEndpoint || HasAzureMonitor;

    /// <summary>
    /// Fail-fast startup validation of the bound section, so a malformed value surfaces as a clear host
    /// shutdown rather than an opaque exporter failure on first export:
    /// - an Application Insights connection string must carry an <c>InstrumentationKey=</c> or
    ///   <c>IngestionEndpoint=</c> part (a bare instrumentation key is not a connection string);
    /// - an OTLP endpoint must be an absolute <c>http</c>/<c>https</c> URI;
    /// - <see cref="Protocol"/>, when set, must be <c>Grpc</c> or <c>HttpProtobuf</c>;
    /// - port <c>4318</c> requires http/protobuf and port <c>4317</c> requires gRPC; other ports skip the cross-check.
    /// </summary>
    public void Validate()
    {
        // The Azure Monitor check runs first so a bad connection string is reported even when no
        // OTLP endpoint is set.
        ValidateAzureMonitor();
        if (!HasOtlpEndpoint)
        {
            return;
        }

        // Relative URIs and schemes such as ftp are rejected here; a malformed string also fails
        // TryCreate.
        if (!Uri.TryCreate(OtlpEndpoint, UriKind.Absolute, out var endpoint)
            || endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException(
                $"{SectionName}:{nameof(OtlpEndpoint)} must be an absolute http(s) URI when set " +
                $"(was '{OtlpEndpoint}')."
            );
        }

        // Null Protocol is allowed and means gRPC; any other value must match one of the two names
        // case-insensitively.
        if (Protocol is not null
            && !string.Equals(Protocol, GrpcProtocol, StringComparison.OrdinalIgnoreCase)
            && !UsesHttpProtobuf)
        {
            throw new InvalidOperationException(
                $"{SectionName}:{nameof(Protocol)} must be '{GrpcProtocol}' or '{HttpProtobufProtocol}' when set " +
                $"(was '{Protocol}')."
            );
        }

        if (endpoint.Port is OtlpHttpProtobufPort && !UsesHttpProtobuf)
        {
            throw new InvalidOperationException(
                $"{SectionName}:{nameof(OtlpEndpoint)} port {OtlpHttpProtobufPort} is the OTLP http/protobuf port, but Protocol is " +
                $"'{Protocol ?? GrpcProtocol}'. Set {nameof(Protocol)} to '{HttpProtobufProtocol}', or use port {OtlpGrpcPort} for gRPC."
            );
        }

        if (endpoint.Port is OtlpGrpcPort && UsesHttpProtobuf)
        {
            throw new InvalidOperationException(
                $"{SectionName}:{nameof(OtlpEndpoint)} port {OtlpGrpcPort} is the OTLP gRPC port, but Protocol is '{HttpProtobufProtocol}'. " +
                $"Use port {OtlpHttpProtobufPort} for http/protobuf, or set {nameof(Protocol)} to '{GrpcProtocol}'."
            );
        }
    }

    private const int OtlpGrpcPort = 4317;
    private const int OtlpHttpProtobufPort = 4318;

    private void ValidateAzureMonitor()
    {
        if (!HasAzureMonitor)
        {
            return;
        }

        var connectionString = AzureMonitorConnectionString!;
        // This is only a substring check; a string holding either part passes without its value
        // being checked.
        if (!connectionString.Contains("InstrumentationKey=", StringComparison.OrdinalIgnoreCase)
            && !connectionString.Contains("IngestionEndpoint=", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"{SectionName}:{nameof(AzureMonitorConnectionString)} does not look like an Application Insights connection string (expected " +
                "an 'InstrumentationKey=' or 'IngestionEndpoint=' part). A bare instrumentation key is not a connection string."
            );
        }
    }
}
