using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Syrifen.Agent.Runtime;

namespace Syrifen.Agent.Core;

/// <summary>
/// The command-line jobs: installs, removes, starts and watches the Windows service. Every service
/// operation goes through sc.exe, so a failing step returns sc.exe's own code and message.
/// </summary>
public static class AgentInstaller
{
    const string ServiceName = "SyrifenAgent";
    const string DisplayName = "Syrifen Agent";
    // STATE values printed by "sc.exe query".
    const int Stopped = 1, StartPending = 2, Running = 4;
    const int RequestTimeout = 1053, NotInstalled = 1060, NotStarted = 1062;

    public static bool Has(string[] args, string flag) =>
        args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));

    public static int Install(string[] args)
    {
        var server = Value(args, "--server");
        var token = Value(args, "--token");
        // Checked before anything is written, so a refused install leaves the machine as it was.
        var problem = server is null ? "--server <url> is missing."
            : !Uri.TryCreate(server, UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https")
                ? $"--server must be an absolute http(s) URL, not '{server}'."
            : token is null ? "--token <enrolment token> is missing."
            : null;
        if (problem is not null) { Console.Error.WriteLine(problem); Usage(); return 2; }

        AgentPaths.EnsureCreated();
        AgentPaths.WriteAtomic(AgentPaths.SettingsFile,
            JsonSerializer.SerializeToUtf8Bytes(new { ServerUrl = server }, new JsonSerializerOptions { WriteIndented = true }));
        // Written now, so the token is newer than an identity left by an earlier install and the agent
        // registers as a new machine (AgentHost.ReenrolAfterReinstallAsync).
        AgentPaths.WriteAtomic(AgentPaths.TokenFile,
            ProtectedData.Protect(Encoding.UTF8.GetBytes(token!), null, DataProtectionScope.LocalMachine));

        // An existing service is stopped and pointed at this binary.
        var bin = $"\"{Environment.ProcessPath}\"";
        int code;
        if (State() is null) code = Step("create", "binPath=", bin, "start=", "auto", "DisplayName=", DisplayName);
        else if ((code = StopAndWait()) == 0) code = Step("config", "binPath=", bin, "start=", "auto", "DisplayName=", DisplayName);
        if (code == 0) code = Step("description", Description(server));
        // Restart a minute after each failure; the count of failures is reset after a day.
        if (code == 0) code = Step("failure", "reset=", "86400", "actions=", "restart/60000/restart/60000/restart/60000");
        if (code == 0) code = Step("start");
        if (code == 0) Console.WriteLine($"{DisplayName} {AgentInfo.Version} is installed as the {ServiceName} service and starting; it enrols with {server}.");
        return code;
    }

    public static int Uninstall(string[] args)
    {
        AgentPaths.EnsureCreated();
        // Written first: the stopping service finds it and reports AgentUninstalled, not AgentStopped.
        File.WriteAllText(Lifecycle.UninstallMarker, DateTime.UtcNow.ToString("o"));
        var code = StopAndWait();
        if (code == 0) code = Step("delete");
        if (code != 0)
        {
            // Nothing was removed: a later ordinary stop must not be reported as an uninstall.
            try { File.Delete(Lifecycle.UninstallMarker); } catch { }
            return code;
        }
        Console.WriteLine($"The {ServiceName} service is removed. {AgentPaths.Root} stays, so a reinstall is recognised.");
        return 0;
    }

    public static int StartService()
    {
        var code = Step("start");
        if (code == 0) Console.WriteLine($"The {ServiceName} service is starting.");
        return code;
    }

    /// <summary>
    /// Starts the service when it is installed and stopped. An update (a marker younger than 30
    /// minutes, as Lifecycle reads it) or an uninstall under way stops the service on purpose, so
    /// it is left alone then.
    /// </summary>
    public static int Watchdog()
    {
        if (File.Exists(Lifecycle.UpdatingMarker)
            && DateTime.UtcNow - File.GetLastWriteTimeUtc(Lifecycle.UpdatingMarker) < TimeSpan.FromMinutes(30))
        {
            Console.WriteLine("An update is under way; the service is left alone.");
            return 1;
        }
        if (File.Exists(Lifecycle.UninstallMarker))
        {
            Console.WriteLine("An uninstall is under way; the service is left alone.");
            return 1;
        }
        var state = State();
        if (state is null) { Console.Error.WriteLine($"The {ServiceName} service is not installed."); return NotInstalled; }
        if (state is Running or StartPending) return 0;
        return StartService();
    }

    public static int LaunchedWithoutArguments()
    {
        Console.WriteLine($"{DisplayName} {AgentInfo.Version} runs as the Windows service {ServiceName}.");
        Usage();
        return 1;
    }

    /// <summary>Best effort: the service runs the same without a current description.</summary>
    public static void RefreshDescription()
    {
        try
        {
            string? server = null;
            if (File.Exists(AgentPaths.SettingsFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllBytes(AgentPaths.SettingsFile));
                if (doc.RootElement.TryGetProperty("ServerUrl", out var s)) server = s.GetString();
            }
            Sc("description", Description(server));
        }
        catch { }
    }

    static string Description(string? server) =>
        $"Syrifen monitoring agent {AgentInfo.Version}; console: {(string.IsNullOrEmpty(server) ? "not configured" : server)}.";

    static void Usage() => Console.WriteLine(
        "Usage: Syrifen.Agent <switch>\n" +
        "  --install --server <url> --token <token>  install and start the service (or repoint it at this binary)\n" +
        "  --uninstall                               stop and remove the service; the data folder stays\n" +
        "  --start                                   start the service\n" +
        "  --watchdog                                start the service when it is installed and stopped\n" +
        "  --console                                 run the agent in this console");

    // The value after a switch, or null when it is missing.
    static string? Value(string[] args, string flag)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        if (i < 0 || i + 1 >= args.Length || args[i + 1].StartsWith("--")) return null;
        var v = args[i + 1].Trim();
        return v.Length == 0 ? null : v;
    }

    // Stops the service and waits until sc.exe reports it stopped. A service that was not running
    // counts as stopped.
    static int StopAndWait()
    {
        var (code, output) = Sc("stop");
        if (code != 0 && code != NotStarted) { Console.Error.WriteLine(output); return code; }
        for (var until = DateTime.UtcNow.AddMinutes(1); DateTime.UtcNow < until; Thread.Sleep(500))
            if (State() == Stopped) return 0;
        Console.Error.WriteLine($"The {ServiceName} service did not stop within a minute.");
        return RequestTimeout;
    }

    // The STATE number "sc.exe query" prints, or null when the service is not installed.
    static int? State()
    {
        var m = Regex.Match(Sc("query").Output, @"STATE\s+:\s+(\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }

    // One sc.exe step; its output is shown when it fails.
    static int Step(string command, params string[] rest)
    {
        var (code, output) = Sc(command, rest);
        if (code != 0) Console.Error.WriteLine(output);
        return code;
    }

    // Runs "sc.exe <command> SyrifenAgent <rest>". The code is the one in sc.exe's "FAILED <code>:"
    // line when there is one, since that holds it whole, else the exit code.
    static (int Code, string Output) Sc(string command, params string[] rest)
    {
        var psi = new ProcessStartInfo("sc.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.ArgumentList.Add(command);
        psi.ArgumentList.Add(ServiceName);
        foreach (var a in rest) psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi)!;
            var err = p.StandardError.ReadToEndAsync();
            var output = (p.StandardOutput.ReadToEnd() + err.Result).Trim();
            p.WaitForExit();
            var failed = Regex.Match(output, @"FAILED (\d+)");
            return (failed.Success ? int.Parse(failed.Groups[1].Value) : p.ExitCode, output);
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return (e.NativeErrorCode == 0 ? 1 : e.NativeErrorCode, "sc.exe could not be run: " + e.Message);
        }
    }
}
