// Stands in for the Syrifen console's own records: the agents it enrolled (agents.json) and what
// its operator wants of them (console.json), both in the stand-in's data folder.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Syrifen.Contracts.Agent.V1;

namespace Syrifen.ConsoleStub;

/// <summary>console.json, re-read on every request.</summary>
public sealed class ConsoleFile
{
    public List<string> Tokens { get; set; } = new();
    /// <summary>Above 0, uploads are answered 429 with this Retry-After.</summary>
    public int RetryAfterSeconds { get; set; }
    /// <summary>By agent id, or "*" for every agent; an agent's own entry wins over "*".</summary>
    public Dictionary<string, AgentFlags> Agents { get; set; } = new();
    public UpdateOffer? Update { get; set; }
    /// <summary>Served to every agent with its own agentId and the configHash added.</summary>
    public JsonObject? Configuration { get; set; }
}

public sealed class AgentFlags
{
    public PauseFlag? Paused { get; set; }
    public bool? Quarantined { get; set; }
    public bool? Retired { get; set; }
    public int? Pace { get; set; }
    /// <summary>Job types; each entry is queued once per agent, so appending one queues one more.</summary>
    public List<string>? Jobs { get; set; }
    /// <summary>A window opens when the agent is first seen with this entry; a changed entry opens a new one.</summary>
    public LiveFlag? Live { get; set; }
    /// <summary>Handed to each agent once per RequestId.</summary>
    public EventLogRequest? EventLogRequest { get; set; }
    /// <summary>How many key rotations the agent is to have made since it enrolled.</summary>
    public int? RotateKey { get; set; }
}

/// <summary>No Until: paused until the entry is removed.</summary>
public sealed record PauseFlag(DateTime? Until, string? Reason);
public sealed record LiveFlag(int Seconds, int Interval);
/// <summary>File: a package in the data folder.</summary>
public sealed record UpdateOffer(string Version, string File, string? KeyId, string? Signature, int? SpreadSeconds);

/// <summary>One enrolled agent in agents.json.</summary>
public sealed class AgentRecord
{
    public Guid Id { get; set; }
    public string Key { get; set; } = "";
    public string Token { get; set; } = "";
    public string? Hostname { get; set; }
    public string? AgentVersion { get; set; }
    public string? AppliedConfigHash { get; set; }
    public DateTime EnrolledUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public int Rotations { get; set; }
    /// <summary>The one-shot entries of console.json already taken for this agent.</summary>
    public HashSet<string> Taken { get; set; } = new();
    public List<AgentJob> Queue { get; set; } = new();
    public string? LiveEntry { get; set; }
    public DateTime? LiveOpenedUtc { get; set; }
}

