using System.Text.Json;
using Syrifen.Agent.Core;
using Syrifen.Contracts.Agent;
using Syrifen.Contracts.Agent.V1;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Syrifen.Agent.Runtime;

/// <summary>
/// Holds the agent-configuration CONTRACT (instructions) and resolves the
/// EFFECTIVE per-module schedule the daemon's dispatcher uses.
///
/// This class decides the CADENCE of collection and which modules the server
/// has globally disabled. A server request to disable the SentinelModule is
/// ignored unless local policy allows it.
///
/// Precedence: server contract ⊳ agent local override (a bounded range inside
/// the server's min/max that still cannot exceed the hard per-module ceiling)
/// ⊳ built-in defaults.
/// </summary>
public sealed class ConfigStore
{
    /// <summary>
    /// Fallback intervals when the server hasn't sent a config (or sent a module
    /// without one).
    /// </summary>
    private static readonly Dictionary<string, int> Defaults = new()
    {
        ["HeartbeatModule"]    =    60,
        ["PerformanceModule"]  =    60,
        ["DiskModule"]         =  3_600,
        ["PingModule"]         =   120,
        ["NetworkModule"]      =   300,
        ["ServicesModule"]     =   600,
        ["SoftwareModule"]     =  86_400,
        ["PatchModule"]        =  43_200,
        ["SecurityModule"]     =  3_600,
        ["UserModule"]         =  3_600,
        ["SystemInfoModule"]   =  86_400,
        ["ActionModule"]       =    60,
        ["RuntimeModule"]      =   900,
        ["WatchdogModule"]     =    60
    };

    private readonly ILogger<ConfigStore> _log;
    private bool _sentinelWarned;

    /// <summary>
    /// Apply swaps in a whole new object rather than editing this one, so volatile readers see
    /// either the old or the new configuration, never a mix.
    /// </summary>
    private volatile AgentConfigurationDto _current = new();

