/*
 * Installs a program for the current user in one of three modes chosen in Main: an interactive
 * window, a silent install, or an update window. Every mode first normalises the folder with
 * Setup.Resolve and stops if Setup.Running reports the program running from it. It then calls
 * Setup.Install with four flags and a progress callback taking a percentage and a text. The flag
 * positions are the ones UpdateForm fills from the desktop shortcut, the menu shortcut, the
 * uninstall key and the .rbs association. Both windows run Install on a worker thread and hand
 * every control change back to the UI thread with BeginInvoke.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace FensaTra;

/// <summary>The small install window.</summary>
internal sealed class Wizard : Form
{
    /// <summary>
    /// Start overwrites this with the resolved folder, and Finish later reads it to find the
    /// program to launch.
    /// </summary>
    private readonly TextBox _dir = new();
    private readonly CheckBox _desk = new() { Text = "Shortcut on the desktop", Checked = true, AutoSize = true };
    private readonly CheckBox _assoc = new() { Text = "Open .rbs designs with GaldeVio Studio", Checked = true, AutoSize = true };
    /// <summary>
    /// This shares its location with _assoc and only becomes visible after a successful install,
    /// when _desk and _assoc are hidden.
    /// </summary>
    private readonly CheckBox _launch = new() { Text = "Start GaldeVio Studio now", Checked = true, AutoSize = true, Visible = false };
    private readonly ProgressBar _bar = new() { Visible = false };
    private readonly Label _status = new() { AutoSize = false };
    private readonly Button _go = new() { Text = "Install" };
    private readonly Button _cancel = new() { Text = "Cancel" };
    /// <summary>
    /// Set only on the UI thread after Install succeeds; from then on the same button runs Finish,
    /// and the window may be closed.
    /// </summary>
    private bool _done;

    /// <summary>Builds the install window.</summary>
    public Wizard()
    {
        Text = "GaldeVio Studio 5.3 Setup";
        ClientSize = new Size(640, 400);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.FromArgb(244, 240, 232);
        try
        {
            // If the icon cannot be read, the form keeps its default icon.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch { }

        // The 200 px banner fills the left edge; the other controls start at x = 224, leaving a 24
        // px gap.
        var banner = new Panel { Bounds = new Rectangle(0, 0, 200, 400), BackColor = Color.FromArgb(22, 24, 28) };
        banner.Paint += PaintBanner;
        Controls.Add(banner);

        const int x = 224;
        const int w = 392;
        Controls.Add(new Label
        {
            Text = "Install GaldeVio Studio",
            Font = new Font("Segoe UI Light", 19f),
            Bounds = new Rectangle(x - 3, 22, w, 40),
            ForeColor = Color.FromArgb(34, 37, 42),
        });
        Controls.Add(new Label
        {
            ForeColor = Color.FromArgb(60, 64, 70),
            Bounds = new Rectangle(x, 70, w, 108),
            Text = "Design, camera and laser control in one program.\r\n\r\n" +
                "Every function works for 30 days. After that, enter your key under Help > Activate. " +
                "No administrator rights are needed: the program is installed for you only.",
        });

        Controls.Add(new Label { Text = "Folder", Bounds = new Rectangle(x, 184, 60, 20), ForeColor = Color.FromArgb(60, 64, 70) });
        _dir.Bounds = new Rectangle(x, 206, w - 86, 26);
        _dir.Text = Setup.DefaultDir;
        Controls.Add(_dir);
        // Right-aligned with the text box column: x + w - 80 = 536, so the button ends at 616, the
        // same edge as the labels.
        var browse = new Button { Text = "Change...", Bounds = new Rectangle(x + w - 80, 205, 80, 27) };
        browse.Click += (_, _) =>
        {
            using var d = new FolderBrowserDialog { Description = "The folder GaldeVio Studio is installed in" };
            if (d.ShowDialog(this) == DialogResult.OK)
            {
                // The product folder name is always appended, so choosing C:\Tools gives
                // C:\Tools\GaldeVio Studio.
                _dir.Text = Path.Combine(d.SelectedPath, "GaldeVio Studio");
            }
        };
        Controls.Add(browse);

        _desk.Location = new Point(x, 244);
        _assoc.Location = new Point(x, 268);
        _launch.Location = new Point(x, 268);
        Controls.Add(_desk);
        Controls.Add(_assoc);
        Controls.Add(_launch);

        _bar.Bounds = new Rectangle(x, 304, w, 14);
        _status.Bounds = new Rectangle(x, 322, w, 22);
        _status.ForeColor = Color.FromArgb(110, 114, 122);
        Controls.Add(_bar);
        Controls.Add(_status);

        _go.Bounds = new Rectangle(x + w - 190, 352, 92, 32);
        _cancel.Bounds = new Rectangle(x + w - 92, 352, 92, 32);
        _go.BackColor = Color.FromArgb(255, 106, 43);
        _go.ForeColor = Color.White;
        _go.FlatStyle = FlatStyle.Flat;
        _go.FlatAppearance.BorderSize = 0;
        // One button serves both steps, chosen by _done.
        _go.Click += (_, _) =>
        {
            if (_done)
            {
                Finish();
                return;
            }
            Start(browse);
        };
        _cancel.Click += (_, _) => Close();
        // While the install runs (Cancel disabled, not yet done) the close box is refused too.
        FormClosing += (_, e) => e.Cancel |= !_cancel.Enabled && !_done;
        Controls.Add(_go);
        Controls.Add(_cancel);
        // Enter presses Install, and after success it presses Finish.
        AcceptButton = _go;
    }

    /// <summary>The logo and name on the left, over a faint hex grid.</summary>
    private static void PaintBanner(object? s, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Alpha 14 of 255 keeps the grid barely visible on the dark banner.
        using (var grid = new Pen(Color.FromArgb(14, 233, 228, 218), 1f))
        {
            // 16 columns at 14 px span 224 px and 34 rows at 12.1 px span about 411 px, so the
            // grid overruns the 200 by 400 panel on both axes.
            for (var row = 0; row < 34; row++)
            {
                for (var col = 0; col < 16; col++)
                {
                    // Odd rows shift right by half a column, 7 px, so the rows interleave.
                    var cx = col * 14f + (row % 2) * 7f;
                    var cy = row * 12.1f;
                    var pts = new PointF[6];
                    for (var i = 0; i < 6; i++)
                    {
                        // Six vertices at radius 7, starting at 30 degrees and stepping 60, which
                        // puts a point at the top and bottom of each hexagon.
                        pts[i] = new PointF(cx + 7f * (float)Math.Cos(Math.PI / 3 * i + Math.PI / 6), cy + 7f * (float)Math.Sin(Math.PI / 3 * i + Math.PI / 6));
                    }
                    g.DrawPolygon(grid, pts);
                }
            }
        }
        using var line = new Pen(Color.FromArgb(233, 228, 218), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var accent = new Pen(Color.FromArgb(255, 106, 43), 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var size = 96f;
        var centreX = 52 + size / 2;
        var centreY = 144f;
        g.DrawEllipse(line, 52, centreY - size / 2, size, size);
        // Starts at the top (-90 degrees) and sweeps 250 degrees clockwise, ending at 160 degrees.
        g.DrawArc(accent, 52, centreY - size / 2, size, size, -90, 250);
        // 160 degrees is where the arc ends (-90 + 250), so the dot marks the arc's tip.
        var a = 160.0 / 180.0 * Math.PI;
        // With centre (100, 144) and radius 48 the dot lands near (54.9, 160.4).
        var dotX = centreX + size / 2 * (float)Math.Cos(a);
        var dotY = centreY + size / 2 * (float)Math.Sin(a);
        using (var glow = new SolidBrush(Color.FromArgb(70, 255, 177, 74)))
        {
            // The 18 px glow and the 8 px dot share the same centre.
            g.FillEllipse(glow, dotX - 9f, dotY - 9f, 18f, 18f);
        }
        using (var dot = new SolidBrush(Color.FromArgb(255, 106, 43)))
        {
            g.FillEllipse(dot, dotX - 4f, dotY - 4f, 8f, 8f);
        }
        // A small T above the circle, centred on x = 100; its stem ends at y = 84, above the
        // circle's top at 96.
        g.DrawLine(line, 100f, 60f, 100f, 84f);
        g.DrawLine(line, 88f, 60f, 112f, 60f);
        using var title = new Font("Segoe UI Light", 15f);
        using var small = new Font("Segoe UI", 8f);
        using var ink = new SolidBrush(Color.FromArgb(233, 228, 218));
        using var faint = new SolidBrush(Color.FromArgb(138, 143, 152));
        g.DrawString("GaldeVio Studio", title, ink, 22, 236);
        g.DrawString("version 5.3", small, faint, 25, 268);
    }

    /// <summary>Runs the install off the UI thread and reports a result.</summary>
    private void Start(Button browse)
    {
        string dir;
        try
        {
            // A folder Resolve rejects leaves every control enabled and only shows the reason.
            dir = Setup.Resolve(_dir.Text);
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
            return;
        }
        // Writing the resolved path back means Finish launches from the folder that was actually
        // installed.
        _dir.Text = dir;
        if (Setup.Running(dir))
        {
            MessageBox.Show(this, "GaldeVio Studio is running from that folder. Close it, then press Install again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Everything that could change the folder or options stays disabled while the worker runs.
        // Cancel is disabled too, and FormClosing refuses the close box, so the window cannot close
        // mid-install.
        _go.Enabled = _cancel.Enabled = browse.Enabled = _dir.Enabled = _desk.Enabled = _assoc.Enabled = false;
        _bar.Visible = true;
        // The check boxes are read here on the UI thread, so the worker never touches a control.
        var desk = _desk.Checked;
        var assoc = _assoc.Checked;
        Task.Run(() =>
        {
            try
            {
                // Only a change in percentage posts to the UI; ten reports at 40 produce a single
                // update.
                var last = -1;
                Setup.Install(dir, desk, true, true, assoc, (p, t) =>
                {
                    if (p != last)
                    {
                        last = p;
                        BeginInvoke(new Action(() =>
                        {
                            // The upper bound is clamped because the bar's maximum is 100.
                            _bar.Value = Math.Min(100, p);
                            _status.Text = t;
                        }));
                    }
                });
                // Posted only after Install returns without throwing.
                BeginInvoke(new Action(() =>
                {
                    _done = true;
                    _status.Text = "GaldeVio Studio is installed.";
                    _desk.Visible = _assoc.Visible = false;
                    _launch.Visible = true;
                    _go.Text = "Finish";
                    _go.Enabled = true;
                    _cancel.Visible = false;
                }));
            }
            catch (Exception ex)
            {
                // On failure every control is enabled again, so the user can change the folder or
                // options and retry.
                BeginInvoke(new Action(() =>
                {
                    _status.Text = "Not installed: " + ex.Message;
                    _go.Enabled = _cancel.Enabled = browse.Enabled = _dir.Enabled = _desk.Enabled = _assoc.Enabled = true;
                    _bar.Visible = false;
                }));
            }
        });
    }

    /// <summary>Opens the program and closes the window.</summary>
    private void Finish()
    {
        if (_launch.Checked)
        {
            try
            {
                // A failed launch is ignored; the window closes whether or not the program
                // started.
                Process.Start(new ProcessStartInfo(Path.Combine(_dir.Text.Trim(), "BridaVia.exe")) { UseShellExecute = true, WorkingDirectory = _dir.Text.Trim() });
            }
            catch { }
        }
        Close();
    }
}

/// <summary>Shown while the program closes, replaces it and opens again.</summary>
internal sealed class UpdateForm : Form
{
    private readonly string _dir;
    /// <summary>
    /// A process id to wait on; zero or less skips that wait.
    /// </summary>
    private readonly int _wait;
    /// <summary>
    /// Both flags can only turn off what Run would otherwise restore; they never add a shortcut or
    /// a registry entry.
    /// </summary>
    private readonly bool _shortcuts;
    private readonly bool _registry;
    private readonly ProgressBar _bar = new() { Minimum = 0, Maximum = 100 };
    private readonly Label _status = new() { AutoSize = false, Text = "Waiting for GaldeVio Studio to close..." };

    /// <summary>The exit code: 0 updated, 1 waiting, 2 could not be updated.</summary>
    public int Result = 1;

    /// <summary>Builds the small update window.</summary>
    public UpdateForm(string dir, int wait, bool shortcuts = true, bool registry = true)
    {
        _dir = dir;
        _wait = wait;
        _shortcuts = shortcuts;
        _registry = registry;
        Text = "Updating GaldeVio Studio";
        ClientSize = new Size(460, 120);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        Controls.Add(new Label { Text = "Updating GaldeVio Studio", Font = new Font("Segoe UI Light", 15f), Bounds = new Rectangle(18, 12, 420, 32) });
        _bar.Bounds = new Rectangle(20, 52, 420, 18);
        _status.Bounds = new Rectangle(18, 78, 424, 34);
        Controls.Add(_bar);
        Controls.Add(_status);
        // Run starts only after the window is shown, so its handle exists before Say or Run calls
        // BeginInvoke.
        Shown += (_, _) => Task.Run(Run);
        // The close box is refused until Run has set the result, so the update is never cut short.
        FormClosing += (_, e) => e.Cancel |= Result == 1;
    }

    /// <summary>Writes a line and moves the bar.</summary>
    private void Say(int pct, string text)
    {
        // Called from the worker, both directly and as Install's progress callback; the value is
        // clamped to 0 to 100.
        BeginInvoke(new Action(() =>
        {
            _bar.Value = Math.Max(0, Math.Min(100, pct));
            _status.Text = text;
        }));
    }

    /// <summary>Waits for the program, installs into the same folder and starts it.</summary>
    private void Run()
    {
        try
        {
            var dir = Setup.Resolve(_dir);
            // The program that asked for the update usually closes itself. If it
            // is still there, it is waited for here.
            if (_wait > 0)
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, which
                    // here means it has already exited. The wait lasts at most 120000 ms (two
                    // minutes), then the polling loop below takes over.
                    using var p = Process.GetProcessById(_wait);
                    p.WaitForExit(120000);
                }
                catch (ArgumentException) { }
            }
            var t0 = DateTime.Now;
            // Polls every 500 ms and gives up after 60 seconds, about 120 checks.
            while (Setup.Running(dir))
            {
                if ((DateTime.Now - t0).TotalSeconds > 60)
                {
                    throw new InvalidOperationException("GaldeVio Studio is still open. Close it and run the update again.");
                }
                Say(0, "Waiting for GaldeVio Studio to close...");
                Thread.Sleep(500);
            }
            // Whatever there is now is updated. A shortcut that was never made
            // is not made now.
            var menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "GaldeVio Studio.lnk");
            var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GaldeVio Studio.lnk");
            var assoc = false;
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\.rbs");
                // Counts as ours only when the default value is exactly "BridaVia.Project", so an
                // .rbs association owned by another program is left alone.
                assoc = k?.GetValue("") as string == "BridaVia.Project";
            }
            catch { }
            // An uninstall key under this name decides whether the listing is rewritten.
            var listed = false;
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BridaVia");
                listed = k != null;
            }
            catch { }
            // Each flag needs both its switch and an existing item; with /noshortcuts, for
            // example, neither shortcut is touched even if present.
            Setup.Install(dir, _shortcuts && File.Exists(desktop), _shortcuts && File.Exists(menu), _registry && listed, _registry && assoc, Say);
            Say(100, "Done. Opening the new version...");
            try
            {
                Process.Start(new ProcessStartInfo(Path.Combine(dir, "BridaVia.exe")) { UseShellExecute = true, WorkingDirectory = dir });
            }
            catch { }
            // Result is set before Close is posted, so FormClosing lets the window close; the
            // short sleep leaves the final message on screen.
            Result = 0;
            Thread.Sleep(900);
            BeginInvoke(new Action(Close));
        }
        catch (Exception ex)
        {
            try
            {
                // The full exception goes to a file in the temp folder; a failure to write it is
                // ignored.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "BridaVia-Setup-error.txt"), ex.ToString());
            }
            catch { }
            BeginInvoke(new Action(() =>
            {
                MessageBox.Show(this, "The update was not installed: " + ex.Message + "\n\nYou can also download the installer from installer-files.example.", "Updating GaldeVio Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Result changes to 2 only after the message box is dismissed, and before Close,
                // which the closing check would otherwise refuse.
                Result = 2;
                Close();
            }));
        }
    }
}

/// <summary>Entry point: the wizard, or a silent install with /silent.</summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Without /dir= every mode uses the default folder.
        var dir = Setup.DefaultDir;
        var silent = false;
        var shortcuts = true;
        var registry = true;
        var update = false;
        var wait = 0;
        foreach (var a in args)
        {
            // Switches are matched in lower case, but values are cut from the original argument so
            // their case is kept; the prefixes are 6 and 5 characters long. Unknown arguments are
            // ignored.
            var l = a.ToLowerInvariant();
            if (l == "/silent")
            {
                silent = true;
                continue;
            }
            if (l == "/update")
            {
                update = true;
                continue;
            }
            if (l.StartsWith("/wait="))
            {
                // An unparsable number leaves wait at 0, so no process is waited on.
                int.TryParse(a.Substring(6), out wait);
                continue;
            }
            if (l == "/noshortcuts")
            {
                shortcuts = false;
                continue;
            }
            if (l == "/noregistry")
            {
                registry = false;
                continue;
            }
            if (l.StartsWith("/dir="))
            {
                // Surrounding quotes are stripped, so /dir="C:\X" gives C:\X.
                dir = a.Substring(5).Trim('"');
                continue;
            }
        }
        // /update takes precedence over /silent when both are given.
        if (update)
        {
            ApplicationConfiguration.Initialize();
            var f = new UpdateForm(dir, wait, shortcuts, registry);
            Application.Run(f);
            return f.Result;
        }
        if (silent)
        {
            try
            {
                dir = Setup.Resolve(dir);
                if (Setup.Running(dir))
                {
                    // Exit code 3 means the program was running from that folder and nothing was
                    // installed.
                    return 3;
                }
                // One switch drives both shortcut flags and the other drives both registry flags;
                // progress is discarded.
                Setup.Install(dir, shortcuts, shortcuts, registry, registry, (_, _) => { });
                return 0;
            }
            catch (Exception ex)
            {
                // A failing background installer has no window to speak in, so
                // the reason is written where an update can be traced later.
                try
                {
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "BridaVia-Setup-error.txt"), ex.ToString());
                }
                catch { }
                return 2;
            }
        }
        ApplicationConfiguration.Initialize();
        // The interactive window always exits with 0, whatever the install's outcome.
        Application.Run(new Wizard());
        return 0;
    }
}
