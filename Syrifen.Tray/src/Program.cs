using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace Syrifen.Tray;

/// <summary>
/// The per-user tray app. Shows the agent status, offers "Check for updates now",
/// and "Edit module schedule…" opens the schedule editor.
/// </summary>
public sealed class TrayContext : ApplicationContext
{
    private const string StatusFile = @"C:\ProgramData\Syrifen\Agent\status.json";
    private const string TriggerFile = @"C:\ProgramData\Syrifen\Agent\shared\check-update.trigger";
    private const string PolicyFile = @"C:\ProgramData\Syrifen\Agent\shared\tray-policy.json";
    private const string LogsFolder = @"C:\ProgramData\Syrifen\Agent\logs";

    private readonly NotifyIcon _icon;
    private readonly System.Windows.Forms.Timer _poll;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _detailItem;
    private readonly ToolStripMenuItem _checkItem;
    private ScheduleForm? _scheduleForm;

    public TrayContext()
    {
        _statusItem = new ToolStripMenuItem("Status: starting…") { Enabled = false };
        _detailItem = new ToolStripMenuItem(string.Empty) { Enabled = false, Visible = false };

        var menu = new ContextMenuStrip();
        menu.Items.Add(_statusItem);
        menu.Items.Add(_detailItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open log folder", null, (_, _) => OpenLogs());
        menu.Items.Add("Edit module schedule…", null, (_, _) => OpenSchedule());
        _checkItem = new ToolStripMenuItem("Check for updates now", null, (_, _) => TriggerCheck());
        menu.Items.Add(_checkItem);
        // Hidden when the tray policy has switched the manual check off.
        menu.Opening += (_, _) => _checkItem.Visible = UpdateCheckAllowed();
        menu.Items.Add("Exit", null, (_, _) => ExitThread());

        // Use the brand icon, loaded at the small-icon size; fall back to the
        // executable's own icon when it is missing or unreadable.
        Icon trayIcon;
        var icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syrifen.ico");
        if (File.Exists(icoPath))
        {
            try { trayIcon = new Icon(icoPath, SystemInformation.SmallIconSize); }
            catch { trayIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; }
        }
        else
        {
            trayIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }

        _icon = new NotifyIcon
        {
            Icon = trayIcon,
            Text = "Syrifen Agent",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => OpenSchedule();

        // The WinForms timer ticks on the UI thread, so Refresh can update menu items and the icon
        // directly. The interval is 5000 ms, so status is polled every 5 s.
        _poll = new System.Windows.Forms.Timer { Interval = 5000 };
        _poll.Tick += (_, _) => Refresh();
        _poll.Start();
        // Runs once right away so the status shows without waiting for the first 5 s tick.
        Refresh();
    }

    private void Refresh()
    {
        string state = "unknown";
        string? detail = null;
        string? version = null;
        try
        {
            if (File.Exists(StatusFile))
            {
                // A half-written or malformed status file throws here. The catch then shows
                // "unknown" for this tick, and the next tick tries again.
                using var doc = JsonDocument.Parse(File.ReadAllText(StatusFile));
                var root = doc.RootElement;
                // A "state" of JSON null shows "running", and a missing one keeps "unknown". A
                // non-string value throws, so version and detail are not read on that tick.
                if (root.TryGetProperty("state", out var s)) state = s.GetString() ?? "running";
                if (root.TryGetProperty("version", out var v)) version = v.GetString();
                if (root.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String)
                    detail = d.GetString();
            }
        }
        catch { }

        var text = $"Status: {state}";
        if (version is not null) text += $"  (v{version})";
        _statusItem.Text = text;

        // A plain-language reason. Shown as a wrapped, disabled line when there is
        // one, and hidden otherwise.
        if (string.IsNullOrWhiteSpace(detail))
        {
            _detailItem.Visible = false;
        }
        else
        {
            _detailItem.Text = Wrap(detail, width: 70, maxLines: 4);
            _detailItem.ToolTipText = detail;
            _detailItem.Visible = true;
        }

        // NotifyIcon.Text is limited to 63 chars on Windows.
        var tip = $"Syrifen Agent — {state}";
        _icon.Text = tip.Length <= 63 ? tip : tip[..63];
    }

    /// <summary>
    /// Greedy word-wrap into a small, fixed number of lines for the tray menu.
    /// Anything beyond <paramref name="maxLines"/> is truncated with a “…”, so the
    /// menu never grows tall — the full text remains available as the item’s
    /// tooltip. WinForms has no auto-wrap for menu items, hence done in code.
    /// </summary>
    private static string Wrap(string text, int width, int maxLines)
    {
        var words = text.Split(' ');
        var lines = new List<string>();
        var current = string.Empty;
        foreach (var word in words)
        {
            // The current.Length > 0 check makes sure the first word always goes in. A single word
            // longer than width stays whole on its own line.
            if (current.Length > 0 && current.Length + 1 + word.Length > width)
            {
                lines.Add(current);
                current = word;
            }
            else
            {
                current = current.Length == 0 ? word : current + " " + word;
            }
            // Once maxLines lines are stored, the word just put in current is dropped. The check
            // at the end then does not add it.
            if (lines.Count == maxLines) break;   // a full set of lines is enough
        }
        if (lines.Count < maxLines && current.Length > 0) lines.Add(current);

        var wrapped = string.Join(Environment.NewLine, lines);
        // Truncated part-way through? Mark it so the reader knows there is more. The lines are
        // measured with the spaces they replace, as a line break is longer than one.
        return string.Join(" ", lines).Length < text.Length ? wrapped.TrimEnd('.', ',', ';') + " …" : wrapped;
    }

    private static void OpenLogs()
    {
        try
        {
            if (Directory.Exists(LogsFolder))
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{LogsFolder}\"") { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>True unless the tray policy file switches the manual
    /// "Check for updates" off.</summary>
    private static bool UpdateCheckAllowed()
    {
        try
        {
            if (!File.Exists(PolicyFile)) return true;   // absent = allowed (the safe default)
            using var doc = JsonDocument.Parse(File.ReadAllText(PolicyFile));
            // Only a JSON literal false turns the check off. The string "false", 0 or a missing
            // property all leave it allowed.
            return !(doc.RootElement.TryGetProperty("allowTrayUpdateCheck", out var v) && v.ValueKind == JsonValueKind.False);
        }
        catch { return true; }   // missing or unreadable -> allowed
    }

    private void TriggerCheck()
    {
        // The policy is read again on click because the item's visibility was set when the menu
        // opened, and the file may have changed since.
        if (!UpdateCheckAllowed()) return;           // disabled by the tray policy
        try
        {
            // Each request overwrites the file with the current UTC time in round-trip ("o")
            // format.
            File.WriteAllText(TriggerFile, DateTime.UtcNow.ToString("o"));
        }
        catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Hiding before Dispose takes the icon out of the notification area at once.
            _icon.Visible = false;
            _icon.Dispose();
            _poll.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Open the schedule editor, reusing the existing instance if it's already
    /// alive.
    /// </summary>
    private void OpenSchedule()
    {
        // A closed modeless form is disposed, so a new one is created instead of showing the dead
        // instance.
        if (_scheduleForm is null || _scheduleForm.IsDisposed)
            _scheduleForm = new ScheduleForm();
        _scheduleForm.Show();
        _scheduleForm.BringToFront();
        _scheduleForm.Activate();
    }
}

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Disposing the context once the loop ends takes the icon out of the notification area
        // while the display connection is still open.
        using var context = new TrayContext();
        Application.Run(context);
    }
}
