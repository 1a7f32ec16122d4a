using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Syrifen.Agent.Collect;
using Syrifen.Agent.Core;
using Syrifen.Agent.Net;
using Syrifen.Agent.Update;
using Syrifen.Contracts.Agent;
using Syrifen.Contracts.Agent.V1;

namespace Syrifen.Agent.Runtime;

public sealed class AgentHost : BackgroundService
{
    static readonly DateTime Epoch  = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    static readonly TimeSpan GoneFastWindow = TimeSpan.FromHours(1);      // 5 min for the first hour
    static readonly TimeSpan TriggerMinGap  = TimeSpan.FromMinutes(2);    // tray button rate limit

    readonly ApiClient _api;
    readonly Outbox _outbox;
    readonly ConfigStore _config;
    readonly LiveState _live;
    readonly TelemetryBuffer _buffer;
    readonly StatusFile _status;
    readonly Scheduler _scheduler;
    readonly UpdateService _update;
    readonly JobRunner _jobs;
    readonly AgentClock _clock;
    readonly ThreatSentinel _sentinel;
    readonly EventAuditor _auditor;
    readonly LogShipper _shipper;
    readonly LiveStreamer _stream;
    readonly EventLogFetcher _eventLog;
    readonly ActivityWatcher _activity;
    readonly Lifecycle _lifecycle;
    readonly ILogger<AgentHost> _log;
    Identity? _identity;
    volatile bool _decommissioned;
    DateTime? _goneSinceUtc;
    const int GoneFastSeconds = 300;      // 5 min for the first hour, then hourly
    const int GoneSlowSeconds = 3600;
    volatile bool _quarantined;
    volatile bool _paused;
    volatile int _paceSeconds;
    int _consecutiveUnauthorized;
    bool _notConfiguredLogged;
    int _enrolAttempt = 0;        // numbers the enrolment attempts in the enrolment log
    int _rotating;
    int _reenrolling;
    readonly SelfMeter _selfMeter = new();
    readonly MemoryGuard _memGuard = new();
    readonly Random _rng = Random.Shared;   // shared by the loops' pool threads, so the thread-safe instance
    DateTime _uploadBlockedUntil = DateTime.MinValue;
    DateTime _activityBlockedUntil = DateTime.MinValue;
    readonly SemaphoreSlim _uploadSignal = new(0);
    DateTime _reinstallTriedUtc = DateTime.MinValue;

    public AgentHost(ApiClient api, Outbox outbox, ConfigStore config, LiveState live,
                     TelemetryBuffer buffer, StatusFile status, Scheduler scheduler,
                     UpdateService update, JobRunner jobs, AgentClock clock,
                     ThreatSentinel sentinel, EventAuditor auditor, LogShipper shipper,
                     LiveStreamer stream, Lifecycle lifecycle, EventLogFetcher eventLog,
                     ActivityWatcher activity, ILogger<AgentHost> log)
    { _api = api; _outbox = outbox; _config = config; _live = live; _buffer = buffer;
      _status = status; _scheduler = scheduler; _update = update; _jobs = jobs;
      _clock = clock; _sentinel = sentinel; _auditor = auditor; _shipper = shipper;
      _stream = stream; _lifecycle = lifecycle; _eventLog = eventLog; _activity = activity; _log = log;

      // Release can throw once the semaphore is disposed. Raising an incident must not fail
      // because of that.
      _sentinel.Incident += () => { try { _uploadSignal.Release(); } catch { } };

      AppDomain.CurrentDomain.UnhandledException += (_, e) =>
      { _log.LogCritical(e.ExceptionObject as Exception, "Unhandled exception; the service will be restarted by the SCM."); FlushLogs(); FlushTelemetry(); };
      TaskScheduler.UnobservedTaskException += (_, e) =>
      { _log.LogWarning(e.Exception, "Unobserved task exception."); e.SetObserved(); };
    }

    // One crashed loop must not take the whole service down.
    async Task Loop(string name, Func<CancellationToken, Task> body, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            // A body that returns normally is not restarted.
            try { await body(stop); break; }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                _log.LogError(e, "Loop {Loop} crashed; restarting in 10s.", name);
                try { await Task.Delay(TimeSpan.FromSeconds(10), stop); } catch (OperationCanceledException) { break; }
            }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        _log.LogInformation("Syrifen Agent {Version} ({Flavor}) starting on {Os} (server {Server}).",
            AgentInfo.Version, "modern", Environment.OSVersion.VersionString, _api.BaseUrl);
        _status.Set("starting", null, _outbox);
        _update.OnStartup();
        _lifecycle.OnStart();

