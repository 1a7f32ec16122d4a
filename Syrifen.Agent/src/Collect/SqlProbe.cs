using System.Management;
using System.ServiceProcess;
using System.Text;
using Syrifen.Agent.Core;
using Syrifen.Contracts.Agent.V1;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Syrifen.Agent.Collect;

// ---------------------------------------------------------------------------
// SQL SERVER. Detects and inventories Microsoft SQL Server instances on the
// host: discovery (registry + services), identity metadata, network
// configuration, the live runtime state, and the established sessions.
//
// It is deliberately informational: no tuning recommendations and no
// execution plans. This module only establishes WHAT is there.
//
// WHY NO SQL CLIENT. Everything is read without opening a SQL session: the
// registry for topology and configuration, the service control manager for
// state, and performance-counter classes for live counts.
// ---------------------------------------------------------------------------
internal sealed class SqlProbe
{
    // The instance list changes only when SQL Server is installed or removed
    // and the registry reads are the expensive part, so discovery is
    // rate-limited. The counters themselves still refresh on every collection.
    private static readonly TimeSpan Rediscover = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan WmiTimeout = TimeSpan.FromSeconds(15);

    private readonly object _gate = new();
    private List<Instance>? _instances;
    private DateTime _discoveredUtc = DateTime.MinValue;
    private Dictionary<string, string>? _perfClasses;
    private DateTime _perfDiscoveredUtc = DateTime.MinValue;