public sealed class ConsoleState
{
    const string PackagePrefix = "v1/agent/update/package/";
    static readonly JsonSerializerOptions FileJson = new(JsonSerializerDefaults.Web)
    { WriteIndented = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    readonly object _gate = new();
    readonly Dictionary<Guid, AgentRecord> _agents;
    readonly string _data;
    ConsoleFile _wants = new();
    long _seq;

    public ConsoleState(string data)
    {
        _data = data;
        Directory.CreateDirectory(data);
        var file = Path.Combine(data, "agents.json");
        _agents = File.Exists(file)
            ? (JsonSerializer.Deserialize<List<AgentRecord>>(File.ReadAllText(file), FileJson) ?? new()).ToDictionary(a => a.Id)
            : new();
    }

    public IResult Enroll(EnrollRequest req)
    {
        lock (_gate)
        {
            if (!ReadWants().Tokens.Contains(req.EnrollmentToken))
                return Results.Text("enrolment token not accepted", statusCode: 401);
            // A previous id with its current key stays that agent; anything else is a new one.
            if (req.PreviousAgentId is not { } prev || !_agents.TryGetValue(prev, out var agent) || agent.Key != req.PreviousKey)
            {
                agent = new AgentRecord { Id = Guid.NewGuid(), EnrolledUtc = DateTime.UtcNow };
                _agents[agent.Id] = agent;
            }
            agent.Key = NewKey();
            agent.Token = req.EnrollmentToken;
            agent.Hostname = req.Hostname;
            agent.AgentVersion = req.AgentVersion;
            Save();
            return Results.Json(new EnrollReply { AgentId = agent.Id, AgentKey = agent.Key }, AgentProtocol.Json);
        }
    }

    public IResult Heartbeat(HttpContext ctx, HeartbeatRequest req) => Authorized(ctx, (agent, wants, flags) =>
    {
        var now = DateTime.UtcNow;
        agent.Hostname = req.Hostname;
        agent.AgentVersion = req.AgentVersion;
        agent.AppliedConfigHash = req.AppliedConfigHash;
        var pause = flags.Paused is { } p && (p.Until is null || p.Until > now) ? p : null;
        var quarantined = flags.Quarantined == true;
        return Results.Json(new HeartbeatResponse
        {
            ServerTimeUtc = now,
            IngestPaceSeconds = flags.Pace ?? 0,
            Quarantined = quarantined,
            Paused = pause is not null,
            PausedUntilUtc = pause?.Until,
            PauseReason = pause?.Reason,
            ConfigHash = ConfigHash(wants),
            JobsPending = agent.Queue.Count > 0,
            LiveUntilUtc = agent.LiveOpenedUtc?.AddSeconds(flags.Live!.Seconds),
            LiveIntervalSeconds = flags.Live?.Interval ?? 0,
            UpdateAvailable = Offers(wants.Update, req.AgentVersion),
            UpdateSpreadSeconds = wants.Update?.SpreadSeconds,
            RotateKey = agent.Rotations < (flags.RotateKey ?? 0),
            // A paused or quarantined agent drops the request, so it waits for a later beat.
            EventLog = pause is null && !quarantined ? TakeEventLog(agent, flags) : null
        }, AgentProtocol.Json);
    });

    public IResult Config(HttpContext ctx) => Authorized(ctx, (agent, wants, _) =>
    {
        if (wants.Configuration is not { } config) return Results.NoContent();
        var sent = (JsonObject)config.DeepClone();
        sent["agentId"] = agent.Id.ToString();
        sent["configHash"] = ConfigHash(wants);
        return Results.Text(sent.ToJsonString(), "application/json");
    });

    public IResult Jobs(HttpContext ctx) => Authorized(ctx, (agent, _, _) =>
    {
        var jobs = agent.Queue.ToList();
        agent.Queue.Clear();
        return Results.Json(jobs, AgentProtocol.Json);
    });

    /// <summary>Job results, uploads and event-log results: the body kept as received, one file apiece.</summary>
    public IResult Upload(HttpContext ctx, string kind, byte[] body, bool throttled) => Authorized(ctx, (agent, wants, _) =>
    {
        if (throttled && wants.RetryAfterSeconds > 0)
        {
            ctx.Response.Headers.RetryAfter = wants.RetryAfterSeconds.ToString();
            return Results.StatusCode(429);
        }
        return Results.Json(new { stored = Store(kind, agent.Id, body) });
    });

    public IResult Live(HttpContext ctx, byte[] body) => Authorized(ctx, (agent, _, flags) =>
    {
        Store("live", agent.Id, body);
        var left = agent.LiveOpenedUtc?.AddSeconds(flags.Live!.Seconds) - DateTime.UtcNow;
        return Results.Json(new LiveAck
        {
            ContinueSeconds = left is { } l && l > TimeSpan.Zero ? (int)Math.Ceiling(l.TotalSeconds) : 0,
            IntervalSeconds = flags.Live?.Interval ?? 0,
            EventLog = TakeEventLog(agent, flags)
        }, AgentProtocol.Json);
    });

    public IResult RotateKey(HttpContext ctx) => Authorized(ctx, (agent, _, _) =>
    {
        agent.Key = NewKey();
        agent.Rotations++;
        return Results.Json(new EnrollReply { AgentId = agent.Id, AgentKey = agent.Key }, AgentProtocol.Json);
    });

    public IResult Update(HttpContext ctx, string? version, string? flavor) => Authorized(ctx, (_, wants, _) =>
    {
        // Only the modern agent's package is kept here.
        if (wants.Update is not { } u || flavor is not (null or "modern") || !Offers(u, version)) return Results.NoContent();
        using var package = File.OpenRead(PackageFile(u));
        return Results.Json(new UpdateManifest
        {
            Version = u.Version,
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(package)),
            SizeBytes = package.Length,
            PackagePath = PackagePrefix + Path.GetFileName(u.File),
            Flavor = "modern",
            KeyId = u.KeyId,
            Signature = u.Signature
        }, AgentProtocol.Json);
    });

