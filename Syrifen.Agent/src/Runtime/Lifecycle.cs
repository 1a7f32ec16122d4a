using Syrifen.Agent.Core;
using Syrifen.Agent.Net;
using Syrifen.Contracts.Agent.V1;
using Microsoft.Extensions.Logging;

namespace Syrifen.Agent.Runtime;

/// <summary>
/// Marks a run as started/stopped and turns an unclean end into an incident, because "was the agent off
/// yesterday?" is one of the first questions in any monitoring complaint - and the one that is hardest
/// to answer after the fact.
///
/// Stop REASONS, because they mean very different things to an operator:
///   - stop      service stopped while Windows kept running
///   - uninstall service.exe --uninstall (reported first - there is nothing left to report it afterwards)
///   - shutdown  Windows is going down: not reported
///   - update    the Updater stopping the service to swap binaries: not reported
///   - recycle   the agent's own self-restart: not reported
///   - (no recorded stop) the agent was killed, crashed or the machine lost power - reported on the next start
/// </summary>
public sealed class Lifecycle
{
    public static string UpdatingMarker => Path.Combine(AgentPaths.Root, "updating.flag");
    public static string UninstallMarker => Path.Combine(AgentPaths.Root, "uninstalling.flag");
    private static string SessionFile => Path.Combine(AgentPaths.Root, "session.json");

    /// <summary>SM_SHUTTINGDOWN: non-zero while the OS is shutting down or restarting.</summary>
    private const int SM_SHUTTINGDOWN = 0x2000;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    private readonly ApiClient _api;
    private readonly Outbox _outbox;
    private readonly AgentClock _clock;
    private readonly ILogger<Lifecycle> _log;
    private volatile bool _recycling;
    public Lifecycle(ApiClient api, Outbox outbox, AgentClock clock, ILogger<Lifecycle> log)
    {
        _api = api; _outbox = outbox; _clock = clock; _log = log;
    }

    public void OnStart()
    {
        try
        {
            Session? prev = null;
            // A missing, unreadable or unparsable session file leaves prev null, so nothing is
            // reported for that run.
            try { if (File.Exists(SessionFile)) prev = System.Text.Json.JsonSerializer.Deserialize<Session>(File.ReadAllText(SessionFile)); } catch { }

            // A service update is a deliberate stop this agent asked for: be quiet about it.
            var updating = false;
            try
            {
                // A marker older than 30 minutes is ignored. Either way it is deleted, so it
                // affects one start only.
                updating = File.Exists(UpdatingMarker) && DateTime.UtcNow - File.GetLastWriteTimeUtc(UpdatingMarker) < TimeSpan.FromMinutes(30);
                if (File.Exists(UpdatingMarker)) File.Delete(UpdatingMarker);
            }
            catch { }

            // Only a run that never recorded a stop reaches these branches. A recorded stop is not
            // reported again here.
            if (prev?.State == "running" && updating)
            {
                _log.LogInformation("The previous run was ended by the updater during an update (a slow stop): not reported.");
            }
            else if (prev?.State == "running")
            {
                // Boot time is estimated as now minus uptime. A boot later than the previous start
                // means the machine restarted since.
                var boot = DateTime.UtcNow - TimeSpan.FromMilliseconds(Compat.TickCount64);
                var newBoot = boot > prev.StartedUtc;
                // The System log is consulted only after a restart. Without one, the run can only
                // have been killed or crashed.
                var how = newBoot ? HowWindowsStopped(prev.StartedUtc, boot) : null;

                if (how == "clean")
                {
                    // Windows recorded a clean restart or shutdown.
                    _log.LogInformation("The previous run ended with a normal Windows restart or shutdown: not reported.");
                }
                else if (how == "unexpected")
                {
                    Queue("AgentTerminated", "The machine shut down unexpectedly (power loss or forced reset)",
                        "Windows recorded that its previous shutdown was unexpected (event 6008): the machine lost power, was reset or crashed. The agent was running and could not stop.",
                        new { previousRun = prev.StartedUtc, previousPid = prev.Pid, bootedUtc = boot, machineRestarted = true, lostPower = true });
                }
                else
                {
                    Queue("AgentTerminated", "Agent did not stop cleanly last time",
                        newBoot
                            ? "The previous agent run ended without a clean stop and the machine has restarted since (crash, power loss or forced reset)."
                            : "The previous agent run ended without a clean stop while Windows kept running: the agent process was killed or crashed.",
                        new { previousRun = prev.StartedUtc, previousPid = prev.Pid, bootedUtc = boot, machineRestarted = newBoot });
                }
            }
            // Clearing a leftover uninstall marker stops it from turning a later ordinary stop
            // into an uninstall report.
            try { if (File.Exists(UninstallMarker)) File.Delete(UninstallMarker); } catch { }
            // Recorded as running, so if no stop is written before the next start, this run counts
            // as an unclean end.
            Write(new Session { State = "running", StartedUtc = DateTime.UtcNow, Pid = System.Diagnostics.Process.GetCurrentProcess().Id });
        }
        catch (Exception e) { _log.LogWarning(e, "Lifecycle start bookkeeping failed."); }
    }

