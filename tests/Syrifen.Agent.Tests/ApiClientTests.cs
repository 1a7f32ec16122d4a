using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Syrifen.Agent.Core;
using Syrifen.Agent.Net;
using Syrifen.Contracts.Agent.V1;
using Xunit;

namespace Syrifen.Agent.Tests;

public class ApiClientTests
{
    /// <summary>
    /// A null logger keeps the client's log output out of the test run.
    /// </summary>
    static ApiClient NewClient() => new(NullLogger<ApiClient>.Instance);

    [Fact]
    public async Task Answers_map_to_outcomes_with_status_retry_after_and_request_id()
    {
        // Created before the client so settings.json already names this listener when NewClient
        // runs.
        using var console = new TestConsole();
        var api = NewClient();
        var id = Guid.NewGuid();
        // The identity set here is checked below as the X-Agent-Id header and a Bearer
        // Authorization header.
        api.SetIdentity(new Identity { AgentId = id, Key = "key-123" });

        // Answer is replaced before each call; the listener loop runs whatever it holds when the
        // request arrives.
        console.Answer = c => TestConsole.Send(c, 200, "{\"jobsPending\":true,\"ingestPaceSeconds\":30}", "req-7");
        var beat = await api.HeartbeatAsync(new HeartbeatRequest(), default);
        Assert.Equal((ApiOutcome.Ok, 200, "req-7"), (beat.Outcome, beat.Status, beat.RequestId));
        // The camelCase JSON fields jobsPending and ingestPaceSeconds land in JobsPending and
        // IngestPaceSeconds.
        Assert.Equal((true, 30), (beat.Value!.JobsPending, beat.Value.IngestPaceSeconds));
        Assert.Equal("/v1/agent/heartbeat", console.LastUrl!.AbsolutePath);
        Assert.Equal(id.ToString(), console.LastHeaders!["X-Agent-Id"]);
        Assert.Equal("Bearer key-123", console.LastHeaders["Authorization"]);

        console.Answer = c => TestConsole.Send(c, 204);
        var update = await api.GetUpdateAsync("1.4.0", default);
        Assert.Equal((ApiOutcome.NoContent, 204, true), (update.Outcome, update.Status, update.IsOk));
        Assert.Null(update.Value);
        // The client adds flavor=modern to the query beside the version it was given.
        Assert.Equal("/v1/agent/update?version=1.4.0&flavor=modern", console.LastUrl!.PathAndQuery);

        // 400, 413 and 422 all count as BadRequest, 401 and 403 as Unauthorized, 503 as Throttled
        // but 500 as Failed; the response body becomes Error.
        foreach (var (status, outcome) in new[] {
            (400, ApiOutcome.BadRequest), (413, ApiOutcome.BadRequest), (422, ApiOutcome.BadRequest),
            (401, ApiOutcome.Unauthorized), (403, ApiOutcome.Unauthorized), (404, ApiOutcome.NotFound),
            (410, ApiOutcome.Gone), (503, ApiOutcome.Throttled), (500, ApiOutcome.Failed) })
        {
            // Each iteration captures its own status, so every answer matches its expected pair.
            console.Answer = c => TestConsole.Send(c, status, "why " + status);
            var r = await api.PostRawAsync("v1/agent/telemetry", "{}"u8.ToArray(), default);
            Assert.Equal((outcome, status, "why " + status), (r.Outcome, r.Status, r.Error));
        }

        // Retry-After is read as seconds: 120 becomes a two-minute TimeSpan, and 429 maps to
        // Throttled.
        console.Answer = c => { c.Response.Headers["Retry-After"] = "120"; TestConsole.Send(c, 429); };
        var slow = await api.PostRawAsync("v1/agent/telemetry", "{}"u8.ToArray(), default);
        Assert.Equal((ApiOutcome.Throttled, TimeSpan.FromSeconds(120)), (slow.Outcome, slow.RetryAfter));
    }

    [Fact]
    public async Task A_stopped_console_gives_Failed_status_0_and_no_server_url_gives_NotConfigured()
    {
        // Kept only for its Dispose, which restores the original settings after they are repointed
        // below.
        using var console = new TestConsole();
        // Nothing listens on the port FreePort returns, so the client's connect fails.
        TestConsole.PointSettingsAt($"http://127.0.0.1:{TestConsole.FreePort()}/");
        var api = NewClient();
        var r = await api.EnrollAsync(new EnrollRequest { EnrollmentToken = "t" }, default);
        // A transport failure is Failed with status 0 and a non-empty Error rather than an
        // exception.
        Assert.Equal((ApiOutcome.Failed, 0), (r.Outcome, r.Status));
        Assert.False(string.IsNullOrEmpty(r.Error));
        // Only the caller's own token ends a call with an exception.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.HeartbeatAsync(new HeartbeatRequest(), new CancellationToken(true)));

        // Deleting settings and calling Reload leaves the client with no BaseUrl.
        TestConsole.PointSettingsAt(null);
        api.Reload();
        Assert.Null(api.BaseUrl);
        var none = await api.HeartbeatAsync(new HeartbeatRequest(), default);
        Assert.Equal((ApiOutcome.NotConfigured, 0), (none.Outcome, none.Status));
        // LastUrl still null shows that no request reached the listener.
        Assert.Null(console.LastUrl);
    }

