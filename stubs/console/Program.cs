// Stands in for the Syrifen console, the server that commands agents, which cannot be had on this
// machine. It serves the agent protocol (../shared/DESIGN.md) from its own data folder: agents.json
// (what it issued) and console.json (what the operator wants, re-read on every request), and keeps
// each upload as a file under <data>/<kind>/.
// Run: dotnet run --project stubs/console -- --urls http://127.0.0.1:PORT [--data DIR]
using System.Text.Json;
using Syrifen.ConsoleStub;
using Syrifen.Contracts.Agent.V1;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var data = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "syrifen-console"));
var state = new ConsoleState(data);
var app = builder.Build();

// The agent quotes this id in its logs.
app.Use((ctx, next) => { ctx.Response.Headers["X-Request-Id"] = ctx.TraceIdentifier; return next(ctx); });

string[] uploads = ["telemetry", "inventory", "logs", "activity", "incidents", "attribution", "eventlog"];

app.MapPost("/v1/agent/enroll", async Task<IResult> (HttpRequest req) =>
    await Read<EnrollRequest>(req) is { } body ? state.Enroll(body) : Results.BadRequest());
app.MapPost("/v1/agent/heartbeat", async Task<IResult> (HttpContext ctx) =>
    await Read<HeartbeatRequest>(ctx.Request) is { } body ? state.Heartbeat(ctx, body) : Results.BadRequest());
app.MapGet("/v1/agent/config", state.Config);
app.MapGet("/v1/agent/jobs", state.Jobs);
app.MapPost("/v1/agent/jobs/result", async Task<IResult> (HttpContext ctx) => state.Upload(ctx, "jobresults", await Body(ctx.Request), false));
app.MapPost("/v1/agent/live", async Task<IResult> (HttpContext ctx) => state.Live(ctx, await Body(ctx.Request)));
app.MapPost("/v1/agent/rotate-key", state.RotateKey);
app.MapGet("/v1/agent/update", (HttpContext ctx, string? version, string? flavor) => state.Update(ctx, version, flavor));
app.MapGet("/v1/agent/update/package/{file}", (HttpContext ctx, string file) => state.Package(ctx, file));
// An upload body that is not JSON is refused, as an unreadable enrolment or heartbeat is.
app.MapPost("/v1/agent/{kind}", async Task<IResult> (HttpContext ctx, string kind) =>
    !uploads.Contains(kind) ? Results.NotFound()
    : await Body(ctx.Request) is var body && IsJson(body) ? state.Upload(ctx, kind, body, true) : Results.BadRequest("body is not JSON"));

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Syrifen console stand-in listening on {string.Join(" ", app.Urls)} (data {data})"));
app.Run();

static async Task<T?> Read<T>(HttpRequest req)
{
    try { return await JsonSerializer.DeserializeAsync<T>(req.Body, AgentProtocol.Json); }
    catch (JsonException) { return default; }
}

static bool IsJson(byte[] body)
{
    try { JsonDocument.Parse(body).Dispose(); return true; }
    catch (JsonException) { return false; }
}

static async Task<byte[]> Body(HttpRequest req)
{
    using var buffer = new MemoryStream();
    await req.Body.CopyToAsync(buffer);
    return buffer.ToArray();
}
