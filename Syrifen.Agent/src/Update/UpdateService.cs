using Syrifen.Agent.Core;
using Syrifen.Agent.Net;
using Syrifen.Agent.Runtime;
using Syrifen.Contracts.Agent.V1;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace Syrifen.Agent.Update;

/// <summary>
/// Signed, staged self-update. The service downloads and verifies a release, extracts it
/// to a staging payload directory, writes an update plan, and launches the verified staged
/// Syrifen.Updater.exe, which performs the actual swap.
///
/// Version discipline: manifests are accepted only when strictly newer than the running
/// version. Attempts per version are persisted so a failing version cannot be retried in a
/// tight loop. Devices pinned via policy only take the pinned version.
/// </summary>
public sealed class UpdateService
{
    private readonly ApiClient _api;
    private readonly ConfigStore _config;
    private readonly StatusFile _status;
    private readonly Outbox _outbox;
    private readonly ILogger<UpdateService> _log;
    private int _busy;
    private int _scheduled;
    private DateTime _nextUnforcedUtc = DateTime.MinValue;
    private string? _staging;   // the version being staged, so a throwing step still counts as an attempt

    /// <summary>
    /// Scheduled checks spread over <see cref="MaxJitter"/> at fleet scale, and share a floor
    /// so repeated requests can't turn into a retry storm.
    /// </summary>
    private static readonly TimeSpan MaxJitter = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan MinUnforcedInterval = TimeSpan.FromMinutes(15);
    private static readonly Random Rng = new();

    public UpdateService(ApiClient api, ConfigStore config, StatusFile status, Outbox outbox, ILogger<UpdateService> log)
    { _api = api; _config = config; _status = status; _outbox = outbox; _log = log; }

    public bool IsBusy => Volatile.Read(ref _busy) == 1;

    /// <summary>The last report that has not been confirmed as delivered.</summary>
    public UpdateStatusReport? PendingReport { get; private set; }

    public void ReportDelivered(UpdateStatusReport delivered)
    {
        // Clears only when the delivered object is the current one and its state is final. A newer
        // report set in the meantime, or an in-progress one, stays pending.
        if (ReferenceEquals(PendingReport, delivered) &&
            delivered.State is "Succeeded" or "RolledBack" or "Failed")
            PendingReport = null;
    }

    /// <summary>
    /// Each report replaces the pending one, so only the latest undelivered report is kept.
    /// </summary>
    private void Report(string state, string? target, string detail)
    {
        PendingReport = new UpdateStatusReport { State = state, TargetVersion = target, Detail = detail, AtUtc = DateTime.UtcNow };
        _log.LogInformation("Update {State} {Target}: {Detail}", state, target, detail);
    }

    /// <summary>Start-up/housekeeping: report the previous attempt, clean old staging dirs.</summary>
    public void OnStartup()
    {
        try
        {
            if (File.Exists(AgentPaths.UpdateResultFile))
            {
                var text = File.ReadAllText(AgentPaths.UpdateResultFile);
                // The file is deleted before parsing, so a result is reported only once and a
                // malformed one does not stop the clean-up below at every start-up.
                File.Delete(AgentPaths.UpdateResultFile);
                var r = JsonSerializer.Deserialize<UpdateResult>(text);
                if (r is not null)
                {
                    Report(r.State, r.Version, r.Detail);
                    // Failed or rolled-back results keep their count, so they still work toward
                    // the 3-in-24h back-off.
                    if (r.State == "Succeeded") ClearAttempts(r.Version);
                }
            }
            // Keep the two newest staging dirs, delete the rest.
            var dirs = new DirectoryInfo(AgentPaths.Updates).GetDirectories().OrderByDescending(d => d.CreationTimeUtc).Skip(2);
            foreach (var d in dirs) { try { d.Delete(recursive: true); } catch { } }
        }
        catch (Exception ex) { _log.LogWarning(ex, "Update start-up housekeeping failed."); }
    }

