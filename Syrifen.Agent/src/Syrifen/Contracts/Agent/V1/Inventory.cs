/*
 * Wire shapes for the inventory upload. Each InventorySnapshot carries one section, named by the
 * Section string, with only the matching property set and every other section property left null.
 * BatchId and CollectedUtc tag the snapshot as a whole. The per-section classes below are plain
 * property bags: lists for repeated items, single objects for the machine profile, posture and
 * Remote Desktop. Nullable members can be left unset, while non-nullable strings start empty so
 * they are never null after construction.
 */
namespace Syrifen.Contracts.Agent.V1;

/// <summary>
/// POST v1/agent/inventory: one section of the machine's inventory; only the member that Section
/// names is set.
/// </summary>
public sealed class InventorySnapshot
{
    /// <summary>
    /// Nothing here assigns it, so a sender that forgets leaves Guid.Empty.
    /// </summary>
    public Guid BatchId { get; set; }
    public DateTime CollectedUtc { get; set; }
    /// <summary>interfaces, volumes, profile, software, services, patches, users, directory, posture,
    /// listeners, sessions, processes, userprocesses, sql or rds.</summary>
    public string Section { get; set; } = "";
    /// <summary>
    /// Every section property defaults to null; a snapshot whose Section is "interfaces" sets only
    /// this one.
    /// </summary>
    public List<InterfaceInv>? Interfaces { get; set; }
    public List<VolumeInv>? Volumes { get; set; }
    public MachineProfileInv? Profile { get; set; }
    public List<SoftwareInv>? Software { get; set; }
    public List<ServiceInv>? Services { get; set; }
    public List<PatchInv>? Patches { get; set; }
    public List<UserInv>? Users { get; set; }
    /// <summary>
    /// Section words do not always equal property names: "directory" goes with DirectoryUsers,
    /// "userprocesses" with UserProcesses, "sql" with SqlInstances.
    /// </summary>
    public List<DirectoryUserInv>? DirectoryUsers { get; set; }
    public PostureInv? Posture { get; set; }
    public List<ListenerInv>? Listeners { get; set; }
    public List<SessionInv>? Sessions { get; set; }
    public List<ProcessInv>? Processes { get; set; }
    public List<UserProcessInv>? UserProcesses { get; set; }
    public List<SqlInstanceInv>? SqlInstances { get; set; }
    public RdsInv? Rds { get; set; }
}

public sealed class InterfaceInv
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? IpAddress { get; set; }
    public string? MacAddress { get; set; }
    /// <summary>
    /// Null when no speed is reported; a long, since link speeds exceed the int range.
    /// </summary>
    public long? SpeedBps { get; set; }
    public bool IsUp { get; set; }
}

public sealed class VolumeInv
{
    public string DriveLetter { get; set; } = "";
    public string? Label { get; set; }
    public string? FileSystem { get; set; }
    /// <summary>
    /// Byte counts are longs because volume sizes pass the int limit of about 2 GiB.
    /// </summary>
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
}

