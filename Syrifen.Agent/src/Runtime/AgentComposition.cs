/*
 * Wires the agent into the .NET generic host. It sets host options, replaces the logging providers
 * with a file logger and a log shipper, and registers every agent component as a singleton, with
 * AgentHost as the one hosted service.
 */
using Syrifen.Agent.Collect;
using Syrifen.Agent.Core;
using Syrifen.Agent.Net;
using Syrifen.Agent.Update;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Syrifen.Agent.Runtime;

public static class AgentComposition
{
    public static void Configure(IServiceCollection services, ILoggingBuilder logging)
    {
        services.Configure<HostOptions>(o =>
        {
            // With Ignore, an exception that escapes a background service does not stop the host.
            o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
            o.ShutdownTimeout = TimeSpan.FromSeconds(25);
        });

        // One LogShipper instance acts as a logging provider and is also registered as a
        // singleton, so services that resolve it get the same provider that receives log entries.
        var shipper = new LogShipper();
        logging.ClearProviders();
        logging.AddProvider(new FileLoggerProvider(AgentPaths.Logs, "agent"));
        logging.AddProvider(shipper);
        logging.SetMinimumLevel(LogLevel.Information);
        // These categories log only Warning and above, while everything else logs from
        // Information.
        logging.AddFilter("Microsoft", LogLevel.Warning);
        logging.AddFilter("System.Net.Http.HttpClient", LogLevel.Warning);

        services.AddSingleton(shipper);
        services.AddSingleton<AgentClock>();
        services.AddSingleton<ApiClient>();
        services.AddSingleton<Outbox>();
        services.AddSingleton<ConfigStore>();
        services.AddSingleton<LiveState>();
        services.AddSingleton<TelemetryBuffer>();
        services.AddSingleton<StatusFile>();
        services.AddSingleton<Collectors>();
        services.AddSingleton<Scheduler>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<JobRunner>();
        services.AddSingleton<Lifecycle>();
        services.AddSingleton<ThreatSentinel>();
        services.AddSingleton<EventAuditor>();
        services.AddSingleton<LiveStreamer>();
        services.AddSingleton<EventLogFetcher>();
        services.AddSingleton<ActivityWatcher>();
        services.AddHostedService<AgentHost>();
    }
}
