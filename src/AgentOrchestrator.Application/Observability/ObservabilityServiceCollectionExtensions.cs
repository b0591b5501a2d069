using Azure.Monitor.OpenTelemetry.Exporter;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace AgentOrchestrator.Application.Observability;

/// <summary>
/// The one shared registration hook used by both hosts: binds <see cref="ObservabilityOptions"/> from
/// <c>Observability:Otel</c> and, only when an OTLP endpoint and/or Azure Monitor connection string is
/// configured, wires the OpenTelemetry SDK's trace/metric pipelines and the logging pipeline
/// (<c>AddLogging(logging =&gt; logging.AddOpenTelemetry(...))</c>) to the matching sinks.
/// </summary>
/// <remarks>
/// - The section is read once at registration time; later configuration reloads are not applied.
/// - <c>ServiceName</c> defaults to the host's own name when unset, keeping each host's telemetry separable
///   even when they share a collector.
/// - Both exporter types can run in one process: OTLP for any collector alongside Azure Monitor.
/// </remarks>
public static class ObservabilityServiceCollectionExtensions
{
    /// <param name="configureTracing">
    /// Optional hook applied to the host's <see cref="TracerProviderBuilder"/> after the shared source and
    /// instrumentation registrations, for host-specific tracing additions.
    /// </param>
    public static IServiceCollection AddAgentOrchestratorObservability(
        this IServiceCollection services,
        IConfiguration configuration,
        string defaultServiceName,
        Action<TracerProviderBuilder>? configureTracing = null)
    {
        // These guards run before binding, so a missing service name fails even when telemetry is
        // not configured.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultServiceName);

        var options = new ObservabilityOptions();
        configuration.GetSection(ObservabilityOptions.SectionName).Bind(options);
        // Validate runs before the IsConfigured check, so a malformed value stops startup even
        // though nothing would be exported.
        options.Validate(); // fail fast on a malformed endpoint/port combination — see ObservabilityOptions.Validate
        // With neither sink set, no OpenTelemetry services are registered and the host runs
        // without telemetry.
        if (!options.IsConfigured)
        {
            return services;
        }

        // When Protocol is unset this resolves to gRPC, matching what Validate assumes.
        var protocol = options.UsesHttpProtobuf ? OtlpExportProtocol.HttpProtobuf : OtlpExportProtocol.Grpc;
        // Validate has already proved this parses as an absolute http(s) URI, so new Uri cannot
        // throw here.
        var endpoint = options.HasOtlpEndpoint ? new Uri(options.OtlpEndpoint!) : null;
        // One resource builder is shared by traces, metrics and logs so all three signals carry
        // the same service identity.
        var resource = ResourceBuilder.CreateDefault()
            .AddService(string.IsNullOrWhiteSpace(options.ServiceName) ? defaultServiceName : options.ServiceName);
        if (!string.IsNullOrWhiteSpace(options.DeploymentEnvironment))
        {
            // The attribute is added only when set, so an empty value never shows up as a blank
            // environment.
            resource.AddAttributes([new KeyValuePair<string, object>("deployment.environment", options.DeploymentEnvironment!)]);
        }

        services.AddOpenTelemetry()
            .WithTracing(tracing =>
            {
                // The meter and the activity source share one name, so AddMeter below uses the
                // same constant.
                tracing.SetResourceBuilder(resource)
                    .AddSource(AgentOrchestratorTracing.ActivitySourceName)
                    .AddHttpClientInstrumentation();
                // The host hook runs after the shared sources and before the exporters are added.
                configureTracing?.Invoke(tracing);
                if (options.HasOtlpEndpoint)
                {
                    tracing.AddOtlpExporter(exporter => ConfigureOtlp(exporter, options, protocol, endpoint, "/v1/traces"));
                }

                if (options.HasAzureMonitor)
                {
                    tracing.AddAzureMonitorTraceExporter(exporter => exporter.ConnectionString = options.AzureMonitorConnectionString);
                }
            })
            .WithMetrics(metrics =>
            {
                metrics.SetResourceBuilder(resource)
                    .AddMeter(AgentOrchestratorTracing.ActivitySourceName);
                if (options.HasOtlpEndpoint)
                {
                    metrics.AddOtlpExporter(exporter => ConfigureOtlp(exporter, options, protocol, endpoint, "/v1/metrics"));
                }

                if (options.HasAzureMonitor)
                {
                    metrics.AddAzureMonitorMetricExporter(exporter => exporter.ConnectionString = options.AzureMonitorConnectionString);
                }
            });

        // The log bridge is added at the logging level; existing logging providers stay registered.
        services.AddLogging(logging => logging.AddOpenTelemetry(otel =>
        {
            otel.SetResourceBuilder(resource);
            // Log scopes and formatted messages are exported along with the structured state.
            otel.IncludeScopes = true;
            otel.IncludeFormattedMessage = true;
            if (options.HasOtlpEndpoint)
            {
                otel.AddOtlpExporter(exporter => ConfigureOtlp(exporter, options, protocol, endpoint, "/v1/logs"));
            }

            if (options.HasAzureMonitor)
            {
                otel.AddAzureMonitorLogExporter(exporter => exporter.ConnectionString = options.AzureMonitorConnectionString);
            }
        }));
        return services;
    }

    /// <summary>
    /// Shared sink wiring for the OTLP exporter of each signal. For http/protobuf the signal path is resolved
    /// against the configured endpoint as a root-relative reference (<c>/v1/traces</c>, <c>/v1/metrics</c>,
    /// <c>/v1/logs</c>); for gRPC the endpoint is used as-is and <paramref name="signalPath"/> is ignored.
    /// </summary>
    private static void ConfigureOtlp(OtlpExporterOptions exporter, ObservabilityOptions options, OtlpExportProtocol protocol, Uri? endpoint, string signalPath)
    {
        exporter.Protocol = protocol;
        exporter.Endpoint = options.UsesHttpProtobuf
            ? new Uri(endpoint!, signalPath)
            : endpoint;
    }
}
