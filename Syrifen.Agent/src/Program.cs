/*
 * Either runs a one-shot installer command and returns its exit code, or builds and runs the agent
 * as a Windows service host. Flags are checked in a fixed order, so the first match wins. Before
 * each hosting step, phase is set so a failure can be reported with the step that threw.
 */
using Syrifen.Agent.Core;
using Syrifen.Agent.Runtime;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.EventLog;

namespace Syrifen.Agent;

internal static class Program
{
    public static int Main(string[] args)
    {
        if (AgentInstaller.Has(args, "--install")) return AgentInstaller.Install(args);
        if (AgentInstaller.Has(args, "--uninstall")) return AgentInstaller.Uninstall(args);
        if (AgentInstaller.Has(args, "--watchdog")) return AgentInstaller.Watchdog();
        if (AgentInstaller.Has(args, "--start")) return AgentInstaller.StartService();
        // A non-interactive process, or one passed --console, goes on to build the host.
        if (Environment.UserInteractive && !AgentInstaller.Has(args, "--console"))
            return AgentInstaller.LaunchedWithoutArguments();

        // Install runs outside the try block, so a failure inside it is not reported through Fail.
        StartupTrace.Install();
        var phase = "start";
        try
        {
            StartupTrace.Mark(
                $"main: user {Environment.UserName}, interactive {Environment.UserInteractive}, " +
                $"cwd {Environment.CurrentDirectory}, args [{string.Join(" ", args)}]");

            phase = "paths";
            AgentPaths.EnsureCreated();

            phase = "builder";
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
            {
                Args = args,
                // Pin the content root to the binary's folder.
                ContentRootPath = AppContext.BaseDirectory
            });

            builder.Services.AddWindowsService(options => { options.ServiceName = "SyrifenAgent"; });

            // Operator-facing log in Windows Event Viewer. Warnings and up only, so it stays readable.
            builder.Logging.AddEventLog();
            builder.Logging.AddFilter<EventLogLoggerProvider>(null, LogLevel.Warning);

            phase = "composition";
            AgentComposition.Configure(builder.Services, builder.Logging);

            phase = "build";
            var app = builder.Build();

            phase = "description";
            // Refresh the service's description.
            AgentInstaller.RefreshDescription();

            StartupTrace.Mark("host starting");
            phase = "run";
            // Run blocks until the host shuts down, so the next mark and the return of 0 follow
            // only a normal stop.
            app.Run();
            StartupTrace.Mark("host stopped normally");
            return 0;
        }
        catch (Exception ex)
        {
            // Record the failing phase in the startup trace before rethrowing.
            StartupTrace.Fail(phase, ex);
            // The bare throw keeps the original stack trace, and the exception still ends the
            // process instead of returning an exit code.
            throw;
        }
    }
}