    [Fact]
    public async Task Download_keeps_the_file_only_when_size_and_hash_match()
    {
        using var console = new TestConsole();
        // 200,000 random bytes, so the package differs on every run.
        var package = RandomNumberGenerator.GetBytes(200_000);
        // Lower-case hex, 64 characters, the form DownloadAsync compares against.
        var sha = Convert.ToHexStringLower(SHA256.HashData(package));
        console.Answer = c => TestConsole.Send(c, 200, package);
        var api = NewClient();
        var dest = Path.Combine(Path.GetTempPath(), "syrifen-dl-" + Guid.NewGuid().ToString("N") + ".part");
        const string path = "v1/agent/update/package/1.5.0.zip";
        try
        {
            // Success returns Ok with a null detail and leaves the file at dest.
            Assert.Equal((ApiOutcome.Ok, null), await api.DownloadAsync(path, dest, package.Length, sha, default));
            Assert.Equal(package, File.ReadAllBytes(dest));

            // Same bytes with a hash that does not match: the call fails, the detail names
            // SHA-256, and the file at dest is removed.
            var (outcome, detail) = await api.DownloadAsync(path, dest, package.Length, new string('0', 64), default);
            Assert.Equal(ApiOutcome.Failed, outcome);
            Assert.Contains("SHA-256", detail);
            Assert.False(File.Exists(dest));

            (outcome, _) = await api.DownloadAsync(path, dest, package.Length - 1, sha, default);
            // An expected size one byte short also fails and leaves no file.
            Assert.Equal(ApiOutcome.Failed, outcome);
            Assert.False(File.Exists(dest));
        }
        finally { File.Delete(dest); }
    }
}

/// <summary>
/// A small HTTP server on 127.0.0.1 that answers every request with <see cref="Answer"/>; while it
/// lives, the real settings.json points at it (restored on Dispose).
/// </summary>
internal sealed class TestConsole : IDisposable
{
    /// <summary>
    /// Listens until Dispose stops it; every request goes to Answer.
    /// </summary>
    readonly HttpListener _listener = new();
    /// <summary>
    /// Captured at field initialization, before the constructor repoints the file; null means no
    /// settings existed, so Dispose deletes rather than restores.
    /// </summary>
    readonly byte[]? _savedSettings = File.Exists(AgentPaths.SettingsFile) ? File.ReadAllBytes(AgentPaths.SettingsFile) : null;
    /// <summary>
    /// True when the data folder did not exist yet, which tells Dispose to clean it up.
    /// </summary>
    readonly bool _madeRoot = !Directory.Exists(AgentPaths.Root);

    /// <summary>
    /// Default answer: status 200 with an empty body.
    /// </summary>
    public Action<HttpListenerContext> Answer = c => Send(c, 200);
    /// <summary>
    /// Written on the listener's background task and read by the test thread, hence volatile.
    /// </summary>
    public volatile Uri? LastUrl;
    public System.Collections.Specialized.NameValueCollection? LastHeaders;

    public TestConsole()
    {
        var url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(url);
        _listener.Start();
        // Background loop, one request at a time; it ends when GetContextAsync throws after the
        // listener stops.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await _listener.GetContextAsync(); } catch { return; }
                // Recorded before Answer runs, so tests see them even when Answer throws.
                LastHeaders = c.Request.Headers; LastUrl = c.Request.Url;
                // Exceptions from Answer are dropped and the response is still closed, so the
                // client gets whatever status was already set.
                try { Answer(c); } catch { }
                try { c.Response.Close(); } catch { }
            }
        });
        // Settings are repointed only after the listener is running.
        PointSettingsAt(url);
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose; the probe stops at once so the port is free to bind
        // again.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static void PointSettingsAt(string? url)
    {
        // Null deletes the file, so the client finds no server address.
        if (url is null) { File.Delete(AgentPaths.SettingsFile); return; }
        Directory.CreateDirectory(AgentPaths.Root);
        // Writes {"ServerUrl": url}; the anonymous type's property name is kept as written.
        File.WriteAllText(AgentPaths.SettingsFile, JsonSerializer.Serialize(new { ServerUrl = url }));
    }

    public static void Send(HttpListenerContext c, int status, string body, string? requestId = null) =>
        Send(c, status, Encoding.UTF8.GetBytes(body), requestId);

    public static void Send(HttpListenerContext c, int status, byte[]? body = null, string? requestId = null)
    {
        c.Response.StatusCode = status;
        // X-Request-Id is sent only when a request id is given.
        if (requestId is not null) c.Response.Headers["X-Request-Id"] = requestId;
        // Written before the loop closes the response; a null body sends none.
        if (body is not null) c.Response.OutputStream.Write(body);
    }

    public void Dispose()
    {
        // Stopping first makes the pending GetContextAsync throw, which ends the loop.
        _listener.Stop();
        _listener.Close();
        // The folder is recreated in case it vanished, so the saved bytes can be written back.
        if (_savedSettings is not null) { Directory.CreateDirectory(AgentPaths.Root); File.WriteAllBytes(AgentPaths.SettingsFile, _savedSettings); }
        else File.Delete(AgentPaths.SettingsFile);
        // The data folder goes again when this made it.
        if (_madeRoot) AgentRun.Clean();
    }
}
