/*
 * Tests ConfigStore against the real data folder: which server config documents Apply accepts,
 * what it writes to config.json and the tray policy file, and how Get combines server intervals, a
 * local schedule file, built-in defaults and limits. Two contract helpers,
 * AgentProtocol.Watchdog.Normalize and EventLogLimits, are checked alongside. The constructor sets
 * aside and deletes three files and Dispose puts them back, so each test starts without them.
 * Config and Module build the JSON text each test feeds to Apply.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Syrifen.Agent.Core;
using Syrifen.Agent.Runtime;
using Syrifen.Contracts.Agent.V1;
using Xunit;

namespace Syrifen.Agent.Tests;

/// <summary>
/// ConfigStore against the real data folder: config.json, shared/tray-policy.json and
/// shared/schedule.json are set aside before each test and put back after it.
/// </summary>
public sealed class ConfigStoreTests : IDisposable
{
    /// <summary>
    /// Static, so every test in the class applies config for the same agent id.
    /// </summary>
    static readonly Guid Me = Guid.NewGuid();
    /// <summary>
    /// A null entry marks a file that did not exist, so Dispose deletes it instead of restoring it.
    /// </summary>
    readonly Dictionary<string, byte[]?> _saved = new();

    public ConfigStoreTests()
    {
        // Creates the folders first, so the files written later have somewhere to go.
        AgentPaths.EnsureCreated();
        foreach (var f in new[] { AgentPaths.ConfigFile, AgentPaths.TrayPolicyFile, AgentPaths.ScheduleFile })
        {
            _saved[f] = File.Exists(f) ? File.ReadAllBytes(f) : null;
            File.Delete(f);
        }
    }

    public void Dispose()
    {
        foreach (var (f, bytes) in _saved)
            if (bytes is null) File.Delete(f); else File.WriteAllBytes(f, bytes);
    }

    static ConfigStore Store() => new(NullLogger<ConfigStore>.Instance);

    /// <summary>
    /// Raw $$ strings leave single braces as literal JSON and interpolate only inside {{ }}; the
    /// hash is "h-" plus the id without hyphens, and update is spliced in after the modules.
    /// </summary>
    static string Config(Guid agentId, string modules, string update = "") =>
        $$"""{"agentId":"{{agentId}}","configHash":"h-{{agentId:N}}","modules":[{{modules}}]{{update}}}""";

    /// <summary>
    /// Bools are written as lowercase true or false text so the result is valid JSON.
    /// </summary>
    static string Module(string key, int interval, bool enabled = true, bool allow = false, int min = 0, int max = 0) =>
        $$"""{"moduleKey":"{{key}}","isEnabled":{{(enabled ? "true" : "false")}},"intervalSeconds":{{interval}},"minIntervalSeconds":{{min}},"maxIntervalSeconds":{{max}},"allowLocalOverride":{{(allow ? "true" : "false")}},"trayVisible":true}""";

    [Fact]
    public void Apply_KeepsOwnConfigAndTrayPolicy_IgnoresOtherAgents()
    {
        var store = Store();
        var ping = Module("PingModule", 120, allow: true, min: 30, max: 600);

        // Config for another agent, or with no hash, is refused and writes neither file.
        Assert.False(store.Apply(Config(Guid.NewGuid(), ping), Me));
        Assert.False(store.Apply("""{"modules":[]}""", Me));   // no hash
        Assert.False(File.Exists(AgentPaths.ConfigFile));
        Assert.False(File.Exists(AgentPaths.TrayPolicyFile));

        // DiskModule is sent with interval 0 to show the built-in default in the tray policy.
        var json = Config(Me, ping + "," + Module("DiskModule", 0), ""","update":{"allowTrayManualCheck":false}""");
        Assert.True(store.Apply(json, Me));
        Assert.Equal($"h-{Me:N}", store.AppliedHash);
        // config.json holds exactly the text that was applied.
        Assert.Equal(json, File.ReadAllText(AgentPaths.ConfigFile));

        using var tray = JsonDocument.Parse(File.ReadAllText(AgentPaths.TrayPolicyFile));
        // The server's update.allowTrayManualCheck comes out as allowTrayUpdateCheck in the tray
        // policy.
        Assert.False(tray.RootElement.GetProperty("allowTrayUpdateCheck").GetBoolean());
        var mods = tray.RootElement.GetProperty("modules");
        var p = mods.GetProperty("PingModule");
        Assert.True(p.GetProperty("allow").GetBoolean());
        Assert.Equal(30, p.GetProperty("min").GetInt32());
        Assert.Equal(600, p.GetProperty("max").GetInt32());
        // With no local schedule, current is the server's 120.
        Assert.Equal(120, p.GetProperty("current").GetInt32());
        Assert.Equal(3600, mods.GetProperty("DiskModule").GetProperty("current").GetInt32());   // built-in default

        // A new store (the next service start) loads what was applied.
        Assert.Equal($"h-{Me:N}", Store().AppliedHash);
    }

    [Fact]
    public void Get_LocalSchedule_HonouredOnlyWhereAllowed()
    {
        // Written before the store is created, so the local intervals are in place for Get.
        File.WriteAllText(AgentPaths.ScheduleFile,
            """{"Modules": {"PingModule": 45, "NetworkModule": 20, "PerformanceModule": 5, "DiskModule": 5000}}""");
        var store = Store();
        Assert.True(store.Apply(Config(Me, string.Join(",",
            Module("PingModule", 120, allow: true, min: 30, max: 600),
            Module("NetworkModule", 300),
            Module("PerformanceModule", 60, allow: true, min: 30, max: 600),
            Module("DiskModule", 3600, allow: true, min: 600, max: 4000))), Me));

        // 45 is allowed and within 30 to 600, so it is kept.
        Assert.Equal(45, store.Get("PingModule").IntervalSeconds);
        Assert.Equal(300, store.Get("NetworkModule").IntervalSeconds);       // not allowed
        Assert.Equal(30, store.Get("PerformanceModule").IntervalSeconds);    // raised to the server's min
        Assert.Equal(4000, store.Get("DiskModule").IntervalSeconds);         // lowered to the server's max
    }

    [Fact]
    public void Get_ClampsIntervalsAndKeepsSentinelOn()
    {
        var store = Store();
        // With no config applied DiskModule is enabled at 3600 with no server entry; an unknown
        // module gets 300.
        var none = store.Get("DiskModule");
        Assert.Equal(new ModuleSetting(true, 3600, null), none);             // unconfigured: built-in cadence
        Assert.Equal(300, store.Get("SomeNewModule").IntervalSeconds);

        Assert.True(store.Apply(Config(Me, string.Join(",",
            Module("PingModule", 7200),
            Module("PingModule", 60),
            Module("PerformanceModule", 5),
            Module("NetworkModule", 0),
            Module("SoftwareModule", 30 * 86_400),
            Module("HeartbeatModule", 60, enabled: false),
            Module("SentinelModule", 60, enabled: false))), Me));

        Assert.Equal(3600, store.Get("PingModule").IntervalSeconds);         // hard max; the first entry counts
        // 5 seconds is raised to the floor of 10.
        Assert.Equal(10, store.Get("PerformanceModule").IntervalSeconds);    // floor
        Assert.Equal(300, store.Get("NetworkModule").IntervalSeconds);       // no interval: default
        // 30 days (2,592,000 s) comes back as 7 days (604,800 s), a higher ceiling than
        // PingModule's one hour.
        Assert.Equal(7 * 86_400, store.Get("SoftwareModule").IntervalSeconds);
        // Modules other than SentinelModule can be switched off by the server.
        Assert.False(store.Get("HeartbeatModule").Enabled);
        Assert.True(store.Get("SentinelModule").Enabled);                    // no local policy allows it off
        // The server's entry is still attached even though Enabled is forced true.
        Assert.Equal("SentinelModule", store.Get("SentinelModule").Server?.ModuleKey);
    }

    [Fact]
    public void ContractRules_WatchdogNamesAndEventLogSources()
    {
        // Normalize trims, drops any directory, lowercases and appends .exe when missing; a
        // forward slash also counts as a separator.
        Assert.Equal("foo.exe", AgentProtocol.Watchdog.Normalize(@" C:\Tools\Foo.EXE "));
        Assert.Equal("bar.exe", AgentProtocol.Watchdog.Normalize("Bar"));
        Assert.Equal("baz.exe", AgentProtocol.Watchdog.Normalize("d/baz.exe"));
        // Blank names and names with ? or a double quote give null.
        Assert.Null(AgentProtocol.Watchdog.Normalize("  "));
        Assert.Null(AgentProtocol.Watchdog.Normalize("a?b"));
        Assert.Null(AgentProtocol.Watchdog.Normalize("a\"b.exe"));

        // Log names are matched without regard to case, and "rdp" maps to the TerminalServices
        // LocalSessionManager log.
        Assert.Equal("System", EventLogLimits.Logs["SYSTEM"]);
        Assert.Equal("Microsoft-Windows-TerminalServices-LocalSessionManager/Operational", EventLogLimits.Logs["rdp"]);
        // forwardedevents is not among the accepted log names.
        Assert.False(EventLogLimits.Logs.ContainsKey("forwardedevents"));

        // Null and whitespace sources pass; letters, digits, hyphen, slash, underscore and dot are
        // accepted.
        Assert.True(EventLogLimits.IsSafeSource(null));
        Assert.True(EventLogLimits.IsSafeSource(" "));
        Assert.True(EventLogLimits.IsSafeSource("Microsoft-Windows-Kernel-General/Ops_1.2"));
        // 128 characters is the longest source that passes; 129 fails.
        Assert.True(EventLogLimits.IsSafeSource(new string('a', 128)));
        Assert.False(EventLogLimits.IsSafeSource(new string('a', 129)));
        // A quote or a closing bracket makes IsSafeSource return false.
        Assert.False(EventLogLimits.IsSafeSource("x' or '1'='1"));
        Assert.False(EventLogLimits.IsSafeSource("x]"));
    }
}
