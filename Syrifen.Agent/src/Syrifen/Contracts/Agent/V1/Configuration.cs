namespace Syrifen.Contracts.Agent.V1;

/// <summary>
/// The configuration the console sends (GET v1/agent/config), kept in config.json.
/// </summary>
public sealed class AgentConfigurationDto
{
    /// <summary>Empty means unaddressed; any other id must be this agent's.</summary>
    public Guid AgentId { get; set; }
    public string? ConfigHash { get; set; }
    public List<ModuleConfig> Modules { get; set; } = new();
    public UpdatePolicy? Update { get; set; }
}

/// <summary>
/// The console's schedule for one module. The min/max bounds and AllowLocalOverride limit the local
/// schedule.json override; ConfigStore clamps again.
/// </summary>
public sealed class ModuleConfig
{
    public string ModuleKey { get; set; } = "";
    public bool IsEnabled { get; set; }
    public int IntervalSeconds { get; set; }
    public int MinIntervalSeconds { get; set; }
    public int MaxIntervalSeconds { get; set; }
    public bool AllowLocalOverride { get; set; }
    public bool TrayVisible { get; set; }
    /// <summary>Module-specific settings, e.g. "target" (ping), "exes", "heavyCpu" (watchdog).</summary>
    public Dictionary<string, string> Extra { get; set; } = new();
}

public sealed class UpdatePolicy
{
    /// <summary>Null means allowed.</summary>
    public bool? AllowTrayManualCheck { get; set; }
    public string? PinnedVersion { get; set; }
}