public sealed class MachineProfileInv
{
    public string Hostname { get; set; } = "";
    public string? OperatingSystem { get; set; }
    public string? OsVersion { get; set; }
    public string? OsBuild { get; set; }
    public string? Cpu { get; set; }
    public int CpuCores { get; set; }
    public long? TotalMemoryBytes { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? Virtualization { get; set; }
    public string? PrimaryIpAddress { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, unlike the single optional address fields around
    /// it.
    /// </summary>
    public List<string> AllIpAddresses { get; set; } = new();
    public string? PublicIpAddress { get; set; }
    public string? MacAddress { get; set; }
    public string? Domain { get; set; }
    /// <summary>
    /// Not nullable, so an unset value serializes as DateTime.MinValue rather than being left out.
    /// </summary>
    public DateTime LastRebootUtc { get; set; }
}

public sealed class SoftwareInv
{
    public string Name { get; set; } = "";
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    /// <summary>
    /// Nullable, so software without a known install date still fits.
    /// </summary>
    public DateTime? InstallDate { get; set; }
}

public sealed class ServiceInv
{
    public string ServiceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Status and StartupType are free strings, not enums, so any wording passes through unchanged.
    /// </summary>
    public string Status { get; set; } = "";
    public string StartupType { get; set; } = "";
}

public sealed class PatchInv
{
    /// <summary>
    /// KbNumber is optional, while Title is always present.
    /// </summary>
    public string? KbNumber { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// A string, separate from the Severity enum of the incident contract.
    /// </summary>
    public string Severity { get; set; } = "";
    public string? UpdateId { get; set; }
}

/// <summary>A local account.</summary>
public sealed class UserInv
{
    public string UserName { get; set; } = "";
    /// <summary>
    /// Source and AccountRole are free text; no fixed set of values is defined here.
    /// </summary>
    public string Source { get; set; } = "";
    public string AccountRole { get; set; } = "";
    public bool IsEnabled { get; set; }
    public bool IsSessionActive { get; set; }
    public DateTime? LastLoginUtc { get; set; }
}

/// <summary>A domain account (read on a domain controller).</summary>
public sealed class DirectoryUserInv
{
    public string SamAccountName { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? UserPrincipalName { get; set; }
    /// <summary>
    /// IsEnabled and IsLocked are independent flags, so an account can be both enabled and locked.
    /// </summary>
    public bool IsEnabled { get; set; }
    public bool IsLocked { get; set; }
    public DateTime? LastLogonUtc { get; set; }
    public DateTime? PasswordLastSetUtc { get; set; }
    public bool PasswordNeverExpires { get; set; }
    public bool PasswordExpired { get; set; }
    public DateTime? AccountExpiresUtc { get; set; }
    public DateTime? CreatedUtc { get; set; }
    public bool IsAdmin { get; set; }
    /// <summary>
    /// Group names travel as one string, not a list.
    /// </summary>
    public string? AdminGroups { get; set; }
    public string? OrgUnit { get; set; }
}

public sealed class PostureInv
{
    /// <summary>
    /// Each status is text; only the antivirus product name may be absent.
    /// </summary>
    public string FirewallStatus { get; set; } = "";
    public string? AntivirusProduct { get; set; }
    public string AntivirusStatus { get; set; } = "";
    public string BitLockerStatus { get; set; } = "";
}

/// <summary>A listening port and the process that owns it.</summary>
public sealed class ListenerInv
{
    public string Protocol { get; set; } = "";
    public int Port { get; set; }
    public string BindAddress { get; set; } = "";
    public string? ProcessName { get; set; }
    public string? ProcessPath { get; set; }
    /// <summary>
    /// EstablishedCount is always sent, while DistinctClients is nullable so "not counted" stays
    /// distinct from zero.
    /// </summary>
    public int EstablishedCount { get; set; }
    public int? DistinctClients { get; set; }
    /// <summary>Bound to more than loopback.</summary>
    public bool IsExposed { get; set; }
}

public sealed class SessionInv
{
    /// <summary>
    /// SessionId is the only required number; the per-session counts and sizes are nullable.
    /// </summary>
    public int SessionId { get; set; }
    public string? UserName { get; set; }
    public string SessionType { get; set; } = "";
    public string State { get; set; } = "";
    public string? ClientName { get; set; }
    public string? ClientAddress { get; set; }
    public DateTime? LogonUtc { get; set; }
    public int? IdleSeconds { get; set; }
    public int? ProcessCount { get; set; }
    public long? WorkingSetBytes { get; set; }
}

/// <summary>All instances of one executable.</summary>
public sealed class ProcessInv
{
    public string Name { get; set; } = "";
    /// <summary>
    /// One record stands for every running instance of the executable named in Name.
    /// </summary>
    public int Instances { get; set; }
    public long WorkingSetBytes { get; set; }
    public string? Path { get; set; }
    public DateTime? OldestStartUtc { get; set; }
}

public sealed class UserProcessInv
{
    public string UserName { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public int Instances { get; set; }
    /// <summary>
    /// Nullable here, unlike the non-null WorkingSetBytes in ProcessInv.
    /// </summary>
    public long? WorkingSetBytes { get; set; }
}

public sealed class SqlInstanceInv
{
    public string InstanceName { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public string? Edition { get; set; }
    public string? Version { get; set; }
    public string ServiceState { get; set; } = "";
    public string? StartMode { get; set; }
    public string? AgentServiceState { get; set; }
    public string? BrowserState { get; set; }
    public bool TcpEnabled { get; set; }
    /// <summary>
    /// Port sets travel as strings, not lists; ConfiguredPorts, DynamicPorts and ListeningPorts are
    /// separate fields.
    /// </summary>
    public string? ConfiguredPorts { get; set; }
    public string? DynamicPorts { get; set; }
    public int? UserConnections { get; set; }
    public int? BlockedProcesses { get; set; }
    public string? ListeningPorts { get; set; }
    public bool IsExposed { get; set; }
    /// <summary>
    /// EstablishedConnections and DistinctClients are plain ints here, whereas ListenerInv makes
    /// its client count nullable.
    /// </summary>
    public int EstablishedConnections { get; set; }
    public int DistinctClients { get; set; }
    public long? WorkingSetBytes { get; set; }
}

/// <summary>Remote Desktop settings, licensing and recent use.</summary>
public sealed class RdsInv
{
    /// <summary>
    /// Nullable bools keep three states: true, false, or not read.
    /// </summary>
    public bool? RdpEnabled { get; set; }
    public int? RdpPort { get; set; }
    public bool? NlaRequired { get; set; }
    public string? SecurityLayer { get; set; }
    public int? MaxConnections { get; set; }
    public bool? SingleSessionPerUser { get; set; }
    public int? MaxDisconnectedMinutes { get; set; }
    public int? MaxIdleMinutes { get; set; }
    public string? LicensingMode { get; set; }
    public string? LicenseServers { get; set; }
    /// <summary>
    /// IsSessionHost is a plain bool, unlike the nullable settings above it.
    /// </summary>
    public bool IsSessionHost { get; set; }
    public int? GraceDaysLeft { get; set; }
    /// <summary>
    /// Session totals are always sent, defaulting to 0.
    /// </summary>
    public int SessionsTotal { get; set; }
    public int SessionsActive { get; set; }
    public int SessionsDisconnected { get; set; }
    public int RdpSessions { get; set; }
    public int DistinctUsers { get; set; }
    /// <summary>
    /// When LogonCountsCapped is true these counts are lower bounds rather than totals.
    /// </summary>
    public int? FailedRdpLogons24h { get; set; }
    public int? FailedNetworkLogons24h { get; set; }
    public int? RdpLogons24h { get; set; }
    /// <summary>The 24-hour counts stopped at a cap.</summary>
    public bool LogonCountsCapped { get; set; }
}
