using System.Diagnostics.Eventing.Reader;
using System.Management;
using Syrifen.Agent.Core;
using Syrifen.Contracts.Agent.V1;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Syrifen.Agent.Collect;

/// One session on the host. A session with no user is not a person and is not counted as a connection.
internal sealed class SessionRow
{
    /// <summary>The owner shown for session 0 when no user is signed in to it.</summary>
    public const string ServicesLabel = "Services (session 0)";

    /// <summary>
    /// The label is used only when User is null. Session 0 shows the services label, and other
    /// sessions are shown by number.
    /// </summary>
    public string Owner => User ?? (SessionId == 0 ? ServicesLabel : "(nobody signed in) session " + SessionId);
    public int SessionId;
    public string? User;
    public string Station = string.Empty;
    /// <summary>
    /// These defaults stand when no type or state is filled in.
    /// </summary>
    public string Type = "Service";
    public string State = "Other";
    public string? ClientName;
    public string? ClientAddress;
    public DateTime? LogonUtc;
    public int? IdleSeconds;
}

/// RDS and terminal sessions: listener and policy settings from the registry, licensing from WMI, session counts, and 24-hour logon
/// counts from the Security log. GetGracePeriodDays is asked only of a session host.
internal static class RdsProbe
{
    private const string TsKey = "SYSTEM\\CurrentControlSet\\Control\\Terminal Server";
    private const string RdpTcpKey = "SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp";
    private const string PolicyKey = "SOFTWARE\\Policies\\Microsoft\\Windows NT\\Terminal Services";

