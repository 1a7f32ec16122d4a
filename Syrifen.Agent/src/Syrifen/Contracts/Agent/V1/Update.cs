namespace Syrifen.Contracts.Agent.V1;

/// <summary>
/// GET v1/agent/update: the package on offer. Signed by a release key; the agent checks the
/// signature, size and SHA-256 before it installs anything.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string? Sha256 { get; set; }
    public long SizeBytes { get; set; }
    /// <summary>Relative, under v1/agent/update/package/.</summary>
    public string? PackagePath { get; set; }
    public string? Flavor { get; set; }
    public string? KeyId { get; set; }
    public string? Signature { get; set; }
}

/// <summary>The update state the heartbeat reports until the console has seen it.</summary>
public sealed class UpdateStatusReport
{
    /// <summary>E.g. "Succeeded", "RolledBack", "Failed".</summary>
    public string State { get; set; } = "";
    public string? TargetVersion { get; set; }
    public string Detail { get; set; } = "";
    public DateTime AtUtc { get; set; }
}

/// <summary>update-result.json, written by the updater after it ran.</summary>
public sealed class UpdateResult
{
    public string State { get; set; } = "";
    public string Version { get; set; } = "";
    public string Detail { get; set; } = "";
}

/// <summary>plan.json: what the updater is to install, and where.</summary>
public sealed class UpdatePlan
{
    public string Version { get; set; } = "";
    public string PreviousVersion { get; set; } = "";
    public string PayloadDir { get; set; } = "";
    public string InstallDir { get; set; } = "";
    public string BackupDir { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public string StatusFile { get; set; } = "";
    public string ResultFile { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
}
