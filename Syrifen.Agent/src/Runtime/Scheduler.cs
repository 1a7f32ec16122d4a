/*
 * Keeps one slot per collector module with its own due time and timeout, and a one-second loop
 * starts each due, enabled module on the thread pool. Enabled state and interval are re-read from
 * the config store on every tick. Force and ForceInventory only pull a slot's due time to now so
 * the loop picks it up on its next pass. Each run gets a linked token that fires on shutdown or
 * when the module's timeout elapses.
 */
using Microsoft.Extensions.Logging;
using Syrifen.Agent.Collect;

namespace Syrifen.Agent.Runtime;

/// <summary>Runs each module as its own task on its configured interval. A slow or hanging module never
/// delays the others, and a per-module timeout keeps the whole agent responsive.</summary>
public sealed class Scheduler
{
    private readonly ConfigStore _config;
    private readonly ILogger<Scheduler> _log;
    private readonly List<Slot> _slots;
    private readonly Random _rng = new();
    /// <summary>
    /// Checked on each tick; while set, no new runs start, but runs already in flight continue.
    /// </summary>
    public volatile bool Paused;

    public Scheduler(ConfigStore config, Collectors c, ILogger<Scheduler> log)
    {
        _config = config;
        _log = log;
        var now = DateTime.UtcNow;
        _slots = new List<Slot>
        {
            // first-run delays stagger the modules so the first cycle is gentle
            Of("PerformanceModule", c.PerformanceAsync, 5, 60, now),
            Of("PingModule", c.PingAsync, 10, 60, now),
            Of("NetworkModule", c.NetworkAsync, 15, 120, now),
            Of("WatchdogModule", c.WatchdogAsync, 30, 60, now),
            Of("SystemInfoModule", c.SystemInfoAsync, 20, 300, now),
            Of("DiskModule", c.DiskAsync, 40, 120, now),
            Of("ServicesModule", c.ServicesAsync, 60, 300, now),
            Of("UserModule", c.UsersAsync, 90, 300, now),
            Of("SecurityModule", c.SecurityAsync, 120, 300, now),
            Of("SoftwareModule", c.SoftwareAsync, 150, 600, now),
            Of("PatchModule", c.PatchesAsync, 300 + _rng.Next(0, 300), 1800, now),
            Of("RuntimeModule", c.RuntimeAsync, 180 + _rng.Next(0, 120), 900, now)
        };
    }

    public void ForceInventory()
    {
        var inv = new[] { "SystemInfoModule", "DiskModule", "ServicesModule", "UserModule",
                          "SecurityModule", "SoftwareModule", "PatchModule", "NetworkModule" };
        // Only the due time changes; the run still waits for the next tick and is skipped while
        // the module is disabled, paused or still running.
        foreach (var s in _slots.Where(s => inv.Contains(s.Key))) s.NextUtc = DateTime.UtcNow;
    }

    public void Force(string key)
    {
        foreach (var s in _slots.Where(s => s.Key == key)) s.NextUtc = DateTime.UtcNow;
    }

    public async Task RunAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;
            foreach (var slot in Paused ? Enumerable.Empty<Slot>() : _slots)
            {
                var setting = _config.Get(slot.Key);
                if (!setting.Enabled) continue;

                // interval change rule: apply immediately, never retro-trigger a skipped run
                if (slot.LastInterval != setting.IntervalSeconds)
                {
                    var candidate = now.AddSeconds(setting.IntervalSeconds);
                    // LastInterval is 0 only before the first setting is read, so the staggered
                    // first-run time is kept; afterwards a shorter interval can pull the due time
                    // earlier but a longer one never pushes it later. E.g. due in 500 s, interval
                    // changed to 60: next run in 60 s.
                    if (slot.LastInterval != 0 && candidate < slot.NextUtc) slot.NextUtc = candidate;
                    slot.LastInterval = setting.IntervalSeconds;
                }

                if (now < slot.NextUtc) continue;
                // NextUtc stays in the past here, so the module starts on the first tick after its
                // previous run finishes.
                if (slot.Running is { IsCompleted: false }) continue; // previous still running

                // up to 5% jitter on long intervals so agents do not all collect on the same second
                var jitter = setting.IntervalSeconds >= 600 ? _rng.Next(0, Math.Min(300, setting.IntervalSeconds / 20)) : 0;
                slot.NextUtc = now.AddSeconds(setting.IntervalSeconds + jitter);
                // Task.Run keeps a module that blocks synchronously from stalling this loop.
                slot.Running = Task.Run(() => RunSlotAsync(slot, stop));
            }
            try { await Task.Delay(1000, stop); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task RunSlotAsync(Slot slot, CancellationToken stop)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // The timeout cancels only the linked token, not stop, which is how the catch filters
        // below tell a timeout from shutdown.
        cts.CancelAfter(slot.Timeout);
        var started = DateTime.UtcNow;
        try
        {
            await slot.Run(cts.Token);
            var took = DateTime.UtcNow - started;
            if (took > TimeSpan.FromSeconds(30)) _log.LogInformation("{Module} took {Seconds:0}s.", slot.Key, took.TotalSeconds);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { /* shutdown */ }
        catch (OperationCanceledException)
        {
            // Reached when cancellation surfaces while stop is not set, typically the per-module
            // timeout.
            _log.LogWarning("{Module} exceeded its {Timeout} timeout.", slot.Key, slot.Timeout);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{Module} failed.", slot.Key);
        }
    }

    private Slot Of(string key, Func<CancellationToken, Task> run, int firstDelaySec, int timeoutSec, DateTime now) =>
        new() { Key = key, Run = run, Timeout = TimeSpan.FromSeconds(timeoutSec),
                NextUtc = now.AddSeconds(firstDelaySec + _rng.Next(0, 15)) };

    private sealed class Slot
    {
        public required string Key { get; init; }
        public required Func<CancellationToken, Task> Run { get; init; }
        public required TimeSpan Timeout { get; init; }
        public DateTime NextUtc;
        public Task? Running;
        /// <summary>
        /// 0 until RunAsync first reads this module's configured interval.
        /// </summary>
        public int LastInterval;
    }
}
