using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Syrifen.Agent.Core;

namespace Syrifen.Agent.Tests;

/// <summary>What the console commands through the heartbeat (pause, quarantine, key rotation, retirement)
/// and how the agent regains an identity, through AgentHost as the program joins it.</summary>
public class ControlTests
{
    static object Console(Dictionary<string, object>? agents = null, int retryAfter = 0) => new
    {
        tokens = new[] { AgentRun.Token },
        retryAfterSeconds = retryAfter,
        agents = agents ?? new Dictionary<string, object>(),
        configuration = new { modules = AgentRun.Modules }
    };

    static DateTime? LastBeat() => AgentRun.Status()?["lastHeartbeatUtc"]?.GetValue<DateTime>();
    static Task<bool> StateAsync(string state, int seconds = 45) => AgentRun.WaitAsync(() => AgentRun.State() == state, seconds);
    static JsonArray Agents(AgentRun run) => JsonNode.Parse(File.ReadAllText(Path.Combine(run.ConsoleData, "agents.json")))!.AsArray();
    static string[] Pending(AgentRun run, string kind) => run.Service<Outbox>().Pending().Where(f => Outbox.KindOf(f) == kind).ToArray();

    // When the console stored the upload holding the text (its file name starts with the time).
    static DateTime? StoredAt(AgentRun run, string kind, string text)
    {
        var dir = Path.Combine(run.ConsoleData, kind);
        var file = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json").FirstOrDefault(f => File.ReadAllText(f).Contains(text)) : null;
        return file is null ? null : DateTime.ParseExact(Path.GetFileName(file)[..19], "yyyyMMdd-HHmmss-fff",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }

    [Fact]
    public async Task Pause_drops_queued_data_but_incidents_and_resume_collects_inventory_again()
    {
        // Retry-After holds every upload, so the outbox shows what the pause kept.
        await using var run = AgentRun.Start(Console(new() { ["*"] = new { paused = new { reason = "disk audit" } } }, retryAfter: 600));
        await run.StartAgentAsync();
        var outbox = run.Service<Outbox>();
        outbox.Enqueue("tel", "queued", "{}"u8.ToArray());
        outbox.Enqueue("inc", "queued", "{}"u8.ToArray());

        Assert.True(await StateAsync("paused"), AgentRun.AgentLog());
        var inventory = Pending(run, "inv");
        run.SetConsole(Console(retryAfter: 600));
        Assert.Contains("disk audit", AgentRun.Status()!["detail"]!.GetValue<string>());
        Assert.DoesNotContain(outbox.Pending(), f => f.EndsWith(".tel.queued.json"));
        Assert.Contains(outbox.Pending(), f => f.EndsWith(".inc.queued.json"));

        // The beat after the pause still comes on the 30 s slot and finds it lifted.
        Assert.True(await StateAsync("running"), AgentRun.AgentLog());
        // Volumes come from DiskModule, which only ForceInventory brings back within the hour.
        Assert.True(await AgentRun.WaitAsync(() => Pending(run, "inv").Except(inventory).Any(f => f.Contains(".inv.volumes.")), 20), AgentRun.AgentLog());
    }

    [Fact]
    public async Task Quarantine_shows_in_status_and_holds_jobs()
    {
        await using var run = AgentRun.Start(Console(new() { ["*"] = new { quarantined = true, jobs = new[] { "ping.now" } } }));
        await run.StartAgentAsync();
        Assert.True(await StateAsync("quarantined"), AgentRun.AgentLog());
        await Task.Delay(3000);
        Assert.Empty(run.Stored("jobresults"));
        Assert.Single(Agents(run)[0]!["queue"]!.AsArray());
    }

    [Fact]
    public async Task Rotated_key_is_stored_and_beats_go_on_with_it()
    {
        await using var run = AgentRun.Start(Console(new() { ["*"] = new { rotateKey = 1 } }));
        await run.StartAgentAsync();
        Assert.True(await AgentRun.WaitAsync(() => Identity.Load() is not null, 10));
        var first = Identity.Load()!.Key;

        Assert.True(await AgentRun.WaitAsync(() => Identity.Load()?.Key is { } k && k != first, 45), AgentRun.AgentLog());
        var rotated = DateTime.UtcNow;
        // The console keeps one key per agent: the new one.
        Assert.Equal(Identity.Load()!.Key, Agents(run)[0]!["key"]!.GetValue<string>());
        Assert.True(await AgentRun.WaitAsync(() => LastBeat() > rotated, 45), AgentRun.AgentLog());
        Assert.Equal("running", AgentRun.State());
    }

    [Fact]
    public async Task Third_rejection_enrols_again_with_the_stored_token()
    {
        await using var run = AgentRun.Start(Console());
        // An identity the console does not know (the stand-in keeps its agents in memory, so it cannot
        // be made to forget one): every beat and upload is answered 401.
        var stale = new Identity { AgentId = Guid.NewGuid(), Key = new string('A', 64) };
        stale.Save();
        await run.StartAgentAsync();
        run.Service<Outbox>().Enqueue("tel", "queued", "{}"u8.ToArray());

        Assert.True(await AgentRun.WaitAsync(() => Identity.Load()?.AgentId is { } id && id != stale.AgentId, 75), AgentRun.AgentLog());
        Assert.Contains(Agents(run), a => a!["id"]!.GetValue<Guid>() == Identity.Load()!.AgentId);
        Assert.Contains("rejected this agent's key 3 times", AgentRun.AgentLog());
    }

    [Fact]
    public async Task Retired_machine_registers_anew_after_a_reinstall_and_holds_uploads_while_retired()
    {
        await using var run = AgentRun.Start(Console());
        await run.StartAgentAsync();
        Assert.True(await AgentRun.WaitAsync(() => Identity.Load() is not null, 10));
        var old = Identity.Load()!.AgentId;
        Dictionary<string, object> Retired(Guid id, bool yes) => new() { [id.ToString()] = new { retired = yes } };

        // Retired, and reinstalled since: token.dat more than a minute newer than identity.json.
        run.SetConsole(Console(Retired(old, true)));
        run.Install(AgentRun.Token);
        File.SetLastWriteTimeUtc(AgentPaths.IdentityFile, DateTime.UtcNow.AddMinutes(-2));
        Assert.True(await AgentRun.WaitAsync(() => Identity.Load()?.AgentId is { } id && id != old && AgentRun.State() == "running", 45), AgentRun.AgentLog());
        var renewed = Identity.Load()!.AgentId;
        Assert.Equal(2, Agents(run).Count);

        // The new machine retired too, no new token: its next beat (5 s after registering) finds it gone.
        run.SetConsole(Console(Retired(renewed, true)));
        Assert.True(await StateAsync("decommissioned", 20), AgentRun.AgentLog());
        Assert.Equal(renewed, Identity.Load()!.AgentId);

        // Restored in the console: nothing goes up before an accepted beat ends the decommission
        // (which may be 5 min away when an upload saw the 410 first).
        run.Service<Outbox>().Enqueue("tel", "held", "{\"marker\":\"held-while-retired\"}"u8.ToArray());
        run.SetConsole(Console(Retired(renewed, false)));
        var restored = await AgentRun.WaitAsync(() => AgentRun.State() == "running", 35);
        var beat = LastBeat();
        if (restored) await AgentRun.WaitAsync(() => StoredAt(run, "telemetry", "held-while-retired") is not null, 30);
        var at = StoredAt(run, "telemetry", "held-while-retired");
        Assert.True(at is null ? !restored && Pending(run, "tel").Any(f => f.EndsWith(".held.json")) : restored && at >= beat,
            $"restored {restored} beat {beat:O} stored {at:O}\n" + AgentRun.AgentLog());
    }
}