        // Local work runs regardless of whether enrolment succeeds, so a machine keeps
        // collecting even while the server is unreachable.
        var liveLoops = new[]
        {
            Loop("scheduler", _scheduler.RunAsync,    stop),
            Loop("flush",     FlushLoopAsync,         stop),
            Loop("logs",      LogLoopAsync,           stop),
            Loop("sentinel",  _sentinel.RunAsync,     stop),
            Loop("auditor",   _auditor.RunAsync,      stop),
            Loop("activity",  _activity.RunAsync,     stop)
        };

        // Returns false only once stop is cancelled. Heartbeat, upload and triggers never start
        // without an identity.
        if (!await EnsureIdentityAsync(stop)) { await Task.WhenAll(liveLoops); return; }

        await Task.WhenAll(liveLoops.Concat(new[]
        {
            Loop("heartbeat", HeartbeatLoopAsync, stop),
            Loop("upload",    UploadLoopAsync,    stop),
            Loop("triggers",  TriggerLoopAsync,   stop)
        }));
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Halted first so no live stream is left running during shutdown.
        _stream.Halt();
        FlushTelemetry(); FlushLogs();
        // Lifecycle is told whether the stop happens mid-update; its failure must not block the
        // rest of shutdown.
        try { await _lifecycle.OnStopAsync(string.Equals(_status.State, "updating", StringComparison.OrdinalIgnoreCase), cancellationToken); } catch { }
        _status.Set("stopped", null, _outbox);
        await base.StopAsync(cancellationToken);
    }

    TimeSpan Backoff(int attempt) =>
        TimeSpan.FromSeconds(15 + _rng.NextDouble() * Math.Min(900, 30 * Math.Pow(2, Math.Min(attempt, 6))));

    void MarkGone()
    {
        // Idempotent. The one-hour fast window runs from the first Gone answer and is not
        // restarted by later ones.
        if (_decommissioned) return;
        _goneSinceUtc = DateTime.UtcNow;
        _decommissioned = true;
        _activity.Suspended = true;       // stop looking for windows and stop peeking at input
        _log.LogWarning("Server reports this machine as decommissioned; uploads paused. Checking back every {Fast} min for {Window} h, then hourly.",
            GoneFastSeconds / 60, (int)GoneFastWindow.TotalHours);
    }

    // Heartbeats land in a random slot inside the interval so the fleet doesn't beat in
    // phase. The base keeps the same beat-count-per-window as before.
    DateTime NextSlot(int interval)
    {
        // Floor of 10 keeps the modulo away from zero and the loop from spinning.
        interval = Math.Max(10, interval);
        // Before an identity exists the slot is random; afterwards it is fixed for that AgentId.
        var slot = _identity is null ? _rng.Next(interval) : Compat.Phase(_identity.AgentId, interval);
        var now = (long)(DateTime.UtcNow - Epoch).TotalSeconds;
        // Worked example: with interval 300, now 1000 and slot 120, 1000 - 100 + 120 = 1020, which
        // is past now + 1 and is kept; with slot 50 the result 950 has already passed, so it moves
        // on to 1250.
        var next = now - now % interval + slot;
        while (next <= now + 1) next += interval;
        // Adds -3 to +3 seconds of jitter, since Random.Next excludes its upper bound.
        return Epoch.AddSeconds(next + _rng.Next(-3, 4));
    }

    /// <summary>
    /// Never less than 1 s, so a slot already in the past does not give a zero or negative delay.
    /// </summary>
    static TimeSpan Until(DateTime utc) { var t = utc - DateTime.UtcNow; return t < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : t; }

    async Task<bool> EnsureIdentityAsync(CancellationToken stop)
    {
        _identity = Identity.Load();
        // A stored identity skips enrolment without contacting the server.
        if (_identity is not null) { _api.SetIdentity(_identity); _status.AgentId = _identity.AgentId; return true; }

        var attempt = 0;
        while (!stop.IsCancellationRequested)
        {
            // Each loop pass re-reads the settings and the token, which may have changed.
            _api.Reload();
            var token = Identity.EnrollmentToken();
            if (string.IsNullOrEmpty(_api.BaseUrl) || token is null)
            {
                var missing = string.IsNullOrEmpty(_api.BaseUrl)
                    ? "no server URL in " + AgentPaths.SettingsFile
                    : File.Exists(AgentPaths.TokenFile)
                        ? AgentPaths.TokenFile + " exists but cannot be decrypted on this machine"
                        : "no enrolment token stored";
                _status.Set("not configured", "Not registered: " + missing + ". Reinstall with --server and --token.", _outbox);
                _log.LogWarning("No identity and no server/token configured ({Missing}); waiting.", missing);
                // Written to the enrolment log once per process; the warning above repeats every
                // pass.
                if (!_notConfiguredLogged)
                {
                    _notConfiguredLogged = true;
                    EnrollmentLog.Write(
                        "NOT CONFIGURED: " + missing,
                        "server: " + (string.IsNullOrEmpty(_api.BaseUrl) ? "(none)" : _api.BaseUrl),
                        "what to do: reinstall with --install --server <api url> --token <enrolment token>. Checking again every 5 minutes.");
                }
                await Task.Delay(TimeSpan.FromMinutes(5), stop);      // always local

                continue;
            }

            if (await EnrollAsync(token, stop)) return true;

            attempt++;
            // After a rejected token EnrollAsync has already waited 15 minutes; this back-off
            // comes on top.
            await Task.Delay(Backoff(attempt), stop);
        }
        return false;
    }

    async Task<bool> EnrollAsync(string token, CancellationToken stop)
    {
        _status.Set("enrolling", null, _outbox);
        // Numbering runs across calls and restarts at 1 after a success.
        var attempt = ++_enrolAttempt;
        var began = DateTime.UtcNow;
        // On a re-enrolment from OnUnauthorizedAsync the current identity is sent as the previous
        // one.
        var res = await _api.EnrollAsync(new EnrollRequest
        {
            EnrollmentToken = token,
            Hostname        = Environment.MachineName,
            Fingerprint     = Identity.Fingerprint(),
            AgentVersion    = AgentInfo.Version,
            OsName          = Environment.OSVersion.VersionString,
            Domain          = Environment.UserDomainName,
            PreviousAgentId = _identity?.AgentId,
            PreviousKey     = _identity?.Key
        }, stop);

        if (res.Outcome == ApiOutcome.Ok && res.Value is not null)
        {
            _identity = new Identity { AgentId = res.Value.AgentId, Key = res.Value.AgentKey };
            _identity.Save(); _api.SetIdentity(_identity);
            _status.AgentId = _identity.AgentId; _consecutiveUnauthorized = 0;
            _log.LogInformation("Enrolled as {AgentId}.", _identity.AgentId);
            EnrollmentLog.Write(
                $"ENROLLED (attempt {attempt}) as {_identity.AgentId}",
                $"server: {_api.BaseUrl}  token: {EnrollmentLog.TokenTag(token)}  host: {Environment.MachineName}",
                $"request id: {res.RequestId ?? "-"}  took {(DateTime.UtcNow - began).TotalSeconds:0.0} s");
            _enrolAttempt = 0;
            // Inventory is forced right away so the new identity has device data at once.
            _scheduler.ForceInventory();                              // start inventory now
            return true;
        }

        var why = res.Outcome == ApiOutcome.Unauthorized
            ? "enrolment token rejected (revoked, expired, used up or bound to another machine). " +
              "Reopen it under Admin > Enrolment tokens, or reinstall with a new --token; this machine retries every 15 minutes"
            : $"{res.Outcome} {res.Error}";
        _status.Set("enrolment failed", why, _outbox);
        _log.LogWarning("Enrolment failed (request {RequestId}): {Why}", res.RequestId ?? "-", why);

        var probe = "got an HTTP answer";
        // A network probe runs only when no HTTP status came back and the client is configured.
        if (res.Status == 0 && res.Outcome != ApiOutcome.NotConfigured)
        {
            try { probe = await EnrollmentLog.ProbeAsync(_api.BaseUrl, stop); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { throw; }
            catch (Exception ex) { probe = "probe failed: " + ex.Message; }
        }
        var retry = res.Outcome == ApiOutcome.Unauthorized ? "about 15 minutes" : "a few minutes (backing off)";
        EnrollmentLog.Write(
            $"FAILED (attempt {attempt}): {res.Outcome}, HTTP {(res.Status == 0 ? "none" : res.Status.ToString())}",
            $"server: {_api.BaseUrl}  token: {EnrollmentLog.TokenTag(token)}  host: {Environment.MachineName}  agent v{AgentInfo.Version}",
            "request id: " + (res.RequestId ?? "-") + "  answer: " + (string.IsNullOrWhiteSpace(res.Error) ? "-" : res.Error),
            "network: " + probe,
            "what to do: " + EnrollmentLog.Advice(res.Outcome, res.Status, res.Error),
            "next try: in " + retry);
        if (res.Outcome == ApiOutcome.Unauthorized) await Task.Delay(TimeSpan.FromMinutes(15), stop);   // a rejected token is not retried at once
        return false;
    }

    // ---- heartbeat ----

    async Task HeartbeatLoopAsync(CancellationToken stop)
    {
        // A 2 to 29 s start-up delay spreads the first beats after a fleet-wide restart.
        await Task.Delay(TimeSpan.FromSeconds(_rng.Next(2, 30)), stop);
        var failures = 0;

        while (!stop.IsCancellationRequested)
        {
            var beat = _config.Get("HeartbeatModule");
            var interval = beat.Enabled ? Compat.Clamp(beat.IntervalSeconds, 30, GoneFastSeconds) : GoneFastSeconds;
            if (_decommissioned)
                interval = _goneSinceUtc is { } gone && DateTime.UtcNow - gone < GoneFastWindow ? GoneFastSeconds : GoneSlowSeconds;
            // Pause wins over every other interval, including the decommissioned one.
            if (_paused) interval = 900;

            // Read once here; the same item count is reused after the response.
            var (items, bytes) = _outbox.Stats();
            // While paused, resource figures go as null and only liveness fields are reported.
            var req = new HeartbeatRequest
            {
                AgentTimeUtc         = DateTime.UtcNow,
                AgentVersion         = AgentInfo.Version,
                Hostname             = Environment.MachineName,
                AppliedConfigHash    = string.IsNullOrEmpty(_config.AppliedHash) ? null : _config.AppliedHash,
                BeatIntervalSeconds  = interval,
                UptimeSeconds        = Compat.TickCount64 / 1000,
                OutboxItems          = items,
                OutboxBytes          = bytes,
                CpuPercent           = _paused ? null : _live.Cpu,
                RamPercent           = _paused ? null : _live.Ram,
                AvailableMemoryBytes = _paused ? null : _live.AvailBytes,
                DiskPercentMax       = _paused ? null : _live.DiskMax,
                DiskPercentDrive     = _paused ? null : _live.DiskDrive,
                LatencyMs            = _paused ? null : _live.LatencyMs,
                PingReachable        = _paused ? null : _live.Reachable,
                Update               = _update.PendingReport,
                Flavor               = "modern",
                OsVersion            = Environment.OSVersion.VersionString,
                PendingIncidents     = _outbox.CountKind("inc"),
                Footprint            = _selfMeter.Sample()
            };

            // Taken before the call so the clock sees both ends of the round trip.
            var sent = DateTime.UtcNow;
            var res = await _api.HeartbeatAsync(req, stop);

            // Checked after the beat is sent, so the server has already received the footprint if
            // the guard decides to restart.
            if (req.Footprint is { } footprint)
            {
                var busy = _jobs.IsBusy || string.Equals(_status.State, "updating", StringComparison.OrdinalIgnoreCase);
                var verdict = _memGuard.Observe(footprint.PrivateBytes, busy);
                if (verdict.Note is not null) _log.LogWarning("{Note}", verdict.Note);
                if (verdict.Restart) SelfRecycle(verdict.Why);
            }

            // Computed before the outcome is known. The branches below may only move it later,
            // except a successful re-enrolment, which brings it to 5 s.
            var next = NextSlot(interval);

            if (res.Outcome == ApiOutcome.Ok && res.Value is not null)
            {
                var v = res.Value;
                failures = 0; _consecutiveUnauthorized = 0;
                if (_decommissioned) _log.LogInformation("Server accepts this machine again (restored in the console); resuming uploads.");
                _decommissioned = false; _goneSinceUtc = null;
                _clock.Observe(v.ServerTimeUtc, sent, DateTime.UtcNow);
                // 0 means no pacing; anything above 900 s is cut to 900.
                _paceSeconds = Compat.Clamp(v.IngestPaceSeconds, 0, 900);
                if (_quarantined != v.Quarantined)
                    _log.LogWarning(v.Quarantined ? "This machine is QUARANTINED by the console: data is held server-side." : "Quarantine lifted.");
                _quarantined = v.Quarantined;
                ApplyPause(v);
                _status.LastHeartbeatUtc = DateTime.UtcNow;
                // The pending update report is marked delivered only after an Ok answer.
                if (req.Update is not null) _update.ReportDelivered(req.Update);

                if (_paused)
                {
                    var until = v.PausedUntilUtc is { } pausedUntil
                        ? $" until {(_clock.UtcNow + (pausedUntil - v.ServerTimeUtc)).ToLocalTime():dd MMM yyyy HH:mm}"
                        : "";
                    _status.Set("paused", "Monitoring paused by your administrator" + until +
                        (string.IsNullOrWhiteSpace(v.PauseReason) ? "." : ": " + v.PauseReason), _outbox);
                }
                else _status.Set(_quarantined ? "quarantined" : _update.IsBusy ? "updating" : "running", null, _outbox);

                // Config is pulled only when the server's hash differs from the applied one.
                if (!string.IsNullOrEmpty(v.ConfigHash) && v.ConfigHash != _config.AppliedHash) await PullConfigAsync(stop);
                // Fire-and-forget; the heartbeat loop does not wait for jobs.
                if (v.JobsPending && !_quarantined && !_paused) _ = _jobs.RunPendingAsync(stop);

                // A quarantine or pause stops streaming; otherwise a live window from the server
                // starts it.
                if (_quarantined || _paused) _stream.Halt();
                else if (v.LiveUntilUtc is { } liveUntil && liveUntil > v.ServerTimeUtc)
                    _stream.Request(liveUntil - v.ServerTimeUtc, v.LiveIntervalSeconds, stop);

                if (v.UpdateAvailable) _update.RequestCheck(stop, v.UpdateSpreadSeconds);
                if (v.RotateKey) await RotateKeyAsync(stop);
                if (!_quarantined && !_paused) _eventLog.Offer(v.EventLog, stop);
                // Activity watching follows the pause and decommission state on every Ok beat.
                _activity.Suspended = _paused || _decommissioned;

                // Uses the outbox count taken before the beat. This wakes the upload loop early
                // only when unpaced.
                if (_paceSeconds == 0 && items > 0 && !_paused) { try { _uploadSignal.Release(); } catch { } }
            }
            else if (res.Outcome == ApiOutcome.Unauthorized)
            {
                await OnUnauthorizedAsync(stop);
            }
            else if (res.Outcome == ApiOutcome.Gone)
            {
                _stream.Halt();
                MarkGone();
                _status.Set("decommissioned", "This machine was retired in the console.", _outbox);
                // A successful re-enrolment brings the next beat forward to 5 s.
                if (await ReenrolAfterReinstallAsync(stop)) next = DateTime.UtcNow.AddSeconds(5);
            }
            else if (res.Outcome == ApiOutcome.Throttled)
            {
                var wait = res.RetryAfter is { } retryAfter && retryAfter > TimeSpan.Zero ? retryAfter : TimeSpan.FromSeconds(120);
                // Only ever pushes the next beat later. A Retry-After of 120 s lands 96 to 144 s
                // out.
                var at = DateTime.UtcNow.AddSeconds(Compat.Clamp(wait.TotalSeconds, 30, 900) * (0.8 + _rng.NextDouble() * 0.4));
                if (at > next) next = at;
            }
            else
            {
                failures++;
                _status.Set("offline", "Server unreachable; data is being kept locally.", _outbox);
                // Logs the 1st, 11th, 21st failure and so on.
                if (failures % 10 == 1)
                    _log.LogWarning("Heartbeat failed ({Outcome}): {Error}", res.Outcome, res.Error);
                if (failures >= 3)
                    next = NextSlot(Math.Min(interval * Math.Min(failures - 1, 5), 900));
            }

            await Task.Delay(Until(next), stop);
        }
    }

    async Task RotateKeyAsync(CancellationToken stop)
    {
        // One rotation at a time, and never while there is nothing to rotate.
        if (_identity is null || Interlocked.Exchange(ref _rotating, 1) == 1) return;
        try
        {
            var res = await _api.RotateKeyAsync(stop);
            // Any unexpected answer, including a different AgentId or a key under 40 characters,
            // keeps the current key without logging.
            if (res.Outcome != ApiOutcome.Ok || res.Value is null || res.Value.AgentId != _identity.AgentId
                || string.IsNullOrEmpty(res.Value.AgentKey) || res.Value.AgentKey.Length < 40) return;
            var next = new Identity { AgentId = _identity.AgentId, Key = res.Value.AgentKey };
            // Saved before the in-memory swap. If Save throws, the API client keeps the old key
            // and the catch logs it.
            next.Save();
            _identity = next; _api.SetIdentity(next);
            _log.LogInformation("Agent key rotated.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.LogWarning(e, "Key rotation failed; will retry when asked again.");
        }
        finally { Interlocked.Exchange(ref _rotating, 0); }
    }

    // When the token on disk is NEWER than the identity, the operator has reinstalled, so
    // we forget the old identity and enrol again with that token. Attempted at most once
    // an hour, so a stray restore of old files triggers one harmless round-trip at worst.
    async Task<bool> ReenrolAfterReinstallAsync(CancellationToken stop)
    {
        if (DateTime.UtcNow - _reinstallTriedUtc < TimeSpan.FromHours(1)) return false;
        try
        {
            if (!File.Exists(AgentPaths.TokenFile) || !File.Exists(AgentPaths.IdentityFile)) return false;
            var tokenAt = File.GetLastWriteTimeUtc(AgentPaths.TokenFile);
            var idAt    = File.GetLastWriteTimeUtc(AgentPaths.IdentityFile);
            // The token must be more than a minute newer than the identity file. Files written
            // within the same install minute do not count as a reinstall.
            if (tokenAt <= idAt.AddMinutes(1)) return false;          // no fresh enrolment on disk

            var token = Identity.EnrollmentToken(); if (token is null) return false;
            _reinstallTriedUtc = DateTime.UtcNow;
            var old = _identity;
            _log.LogWarning("This machine ({AgentId}) was retired in the console and the agent has been " +
                            "reinstalled since ({Token:u}); registering as a new machine.", old?.AgentId, tokenAt);
            EnrollmentLog.Write(
                "RETIRED MACHINE REINSTALLED: registering as a new machine",
                $"old identity: {old?.AgentId}  retired in the console; agent reinstalled {tokenAt:u}",
                "the old record and its deletion history stay as they are");

            // With no current identity, EnrollAsync sends no PreviousAgentId or PreviousKey, so
            // the server sees a new machine.
            _identity = null;
            if (await EnrollAsync(token, stop))
            {
                _decommissioned = false; _goneSinceUtc = null;
                _activity.Reset(); _activity.Suspended = false;
                _status.Set("running", null, _outbox);
                return true;
            }
            // On failure the old identity is put back, so the agent keeps answering as the retired
            // machine. EnrollAsync may already have waited 15 minutes here after a rejected token.
            _identity = old;
            if (old is not null) _api.SetIdentity(old);
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Re-registration after reinstall failed; trying again in an hour.");
        }
        return false;
    }

    // Three rejections in a row: key is bad. Re-enrol with the enrolment token if one is
    // still present; otherwise surface the problem so an admin reinstalls.
    async Task OnUnauthorizedAsync(CancellationToken stop)
    {
        // The counter is shared by heartbeat and upload rejections and reset only by an Ok
        // heartbeat or a successful enrolment. From the third rejection on, every further one
        // tries enrolment again, unless one is already running.
        var count = Interlocked.Increment(ref _consecutiveUnauthorized);
        if (count < 3 || Interlocked.Exchange(ref _reenrolling, 1) == 1) return;
        try
        {
            _log.LogError("Server rejected this agent's key {Count} times; attempting re-enrolment.", count);
            var token = Identity.EnrollmentToken();
            if (token is not null && await EnrollAsync(token, stop)) return;
            _status.Set("credentials rejected", "Re-enrolment needed: reinstall with a new --token.", _outbox);
        }
        finally { Interlocked.Exchange(ref _reenrolling, 0); }
    }

    void ApplyPause(HeartbeatResponse r)
    {
        // Acts only on a change, so queued data is dropped once per pause, not on every heartbeat.
        if (r.Paused == _paused) return;

        _paused = r.Paused;
        _scheduler.Paused = r.Paused;

        if (r.Paused)
        {
            _log.LogWarning("Monitoring PAUSED by the console{Until}{Reason}. Collection and uploads stop; heartbeats continue.",
                r.PausedUntilUtc is { } u ? $" until {u:u} (server time)" : "",
                string.IsNullOrWhiteSpace(r.PauseReason) ? "" : ": " + r.PauseReason);

            _stream.Halt();           // stop any pending live-view bypass
            DropQueuedData();
        }
        else
        {
            _log.LogInformation("Monitoring resumed by the console; collecting again.");
            _scheduler.ForceInventory();              // re-establish the device identity now
            _scheduler.Force("RuntimeModule");        // and re-seed the resource samples
        }
    }

    // Clears what is already sitting in the journal. Incidents are kept - the safety
    // net exists to catch something bad happening exactly when the agent was about to
    // be told to stop watching.
    void DropQueuedData()
    {
        var dropped = 0;
        try
        {
            // Buffered samples are discarded, not enqueued.
            _buffer.Flush(_ => true);

            foreach (var file in _outbox.Pending())
            {
                // Incidents stay queued through a pause.
                if (Outbox.KindOf(file) == "inc") continue;
                _outbox.Complete(file); dropped++;
            }

            // Also discard what LogShipper is holding in memory.
            _shipper.Drain();
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Could not clear queued data on pause; it will be refused by the server instead.");
        }

        if (dropped > 0) _log.LogInformation("Dropped {Count} queued upload(s) on pause.", dropped);
    }

    async Task PullConfigAsync(CancellationToken stop)
    {
        var r = await _api.GetConfigJsonAsync(stop);
        // Nothing is applied without an identity, since Apply needs the AgentId.
        if (r.Outcome != ApiOutcome.Ok || string.IsNullOrWhiteSpace(r.Value) || _identity is null) return;
        try { _config.Apply(r.Value, _identity.AgentId); }
        catch (Exception e) { _log.LogError(e, "Received configuration could not be applied; keeping the previous one."); }
    }

    // ---- queue upload ----

    // The upload endpoint is decided by the kind of the queued file, never the JSON shape.
    static string PathFor(string kind) => kind switch
    {
        "inc" => "v1/agent/incidents",
        "aud" => "v1/agent/attribution",
        "inv" => "v1/agent/inventory",
        "log" => "v1/agent/logs",
        "act" => "v1/agent/activity",
        _     => "v1/agent/telemetry"
    };

    async Task UploadLoopAsync(CancellationToken stop)
    {
        var failures = 0;

        while (!stop.IsCancellationRequested)
        {
            // Waits 15 to 29 s, or less when signalled. Each extra Release gives one more
            // immediate pass.
            try { await _uploadSignal.WaitAsync(TimeSpan.FromSeconds(15 + _rng.Next(0, 15)), stop); }
            catch (OperationCanceledException) { break; }

            // A retired machine uploads nothing until an Ok heartbeat clears the flag.
            if (_decommissioned) continue;                            // back off from a gone machine
            if (DateTime.UtcNow < _uploadBlockedUntil) continue;      // honour Retry-After

            // When a forwarding spread is in force, send one fragment at a time with a wait
            // between, instead of a burst. Incidents always go regardless.
            var pace   = _paceSeconds;
            // Paced: 5 non-incident files per cycle; otherwise 50. Incidents count toward neither.
            var budget = pace > 0 ? 5 : 50;
            var sentThisCycle = 0;

            foreach (var file in _outbox.Pending())
            {
                if (stop.IsCancellationRequested) return;

                var kind = Outbox.KindOf(file);
                // While paused, only "inc" and "aud" files are sent; everything else stays on
                // disk.
                if (_paused && kind is not ("inc" or "aud")) continue;   // hold, don't upload
                if (kind == "act" && DateTime.UtcNow < _activityBlockedUntil) continue;   // endpoint unavailable; hold locally
                // The first non-incident file past the budget ends the whole pass, and everything
                // after it in the listing waits for the next cycle.
                if (kind != "inc" && sentThisCycle >= budget) break;

                byte[] bytes;
                try { bytes = await Compat.ReadAllBytesAsync(file, stop); }
                catch (FileNotFoundException) { continue; }           // completed since the listing
                catch (IOException) { continue; }                     // still being released

                var res = await _api.PostRawAsync(PathFor(kind), bytes, stop);

                if (res.IsOk)
                {
                    _outbox.Complete(file);
                    _status.LastUploadUtc = DateTime.UtcNow;
                    failures = 0;
                    if (kind != "inc")
                    { sentThisCycle++; if (pace > 0) await Task.Delay(TimeSpan.FromSeconds(pace * (0.5 + _rng.NextDouble())), stop); }
                    continue;
                }

                // Not retried: the file is moved out of the pending set by Reject.
                if (res.Outcome == ApiOutcome.BadRequest) { _outbox.Reject(file, $"HTTP {res.Status}: {res.Error}"); continue; }

                // The console doesn't have this endpoint (it is mid-upgrade or rolled back). The data is already on disk, so hold it and try again later rather than refusing it.
                if (res.Outcome == ApiOutcome.NotFound && kind == "act") { _activityBlockedUntil = DateTime.UtcNow.AddMinutes(30); continue; }
                if (res.Outcome == ApiOutcome.Unauthorized) { await OnUnauthorizedAsync(stop); break; }
                if (res.Outcome == ApiOutcome.Gone) { MarkGone(); break; }

                failures++;                                           // bytes stay on disk (AT LEAST ONCE)
                // Example: a Retry-After of 120 s gives 96 to 144 s. Values outside 30 to 900 s
                // are clamped before the ±20 % spread.
                var delay = res.Outcome == ApiOutcome.Throttled && res.RetryAfter is { } retryAfter && retryAfter > TimeSpan.Zero
                    ? TimeSpan.FromSeconds(Compat.Clamp(retryAfter.TotalSeconds, 30, 900) * (0.8 + _rng.NextDouble() * 0.4))
                    : Backoff(failures);
                _uploadBlockedUntil = DateTime.UtcNow + delay;
                // Logs on the 1st, 6th, 11th and later failures, and only resets on a successful
                // upload.
                if (failures % 5 == 1)
                    _log.LogWarning("Upload paused {Seconds:0}s ({Outcome}): {Error}. {Items} item(s) kept locally.",
                        delay.TotalSeconds, res.Outcome, res.Error, _outbox.Stats().Items);
                break;                                                 // wait for the next cycle
            }
        }
    }

    async Task FlushLoopAsync(CancellationToken stop)
    {
        // An offset per machine, so a fleet that installed at the same moment
        // does not flush, upload and post together for the rest of its life.
        var next = NextSlot(GoneFastSeconds);
        while (!stop.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(10), stop);
            // Checked every 10 s; 2000 buffered samples force a flush before the slot.
            if (DateTime.UtcNow >= next || _buffer.Count >= 2000) { FlushTelemetry(); next = NextSlot(GoneFastSeconds); }
        }
    }

    // Leave cleanly so the durable parts are on disk (the journal, the pending uploads)
    // before the service is started again, and say so in the log so an operator
    // chasing "the agent keeps restarting" sees what is doing it.
    void SelfRecycle(string why)
    {
        _log.LogWarning("Restarting the agent service to release memory: {Why}. Windows starts it again in about a minute.", why);

        // Stamp the cap BEFORE anything else, best effort: if the process is already deep
        // in a leak, flushing and the sends below can take longer than the killer stays
        // out of the way, and an unstamped restart would simply repeat at once.
        try { _memGuard.Stamp(); } catch { }
        try { _stream.Halt(); } catch { }        // don't leave the process-wide rate narrowed on the way out
        FlushTelemetry(); FlushLogs();
        _lifecycle.MarkRecycle(why);
        // Nonzero exit code, so the process ends as a failure.
        Environment.Exit(3);
    }

    // Samples flush on time as well as on size.
    void FlushTelemetry()
    {
        // Discarded only while paused; otherwise the buffer flushes into the outbox.
        if (_paused)
        {
            // Discard rather than queue: the journal would otherwise hold a window of
            // CPU/RAM/disk figures that resume would upload.
            try { _buffer.Flush(_ => true); } catch { }
            return;
        }

        try
        {
            var written = _buffer.Flush(b => _outbox.Enqueue("tel", "batch", JsonSerializer.SerializeToUtf8Bytes(b, AgentProtocol.Json)));
            // Wakes the upload loop only when a batch was actually queued.
            if (written) { try { _uploadSignal.Release(); } catch { } }
        }
        catch (Exception e) { _log.LogError(e, "Telemetry flush failed; samples stay in the journal."); }
    }

    async Task LogLoopAsync(CancellationToken stop)
    {
        // Staggered: the network load of collection is spread over a window, not a moment.
        while (!stop.IsCancellationRequested)
        {
            // Every 5 to 6 minutes, jittered per pass.
            await Task.Delay(TimeSpan.FromMinutes(5) + TimeSpan.FromSeconds(_rng.Next(0, 60)), stop);
            FlushLogs();
        }
    }

    void FlushLogs()
    {
        if (_paused)
        {
            try { _shipper.Drain(); } catch { }             // discard; do not queue
            return;
        }

        try
        {
            var b = _shipper.Drain();
            // Null means there was nothing to ship.
            if (b is not null) _outbox.Enqueue("log", "diag", JsonSerializer.SerializeToUtf8Bytes(b, AgentProtocol.Json));
        }
        catch { }
    }

    // ---- user-triggered check (external trigger file) ----

    async Task TriggerLoopAsync(CancellationToken stop)
    {
        // Only a trigger WRITTEN AFTER THIS PROCESS STARTED runs one. Otherwise every
        // service start would replay the last file recorded.
        var seen = DateTime.MinValue;
        var lastRun = DateTime.MinValue;
        // The write time of an existing trigger file is taken as already seen, so a leftover file
        // never runs a check.
        try { var fi = new FileInfo(AgentPaths.TriggerFile); if (fi.Exists) seen = fi.LastWriteTimeUtc; } catch { }
        while (!stop.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(10), stop);
            try
            {
                var fi = new FileInfo(AgentPaths.TriggerFile);
                // Reparse points are skipped, so only a plain file at that path counts.
                if (!fi.Exists || (fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;   // junction / symlink: no
                var at = fi.LastWriteTimeUtc;
                // The timestamp is recorded before the refusal and rate-limit checks. A refused or
                // throttled request is consumed and not retried on the next poll.
                if (at <= seen) continue;
                seen = at;

                var cfg = _config.Current.Update;
                // Only an explicit false refuses. A missing update section or an unset flag allows
                // the check.
                if (cfg is not null && cfg.AllowTrayManualCheck == false) { _log.LogInformation("Update check requested from the tray; refused (switched off by the administrator)."); continue; }
                // At most one tray-requested check every 2 minutes per process.
                if (DateTime.UtcNow - lastRun < TriggerMinGap) { _log.LogInformation("Update check requested from the tray; ignored (last one under {Min} minutes ago).", TriggerMinGap.TotalMinutes); continue; }
                lastRun = DateTime.UtcNow;
                _log.LogInformation("Update check requested from the tray.");
                // Not awaited. Polling goes on while the check runs.
                _update.CheckAsync(true, stop);
            }
            catch { /* best effort */ }
        }
    }
}
