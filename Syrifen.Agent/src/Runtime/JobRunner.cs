/*
 * Fetches pending jobs from the server, turns each known job type into a scheduler nudge or an
 * update check, and posts a result for every job, including rejected ones. Handled jobs only
 * schedule or start work, so "Completed" means the work was queued, not finished. A 0/1 flag keeps
 * overlapping calls from processing a batch twice.
 */
using Microsoft.Extensions.Logging;
using Syrifen.Agent.Core;
using Syrifen.Agent.Net;
using Syrifen.Agent.Update;
using Syrifen.Contracts.Agent.V1;

namespace Syrifen.Agent.Runtime;

/// <summary>Picks up server-initiated jobs and runs the ones this agent implements.
/// An unknown job type is rejected cleanly rather than failed.</summary>
public sealed class JobRunner
{
    private readonly ApiClient _api;
    private readonly Scheduler _scheduler;
    private readonly UpdateService _update;
    private readonly ILogger<JobRunner> _log;
    /// <summary>
    /// Set to 1 while RunPendingAsync is processing; written only through Interlocked and read
    /// through Volatile.
    /// </summary>
    private int _busy;
    public bool IsBusy => Volatile.Read(ref _busy) == 1;

    public JobRunner(ApiClient api, Scheduler scheduler, UpdateService update, ILogger<JobRunner> log)
    {
        _api = api;
        _scheduler = scheduler;
        _update = update;
        _log = log;
    }

    public async Task RunPendingAsync(CancellationToken ct)
    {
        // Exchange returns the old value, so a caller arriving mid-batch sees 1 and returns at
        // once without touching the flag.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var jobs = await _api.GetJobsAsync(ct);
            // A failed or empty fetch ends the run quietly; the finally block still clears the
            // busy flag.
            if (jobs.Outcome != ApiOutcome.Ok || jobs.Value is null) return;
            foreach (var job in jobs.Value)
            {
                var result = new AgentJobResult { JobId = job.JobId, StartedUtc = DateTime.UtcNow };
                switch (job.JobType)
                {
                    case "inventory.refresh":
                        _scheduler.ForceInventory();
                        result.Status = "Completed"; result.Output = "Inventory collection scheduled.";
                        break;
                    case "runtime.refresh":
                        _scheduler.Force("RuntimeModule");
                        result.Status = "Completed"; result.Output = "Ports, sessions, processes, SQL and RDS collection scheduled.";
                        break;
                    case "ping.now":
                        _scheduler.Force("PingModule");
                        result.Status = "Completed"; result.Output = "Ping scheduled.";
                        break;
                    case "agent.update-check":
                        // Not awaited and given CancellationToken.None, so the check outlives ct
                        // and its failures never reach this loop.
                        _ = _update.CheckAsync(true, CancellationToken.None);
                        result.Status = "Completed"; result.Output = "Update check started.";
                        break;
                    default:
                        result.Status = "Rejected";
                        result.Error = $"Job type '{job.JobType}' is not supported by agent {AgentInfo.Version}.";
                        break;
                }
                result.EndedUtc = DateTime.UtcNow;
                // post the result, retrying up to three times with a growing delay
                for (var i = 0; i < 3; i++)
                {
                    var posted = await _api.PostJobResultAsync(result, ct);
                    if (posted.IsOk) break;
                    // Waits 5, 10, then 15 seconds; the delay also follows the third failed
                    // attempt, and the job is logged whether or not the post succeeded.
                    await Task.Delay(TimeSpan.FromSeconds(5 * (i + 1)), ct);
                }
                _log.LogInformation("Job {JobId} ({Type}): {Status}.", job.JobId, job.JobType, result.Status);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation through to the caller, after finally has reset the
            // flag.
            _log.LogError(ex, "Job processing failed.");
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }
}
