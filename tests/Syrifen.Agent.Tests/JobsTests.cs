/*
 * Runs the real agent against a console built by AgentRun and checks what it does with the work
 * the console hands out: queued jobs, a live-view window, event-log requests, tray-triggered
 * update checks and module scheduling. Console builds the state the console serves to every agent,
 * and tests change it mid-run with SetConsole. Each test waits on the agent's log, its status or
 * the results the console stored. The scheduler test builds the composition directly with no
 * console, and the last test calls two standalone helpers.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Syrifen.Agent.Core;
using Syrifen.Agent.Runtime;
using Syrifen.Contracts.Agent.V1;

namespace Syrifen.Agent.Tests;

/// <summary>Console jobs, live view, event-log requests, the tray's update trigger and the scheduler,
/// through the agent's own composition.</summary>
public class JobsTests
{
    /// <summary>
    /// update stays null unless a test passes one, so only the tray test changes the update
    /// settings.
    /// </summary>
    static object Console(object agent, object? update = null) => new
    {
        tokens = new[] { AgentRun.Token },
        agents = new Dictionary<string, object> { ["*"] = agent },
        configuration = new { modules = AgentRun.Modules, update }
    };

    static async Task<AgentRun> StartAsync(object agent)
    {
        var run = AgentRun.Start(Console(agent));
        await run.StartAgentAsync();
        return run;
    }

    /// <summary>
    /// Splitting on the text yields one more piece than there are occurrences, hence the minus one;
    /// for example, text found twice gives three pieces.
    /// </summary>
    static int Count(string text) => AgentRun.AgentLog().Split(text).Length - 1;

    [Fact]
    public async Task Queued_jobs_run_and_post_their_results_an_unknown_type_rejected()
    {
        await using var run = await StartAsync(new { jobs = new[] { "inventory.refresh", "runtime.refresh", "ping.now", "agent.update-check", "disk.wipe" } });
        // Waits for all five results, then checks them in queue order: the four known types
        // complete with a scheduling message, and disk.wipe is rejected with the agent version in
        // the reason.
        Assert.True(await AgentRun.WaitAsync(() => run.Stored("jobresults").Length == 5, 60), AgentRun.AgentLog());
        Assert.Equal(new[]
            {
                "Completed Inventory collection scheduled.", "Completed Ports, sessions, processes, SQL and RDS collection scheduled.",
                "Completed Ping scheduled.", "Completed Update check started.",
                $"Rejected Job type 'disk.wipe' is not supported by agent {AgentInfo.Version}."
            },
            run.Stored("jobresults").Select(j => JsonNode.Parse(j)!).Select(r => $"{r["status"]} {r["output"] ?? r["error"]}"));
    }

    [Fact]
    public async Task Live_window_starts_the_streamer_and_a_quarantine_halts_it()
    {
        // A 240-second window with 3-second frames.
        var live = new { seconds = 240, interval = 3 };
        await using var run = await StartAsync(new { live });
        // Frames need the Windows counters: here the loop ends at the sampler's first read, as its catch logs.
        Assert.True(await AgentRun.WaitAsync(() => Count("Live view ended after 0 frame(s).") > 0, 60), AgentRun.AgentLog());
        Assert.Contains("Live view started (3s frames).", AgentRun.AgentLog());
        Assert.Contains("Live view loop failed.", AgentRun.AgentLog());

        // Every beat inside the window asks again; a quarantined beat halts instead.
        run.SetConsole(Console(new { live, quarantined = true }));
        // The status file reports quarantined once a beat sees the flag.
        Assert.True(await AgentRun.WaitAsync(() => AgentRun.Status()?["state"]?.GetValue<string>() == "quarantined", 45), AgentRun.AgentLog());
        // Leaves time for further beats, which would log a fresh start if the live window still
        // ran them.
        await Task.Delay(3000);
        var log = AgentRun.AgentLog();
        // Only the log after the QUARANTINED line is searched, so the starts logged before the
        // quarantine do not count.
        Assert.DoesNotContain("Live view started", log[log.IndexOf("QUARANTINED", StringComparison.Ordinal)..]);
    }

    [Fact]
    public async Task Event_log_request_posts_its_result_and_a_disallowed_log_is_refused()
    {
        await using var run = await StartAsync(new { eventLogRequest = new { requestId = 7, log = "System", eventId = 7036 } });
        Assert.True(await AgentRun.WaitAsync(() => run.Stored("eventlog").Length == 1, 60), AgentRun.AgentLog());
        run.SetConsole(Console(new { eventLogRequest = new { requestId = 8, log = "sam" } }));
        Assert.True(await AgentRun.WaitAsync(() => run.Stored("eventlog").Length == 2, 45), AgentRun.AgentLog());

        var r = run.Stored("eventlog").Select(j => JsonSerializer.Deserialize<EventLogResult>(j, AgentProtocol.Json)!).ToArray();
        // No Windows event log here: the answer says why.
        Assert.Equal((7L, false), (r[0].RequestId, r[0].Ok));
        Assert.StartsWith("Reading the System log failed", r[0].Error);
        // Request 8 names a log outside the allowed set, so it gets the same fixed refusal that
        // Read returns directly.
        Assert.Equal((8L, false, "This log is not one the agent may read."), (r[1].RequestId, r[1].Ok, r[1].Error));
    }

    [Fact]
    public async Task Tray_trigger_runs_an_update_check_rate_limited_and_refused_when_switched_off()
    {
        await using var run = await StartAsync(new { });
        // Waits for the identity file and one more second, so the agent is enrolled before the
        // first trigger is written.
        Assert.True(await AgentRun.WaitAsync(() => File.Exists(AgentPaths.IdentityFile), 30), AgentRun.AgentLog());
        await Task.Delay(1000);

        await Trigger("Update check requested from the tray.");
        // A second trigger less than 2 minutes after the first is logged but ignored.
        await Trigger("Update check requested from the tray; ignored (last one under 2 minutes ago).");
        run.SetConsole(Console(new { }, new { allowTrayManualCheck = false }));
        // The switch only takes effect after the agent has pulled and applied the new
        // configuration, so the test waits until ConfigStore shows it.
        Assert.True(await AgentRun.WaitAsync(() => run.Service<ConfigStore>().Current.Update?.AllowTrayManualCheck == false, 45), AgentRun.AgentLog());
        await Trigger("Update check requested from the tray; refused (switched off by the administrator).");
        // The ignored and refused lines do not contain "tray." directly after the word tray, so
        // only the first, accepted trigger matches here.
        Assert.Equal(1, Count("Update check requested from the tray."));
    }

    // The tray writes the trigger file; the agent polls it every 10 s.
    static async Task Trigger(string logged)
    {
        // Counts before writing the file, so an identical line logged earlier cannot satisfy the
        // wait.
        var before = Count(logged);
        File.WriteAllText(AgentPaths.TriggerFile, "");
        Assert.True(await AgentRun.WaitAsync(() => Count(logged) > before, 25), AgentRun.AgentLog());
    }

    [Fact]
    public async Task Scheduler_runs_a_forced_module_and_pulls_its_next_run_in_when_the_interval_shrinks()
    {
        AgentRun.Clean();
        try
        {
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
            AgentComposition.Configure(builder.Services, builder.Logging);
            using var host = builder.Build();
            var buffer = host.Services.GetRequiredService<TelemetryBuffer>();
            var config = host.Services.GetRequiredService<ConfigStore>();
            var scheduler = host.Services.GetRequiredService<Scheduler>();
            // Each interval gets its own configHash, so the two configurations differ in hash as
            // well as in interval.
            string Every(int seconds) => JsonSerializer.Serialize(new
            {
                configHash = "h" + seconds,
                modules = new[] { new { moduleKey = "PingModule", isEnabled = true, intervalSeconds = seconds, extra = new { target = "127.0.0.1" } } }
            });
            // Reads the ping count through Flush and returns false from the callback; the later
            // wait for 2 shows that the first ping is still held there.
            int Pings() { var n = 0; buffer.Flush(b => { n = b.Ping.Count; return false; }); return n; }

            config.Apply(Every(600), Guid.Empty);
            using var stop = new CancellationTokenSource();
            // Forcing the module before RunAsync starts makes its first run immediate instead of
            // staggered.
            scheduler.Force("PingModule");
            var loop = scheduler.RunAsync(stop.Token);
            // Its staggered first run would be 10-24 s away.
            Assert.True(await AgentRun.WaitAsync(() => Pings() == 1, 8), AgentRun.AgentLog());
            // The next run, 600 s away, comes in 10 s once the interval is lowered.
            config.Apply(Every(10), Guid.Empty);
            // A second ping within 20 s shows that the pending 600 s wait was recomputed from the
            // new 10 s interval.
            Assert.True(await AgentRun.WaitAsync(() => Pings() == 2, 20), AgentRun.AgentLog());
            stop.Cancel();
            await loop;
        }
        finally { AgentRun.Clean(); }
    }

    // Issue 11: 4625's codes come as decimal text; CpuClock gives (rated, current).
    [Fact]
    public void Sign_in_reason_reads_decimal_codes_and_live_clock_takes_the_current_speed()
    {
        // 3221225578 is -1073741718 read as an unsigned 32-bit value, and the same holds for the
        // second code, so the signed and unsigned spellings must give the same reason.
        Assert.Equal("Wrong password", ActivityWatcher.Reason("-1073741718", "-1073741715"));
        // A first code of 0 leaves the reason to the second code.
        Assert.Equal("Wrong password", ActivityWatcher.Reason("0", "-1073741718"));
        Assert.Equal("Wrong password", ActivityWatcher.Reason("3221225578", "3221225581"));
        Assert.Equal("Account locked out", ActivityWatcher.Reason("0", "3221226036"));

        var cpu = new LiveCpu();
        // The pair is (rated, current): the current 1800 becomes SpeedMhz, and the rated 3000
        // fills BaseMhz because it was 0.
        LiveSampler.Clock(cpu, (3000, 1800));
        Assert.Equal((1800, 3000), (cpu.SpeedMhz, cpu.BaseMhz));
        cpu = new LiveCpu { BaseMhz = 2900 };
        // A BaseMhz that is already set, here 2900, is kept; only the speed changes.
        LiveSampler.Clock(cpu, (3000, 1800));
        Assert.Equal((1800, 2900), (cpu.SpeedMhz, cpu.BaseMhz));
    }
}