    public static RdsInv Collect(Dictionary<int, SessionRow> sessions, ILogger log, CancellationToken ct)
    {
        var result = new RdsInv();

        try
        {
            // The 64-bit view is requested explicitly so a 32-bit process reads the same keys the
            // OS uses.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var ts = hklm.OpenSubKey(TsKey);
            using var rdp = hklm.OpenSubKey(RdpTcpKey);
            using var policy = hklm.OpenSubKey(PolicyKey);

            // Policy is read first and the local setting only when policy has none. Null means
            // neither value exists.
            var deny = Int(policy, "fDenyTSConnections") ?? Int(ts, "fDenyTSConnections");
            result.RdpEnabled = deny is null ? null : deny == 0;
            result.RdpPort = Int(rdp, "PortNumber");
            var nla = Int(policy, "UserAuthentication") ?? Int(rdp, "UserAuthentication");
            result.NlaRequired = nla is null ? null : nla == 1;
            var layer = Int(policy, "SecurityLayer") ?? Int(rdp, "SecurityLayer");
            // Known values get names. Any other number is passed through as text.
            result.SecurityLayer = layer switch { 0 => "RDP", 1 => "Negotiate", 2 => "TLS", null => null, var v => v.ToString() };
            result.MaxConnections = Int(policy, "MaxInstanceCount") ?? Int(rdp, "MaxInstanceCount");
            // A negative value or int.MaxValue is reported as null.
            if (result.MaxConnections is < 0 or >= int.MaxValue) result.MaxConnections = null;
            result.SingleSessionPerUser = (Int(policy, "fSingleSessionPerUser") ?? Int(ts, "fSingleSessionPerUser")) is int single
                ? single == 1 : null;
            // These values are stored in milliseconds; see Minutes.
            result.MaxDisconnectedMinutes = Minutes(Int(policy, "MaxDisconnectionTime") ?? Int(rdp, "MaxDisconnectionTime"));
            result.MaxIdleMinutes = Minutes(Int(policy, "MaxIdleTime") ?? Int(rdp, "MaxIdleTime"));
            var mode = Int(policy, "LicensingMode");
            // LicensingMode is machine policy: without one it lives under RCM\Licensing Core.
            if (mode is null) { using var rcm = hklm.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\RCM\\Licensing Core"); mode = Int(rcm, "LicensingMode"); }
            result.LicensingMode = mode switch { 2 => "Per Device", 4 => "Per User", 5 => "Not configured", null => null, var v => "Mode " + v };
            // A configured servers policy wins. The Terminal Services parameters are the discovery fact when the policy is unset.
            var servers = policy?.GetValue("LicenseServers") as string;
            if (string.IsNullOrWhiteSpace(servers))
            {
                using var discovered = hklm.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\TermService\\Parameters\\LicenseServers");
                var names = discovered?.GetValue("SpecifiedLicenseServers") as string[];
                // The multi-string entries are joined, with blank ones dropped.
                if (names is not null) servers = string.Join(", ", names.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
            result.LicenseServers = string.IsNullOrWhiteSpace(servers) ? null : Trunc(servers!, 400);
            // This is a first guess from the registry. The WMI mode below replaces it whenever WMI
            // returns one.
            result.IsSessionHost = Int(ts, "TSAppCompat") == 1;
        }
        catch (Exception ex) { log.LogDebug(ex, "RDS: registry read failed."); }

        try
        {
            var rows = Wmi.Query("root\\cimv2\\TerminalServices", "SELECT * FROM Win32_TerminalServiceSetting", TimeSpan.FromSeconds(20), true);
            var setting = rows?.FirstOrDefault();
            if (setting is not null)
            {
                if (Wmi.Long(setting, "TerminalServerMode") is long mode) result.IsSessionHost = mode == 1;
                // Grace days are requested only from a session host. Any failure leaves them
                // unset.
                if (result.IsSessionHost && setting is ManagementObject settingObject)
                {
                    try { using var output = settingObject.InvokeMethod("GetGracePeriodDays", null, null); if (output?["DaysLeft"] is { } days) result.GraceDaysLeft = Convert.ToInt32(days); }
                    catch {}
                }
            }
        }
        catch (Exception ex) { log.LogDebug(ex, "RDS: TerminalServices WMI unavailable."); }

        // No user means it is not a session to a human being, and it is not counted.
        var humans = sessions.Values.Where(s => s.User is not null).ToList();
        result.SessionsTotal = humans.Count;
        result.SessionsActive = humans.Count(s => s.State == "Active");
        result.SessionsDisconnected = humans.Count(s => s.State == "Disconnected");
        result.RdpSessions = humans.Count(s => s.Type == "RDP");
        // One user signed into several sessions counts once, ignoring case.
        result.DistinctUsers = humans.Select(s => s.User!).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // On cancellation, the registry and session figures are returned without the logon counts.
        if (ct.IsCancellationRequested) { return result; }

        // The age predicate bounds the read to the last 24 hours instead of scanning every record from the head; each count stops
        // at a record cap or a time budget and reports that it was capped.
        var capped = false;
        // One flag is shared by all three counts and is set if any of them was capped.
        result.FailedRdpLogons24h = CountLogons(4625, "10", ref capped, log);
        result.FailedNetworkLogons24h = CountLogons(4625, "3", ref capped, log);
        result.RdpLogons24h = CountLogons(4624, "10", ref capped, log);
        result.LogonCountsCapped = capped;
        return result;
    }

    private const int LogonReadCap = 20000;
    private static readonly TimeSpan LogonReadBudget = TimeSpan.FromSeconds(20);

    private static int? CountLogons(int eventId, string logonType, ref bool capped, ILogger log)
    {
        // 86400000 ms is 24 hours. The logon type is matched as text against the event data.
        var query =
            $"*[System[(EventID={eventId}) and TimeCreated[timediff(@SystemTime) <= 86400000]]]" +
            $" and *[EventData[Data[@Name='LogonType']='{logonType}']]";
        // An unreadable log gives null, not zero, so it is never reported as no logons.
        try
        {
            // Newest records come first, so a capped count covers the most recent ones.
            var eventLogQuery = new EventLogQuery("Security", PathType.LogName, query) { ReverseDirection = true };
            using var reader = new EventLogReader(eventLogQuery);
            // The time budget is measured from this moment.
            var started = DateTime.UtcNow;
            var count = 0;
            while (reader.ReadEvent() is { } eventRecord)
            {
                using (eventRecord)
                {
                    // The record that reaches the cap is itself counted. A capped result is
                    // therefore exactly 20000, or fewer when time ran out.
                    if (++count >= LogonReadCap || DateTime.UtcNow - started > LogonReadBudget)
                    {
                        capped = true;
                        break;
                    }
                }
            }
            return count;
        }
        catch (Exception ex) { log.LogDebug(ex, "RDS: Security log unreadable for event {Event}.", eventId); return null; }
    }

    private static int? Int(RegistryKey? key, string name)
    {
        try
        {
            // DWORDs arrive as int, QWORDs are narrowed to int, and numeric strings are parsed.
            // Anything else gives null.
            return key?.GetValue(name) switch { int v => v, long v => (int)v, string s when int.TryParse(s, out var v) => v, _ => null };
        }
        catch { return null; }
    }

    /// <summary>
    /// Milliseconds to minutes, rounded to the nearest; zero or negative gives 0. Example: 900000
    /// gives 15, and 100000 gives 2.
    /// </summary>
    private static int? Minutes(int? ms) => ms is null ? null : ms <= 0 ? 0 : (int)Math.Round(ms.Value / 60000.0);
    private static string Trunc(string s, int max) => s.Length > max ? s[..max] : s;
}
