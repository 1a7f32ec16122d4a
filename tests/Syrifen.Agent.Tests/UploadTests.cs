/*
 * Runs the agent against a fake console and checks what reaches it. Each outbox kind lands in its
 * own stored folder, and a body the console refuses is moved to the rejected folder with its
 * reason. A retired agent sends nothing, warnings become a logs upload on the next run, and
 * telemetry and lifecycle incidents survive a run that ends without a stop. The tests share three
 * helpers: Console builds the settings passed to AgentRun.Start, KilledRunAsync leaves a recorded
 * session behind without stopping, and Incidents counts stored incident bodies by kind.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Syrifen.Agent.Core;
using Syrifen.Agent.Runtime;
using Syrifen.Contracts.Agent.V1;

namespace Syrifen.Agent.Tests;

/// <summary>What the agent queues reaching the console: uploads by kind, shipped logs, the telemetry journal, lifecycle incidents.</summary>
public class UploadTests
{
    /// <summary>
    /// Maps each outbox kind to the console folder that run.Stored reads its uploads back from. The
    /// kind is used both in Enqueue and in queued file names such as *.inv.*.json.
    /// </summary>
    static readonly Dictionary<string, string> Folders = new()
    { ["tel"] = "telemetry", ["inv"] = "inventory", ["log"] = "logs", ["act"] = "activity", ["inc"] = "incidents", ["aud"] = "attribution" };

    /// <summary>
    /// Refused files are moved here, each beside a matching *.reason.txt.
    /// </summary>
    static string Rejected => Path.Combine(AgentPaths.OutboxDir, "rejected");
    /// <summary>
    /// A started run records its session in this file, so its existence shows the run got that far.
    /// </summary>
    static string SessionFile => Path.Combine(AgentPaths.Root, "session.json");

    /// <summary>
    /// Console settings for AgentRun.Start: the test token is accepted, the given agent settings
    /// sit under the "*" key (an empty object when none are given), and the module configuration is
    /// AgentRun.Modules.
    /// </summary>
    static object Console(object? agent = null) => new
    {
        tokens = new[] { AgentRun.Token },
        agents = new Dictionary<string, object> { ["*"] = agent ?? new { } },
        configuration = new { modules = AgentRun.Modules }
    };


    /// <summary>
    /// Counts stored incident bodies that contain the kind in quotes, so the match is on the whole
    /// JSON string value and not on a longer name that starts with it.
    /// </summary>
    static int Incidents(AgentRun run, string kind) => run.Stored("incidents").Count(b => b.Contains($"\"{kind}\""));

    // A run that ends without a stop, as a killed process does: started (its session recorded), then dropped.
    static async Task KilledRunAsync(Action<IServiceProvider>? during = null)
    {
        // The host is disposed at the end of the using without StopAsync, so the stop-time work
        // never runs; that is what makes this run look killed.
        using var host = AgentRun.BuildHost();
        await host.StartAsync();
        Assert.True(await AgentRun.WaitAsync(() => File.Exists(SessionFile), 20));
        // Runs against the live host's services before the host is dropped, so whatever it adds
        // can only reach disk through what the agent keeps during the run, never through a stop.
        during?.Invoke(host.Services);
    }

    [Fact]
    public async Task Queued_files_go_to_their_kinds_endpoint_and_a_refused_one_is_set_aside()
    {
        await using var run = AgentRun.Start(Console());
        await run.StartAgentAsync();
        var outbox = run.Service<Outbox>();
        // A fresh mark per run keeps bodies stored by earlier runs from satisfying the checks.
        var mark = Guid.NewGuid().ToString("N");
        foreach (var kind in Folders.Keys) outbox.Enqueue(kind, "t", Encoding.UTF8.GetBytes($"{{\"mark\":\"{kind}-{mark}\"}}"));
        // A body that is not JSON: the console answers it with HTTP 400, and the checks below
        // expect it in the rejected folder.
        outbox.Enqueue("inv", "refused", "not json"u8.ToArray());

        // Waits until every folder holds the body carrying its own kind and the mark; the agent
        // log is the failure message.
        Assert.True(await AgentRun.WaitAsync(() => Folders.All(f => run.Stored(f.Value).Any(b => b.Contains($"{f.Key}-{mark}"))), 60), AgentRun.AgentLog());
        Assert.True(await AgentRun.WaitAsync(() => Directory.Exists(Rejected) && Directory.GetFiles(Rejected, "*.inv.refused.json").Length == 1, 30), AgentRun.AgentLog());
        Assert.Contains("HTTP 400", File.ReadAllText(Directory.GetFiles(Rejected, "*.reason.txt").Single()));
        // The refused file must also be gone from the pending queue, so it is moved rather than
        // copied.
        Assert.DoesNotContain(outbox.Pending(), f => f.Contains(".refused."));
    }

    [Fact]
    public async Task A_retired_agent_stops_uploading()
    {
        await using var run = AgentRun.Start(Console(new { retired = true }));
        await run.StartAgentAsync();
        // The console marks the agent retired; the agent must reach the decommissioned state
        // before the checks below mean anything.
        Assert.True(await AgentRun.WaitAsync(() => AgentRun.State() == "decommissioned", 45), AgentRun.AgentLog());

        // First in the queue: were it sent, the console would refuse this body (400) and the agent set it aside.
        var outbox = run.Service<Outbox>();
        File.WriteAllText(Path.Combine(AgentPaths.OutboxDir, "0000000000000000001.inc.held.json"), "not json");
        await Task.Delay(TimeSpan.FromSeconds(31));     // longer than the upload loop's longest wait
        // The file is still pending and was never moved to the rejected folder. Had it been sent,
        // the 400 would have moved it, so together these checks show no upload was tried.
        Assert.Single(outbox.Pending(), f => f.Contains(".held."));
        Assert.False(Directory.Exists(Rejected) && Directory.GetFiles(Rejected, "*.held.json").Length > 0);
    }

    [Fact]
    public async Task Agent_warnings_are_shipped_as_a_logs_upload_by_the_next_run()
    {
        await using var run = AgentRun.Start(Console());
        await run.StartAgentAsync();
        var log = run.Service<ILoggerFactory>().CreateLogger("Syrifen.Agent.Collect.Scheduler");
        var mark = Guid.NewGuid().ToString("N");
        // The warning and the information entry carry the same mark, so the checks below can tell
        // which levels get shipped.
        log.LogWarning("warn {Mark}", mark);
        log.LogInformation("info {Mark}", mark);
        await run.StopAgentAsync();                      // drained into the outbox at stop
        // After the stop, exactly one queued logs file holds the mark.
        Assert.Single(Directory.GetFiles(AgentPaths.OutboxDir, "*.log.*.json"), f => File.ReadAllText(f).Contains(mark));

        await run.StartAgentAsync();
        Assert.True(await AgentRun.WaitAsync(() => run.Stored("logs").Any(b => b.Contains("warn " + mark)), 60), AgentRun.AgentLog());
        // Only the warning is uploaded; the information entry never reaches the console.
        Assert.DoesNotContain(run.Stored("logs"), b => b.Contains("info " + mark));
    }

    [Fact]
    public async Task Telemetry_journal_outlives_a_killed_run_and_is_flushed_to_the_outbox_at_stop()
    {
        await using var run = AgentRun.Start(Console(), install: false);
        var at = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc);
        await KilledRunAsync(s =>
        {
            var buffer = s.GetRequiredService<TelemetryBuffer>();
            // Added while the run is live. The run is then dropped without a stop, so these
            // samples can only come back through the telemetry journal.
            buffer.Add(new PerfSample { T = at, Cpu = 12.5m, Ram = 40 });
            buffer.Add(new PingSample { T = at, Target = "gw-" + at.Ticks, Ok = true });
        });

        // A normal start and stop replays the journal and flushes it into the outbox as telemetry
        // batches.
        await run.StartAgentAsync();
        await run.StopAgentAsync();
        var batches = Directory.GetFiles(AgentPaths.OutboxDir, "*.tel.*.json")
            .Select(f => JsonSerializer.Deserialize<TelemetryBatch>(File.ReadAllText(f), AgentProtocol.Json)!).ToList();
        // Finding each sample exactly once across all batches shows the journal entries were
        // flushed once, not duplicated.
        Assert.Single(batches.SelectMany(b => b.Performance), p => p.T == at && p.Cpu == 12.5m);
        Assert.Single(batches.SelectMany(b => b.Ping), p => p.Target == "gw-" + at.Ticks);
        // FileInfo.Length throws for a missing file, so this requires the journal to still exist,
        // but empty.
        Assert.Equal(0, new FileInfo(Path.Combine(AgentPaths.Root, "telemetry.journal")).Length);
    }

    [Fact]
    public async Task Lifecycle_reports_a_killed_run_and_a_stop_but_not_a_recorded_stop_again()
    {
        await using var run = AgentRun.Start(Console(), install: false);
        await KilledRunAsync();
        run.Install(AgentRun.Token);
        await run.StartAgentAsync();
        // The leftover session of the killed run is reported exactly once as AgentTerminated.
        Assert.True(await AgentRun.WaitAsync(() => Incidents(run, "AgentTerminated") == 1, 60), AgentRun.AgentLog());
        await run.StopAgentAsync();
        Assert.Equal(1, Incidents(run, "AgentStopped"));         // posted during the stop itself

        // A marker left by an uninstall that did not finish is cleared, so it cannot name a later stop.
        File.WriteAllText(Lifecycle.UninstallMarker, "");
        await run.StartAgentAsync();
        // Waits until the session file records the running state before checking the marker.
        Assert.True(await AgentRun.WaitAsync(() => File.ReadAllText(SessionFile).Contains("\"running\""), 20));
        Assert.False(File.Exists(Lifecycle.UninstallMarker));
        await run.StopAgentAsync();
        var queued = Directory.GetFiles(AgentPaths.OutboxDir, "*.inc.*.json").Count(f => File.ReadAllText(f).Contains("\"AgentTerminated\""));
        // The stop recorded earlier must not be reported again as a termination. Uploaded and
        // still-queued incidents are counted together, and the total must stay at one.
        Assert.Equal(1, Incidents(run, "AgentTerminated") + queued);
    }
}
