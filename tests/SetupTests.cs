/*
 * Tests run the built setup under mono as a separate process, with HOME, TMPDIR and the working
 * folder all set to a fresh temporary folder. They then check the copied files, the shortcut bytes
 * and the registry files Mono keeps under that folder. The silent test expects exit code 0 on
 * success, 3 while the program runs from the target folder, and 2 on an empty folder. The wizard
 * and update windows instead run inside the test process through Show and are driven through
 * Invoke. The wizard test changes the process's working folder and current-user registry, and puts
 * both back in its finally block.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace FensaTra.Tests;

/// <summary>The three ways to install, run as a user runs them, and the rules they rest on.</summary>
public class SetupTests
{
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BridaVia-Setup.exe");

    /// <summary>A new folder that stands for HOME, TMPDIR and the working folder.</summary>
    private static string Home()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call makes a folder that no
        // other test shares.
        var d = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Starts the built setup under mono in that home.</summary>
    private static Process Start(string home, params string[] args)
    {
        // Each argument is wrapped in quotes, so a path with a space such as "GaldeVio Studio"
        // arrives as one argument.
        var i = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, WorkingDirectory = home };
        // Mono places the Desktop folder and its file-backed registry under HOME, which keeps
        // every shortcut and key inside the test folder where the asserts look.
        i.EnvironmentVariables["HOME"] = i.EnvironmentVariables["TMPDIR"] = home;
        return Process.Start(i)!;
    }

    private static int Run(string home, params string[] args)
    {
        using var p = Start(home, args);
        // WaitForExit returns false after 60 seconds, which fails the test instead of hanging it.
        Assert.True(p.WaitForExit(60000));
        return p.ExitCode;
    }

    /// <summary>Whether the shortcut holds the program's path.</summary>
    private static bool Points(string lnk, string exe) =>
        File.Exists(lnk) && Encoding.UTF8.GetString(File.ReadAllBytes(lnk)).Contains(exe + "\0");

    /// <summary>Ends every copy of the stand-in that runs from dir.</summary>
    private static void End(string dir)
    {
        foreach (var p in Process.GetProcessesByName("BridaVia"))
        {
            // Reading MainModule can throw for a process that can't be read; such processes are
            // skipped, as Setup.Running does.
            try
            {
                if (p.MainModule!.FileName.StartsWith(dir))
                {
                    p.Kill();
                    // Waiting lets the process end fully before the caller goes on.
                    p.WaitForExit();
                }
            }
            catch { }
        }
    }

    /// <summary>Runs a window on an STA thread of its own, as Main does, until it is shown.</summary>
    private static T Show<T>(Func<T> make, out Thread ui) where T : Form
    {
        T? f = null;
        var shown = new ManualResetEventSlim();
        ui = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            f = make();
            f.Shown += (_, _) => shown.Set();
            // Application.Run blocks until the window closes, so joining this thread tells the
            // test when the window has gone.
            Application.Run(f);
        });
        // Windows Forms needs a single-threaded apartment on the thread that runs its message
        // loop.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Shown fires once the window is displayed, so later Invoke calls find a created handle;
        // the wait also makes the write to f visible here.
        Assert.True(shown.Wait(30000));
        return f!;
    }

    [Fact]
    public void SilentInstallMakesTheItemsAndAnswersWithItsExitCodes()
    {
        var home = Home();
        var dir = Path.Combine(home, "GaldeVio Studio");
        var exe = Path.Combine(dir, "BridaVia.exe");
        // Mono stores each key as a folder holding values.xml, found here by lowercased key names.
        var reg = Path.Combine(home, ".mono", "registry", "CurrentUser", "software");
        // With no opt-out flags, both shortcuts, the uninstall entry and the .rbs association are
        // expected.
        Assert.Equal(0, Run(home, "/silent", "/dir=" + dir));
        Assert.True(File.Exists(exe));
        Assert.True(Points(Path.Combine(home, "Desktop", "GaldeVio Studio.lnk"), exe));
        Assert.True(Points(Path.Combine(home, "GaldeVio Studio.lnk"), exe));
        Assert.Contains(exe, File.ReadAllText(Path.Combine(reg, "microsoft", "windows", "currentversion", "uninstall", "bridavia", "values.xml")));
        Assert.Contains("BridaVia.Project", File.ReadAllText(Path.Combine(reg, "classes", ".rbs", "values.xml")));

        Process.Start(exe)!.Dispose();
        try
        {
            // The pause gives the program time to start, so that the setup can see it running and
            // answer 3.
            Thread.Sleep(300);
            Assert.Equal(3, Run(home, "/silent", "/dir=" + dir));
        }
        finally
        {
            End(dir);
        }

        // An empty folder is expected to fail with code 2 and leave the exception in an error file
        // in home.
        Assert.Equal(2, Run(home, "/silent", "/dir="));
        Assert.Contains("ArgumentException", File.ReadAllText(Path.Combine(home, "BridaVia-Setup-error.txt")));

        var bare = Home();
        // A fresh home shows that the opt-out flags create no Mono registry folder at all, while
        // the files install over the existing copy.
        Assert.Equal(0, Run(bare, "/silent", "/noshortcuts", "/noregistry", "/dir=" + dir));
        Assert.False(File.Exists(Path.Combine(bare, "Desktop", "GaldeVio Studio.lnk")));
        Assert.False(File.Exists(Path.Combine(bare, "GaldeVio Studio.lnk")));
        Assert.False(Directory.Exists(Path.Combine(bare, ".mono", "registry")));
    }

    [Fact]
    public void UpdateWaitsForTheProgramRenewsWhatIsThereAndStartsItAgain()
    {
        var home = Home();
        var dir = Path.Combine(home, "GaldeVio Studio");
        var desk = Path.Combine(home, "Desktop", "GaldeVio Studio.lnk");
        var menu = Path.Combine(home, "GaldeVio Studio.lnk");
        Assert.Equal(0, Run(home, "/silent", "/dir=" + dir));
        // With one shortcut removed and one emptied, the update is expected to rewrite only the
        // shortcut still present.
        File.Delete(desk);
        File.WriteAllText(menu, "");
        try
        {
            using var app = Process.Start(Path.Combine(dir, "BridaVia.exe"))!;
            using var update = Start(home, "/update", "/dir=" + dir, "/wait=" + app.Id);
            // If the update did not wait for the process given by /wait, it would have finished
            // within this second.
            Thread.Sleep(1000);
            // The update waits for the program, which the test now ends as the program ends itself.
            Assert.False(update.HasExited);
            app.Kill();
            Assert.True(update.WaitForExit(60000));
            Assert.Equal(0, update.ExitCode);
            Assert.False(File.Exists(desk));
            Assert.True(Points(menu, Path.Combine(dir, "BridaVia.exe")));
            Assert.True(Setup.Running(dir));

            // The close box is refused while the update waits for the program; it then goes on.
            var f = Show(() => new UpdateForm(dir, 0, false, false), out var ui);
            Assert.True((bool)f.Invoke(new Func<bool>(() =>
            {
                f.Close();
                // Close runs on the window's own thread; a window that is still visible refused to
                // close.
                return f.Visible;
            })));
            End(dir);
            Assert.True(ui.Join(60000));
            Assert.Equal(0, f.Result);
        }
        finally
        {
            End(dir);
        }
    }

    [Fact]
    public void WizardInstallsFromTheWindowAndFinishStartsTheProgram()
    {
        var home = Home();
        var dir = Path.Combine(home, "GaldeVio Studio");
        // The exception message from Resolve is the text the wizard is expected to show in a
        // label.
        var empty = Assert.Throws<ArgumentException>(() => Setup.Resolve(" ")).Message;
        var cwd = Environment.CurrentDirectory;
        // Under Mono the Start menu shortcut lands in the working folder.
        Environment.CurrentDirectory = home;
        var w = Show(() => new Wizard(), out var ui);
        try
        {
            // Controls belong to the UI thread, so every read and click goes through Invoke.
            T On<T>(Func<T> f) => (T)w.Invoke(f);
            var go = On(() => w.Controls.OfType<Button>().Single(b => b.Text == "Install"));
            On(() =>
            {
                w.Controls.OfType<TextBox>().Single().Text = " ";
                go.PerformClick();
                return 0;
            });
            Assert.True(On(() => w.Controls.OfType<Label>().Any(l => l.Text == empty)));
            Assert.False(File.Exists(Path.Combine(home, "GaldeVio Studio.lnk")));

            // The close box, pressed while the install runs, is refused.
            Assert.True(On(() =>
            {
                w.Controls.OfType<TextBox>().Single().Text = dir;
                // Only visible boxes are cleared, so a hidden box keeps its state.
                foreach (var c in w.Controls.OfType<CheckBox>().Where(c => c.Visible))
                {
                    c.Checked = false;
                }
                go.PerformClick();
                w.Close();
                return w.Visible;
            }));
            var t0 = DateTime.Now;
            // The button text changes to Finish when the install is done; polling stops failing
            // after 60 seconds.
            while (On(() => go.Text) != "Finish")
            {
                Assert.True((DateTime.Now - t0).TotalSeconds < 60);
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(Path.Combine(dir, "BridaVia.exe")));
            Assert.True(Points(Path.Combine(home, "GaldeVio Studio.lnk"), Path.Combine(dir, "BridaVia.exe")));
            Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GaldeVio Studio.lnk")));

            // "Start GaldeVio Studio now" stays ticked: Finish starts it and closes the window.
            On(() =>
            {
                go.PerformClick();
                return 0;
            });
            Assert.True(ui.Join(30000));
            Thread.Sleep(300);
            Assert.True(Setup.Running(dir));
        }
        finally
        {
            End(dir);
            Environment.CurrentDirectory = cwd;
            // The wizard writes to the test process's own registry, so the uninstall key is
            // removed whether or not it was made.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BridaVia", false);
        }
    }

    [Fact]
    public void ResolveTrimsExpandsAndRefusesAnEmptyFolder()
    {
        Environment.SetEnvironmentVariable("SETUP_TEST", "x");
        // The variable is expanded, the quotes and spaces are trimmed, and the relative result is
        // made full against the working folder.
        Assert.Equal(Path.GetFullPath(Path.Combine("x", "GaldeVio Studio")), Setup.Resolve("  \"%SETUP_TEST%/GaldeVio Studio\" "));
        // Once the spaces and quotes are trimmed nothing is left, so Resolve throws.
        Assert.Throws<ArgumentException>(() => Setup.Resolve(" \"\" "));
    }
}