    /// <summary>Schedule a jittered, unforced update check. Fire-and-forget.</summary>
    public void RequestCheck(CancellationToken ct, int? spreadSeconds = null)
    {
        if (DateTime.UtcNow < _nextUnforcedUtc || Interlocked.Exchange(ref _scheduled, 1) == 1)
            return;   // rate-limited or already scheduled: collapses timer/command storms

        var spread = spreadSeconds is > 0
            ? TimeSpan.FromSeconds(Math.Min(spreadSeconds.Value, (int)MaxJitter.TotalSeconds))
            : MaxJitter;
        // Example: spreadSeconds 60 gives a 1-minute spread and blocks unforced requests for 3
        // minutes. Null, zero or anything of 600 seconds or more gives the full 10-minute spread
        // and a 15-minute floor.
        _nextUnforcedUtc = DateTime.UtcNow + (spread < MaxJitter ? spread + TimeSpan.FromMinutes(2) : MinUnforcedInterval);

        int ms;
        // Next's upper bound is exclusive, so it is kept at 1 or more.
        lock (Rng) ms = Rng.Next(0, Math.Max(1, (int)spread.TotalMilliseconds));   // Random is not thread-safe
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(ms, ct); await CheckAsync(force: false, ct); }
            catch (OperationCanceledException) { }
            finally { Interlocked.Exchange(ref _scheduled, 0); }   // unschedule even when cancelled before running
        }, CancellationToken.None);   // never hang shutdown on the jitter delay
    }

    public async Task CheckAsync(bool force, CancellationToken ct)
    {
        // A second caller returns at once; it never waits for the running check.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;   // single-flight
        try { await CheckCoreAsync(force, ct); }
        catch (OperationCanceledException) { }   // shutdown: not a reported failure
        catch (Exception ex) { Report("Failed", null, ex.Message); _log.LogError(ex, "Update failed."); if (_staging is not null) RecordAttempt(_staging); }
        finally { _staging = null; Interlocked.Exchange(ref _busy, 0); }
    }

    private async Task CheckCoreAsync(bool force, CancellationToken ct)
    {
        var current = AgentInfo.Version;
        var get = await _api.GetUpdateAsync(current, ct);
        if (get.Outcome != ApiOutcome.Ok || get.Value is null) return;   // not-current/unavailable: retry next cycle
        var m = get.Value;
        // Equal or older versions are ignored. If either version doesn't parse, the check stops
        // with no report.
        if (!Version.TryParse(m.Version, out var mv) || !Version.TryParse(current, out var cv) || mv <= cv) return;
        // defense in depth: the server already validated, but the agent trusts nothing
        if (!SignedCanon.IsHex(m.Sha256?.ToLowerInvariant(), 64) ||
            m.SizeBytes is <= 0 or > 536_870_912L || string.IsNullOrWhiteSpace(m.PackagePath) ||
            !m.PackagePath.StartsWith("v1/agent/update/package/", StringComparison.Ordinal))
        {
            Report("Failed", m.Version, "manifest rejected (hash/size/path invalid)");
            return;
        }
        // the platform flavour is part of the verified identity
        const string expectedFlavor = "modern";
        // A missing flavour is accepted here. The signature below still binds the expected
        // flavour, so a manifest signed for another flavour fails verification.
        if (m.Flavor is not null && !string.Equals(m.Flavor, expectedFlavor, StringComparison.OrdinalIgnoreCase))
        {
            Report("Failed", m.Version, $"manifest is for the {m.Flavor} agent, this is {expectedFlavor}");
            return;
        }
        // the release signature binds exactly what is about to run; unsigned/invalid is refused
        // outright (no staging)
        if (!Signatures.Verify(TrustAnchors.Current.Release, m.KeyId,
            SignedCanon.Release(expectedFlavor, m.Version, m.Sha256, m.SizeBytes), m.Signature))
        {
            Report("Failed", m.Version, "release signature missing or invalid - not installed");
            _log.LogError("Update {Version} REFUSED: not signed by a trusted release key (key '{KeyId}').", m.Version, m.KeyId);
            RecordAttempt(m.Version);   // cap churn/retry chatter for a bad channel
            return;
        }
        // device pin (Policy:Update:PinnedVersion): skip anything other than the pinned version
        var pin = _config.Current.Update?.PinnedVersion;
        // An empty or whitespace pin means no pin. A set pin is trimmed and matched
        // case-insensitively.
        if (!string.IsNullOrWhiteSpace(pin) && !string.Equals(pin.Trim(), m.Version, StringComparison.OrdinalIgnoreCase))
        {
            _log.LogInformation("Update {Version} skipped: policy pins {Pinned}.", m.Version, pin);
            return;
        }

        var attempts = LoadAttempts();
        // unforced checks back off for 24h after 3 attempts of a version;
        // forced checks always run
        if (!force && attempts.Count.GetValueOrDefault(m.Version) >= 3
            && attempts.Last.GetValueOrDefault(m.Version) > DateTime.UtcNow.AddHours(-24))
        {
            _log.LogWarning("Update {Version} failed 3 times in 24h; waiting before retrying.", m.Version);
            return;
        }

        AgentPaths.EnsureCreated();
        // The random suffix gives every try of the same version its own staging directory.
        var dir = Path.Combine(AgentPaths.Updates, m.Version + "-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        var zip = Path.Combine(dir, "package.zip");
        var payload = Path.Combine(dir, "payload");

        _staging = m.Version;
        Report("Downloading", m.Version, $"{m.SizeBytes / 1024} KB");
        // The download goes to a ".part" file with the expected size and hash. package.zip only
        // exists after DownloadAsync returns Ok.
        var (dlOutcome, dlDetail) = await _api.DownloadAsync(m.PackagePath, zip + ".part", m.SizeBytes, m.Sha256, ct);
        if (dlOutcome != ApiOutcome.Ok) { Report("Failed", m.Version, "download: " + dlDetail); RecordAttempt(m.Version); return; }
        Compat.MoveOverwrite(zip + ".part", zip);

        if (Directory.Exists(payload)) Directory.Delete(payload, recursive: true);
        Directory.CreateDirectory(payload);
        // The trailing separator stops a sibling such as "payload2" from passing the prefix check
        // below.
        var root = Path.GetFullPath(payload).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (var archive = ZipFile.OpenRead(zip))
        {
            foreach (var entry in archive.Entries)
            {
                var target = Path.GetFullPath(Path.Combine(payload, entry.FullName));
                // Any entry that resolves outside the payload root aborts the whole extraction.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                { Report("Failed", m.Version, "package contains an unsafe path"); RecordAttempt(m.Version); return; }
                // An entry with an empty Name is a directory entry.
                if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(target);
                else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); entry.ExtractToFile(target, overwrite: true); }
            }
        }

        var agentExe = Path.Combine(payload, "Syrifen.Agent.exe");
        var updaterExe = Path.Combine(payload, "Syrifen.Updater.exe");
        if (!File.Exists(agentExe) || !File.Exists(updaterExe))
        { Report("Failed", m.Version, "package is missing Syrifen.Agent.exe or Syrifen.Updater.exe"); RecordAttempt(m.Version); return; }
        // Any "+..." suffix is dropped before comparing, so "1.4.2+build" matches "1.4.2". A null
        // ProductVersion never matches.
        var payloadVersion = FileVersionInfo.GetVersionInfo(agentExe).ProductVersion?.Split('+')[0];
        if (!string.Equals(payloadVersion, m.Version, StringComparison.OrdinalIgnoreCase))
        { Report("Failed", m.Version, $"package agent is {payloadVersion}, manifest says {m.Version}"); RecordAttempt(m.Version); return; }

        // Plan (v1): the verified updater is the one that knows how to swap a running install.
        var plan = new UpdatePlan
        {
            Version = m.Version,
            PreviousVersion = current,
            PayloadDir = payload,
            InstallDir = AppContext.BaseDirectory.TrimEnd('\\'),
            BackupDir = Path.Combine(dir, "backup-" + current),
            ServiceName = "SyrifenAgent",
            StatusFile = AgentPaths.StatusFile,
            ResultFile = AgentPaths.UpdateResultFile,
            CreatedUtc = DateTime.UtcNow,
        };
        var planFile = Path.Combine(dir, "plan.json");
        AgentPaths.WriteAtomic(planFile, JsonSerializer.SerializeToUtf8Bytes(plan, new JsonSerializerOptions { WriteIndented = true }));

        // The attempt is counted before the handover. Only a "Succeeded" result read at the next
        // start-up clears it.
        _staging = null;
        RecordAttempt(m.Version);
        Report("Applying", m.Version, "handing over to the updater");
        _status.Set("updating", m.Version, _outbox);

        // The plan path is quoted because it may contain spaces.
        using var p = Process.Start(new ProcessStartInfo(updaterExe, $"--plan \"{planFile}\"")
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = payload,
        });
        if (p is null) { Report("Failed", m.Version, "updater did not start"); return; }
        _log.LogInformation("Updater started (pid {Pid}) for {Version}; this service will be stopped by it.", p.Id, m.Version);
    }

    // ----- per-version attempt tracking (persists AND rate-limits a misbehaving control
    // plane / package that keeps offering the same version)

    private sealed class AttemptState
    {
        public Dictionary<string, int> Count { get; set; } = new();
        public Dictionary<string, DateTime> Last { get; set; } = new();
    }

    /// <summary>
    /// A missing or unreadable state file gives an empty state, which also resets every count.
    /// </summary>
    private static AttemptState LoadAttempts()
    {
        try
        {
            return File.Exists(AgentPaths.UpdateStateFile)
                ? JsonSerializer.Deserialize<AttemptState>(File.ReadAllText(AgentPaths.UpdateStateFile)) ?? new AttemptState()
                : new AttemptState();
        }
        catch { return new AttemptState(); }
    }

    /// <summary>Counts an attempt of the version and stamps its time.</summary>
    private static void RecordAttempt(string version)
    {
        var s = LoadAttempts();
        s.Count[version] = s.Count.GetValueOrDefault(version) + 1;
        s.Last[version] = DateTime.UtcNow;
        // If the write fails, the attempt is not persisted and the count does not advance.
        try { AgentPaths.WriteAtomic(AgentPaths.UpdateStateFile, JsonSerializer.SerializeToUtf8Bytes(s)); } catch { }
    }

    private static void ClearAttempts(string version)
    {
        var s = LoadAttempts();
        s.Count.Remove(version);
        s.Last.Remove(version);
        try { AgentPaths.WriteAtomic(AgentPaths.UpdateStateFile, JsonSerializer.SerializeToUtf8Bytes(s)); } catch { }
    }
}
