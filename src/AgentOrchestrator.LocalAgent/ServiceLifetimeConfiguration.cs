using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Host-lifetime registration for the local developer agent. Kept in the application library rather than
/// <c>Program.cs</c> so the registration can be exercised by an isolated unit test.
/// </summary>
public static class ServiceLifetimeConfiguration
{
    /// <summary>
    /// The Windows service name, registered explicitly so it does not depend on the (mutable, executable-derived) default.
    ///
    /// This has to be a name <c>sc.exe create</c> accepts as a valid service name — service names containing whitespace, or outside the
    /// registered-service character set, are rejected at <c>CreateService</c> time.
    /// </summary>
    public const string WindowsServiceName = "ao-local-agent";

    /// <summary>
    /// Safe to call on every OS: the same host binary serves all three platforms.
    /// </summary>
    public static IServiceCollection AddLocalAgentServiceLifetime(this IServiceCollection services)
    {
        // Each extension is a no-op when it cannot apply to the running OS (its own docs state "has no effect"/"does nothing if"), so
        // registering both is safe — the same host binary runs under launchd/systemd on macOS/Linux and as a Windows service on Windows,
        // with no per-platform entry point.
        services.AddWindowsService(options =>
        {
            // Fixed rather than derived from the executable name, so renaming the binary does not
            // change the service name.
            options.ServiceName = WindowsServiceName;
        });
        // Takes effect only when the process is actually started by systemd.
        services.AddSystemd();
        return services;
    }
}