    public ConfigStore(ILogger<ConfigStore> log)
    {
        _log = log;
        try
        {
            if (File.Exists(AgentPaths.ConfigFile))
            {
                var json = File.ReadAllText(AgentPaths.ConfigFile);
                // A file holding JSON null gives an empty configuration, the same as having no
                // file.
                _current = JsonSerializer.Deserialize<AgentConfigurationDto>(json, AgentProtocol.Json) ?? new AgentConfigurationDto();
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Stored config unreadable; using defaults until the server sends one.");
        }
        // Runs even when loading failed, but WriteTrayPolicy leaves the tray file alone while the
        // configuration is empty.
        WriteTrayPolicy();
    }

    /// <summary>Tray policy for the non-admin tray: effective range per module plus the manual-check latch.</summary>
    private void WriteTrayPolicy()
    {
        try
        {
            if (_current.Modules.Count == 0 && _current.Update == null) return;   // keep tray defaults, never overwrite with emptiness
            var modules = new Dictionary<string, object>();
            foreach (var m in _current.Modules)
            {
                // A module without its own interval shows the built-in default, or 300 s for a key
                // not in Defaults.
                var def = Defaults.GetValueOrDefault(m.ModuleKey, 300);
                modules[m.ModuleKey] = new
                {
                    trayVisible = m.TrayVisible,
                    allow = m.AllowLocalOverride,
                    min = m.MinIntervalSeconds,
                    max = m.MaxIntervalSeconds,
                    current = m.IntervalSeconds > 0 ? m.IntervalSeconds : def
                };
            }
            AgentPaths.WriteAtomic(AgentPaths.TrayPolicyFile,
                JsonSerializer.SerializeToUtf8Bytes(new
                {
                    modules,
                    allowTrayUpdateCheck = _current.Update?.AllowTrayManualCheck ?? true,   // default on
                    updatedUtc = DateTime.UtcNow
                }));
        }
        catch (Exception ex) { _log.LogDebug("Tray policy not written ({Error}).", ex.Message); }
    }

    /// <summary>The last configuration received from the server (empty until first apply).</summary>
    public AgentConfigurationDto Current => _current;

    /// <summary>
    /// Empty until a configuration carrying a hash has been loaded or applied.
    /// </summary>
    public string AppliedHash => _current.ConfigHash ?? string.Empty;

    /// <summary>Persists and applies a configuration received from the server, but only if it is addressed to THIS agent.</summary>
    public bool Apply(string json, Guid agentId)
    {
        var dto = JsonSerializer.Deserialize<AgentConfigurationDto>(json, AgentProtocol.Json);
        // A configuration without a hash is rejected before anything is written. One with an empty
        // AgentId counts as unaddressed and is accepted.
        if (dto == null || string.IsNullOrWhiteSpace(dto.ConfigHash)) return false;

        // Never accept another agent's config — a blob addressed to
        // a different id must not drive this agent's row/intervals/program.
        if (dto.AgentId != Guid.Empty && dto.AgentId != agentId)
        {
            _log.LogError("Config for another agent ({Other}) ignored.", dto.AgentId);
            return false;
        }

        // The file is written before the in-memory swap, so if the write throws, the old
        // configuration stays in force and the exception reaches the caller.
        AgentPaths.WriteAtomic(AgentPaths.ConfigFile, System.Text.Encoding.UTF8.GetBytes(json));
        _current = dto;
        WriteTrayPolicy();
        _log.LogInformation("Configuration {Hash} applied ({Count} modules).", Compat.Left(dto.ConfigHash, 12), dto.Modules.Count);
        return true;
    }

    /// <summary>The effective schedule for one module, after local overrides and safety clamps.</summary>
    public ModuleSetting Get(string moduleKey)
    {
        var fallback = Defaults.GetValueOrDefault(moduleKey, 300);
        // If a key appears more than once, only the first entry counts.
        var remote = _current.Modules.FirstOrDefault(x => x.ModuleKey == moduleKey);

        if (remote == null)
        {
            // Server hasn't configured this module yet — collect at the built-in cadence.
            return new ModuleSetting(Enabled: true, fallback, null);
        }

        // 1) Start from the server's intended interval.
        var interval = remote.IntervalSeconds > 0 ? remote.IntervalSeconds : fallback;

        // 2) Only if the server allows local overrides, apply the LOCAL override:
        //    a local value chosen within the server's bounds — clamped again
        //    below by the hard ceiling.
        if (remote.AllowLocalOverride &&
            LocalOverrides().TryGetValue(moduleKey, out var local) &&
            local > 0)
        {
            // The floor is never below 10 s, and hi is never below lo, so inverted bounds collapse
            // to lo. With min 0 and max 0, any local value gives 10. With min 30 and max 600, a
            // local 5 gives 30.
            var lo = Math.Max(10, remote.MinIntervalSeconds);
            var hi = Math.Max(lo, remote.MaxIntervalSeconds);
            interval = Compat.Clamp(local, lo, hi);
        }

        // 3) Global on/off request from the server. Honoured unless local
        //    policy forbids the Sentinel from being switched off (then it always
        //    collects).
        var enabled = remote.IsEnabled;
        // The warning is logged once per ConfigStore instance, however often the dispatcher asks.
        if (!enabled && moduleKey == "SentinelModule" && !LocalPolicy.AllowSentinelOff)
        {
            enabled = true;
            if (!_sentinelWarned)
            {
                _sentinelWarned = true;
                _log.LogWarning("Server asked to switch the Sentinel off; ignored (not allowed locally).");
            }
        }

        // 4) Hard ceiling: nothing ever drifts further apart than the module's maximum.
        interval = Math.Min(Math.Max(10, interval), HardMaxSeconds(moduleKey));

        // By here the interval lies between 10 s and the hard maximum. PingModule at 7200 s comes
        // back as 3600, and 5 s comes back as 10. A local override is capped the same way.
        return new ModuleSetting(enabled, interval, remote);
    }

    /// <summary>Hard maximum interval per module.</summary>
    private static int HardMaxSeconds(string moduleKey) => moduleKey switch
    {
        "PerformanceModule" => 3_600,
        "PingModule" => 3_600,
        "NetworkModule" => 3_600,
        "HeartbeatModule" => 3_600,
        "SentinelModule" => 3_600,
        "PatchModule" => 7 * 86_400,
        "SoftwareModule" => 7 * 86_400,
        _ => 86_400
    };

    // ---- local override -----------------------------------------------------

    private Dictionary<string, int> _local = new();
    /// <summary>
    /// MinValue forces a real read on the first call.
    /// </summary>
    private DateTime _localReadUtc = DateTime.MinValue;

    private Dictionary<string, int> LocalOverrides()
    {
        // Re-read at most every 30 s so a config write (tray/config command)
        // is picked up quickly without per-sample disk IO.
        if (DateTime.UtcNow - _localReadUtc < TimeSpan.FromSeconds(30)) return _local;
        // The timestamp is set before reading, so a failing read is also retried only after 30 s.
        _localReadUtc = DateTime.UtcNow;
        try
        {
            var fi = new FileInfo(AgentPaths.ScheduleFile);
            // A removed file clears all overrides.
            if (!fi.Exists) return _local = new();
            // Never follow a junction/symlink into an arbitrary
            // file, and bound the read so a pre-planted huge file cannot exhaust
            // memory under SYSTEM when the daemon polls this every ~30 s.
            if ((fi.Attributes & FileAttributes.ReparsePoint) != 0 || fi.Length > 65_536) return _local = new();
            string txt;
            using (var s = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s))
            {
                // A single bounded read, so a file that grew after the length check still yields
                // at most 65,536 characters.
                var buf = new char[65_536];
                var n = r.ReadBlock(buf, 0, buf.Length);
                txt = new string(buf, 0, n);
            }
            using var doc = JsonDocument.Parse(txt);
            var dict = new Dictionary<string, int>();
            // Without a "Modules" object the result is empty. Values that are not 32-bit integers
            // are skipped.
            if (doc.RootElement.TryGetProperty("Modules", out var mods) && mods.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in mods.EnumerateObject())
                    if (p.Value.TryGetInt32(out var v)) dict[p.Name] = v;
            }
            return _local = dict;
        }
        catch
        {
            // The last known values stay in force until the next attempt in 30 s.
            return _local;   // keep the last known local values on any read error
        }
    }
}

/// <summary>
/// Ephemeral, in-memory-only live metrics the local tray paints on its gauges.
/// Written by the daemon's own measuring cycles — no extra measurement.
/// </summary>
public sealed class LiveState
{
    public decimal? Cpu, Ram;           // %
    public long? AvailBytes;
    public decimal? DiskMax;            // % (worst drive)
    public string? DiskDrive;           // the worst drive's letter
    public int? LatencyMs;              // last ping
    public bool? Reachable;
}
