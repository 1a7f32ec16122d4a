using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Syrifen.Agent.Core;
using Syrifen.Agent.Runtime;

namespace Syrifen.Agent.Tests;

/// <summary>
/// One run of the agent as the program joins it (AgentComposition's services, AgentHost) against the
/// console stand-in started as a child process on 127.0.0.1, over a clean real data folder.
/// </summary>
public sealed class AgentRun : IAsyncDisposable
{
    public const string Token = "T-test-1";
    /// <summary>The console's module list: beats every 30 s, the shortest the agent allows.</summary>
    public static readonly object[] Modules = [new { moduleKey = "HeartbeatModule", isEnabled = true, intervalSeconds = 30 }];
    public string ConsoleData { get; } = Directory.CreateTempSubdirectory("syrifen-console-").FullName;
    public string ServerUrl { get; private set; } = "";
    readonly Process _console;
    IHost? _host;

    AgentRun(object consoleJson)
    {
        Clean();
        SetConsole(consoleJson);
        var dll = Directory.GetFiles(Path.Combine(RepoRoot(), "stubs", "console", "bin"), "Syrifen.Console.Stub.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        _console = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", "http://127.0.0.1:0", "--data", ConsoleData },
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        })!;
        _console.ErrorDataReceived += (_, _) => { };
        _console.BeginErrorReadLine();
        while (_console.StandardOutput.ReadLine() is { } line)
        {
            var at = line.IndexOf("listening on ", StringComparison.Ordinal);
            if (at < 0) continue;
            ServerUrl = line[(at + 13)..].Split(' ')[0] + "/";
            break;
        }
        if (ServerUrl.Length == 0) throw new InvalidOperationException("console stand-in did not start");
        _ = _console.StandardOutput.ReadToEndAsync();
    }

    /// <summary>Starts the console with the given console.json; with install, leaves settings.json and token.dat as --install does.</summary>
    public static AgentRun Start(object consoleJson, bool install = true)
    {
        var run = new AgentRun(consoleJson);
        if (install) run.Install(Token);
        return run;
    }

    public void Install(string token)
    {
        AgentPaths.EnsureCreated();
        AgentPaths.WriteAtomic(AgentPaths.SettingsFile, JsonSerializer.SerializeToUtf8Bytes(new { ServerUrl }));
        AgentPaths.WriteAtomic(AgentPaths.TokenFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.LocalMachine));
    }

    public void SetConsole(object json) =>
        File.WriteAllText(Path.Combine(ConsoleData, "console.json"), json as string ?? JsonSerializer.Serialize(json));

    /// <summary>Starts the agent; a first run finds config.json as an earlier pull left it, so beats come 30 s apart from the first on.</summary>
    public async Task StartAgentAsync()
    {
        AgentPaths.EnsureCreated();
        if (!File.Exists(AgentPaths.ConfigFile))
            AgentPaths.WriteAtomic(AgentPaths.ConfigFile, JsonSerializer.SerializeToUtf8Bytes(new { configHash = "seed", modules = Modules }));
        _host = BuildHost();
        await _host.StartAsync();
    }

    /// <summary>The host as Program builds it.</summary>
    public static IHost BuildHost()
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
        AgentComposition.Configure(builder.Services, builder.Logging);
        return builder.Build();
    }

    public async Task StopAgentAsync()
    {
        if (_host is null) return;
        await _host.StopAsync();
        _host.Dispose();
        _host = null;
    }

    public T Service<T>() where T : notnull => _host!.Services.GetRequiredService<T>();

    /// <summary>Polls until the condition holds; false when it still does not after the given seconds.</summary>
    public static async Task<bool> WaitAsync(Func<bool> condition, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            try { if (condition()) return true; } catch (IOException) { } catch (JsonException) { }
            await Task.Delay(250);
        }
        return condition();
    }

    /// <summary>Bodies the console stored for one kind (telemetry, inventory, logs, incidents, jobresults, live, eventlog ...).</summary>
    public string[] Stored(string kind)
    {
        var dir = Path.Combine(ConsoleData, kind);
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json").Order().Select(File.ReadAllText).ToArray() : [];
    }

    public static string? State() => Status()?["state"]?.GetValue<string>();

    public static JsonNode? Status() => File.Exists(AgentPaths.StatusFile) ? JsonNode.Parse(File.ReadAllText(AgentPaths.StatusFile)) : null;

    public static string AgentLog() => string.Join("\n", Directory.Exists(AgentPaths.Logs)
        ? Directory.GetFiles(AgentPaths.Logs, "agent-*.log").Select(f => { using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); return new StreamReader(s).ReadToEnd(); })
        : []);

    public static void Clean()
    {
        if (Directory.Exists(AgentPaths.Root)) Directory.Delete(AgentPaths.Root, true);
    }

    static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Syrifen.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAgentAsync();
        try { _console.Kill(true); _console.WaitForExit(); } catch { }
        Directory.Delete(ConsoleData, true);
        Clean();
    }
}
