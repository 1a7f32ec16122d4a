/*
 * Drives TrayContext and its ScheduleForm through WinForms, creating the files the tray reads or
 * writes in a fresh temporary working folder for each test. The constructor switches to that
 * folder; Dispose closes every open form, restores the old working folder and deletes the temp
 * one. The context menu is reached through the private _icon field. The tests check the status
 * lines built from status.json, the update-check trigger guarded by tray-policy.json, the schedule
 * editor that bounds allowed modules and writes schedule.json, and the log folder handed to an
 * explorer stub found on PATH.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Syrifen.Tray.Tests;

/// <summary>
/// The tray through its own classes. Mono reads the tray's C:\ProgramData\... constants as file
/// names in the working folder, so each test runs in a fresh temp folder holding those names.
/// </summary>
public sealed class TrayTests : IDisposable
{
    /// <summary>
    /// Prefix of every name the tests write. Names such as shared\tray-policy.json are written
    /// without creating any folder first.
    /// </summary>
    private const string Agent = @"C:\ProgramData\Syrifen\Agent\";
    private readonly string _oldCwd = Environment.CurrentDirectory;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "tray-tests-" + Guid.NewGuid().ToString("N"));

    public TrayTests()
    {
        Directory.CreateDirectory(_dir);
        Environment.CurrentDirectory = _dir;
    }

    public void Dispose()
    {
        // Forms the tray opened, such as a schedule editor a failing test left open, are disposed
        // before the folder is removed.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        Environment.CurrentDirectory = _oldCwd;
        Directory.Delete(_dir, recursive: true);
    }

    private static ContextMenuStrip Menu(TrayContext tray) =>
        ((NotifyIcon)typeof(TrayContext).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)).ContextMenuStrip;

    private static ToolStripItem Item(TrayContext tray, string text) =>
        Menu(tray).Items.Cast<ToolStripItem>().Single(i => i.Text == text);

    /// <summary>Opens and closes the menu, as a right-click does, so its Opening handler runs.</summary>
    private static void OpenMenu(TrayContext tray)
    {
        Menu(tray).Show(0, 0);
        Menu(tray).Close();
    }

    private static ScheduleForm OpenSchedule(TrayContext tray)
    {
        Item(tray, "Edit module schedule…").PerformClick();
        return Application.OpenForms.OfType<ScheduleForm>().Single();
    }

    private static Button? FindButton(Control c, string text) =>
        c as Button is { } b && b.Text == text ? b
            : c.Controls.Cast<Control>().Select(x => FindButton(x, text)).FirstOrDefault(x => x is not null);

    [Fact]
    public void Status_line_and_wrapped_detail_come_from_the_agents_status_file()
    {
        // Each sentence is 46 characters, and eight joined by spaces make 375. Four 70-character
        // lines cannot hold that, so the detail must be cut.
        var detail = string.Join(" ", Enumerable.Repeat("The console paused collection on this machine.", 8));
        // As StatusFile writes it (camelCase, indented).
        File.WriteAllText(Agent + "status.json",
            "{\n  \"state\": \"paused\",\n  \"detail\": \"" + detail + "\",\n  \"version\": \"1.4.0\",\n  \"pendingBatches\": 0\n}");
        using var tray = new TrayContext();

        var items = Menu(tray).Items;
        // Two spaces separate the state from the version.
        Assert.Equal("Status: paused  (v1.4.0)", items[0].Text);
        var lines = items[1].Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        Assert.True(items[1].Available);
        Assert.Equal(4, lines.Length);
        // Four lines of at most 70 characters, the last ending in " …" to mark the cut; the
        // tooltip keeps the full text.
        Assert.All(lines, l => Assert.True(l.Length <= 70, l));
        Assert.EndsWith(" …", lines[3]);
        Assert.Equal(detail, items[1].ToolTipText);
    }

    [Fact]
    public void Without_a_readable_status_file_the_state_is_unknown_and_no_detail_shows()
    {
        // Cut off mid-value, so the file cannot be parsed.
        File.WriteAllText(Agent + "status.json", "{\"state\": \"runn");
        using var tray = new TrayContext();

        Assert.Equal("Status: unknown", Menu(tray).Items[0].Text);
        Assert.False(Menu(tray).Items[1].Available);
    }

    [Fact]
    public void Check_for_updates_writes_the_trigger_unless_the_policy_switches_it_off()
    {
        using var tray = new TrayContext();
        var check = Item(tray, "Check for updates now");

        // No policy file: allowed; the trigger holds the request time.
        OpenMenu(tray);
        // The Opening handler sets Available, so the menu is opened before this check.
        Assert.True(check.Available);
        check.PerformClick();
        // The trigger holds the request time in round-trip form, and it must be within a minute of
        // now.
        var stamp = DateTime.Parse(File.ReadAllText(Agent + @"shared\check-update.trigger"), null, System.Globalization.DateTimeStyles.RoundtripKind);
        Assert.InRange(DateTime.UtcNow - stamp, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        // Deleted so the next check can tell whether a click writes it again.
        File.Delete(Agent + @"shared\check-update.trigger");

        // Switched off after the menu opened: the click reads the policy again and writes nothing.
        File.WriteAllText(Agent + @"shared\tray-policy.json", "{\"modules\": {}, \"allowTrayUpdateCheck\": false}");
        // Clicked without reopening the menu: the item is still available, yet no trigger may be
        // written.
        check.PerformClick();
        Assert.False(File.Exists(Agent + @"shared\check-update.trigger"));

        // The next opening hides the item.
        OpenMenu(tray);
        Assert.False(check.Available);
    }

    [Fact]
    public void Schedule_editor_bounds_the_allowed_modules_and_saves_them_for_the_agent()
    {
        File.WriteAllText(Agent + @"shared\tray-policy.json", """
            {"modules": {
              "PingModule":        {"trayVisible": true,  "allow": true,  "min": 30, "max": 600, "current": 120},
              "NetworkModule":     {"trayVisible": true,  "allow": true,  "min": 0,  "max": 0,   "current": 300},
              "DiskModule":        {"trayVisible": true,  "allow": false, "min": 60, "max": 900, "current": 3600},
              "PerformanceModule": {"trayVisible": false, "allow": true,  "min": 10, "max": 600, "current": 60}},
             "allowTrayUpdateCheck": true}
            """);
        // Saved values take the place of the policy's current ones. The DiskModule entry belongs
        // to a module that may not be edited.
        File.WriteAllText(Agent + @"shared\schedule.json", "{\"Modules\": {\"PingModule\": 45, \"DiskModule\": 100}}");
        using var tray = new TrayContext();
        var form = OpenSchedule(tray);

        // Shown: the tray-visible modules; editable: the allowed ones, bounded as ConfigStore.Get clamps.
        var shown = form.Controls[0].Controls[0].Controls.OfType<Label>().Select(l => l.Text).ToList();
        Assert.Equal(new[] { "PingModule", "NetworkModule", "DiskModule" }, shown.Where(t => t.EndsWith("Module")));
        // PerformanceModule is hidden because trayVisible is false. DiskModule is shown but not
        // editable because allow is false.
        Assert.Equal(new[] { "PingModule", "NetworkModule" }, form.Editable.Keys);
        var ping = form.Editable["PingModule"];
        // The bounds come from the policy and the value from schedule.json, not the policy's
        // current 120.
        Assert.Equal((30m, 600m, 45m), (ping.Minimum, ping.Maximum, ping.Value));
        var net = form.Editable["NetworkModule"];
        // Zero minimum and maximum in the policy still give 10 for the minimum, the maximum and
        // the value.
        Assert.Equal((10m, 10m, 10m), (net.Minimum, net.Maximum, net.Value));

        ping.Value = 240;
        FindButton(form, "Save")!.PerformClick();

        // Only editable modules are written, so the saved 100 for DiskModule is dropped.
        Assert.Equal("{\"Modules\":{\"PingModule\":240,\"NetworkModule\":10}}", File.ReadAllText(Agent + @"shared\schedule.json"));
        Assert.True(form.IsDisposed);
    }

    /// <summary>
    /// The cases are no policy file, a trayVisible given as a string, and a policy whose only
    /// module is hidden.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{\"modules\": {\"PingModule\": {\"trayVisible\": \"yes\"}}}")]
    [InlineData("{\"modules\": {\"PingModule\": {\"trayVisible\": false, \"allow\": true, \"min\": 0, \"max\": 0, \"current\": 60}}}")]
    public void Schedule_editor_offers_nothing_to_save_without_a_usable_policy(string? policy)
    {
        if (policy is not null) File.WriteAllText(Agent + @"shared\tray-policy.json", policy);
        using var tray = new TrayContext();
        var form = OpenSchedule(tray);

        Assert.Null(FindButton(form, "Save"));
        // Instead of fields, the form shows a single message label.
        Assert.Contains(form.Controls[0].Controls.OfType<Label>(), l => l.Text == "No module schedule can be changed here.");
        FindButton(form, "Cancel")!.PerformClick();
        Assert.True(form.IsDisposed);
        // Cancel writes nothing.
        Assert.False(File.Exists(Agent + @"shared\schedule.json"));
    }

    [Fact]
    public void Open_log_folder_hands_the_logs_folder_to_explorer()
    {
        Directory.CreateDirectory(Agent + "logs");
        var log = Path.Combine(_dir, "explorer.log");
        var path = Environment.GetEnvironmentVariable("PATH");
        // The stub folder goes first on PATH, joined with ':', so an explorer stub there is found
        // before any other. EXPLORER_STUB_LOG names the file the test then reads.
        Environment.SetEnvironmentVariable("PATH", StubsDir() + ":" + path);
        Environment.SetEnvironmentVariable("EXPLORER_STUB_LOG", log);
        try
        {
            using var tray = new TrayContext();
            Item(tray, "Open log folder").PerformClick();
            // Polls for at most about five seconds until the stub has written its log.
            for (var i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
            // Expects the path passed to the stub, followed by the same path resolved inside the
            // temp folder.
            Assert.Equal(Agent + "logs -> " + Path.Combine(_dir, Agent + "logs"), File.ReadAllText(log).Trim());
        }
        finally
        {
            // PATH and the stub variable belong to the whole process, so they are restored even
            // when the test fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("EXPLORER_STUB_LOG", null);
        }
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time; the stubs folder is two
    /// levels above the folder holding it.
    /// </summary>
    private static string StubsDir([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs"));
}
