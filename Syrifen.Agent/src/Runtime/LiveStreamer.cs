using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syrifen.Agent.Core;
using Syrifen.Agent.Net;
using Syrifen.Contracts.Agent.V1;
using Microsoft.Extensions.Logging;

namespace Syrifen.Agent.Runtime;

/// <summary>
/// The Live View loop: while the server still wants live data, post a small status snapshot
/// every few seconds and carry back whatever the server asked for in the reply (continue-for, interval).
/// </summary>
public sealed class LiveStreamer
{
    private readonly ApiClient _api;
    private readonly EventLogFetcher _eventLog;
    private readonly ILogger<LiveStreamer> _log;
    private readonly object _gate = new();

    private Task? _run;
    private CancellationTokenSource? _cts;
    private DateTime _untilUtc = DateTime.MinValue;       // UTC deadline of the current lease
    private int _interval = 3;

    public LiveStreamer(ApiClient api, EventLogFetcher eventLog, ILogger<LiveStreamer> log)
    {
        _api = api;
        _eventLog = eventLog;
        _log = log;
    }

    public bool IsRunning
    {
        get { lock (_gate) { return _run is { IsCompleted: false }; } }
    }

    /// <summary>Grant [remaining] more viewing time (at most five minutes) starting now and (re)start the loop if it is idle.
    /// [remaining] is the server's Continue For — a duration, so it is immune to agent clock skew.</summary>
    public void Request(TimeSpan remaining, int intervalSeconds, CancellationToken stop)
    {
        if (remaining <= TimeSpan.Zero || stop.IsCancellationRequested) return;
        // A longer Continue For is capped at five minutes per grant, e.g. 900 s gives a 300 s
        // lease; later replies extend it again.
        var lease = Math.Min(remaining.TotalSeconds, 300);

        lock (_gate)
        {
            var until = DateTime.UtcNow.AddSeconds(lease);
            if (until > _untilUtc) _untilUtc = until;                 // extend, never shorten
            // Zero or negative falls back to 3 s, then the value is held to 2–10 s, e.g. 1 becomes
            // 2 and 30 becomes 10.
            _interval = Compat.Clamp(intervalSeconds <= 0 ? 3 : intervalSeconds,
                2, 10);

            // The running loop re-reads the deadline and interval through Lease() on every tick,
            // so updating the fields is enough, unless Halt has cancelled it and it is only ending.
            if (_run is { IsCompleted: false } && _cts is { IsCancellationRequested: false }) return;   // already running — the new lease is enough
            _cts?.Dispose();
            // Linked so the caller's token ends the loop too, while Halt cancels only this loop.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
            var token = _cts.Token;
            _run = Task.Run(() => RunAsync(token));
            _log.LogInformation("Live view started ({Interval}s frames).", _interval);
        }
    }

    /// <summary>Stop immediately. The next Request starts a fresh loop.</summary>
    public void Halt()
    {
        lock (_gate)
        {
            _untilUtc = DateTime.MinValue;
            try { _cts?.Cancel(); } catch { }
        }
    }

    /// <summary>
    /// Both fields are read under the lock because Request and Halt change them from other threads.
    /// </summary>
    private (DateTime until, int interval) Lease()
    {
        lock (_gate) { return (_untilUtc, _interval); }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var sampler = new LiveSampler(_log);
        var failures = 0;
        long seq = 0;
        var clock = Stopwatch.StartNew();                                 // paces the 1 s tick, so sampling
        var nextFrame = TimeSpan.FromSeconds(1);                          // work does not stretch it
        try
        {
            sampler.Prime();
            while (!ct.IsCancellationRequested)
            {
                var (until, interval) = Lease();
                // Halt and server stop replies clear the deadline, so this check ends the loop
                // even without cancellation.
                if (DateTime.UtcNow >= until) break;                      // lease expired — stop
                var tickStart = clock.Elapsed;
                sampler.Second();

                if (clock.Elapsed >= nextFrame)
                {
                    // Scheduled before the frame is built, so a failed frame waits a full interval
                    // before the next try.
                    nextFrame = clock.Elapsed + TimeSpan.FromSeconds(interval);
                    LiveSnapshot? snap = null;
                    try
                    {
                        snap = sampler.Frame(++seq, interval);
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Live frame could not be built.");
                        if (++failures >= 5) return;
                    }

                    if (snap is not null)
                    {
                        var body = JsonSerializer.SerializeToUtf8Bytes(snap, AgentProtocol.Json);
                        ApiResult<LiveAck> r = await _api.PostLiveAsync(body, ct);
                        switch (r.Outcome)
                        {
                            case ApiOutcome.Ok when r.Value is not null:
                                failures = 0;
                                _eventLog.Offer(r.Value.EventLog, ct);     // rides the reply we already have
                                // Called from inside the loop, Request only extends the lease,
                                // because this run has not completed. A new interval applies after
                                // the frame already scheduled.
                                if (r.Value.ContinueSeconds <= 0)
                                    lock (_gate) _untilUtc = DateTime.MinValue;
                                else
                                    Request(TimeSpan.FromSeconds(r.Value.ContinueSeconds),
                                        r.Value.IntervalSeconds, ct);
                                break;

                            case ApiOutcome.Ok:
                            case ApiOutcome.NoContent:
                                failures = 0;
                                break;

                            case ApiOutcome.Unauthorized:
                            case ApiOutcome.Gone:
                            case ApiOutcome.BadRequest:
                            case ApiOutcome.NotFound:
                                _log.LogInformation("Live view stopped by the server ({Outcome} {Status}).",
                                    r.Outcome, r.Status);
                                lock (_gate) _untilUtc = DateTime.MinValue;
                                break;

                            case ApiOutcome.Throttled:
                                // A missing or zero Retry-After means 15 s. The pause is held to
                                // 5–60 s, e.g. 2 s becomes 5 s and 120 s becomes 60 s.
                                var pause = r.RetryAfter is { TotalSeconds: > 0 } ra ? ra : TimeSpan.FromSeconds(15);
                                nextFrame = clock.Elapsed                 // slow the frames, not the countdown
                                    + TimeSpan.FromSeconds(Compat.Clamp(pause.TotalSeconds, 5d, 60d));
                                break;

                            default:
                                // Build and post failures share this counter. Only a good reply
                                // resets it, so five failures in a row end the stream.
                                if (++failures >= 5)
                                {
                                    _log.LogInformation("Live view stopped after repeated post failures: {Error}",
                                        r.Error);
                                    lock (_gate) _untilUtc = DateTime.MinValue;
                                }
                                break;
                        }
                    }
                }

                var took = clock.Elapsed - tickStart;                     // the sampling rides the same 1 s tick
                var wait = TimeSpan.FromSeconds(1) - took;
                // At least 100 ms between ticks, e.g. a 950 ms tick waits 100 ms, not 50 ms.
                if (wait < TimeSpan.FromMilliseconds(100)) wait = TimeSpan.FromMilliseconds(100);
                await Task.Delay(wait, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogError(ex, "Live view loop failed.");
        }
        finally
        {
            sampler.Dispose();
            // seq counts numbered frames, including ones that failed to build or post.
            _log.LogInformation("Live view ended after {Frames} frame(s).", seq);
        }
    }
}