    /// <summary>
    /// Gathers every instance, its service state, its configuration and its
    /// established clients in one pass.
    /// </summary>
    public List<SqlInstanceInv> Collect(List<SockRow>? socks, List<ProcRow>? procs,
                                         ILogger log)
    {
        List<Instance> instances;
        lock (_gate)
        {
            // A failed or empty discovery is cached for the full interval too, so a new install
            // appears within five minutes.
            if (_instances is null ||
                DateTime.UtcNow - _discoveredUtc > Rediscover)
            {
                _instances = Discover(log);
                _discoveredUtc = DateTime.UtcNow;
            }
            // Discover builds a new list rather than changing the cached one, so this reference
            // can be iterated outside the lock.
            instances = _instances;
        }

        // Returning early avoids all WMI queries on hosts without instances.
        if (instances.Count == 0)
        {
            return [];
        }

        var services = Services(instances);
        var counters = Counters(instances);
        var procsByPid = new Dictionary<int, ProcRow>();
        if (procs is not null)
        {
            foreach (var p in procs)
            {
                // If a PID appears twice, the last row wins.
                procsByPid[p.Pid] = p;
            }
        }

        services.TryGetValue("SQLBrowser", out var browser);
        var result = new List<SqlInstanceInv>();
        foreach (var inst in instances)
        {
            // A missing service yields the default tuple: State null becomes "Not found", and Pid
            // 0 skips the network and working-set steps below.
            services.TryGetValue(inst.Service, out var svc);
            services.TryGetValue(inst.AgentService, out var agent);
            counters.TryGetValue(inst.Name, out var live);

            var row = new SqlInstanceInv
            {
                InstanceName = inst.Name,
                InstanceId = inst.Id,
                ServiceName = inst.Service,
                Edition = inst.Edition,
                Version = inst.Version,
                ServiceState = svc.State ?? "Not found",
                StartMode = svc.StartMode,
                AgentServiceState = agent.State,
                BrowserState = browser.State,
                TcpEnabled = inst.TcpEnabled,
                ConfiguredPorts = inst.Configured,
                DynamicPorts = inst.Dynamic,
                UserConnections = live.UserConnections,
                BlockedProcesses = live.Blocked,
            };

            // Established sessions come off the network, attributed to the
            // engine's PID. Only when that process is actually listening.
            if (svc.Pid > 0 && socks is not null)
            {
                var inbound = socks.Where(s => s.Pid == svc.Pid &&
                                               s.Protocol == "TCP" && s.State == Collectors.MIB_TCP_STATE_LISTEN)
                                   .ToList();
                var listeningPorts = new HashSet<int>(inbound.Select(s => s.LocalPort));
                // Sessions count only on ports where the engine has a listening socket, so
                // connections the engine opens itself leave from other local ports and are
                // excluded.
                var sessions = socks.Where(s => s.Pid == svc.Pid &&
                                               s.Protocol == "TCP" && s.State == Collectors.MIB_TCP_STATE_ESTAB &&
                                               listeningPorts.Contains(s.LocalPort))
                                    .ToList();

                // Null rather than an empty string when nothing listens. Otherwise ports are
                // ascending, for example "1433,1434".
                row.ListeningPorts = listeningPorts.Count == 0
                    ? null
                    : string.Join(",", listeningPorts.OrderBy(p => p));
                // Exposure is judged only from the addresses the engine listens on, not from where
                // its clients connect from.
                row.IsExposed = inbound.Any(s => Collectors.Exposed(s.LocalAddress));
                row.EstablishedConnections = sessions.Count;
                // Remote addresses that are null are dropped, and the rest are compared without
                // regard to case.
                row.DistinctClients = sessions.Select(s => s.RemoteAddress).Where(a => a is not null)
                                              .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            }

            if (svc.Pid > 0 && procsByPid.TryGetValue(svc.Pid, out var proc))
            {
                row.WorkingSetBytes = proc.WorkingSet;
            }

            result.Add(row);
        }

        // The sort makes the output order independent of the order of registry enumeration.
        return result.OrderBy(x => x.InstanceName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // =======================================================================
    // DISCOVERY - the registry is the source of truth for instance IDENTITY.
    // =======================================================================

    private static List<Instance> Discover(ILogger log)
    {
        // Keys ignore case, so an instance seen in both views is kept once. Registry64 is read
        // first, so its values win.
        var found = new Dictionary<string, Instance>(StringComparer.OrdinalIgnoreCase);

        // 64-bit instances and 32-bit emulation register under different
        // views; reading only the default view hides half of them.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            // A failure in one view drops only the remaining instances of that view. Those already
            // added to found stay.
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var names = root.OpenSubKey(
                    @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                if (names is null)
                {
                    continue;
                }

                foreach (var name in names.GetValueNames())
                {
                    // Blank value names and instances already seen in the
                    // other view are skipped.
                    if (string.IsNullOrWhiteSpace(name) || found.ContainsKey(name))
                    {
                        continue;
                    }
                    // Value names whose data is not a non-blank string are skipped.
                    if (names.GetValue(name) is not string instanceId ||
                        string.IsNullOrWhiteSpace(instanceId))
                    {
                        continue;
                    }

                    // Any casing of the default name is folded to exactly "MSSQLSERVER", because
                    // Service, AgentService and PerfClasses test it with an ordinal ==.
                    var inst = new Instance
                    {
                        Name = name.ToUpperInvariant() == "MSSQLSERVER" ? "MSSQLSERVER" : name,
                        Id = instanceId,
                    };

                    using (var setup = root.OpenSubKey(
                        @"SOFTWARE\Microsoft\Microsoft SQL Server\" + instanceId + @"\Setup"))
                    {
                        inst.Edition = Clean(setup?.GetValue("Edition") as string, 100);
                        // The patch level is preferred; the plain version is
                        // the fallback.
                        inst.Version = Clean(setup?.GetValue("PatchLevel") as string, 40) ??
                                       Clean(setup?.GetValue("Version") as string, 40);
                    }

                    using (var tcp = root.OpenSubKey(
                        @"SOFTWARE\Microsoft\Microsoft SQL Server\" + instanceId +
                        @"\MSSQLServer\SuperSocketNetLib\Tcp"))
                    {
                        // Only an int value of 1 counts as enabled. Any other type or value reads
                        // as disabled.
                        inst.TcpEnabled = tcp?.GetValue("Enabled") is int v && v == 1;
                        // IPAll holds the ports that apply to every address, static and dynamic.
                        using var all = tcp?.OpenSubKey("IPAll");
                        inst.Configured = Clean(all?.GetValue("TcpPort") as string, 100);
                        inst.Dynamic = Clean(all?.GetValue("TcpDynamicPorts") as string, 100);
                    }

                    found[name] = inst;
                }
            }
            catch (Exception ex)
            {
                log.LogDebug(ex, "SQL discovery: {View} registry view unreadable.", view);
            }
        }

        return [.. found.Values];
    }

    // Registry values arrive with stray whitespace.
    private static string? Clean(string? s, int max)
    {
        s = s?.Trim();
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }
        // With max 40, a trimmed value longer than 40 characters keeps its first 40.
        return s.Length <= max ? s : s[..max];
    }

    // =======================================================================
    // SERVICE STATE - through CIM first. Falling back to the service
    // controller keeps a host whose WMI surface is reduced from reporting
    // nothing at all.
    // =======================================================================

    private static Dictionary<string, (string? State, string? StartMode, int Pid)> Services(
        List<Instance> instances)
    {
        var result = new Dictionary<string, (string?, string?, int)>(StringComparer.OrdinalIgnoreCase);

        // Only a null result switches to the controller fallback. An empty row set is returned as
        // it is, with no entries.
        var rows = Wmi.Query("root\\cimv2",
            "SELECT Name, State, StartMode, ProcessId FROM Win32_Service " +
            "WHERE Name LIKE 'MSSQL%' OR Name LIKE 'SQLAgent%' " +
            "OR Name = 'SQLSERVERAGENT' OR Name = 'SQLBrowser'", WmiTimeout);

        if (rows is not null)
        {
            foreach (var r in rows)
            {
                var name = Wmi.Str(r, "Name");
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                // A stopped service reports ProcessId 0, which the caller treats as having no
                // process.
                result[name] = (Wmi.Str(r, "State"), Wmi.Str(r, "StartMode"),
                                (int)(Wmi.Long(r, "ProcessId") ?? 0));
            }
            return result;
        }

        // Fallback. The controller exposes no PID, so the network correlation
        // is skipped on this path - the identity facts are still useful.
        var names = instances.SelectMany(i => new[] { i.Service, i.AgentService })
                             .Concat(new[] { "SQLBrowser" });
        foreach (var name in names)
        {
            try
            {
                using var ctl = new ServiceController(name);
                string? startMode = null;
                // A failure reading the start type leaves it null but keeps the status.
                try { startMode = ctl.StartType.ToString(); } catch { /* ignore */ }
                // This path always records Pid 0, so network and memory figures stay empty for
                // these instances.
                result[name] = (ctl.Status.ToString(), startMode, 0);
            }
            catch (InvalidOperationException)
            {
                // Service not installed - the instance exists without its
                // Agent or its shared Browser, which is legitimate.
            }
            catch (Exception)
            {
                // Unreadable service - skipped.
            }
        }
        return result;
    }

    // =======================================================================
    // LIVE STATE - performance counters without a SQL client. The
    // SQLServer:General Statistics object is published once per instance.
    // =======================================================================

    private Dictionary<string, (int? UserConnections, int? Blocked)> Counters(
        List<Instance> instances)
    {
        var result = new Dictionary<string, (int?, int?)>(StringComparer.OrdinalIgnoreCase);

        // Discovered once per rediscovery interval, since the class set
        // changes on the same schedule the instance list does.
        Dictionary<string, string> perfClasses;
        lock (_gate)
        {
            if (_perfClasses is null ||
                DateTime.UtcNow - _perfDiscoveredUtc > Rediscover)
            {
                // An empty map, from a failed class query, is cached as well, so counters stay
                // absent until the interval expires.
                _perfClasses = PerfClasses(instances);
                _perfDiscoveredUtc = DateTime.UtcNow;
            }
            perfClasses = _perfClasses;
        }

        foreach (var (instanceName, className) in perfClasses)
        {
            // One query per matched instance. Only the first row is used.
            var rows = Wmi.Query("root\\cimv2", "SELECT * FROM " + className, WmiTimeout);
            var row = rows?.FirstOrDefault();
            if (row is null)
            {
                continue;
            }
            var userConnections = Wmi.Long(row, "UserConnections");
            // The counter property is read under both capitalisations.
            var blocked = Wmi.Long(row, "Processesblocked") ?? Wmi.Long(row, "ProcessesBlocked");
            result[instanceName] = (userConnections.HasValue ? (int)userConnections.Value : null,
                                    blocked.HasValue ? (int)blocked.Value : null);
        }

        return result;
    }

    private static Dictionary<string, string> PerfClasses(List<Instance> instances)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var classes = Wmi.Query("root\\cimv2",
            "SELECT * FROM meta_class WHERE __CLASS LIKE 'Win32_PerfRawData_MSSQL%GeneralStatistics'",
            WmiTimeout);
        if (classes is null)
        {
            return result;
        }

        var available = classes.Select(c => Wmi.Str(c, "__CLASS")).Where(n => !string.IsNullOrEmpty(n))
                                .Select(n => n!).ToList();
        foreach (var instance in instances)
        {
            // The default instance's class carries no instance qualifier.
            string? match;
            if (instance.Name == "MSSQLSERVER")
            {
                match = available.FirstOrDefault(n => n.EndsWith(
                    "_MSSQLSERVER_SQLServerGeneralStatistics", StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                var token = Normalize(instance.Name);
                // A named instance "SQL_EXPRESS" gives token "SQLEXPRESS" and suffix
                // "_MSSQLSQLEXPRESS_MSSQLSQLEXPRESSGeneralStatistics". If several classes match,
                // the first one listed wins.
                match = available.FirstOrDefault(n => n.EndsWith(
                    $"_MSSQL{token}_MSSQL{token}GeneralStatistics", StringComparison.OrdinalIgnoreCase));
            }
            if (match is not null)
            {
                result[instance.Name] = match;
            }
        }
        return result;
    }

    // The WMI instance suffix strips every non-alphanumeric character.
    private static string Normalize(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            // char.IsLetterOrDigit also keeps non-ASCII letters and digits.
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    // =======================================================================

    private sealed class Instance
    {
        public string Name = string.Empty;
        public string Id = string.Empty;
        public string? Edition;
        public string? Version;
        public string? Configured;
        public string? Dynamic;
        public bool TcpEnabled;

        /// <summary>
        /// For instance "DEV" the names are "MSSQL$DEV" and "SQLAgent$DEV".
        /// </summary>
        public string Service => Name == "MSSQLSERVER" ? "MSSQLSERVER" : "MSSQL$" + Name;
        public string AgentService => Name == "MSSQLSERVER" ? "SQLSERVERAGENT" : "SQLAgent$" + Name;
    }
}