    // Tells OnStopAsync this is an internal self-restart, not an operator stop.
    public void MarkRecycle(string why)
    {
        // Set before the write so OnStopAsync still stays quiet if the write fails.
        _recycling = true;
        try { Write(new Session { State = "stopped", Reason = "recycle: " + why, StoppedUtc = DateTime.UtcNow, Pid = System.Diagnostics.Process.GetCurrentProcess().Id }); }
        catch (Exception e) { _log.LogWarning(e, "Could not record the self-restart; the next start may report an unclean stop."); }
    }

    public async Task OnStopAsync(bool updating, CancellationToken ct)
    {
        // MarkRecycle already wrote a stopped session. Writing again here would replace its
        // recycle reason.
        if (_recycling) return; // internal restart: already recorded, do not report

        // Why is this stopping? Answered from signals the agent can see, in order of certainty.
        string reason;
        try
        {
            // The checks run in order: OS shutdown, then an update (the flag or a running
            // Syrifen.Updater process), then the uninstall marker. Any exception falls back to
            // "stop".
            reason = GetSystemMetrics(SM_SHUTTINGDOWN) != 0 ? "shutdown"
                   : updating || System.Diagnostics.Process.GetProcessesByName("Syrifen.Updater").Length > 0 ? "update"
                   : File.Exists(UninstallMarker) ? "uninstall"
                   : "stop";
        }
        catch { reason = "stop"; }

        // The session is written before any incident, so the next start sees a recorded stop even
        // if the post below hangs.
        try { Write(new Session { State = "stopped", Reason = reason, StoppedUtc = DateTime.UtcNow, Pid = System.Diagnostics.Process.GetCurrentProcess().Id }); } catch { }

        // Shutdown/update are not incidents: the machine or the updater decided, not an operator.
        if (reason is "shutdown" or "update") return;

        // Queue puts the incident in the outbox first. The direct post below tries to deliver it
        // before the process ends.
        var batch = Queue(reason == "uninstall" ? "AgentUninstalled" : "AgentStopped",
            reason == "uninstall" ? "Agent is being uninstalled" : "Agent service was stopped",
            reason == "uninstall"
                ? "Syrifen.Agent.exe --uninstall was run on this machine. Monitoring ends when it completes."
                : "The Syrifen Agent service was stopped while Windows kept running. Monitoring is off until it starts again.",
            new { reason, atUtc = DateTime.UtcNow, by = Environment.UserName });
        // Capped at 5 seconds with errors swallowed, so an unreachable portal cannot hold up the
        // stop.
        try { using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct); cts.CancelAfter(TimeSpan.FromSeconds(5)); await _api.PostIncidentsAsync(batch, cts.Token); } catch { }
    }

    /// <summary>
    /// What Windows's own record says about the boot that started a new run.
    /// ("unexpected" = 6008, power loss or forced reset; "clean" = clean restart/shutdown; null = unknown)
    /// </summary>
    private string? HowWindowsStopped(DateTime sinceUtc, DateTime bootUtc)
    {
        try
        {
            //   6008  previous shutdown was unexpected        -> power loss / forced reset.
            //   6006  the event log service stopped           -> normal shutdown.
            //   1074  a deliberate shutdown/restart           -> normal shutdown.
            var from = sinceUtc.ToUniversalTime().ToString("o");
            // The window runs 10 minutes past the estimated boot, so events Windows writes early
            // in the new boot, such as 6008, fall inside it.
            var to = bootUtc.AddMinutes(10).ToUniversalTime().ToString("o");
            var q = new System.Diagnostics.Eventing.Reader.EventLogQuery(
                "System",
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                $"*[System[(EventID=6008 or EventID=1074 or EventID=6006) and TimeCreated[@SystemTime>='{from}' and @SystemTime<='{to}']]]");
            bool unexpected = false, controlled = false;
            using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(q);
            var rec = reader.ReadEvent();
            while (rec != null)
            {
                using (rec)
                {
                    if (rec.Id == 6008) unexpected = true; else controlled = true;
                }
                rec = reader.ReadEvent();
            }
            // Most severe wins: a window holding both a controlled-stop event and a 6008 IS a crash.
            return unexpected ? "unexpected" : controlled ? "clean" : null;
        }
        catch (Exception e)
        {
            _log.LogDebug("System log not readable for the shutdown check ({Error}).", e.Message);
            // A null result here is reported by OnStart as an unclean stop.
            return null;
        }
    }

    private IncidentBatch Queue(string kind, string title, string detail, object evidence)
    {
        var batch = new IncidentBatch
        {
            Incidents =
            {
                new SecurityIncident
                {
                    IncidentId = Guid.NewGuid(), Kind = kind, Severity = Severity.Critical,
                    Title = title, Detail = detail,
                    EvidenceJson = System.Text.Json.JsonSerializer.Serialize(evidence),
                    DetectedUtc = _clock.UtcNow,
                },
            },
        };
        // An outbox failure is swallowed. The warning below still records the incident locally.
        try { _outbox.Enqueue("inc", "incident", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(batch, AgentProtocol.Json)); } catch { }
        _log.LogWarning("{Kind}: {Title}", kind, title);
        return batch;
    }

    private static void Write(Session s)
    {
        AgentPaths.WriteAtomic(SessionFile, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(s));
    }

    private sealed class Session
    {
        /// <summary>
        /// Defaults to running, so a session missing its state is treated like an unstopped run.
        /// </summary>
        public string State { get; set; } = "running";
        public string? Reason { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime? StoppedUtc { get; set; }
        public int Pid { get; set; }
    }
}
