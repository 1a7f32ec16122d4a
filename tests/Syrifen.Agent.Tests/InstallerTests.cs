/*
 * Drives the install, uninstall, watchdog and start switches of Program.Main end to end, using the
 * sc.exe from the stubs folder, which keeps the service record in a per-test folder named by
 * SC_STATE_DIR. The constructor puts that folder first on PATH, saves the agent files the switches
 * write and deletes them, so each test starts empty. Dispose stops and deletes the service and
 * restores the saved files, or wipes the data folder if it did not exist before. The helpers read
 * the record back as JSON and parse the state and the FAILED code from sc output.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Syrifen.Agent.Core;
using Syrifen.Agent.Runtime;
using Xunit;

namespace Syrifen.Agent.Tests;

// The command-line jobs through Program.Main, with stubs/ on PATH so sc.exe is the stand-in, which keeps
// its service record in a temporary folder. The service is a shell script here, except where --install
// points it at the test host itself. Files the jobs write in the real data folder are put back afterwards.
public sealed class InstallerTests : IDisposable
{
    readonly string _sc = Directory.CreateTempSubdirectory("syrifen-sc-").FullName;
    readonly bool _rootExisted = Directory.Exists(AgentPaths.Root);
    /// <summary>
    /// A null value records that the file was absent, so Dispose deletes it instead of writing it
    /// back.
    /// </summary>
    readonly Dictionary<string, byte[]?> _saved = new[]
        { AgentPaths.SettingsFile, AgentPaths.TokenFile, Lifecycle.UninstallMarker, Lifecycle.UpdatingMarker }
        .ToDictionary(f => f, f => File.Exists(f) ? File.ReadAllBytes(f) : null);

    public InstallerTests()
    {
        // Walks up from the test output folder until it reaches a folder that holds stubs/sc.exe.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "sc.exe"))) dir = dir.Parent!;
        var stubs = Path.Combine(dir.FullName, "stubs");
        var path = Environment.GetEnvironmentVariable("PATH")!;
        // The check stops repeated test runs from stacking the same entry on PATH; the colon
        // separator matches the Unix-style PATH that the /bin/sh services need.
        if (!path.StartsWith(stubs + ":")) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        Environment.SetEnvironmentVariable("SC_STATE_DIR", _sc);
        foreach (var (f, bytes) in _saved) if (bytes is not null) File.Delete(f);
        AgentPaths.EnsureCreated();
    }

    public void Dispose()
    {
        // Stop comes before delete so a running script ends first; both calls run even when no
        // service was created, because their output is ignored.
        Sc("stop"); Sc("delete");
        Environment.SetEnvironmentVariable("SC_STATE_DIR", null);
        Directory.Delete(_sc, true);
        // When the data folder was new, the whole folder is removed, so the per-file restore is
        // skipped.
        if (!_rootExisted) { AgentRun.Clean(); return; }
        foreach (var (f, bytes) in _saved)
            if (bytes is null) File.Delete(f); else File.WriteAllBytes(f, bytes);
    }

    [Fact]
    public void Install_StoresServerAndToken_CreatesAndStartsTheService()
    {
        Assert.Equal(0, Program.Main(["--install", "--server", "http://127.0.0.1:5999/", "--token", "tok-123"]));

        Assert.Equal("http://127.0.0.1:5999/", JsonDocument.Parse(File.ReadAllText(AgentPaths.SettingsFile)).RootElement.GetProperty("ServerUrl").GetString());
        Assert.Equal("tok-123", Identity.EnrollmentToken());
        var rec = Record();
        // binPath is the quoted path of the running test host, since --install points the service
        // at the current process's executable.
        Assert.Equal($"\"{Environment.ProcessPath}\"", rec.GetProperty("binPath").GetString());
        Assert.Equal("auto", rec.GetProperty("start").GetString());
        Assert.Equal("Syrifen Agent", rec.GetProperty("displayName").GetString());
        Assert.Contains(AgentInfo.Version, rec.GetProperty("description").GetString());
        // Three restart actions, each after 60000 ms.
        Assert.Equal("restart/60000/restart/60000/restart/60000", rec.GetProperty("failure").GetProperty("actions").GetString());
        // A pid in the record shows that the install also started the service.
        Assert.True(rec.TryGetProperty("pid", out _));
    }

    [Fact]
    public void Install_OverAnInstalledService_StopsItAndPointsItAtThisBinary()
    {
        CreateService("exec sleep 60");
        Sc("start");

        // The service is running when --install arrives, so the install has to stop it before it
        // can rewrite binPath.
        Assert.Equal(0, Program.Main(["--install", "--server", "https://console.example/", "--token", "t"]));

        Assert.Equal($"\"{Environment.ProcessPath}\"", Record().GetProperty("binPath").GetString());
    }

    [Theory]
    [InlineData("--install", "--server", "http://127.0.0.1:5999/")]
    [InlineData("--install", "--server", "console.example", "--token", "t")]
    public void Install_WithoutTokenOrAbsoluteUrl_Returns2AndWritesNothing(params string[] args)
    {
        // A missing --token and a server given without a scheme both fail with exit code 2, before
        // any file or service is written.
        Assert.Equal(2, Program.Main(args));

        Assert.False(File.Exists(AgentPaths.SettingsFile));
        Assert.False(File.Exists(AgentPaths.TokenFile));
        Assert.False(File.Exists(Path.Combine(_sc, "SyrifenAgent.json")));
    }

    [Fact]
    public void Uninstall_WritesTheMarkerBeforeStopping_ThenDeletesTheService()
    {
        var seen = Path.Combine(_sc, "marker-seen");
        // On TERM the script leaves a file only if the uninstall marker already exists; sleep runs
        // in the background so that wait lets the trap fire at once.
        CreateService($"trap 'test -e {Lifecycle.UninstallMarker} && touch {seen}; exit 0' TERM; sleep 60 & wait");
        Sc("start");

        Assert.Equal(0, Program.Main(["--uninstall"]));

        Assert.True(File.Exists(seen));
        // A FAILED code from query shows that the service record is gone after the uninstall.
        Assert.Equal(1060, Code(Sc("query")));
    }

    [Fact]
    public void Watchdog_StartsAStoppedService_UnlessAnUpdateBegunWithin30Minutes()
    {
        CreateService("exec sleep 60");
        // A fresh marker counts as an update begun within 30 minutes, so the watchdog leaves the
        // service stopped and returns non-zero.
        File.WriteAllText(Lifecycle.UpdatingMarker, "");

        Assert.NotEqual(0, Program.Main(["--watchdog"]));
        Assert.Equal("STOPPED", State());

        // Backdating the marker by 31 minutes puts it past the 30-minute limit, so the watchdog
        // starts the service.
        File.SetLastWriteTimeUtc(Lifecycle.UpdatingMarker, DateTime.UtcNow.AddMinutes(-31));
        Assert.Equal(0, Program.Main(["--watchdog"]));
        Assert.Equal("RUNNING", State());
    }

    [Fact]
    public void Start_StartsTheService()
    {
        CreateService("exec sleep 60");

        Assert.Equal(0, Program.Main(["--start"]));

        Assert.Equal("RUNNING", State());
    }

    [Fact]
    public void LaunchWithoutSwitches_PrintsUsageAndReturns1()
    {
        var was = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // Console output is restored in finally, so a failing assert cannot leave later tests
        // writing into this StringWriter.
        try { Assert.Equal(1, Program.Main([])); }
        finally { Console.SetOut(was); }

        Assert.Contains("--install --server <url> --token <token>", output.ToString());
        Assert.Contains("--console", output.ToString());
    }

    // A service whose binary is a shell running the given script (sc.exe start appends --console).
    void CreateService(string script) =>
        Assert.Equal(0, Code(Sc("create", "binPath=", $"/bin/sh -c \"{script}\" sh", "start=", "auto")));

    /// <summary>
    /// Parses the JSON record that sc.exe keeps for the service in the temporary folder.
    /// </summary>
    JsonElement Record() => JsonDocument.Parse(File.ReadAllText(Path.Combine(_sc, "SyrifenAgent.json"))).RootElement;

    /// <summary>
    /// Takes the word after the numeric state in sc query output, such as RUNNING or STOPPED; the
    /// result is empty when no STATE line matches.
    /// </summary>
    string State() => Regex.Match(Sc("query"), @"STATE\s+:\s+\d+\s+(\w+)").Groups[1].Value;

    /// <summary>
    /// Returns the number after FAILED, or 0 when the output has none, which the tests read as
    /// success.
    /// </summary>
    static int Code(string output) => Regex.Match(output, @"FAILED (\d+)") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0;

    /// <summary>
    /// Every call names the SyrifenAgent service right after the command, followed by any extra
    /// arguments; only stdout is read, and the call waits for sc.exe to exit.
    /// </summary>
    static string Sc(string command, params string[] rest)
    {
        var psi = new ProcessStartInfo("sc.exe") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(command);
        psi.ArgumentList.Add("SyrifenAgent");
        foreach (var a in rest) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
