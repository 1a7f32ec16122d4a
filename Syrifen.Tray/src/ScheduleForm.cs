using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace Syrifen.Tray;

/// <summary>
/// The schedule editor. Lists the modules the tray policy shows, each with its interval in
/// seconds; where the console allows a local value it can be changed within the console's
/// bounds and saved for the agent, which reads it within 30 s.
/// </summary>
public sealed class ScheduleForm : Form
{
    private const string PolicyFile = @"C:\ProgramData\Syrifen\Agent\shared\tray-policy.json";
    private const string ScheduleFile = @"C:\ProgramData\Syrifen\Agent\shared\schedule.json";

    /// <summary>The boxes of the modules that allow a local value, by module key.</summary>
    internal readonly Dictionary<string, NumericUpDown> Editable = new();
    private readonly Label _note;

    public ScheduleForm()
    {
        Text = "Syrifen Agent — module schedule";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        StartPosition = FormStartPosition.CenterScreen;

        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(10) };
        var table = new TableLayoutPanel { ColumnCount = 3, AutoSize = true };
        var saved = ReadSaved();
        foreach (var m in ReadPolicy())
        {
            // The same bounds ConfigStore.Get puts on a local value; a module without the
            // console's leave shows the console's interval as it is.
            var lo = m.Allow ? Math.Max(10, m.Min) : m.Current;
            var hi = m.Allow ? Math.Max(lo, m.Max) : m.Current;
            var start = m.Allow && saved.TryGetValue(m.Key, out var s) ? s : m.Current;
            var box = new NumericUpDown
            {
                Minimum = lo,
                Maximum = hi,
                Value = Math.Min(Math.Max(start, lo), hi),
                Enabled = m.Allow,
                Width = 100,
            };
            if (m.Allow) Editable[m.Key] = box;
            table.Controls.Add(new Label { Text = m.Key, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(box);
            table.Controls.Add(new Label { Text = m.Allow ? $"{lo}–{hi} s" : "set by the console", AutoSize = true, Anchor = AnchorStyles.Left });
        }

        _note = new Label { AutoSize = true, MaximumSize = new Size(360, 0), Padding = new Padding(0, 6, 0, 6) };
        if (table.Controls.Count == 0)
            _note.Text = "No module schedule can be changed here.";
        else
        {
            layout.Controls.Add(table);
            _note.Text = Editable.Count == 0 ? "The console does not allow changing these intervals here." : "Intervals in seconds.";
        }
        layout.Controls.Add(_note);

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right };
        var cancel = new Button { Text = "Cancel" };
        cancel.Click += (_, _) => Close();
        buttons.Controls.Add(cancel);
        CancelButton = cancel;
        // Nothing to save unless some module allows a local value.
        if (Editable.Count > 0)
        {
            var save = new Button { Text = "Save" };
            save.Click += (_, _) => Save();
            buttons.Controls.Add(save);
            AcceptButton = save;
        }
        layout.Controls.Add(buttons);
        Controls.Add(layout);
    }

    /// <summary>The modules the tray may show, as ConfigStore writes them; none when the file
    /// is missing or unreadable.</summary>
    private static List<(string Key, bool Allow, int Min, int Max, int Current)> ReadPolicy()
    {
        var list = new List<(string Key, bool Allow, int Min, int Max, int Current)>();
        try
        {
            if (!File.Exists(PolicyFile)) return list;
            using var doc = JsonDocument.Parse(File.ReadAllText(PolicyFile));
            foreach (var p in doc.RootElement.GetProperty("modules").EnumerateObject())
            {
                var v = p.Value;
                if (!v.GetProperty("trayVisible").GetBoolean()) continue;
                list.Add((p.Name, v.GetProperty("allow").GetBoolean(), v.GetProperty("min").GetInt32(),
                    v.GetProperty("max").GetInt32(), v.GetProperty("current").GetInt32()));
            }
            return list;
        }
        catch { return new(); }   // half a list would mislead: show none
    }

    /// <summary>The intervals saved earlier, as ConfigStore.LocalOverrides reads them.</summary>
    private static Dictionary<string, int> ReadSaved()
    {
        var saved = new Dictionary<string, int>();
        try
        {
            if (!File.Exists(ScheduleFile)) return saved;
            using var doc = JsonDocument.Parse(File.ReadAllText(ScheduleFile));
            if (doc.RootElement.TryGetProperty("Modules", out var mods) && mods.ValueKind == JsonValueKind.Object)
                foreach (var p in mods.EnumerateObject())
                    if (p.Value.TryGetInt32(out var v)) saved[p.Name] = v;
        }
        catch { }
        return saved;
    }

    private void Save()
    {
        var modules = new Dictionary<string, int>();
        foreach (var e in Editable) modules[e.Key] = (int)e.Value.Value;
        try
        {
            File.WriteAllText(ScheduleFile, JsonSerializer.Serialize(new { Modules = modules }));
            Close();
        }
        catch (Exception ex) { _note.Text = "Not saved: " + ex.Message; }
    }
}
