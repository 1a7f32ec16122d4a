/*
 * Starts a console through AgentRun that accepts the run's token and gives every agent empty
 * settings. It then checks that the real agent enrols, reaches the running state and saves an
 * identity whose id the console has stored in agents.json.
 */
using System.Text.Json.Nodes;
using Syrifen.Agent.Core;

namespace Syrifen.Agent.Tests;

/// <summary>The jobs AgentHost runs against the console, through the agent's own composition.</summary>
public class HostTests
{
    static object Console(object? agent = null) => new
    {
        tokens = new[] { AgentRun.Token },
        agents = new Dictionary<string, object> { ["*"] = agent ?? new { } },
        configuration = new { modules = AgentRun.Modules }
    };

    [Fact]
    public async Task Enrols_and_first_heartbeat_reports_running()
    {
        await using var run = AgentRun.Start(Console());
        await run.StartAgentAsync();
        Assert.True(await AgentRun.WaitAsync(() => AgentRun.State() == "running", 60), AgentRun.AgentLog());
        var id = Identity.Load();
        Assert.NotNull(id);
        Assert.Contains(id!.AgentId.ToString(), File.ReadAllText(Path.Combine(run.ConsoleData, "agents.json")));
    }
}