    public IResult Package(HttpContext ctx, string file) => Authorized(ctx, (_, wants, _) =>
        wants.Update is { } u && Path.GetFileName(u.File) == file && File.Exists(PackageFile(u))
            ? Results.File(PackageFile(u), "application/octet-stream")
            : Results.NotFound());

    // Every call but enrolment: the id and key must match (401), the agent must not be retired
    // (410); then the console.json entries it has not taken yet are queued for it.
    IResult Authorized(HttpContext ctx, Func<AgentRecord, ConsoleFile, AgentFlags, IResult> answer)
    {
        lock (_gate)
        {
            var wants = ReadWants();
            if (!Guid.TryParse(ctx.Request.Headers["X-Agent-Id"], out var id) || !_agents.TryGetValue(id, out var agent)
                || ctx.Request.Headers.Authorization.ToString() != "Bearer " + agent.Key)
                return Results.Text("unknown agent or wrong key", statusCode: 401);
            var own = wants.Agents.FirstOrDefault(e => Guid.TryParse(e.Key, out var g) && g == id);
            var all = wants.Agents.GetValueOrDefault("*") ?? new();
            var mine = own.Value ?? new();
            var flags = new AgentFlags
            {
                Paused = mine.Paused ?? all.Paused,
                Quarantined = mine.Quarantined ?? all.Quarantined,
                Retired = mine.Retired ?? all.Retired,
                Pace = mine.Pace ?? all.Pace,
                Live = mine.Live ?? all.Live,
                EventLogRequest = mine.EventLogRequest ?? all.EventLogRequest,
                RotateKey = mine.RotateKey ?? all.RotateKey
            };
            if (flags.Retired == true) return Results.Text("this agent was retired in the console", statusCode: 410);

            agent.LastSeenUtc = DateTime.UtcNow;
            foreach (var (scope, jobs) in new[] { ("*", all.Jobs), (id.ToString(), mine.Jobs) })
                for (var i = 0; i < (jobs?.Count ?? 0); i++)
                    if (agent.Taken.Add($"job {scope}/{i} {jobs![i]}"))
                        agent.Queue.Add(new AgentJob { JobId = Guid.NewGuid(), JobType = jobs[i] });
            var live = flags.Live is null ? null : JsonSerializer.Serialize(flags.Live);
            if (live != agent.LiveEntry) { agent.LiveEntry = live; agent.LiveOpenedUtc = live is null ? null : DateTime.UtcNow; }

            var result = answer(agent, wants, flags);
            Save();
            return result;
        }
    }

    static EventLogRequest? TakeEventLog(AgentRecord agent, AgentFlags flags) =>
        flags.EventLogRequest is { RequestId: > 0 } r && agent.Taken.Add("eventlog " + r.RequestId) ? r : null;

    static string? ConfigHash(ConsoleFile wants) => wants.Configuration is { } c
        ? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(c.ToJsonString())))
        : null;

    // On offer when the package exists and is newer than the agent's version (as far as both parse).
    bool Offers(UpdateOffer? u, string? current) =>
        u is not null && File.Exists(PackageFile(u))
        && !(Version.TryParse(u.Version, out var offered) && Version.TryParse(current, out var have) && offered <= have);

    string PackageFile(UpdateOffer u) => Path.Combine(_data, Path.GetFileName(u.File));

    static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    // A console.json caught half-written (or broken) leaves the last one read in force.
    ConsoleFile ReadWants()
    {
        var file = Path.Combine(_data, "console.json");
        try { _wants = File.Exists(file) ? JsonSerializer.Deserialize<ConsoleFile>(File.ReadAllText(file), FileJson) ?? new() : new(); }
        catch (Exception e) when (e is JsonException or IOException) { Console.Error.WriteLine($"console.json not read ({e.Message}); keeping the last one."); }
        return _wants;
    }

    string Store(string kind, Guid agent, byte[] body)
    {
        var name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{agent:N}-{++_seq:D6}.json";
        WriteAtomic(Path.Combine(_data, kind, name), body);
        return name;
    }

    void Save() => WriteAtomic(Path.Combine(_data, "agents.json"), JsonSerializer.SerializeToUtf8Bytes(_agents.Values, FileJson));

    // Written beside the target and moved over, so a reader never sees half a file.
    static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path + ".tmp", bytes);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
