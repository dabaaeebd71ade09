using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace FensaTra;

/// <summary>The install itself, shared by the wizard, the silent install and the update.</summary>
internal static class Setup
{
    /// <summary>The per-user folder, so no administrator rights are needed.</summary>
    public static string DefaultDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "GaldeVio Studio");

    /// <summary>The full path to install to. Spaces and surrounding quotes are trimmed and %VARIABLES% expanded.</summary>
    public static string Resolve(string dir)
    {
        var d = Environment.ExpandEnvironmentVariables(dir.Trim().Trim('"').Trim());
        if (d.Length == 0)
        {
            throw new ArgumentException("Choose a folder to install to.");
        }
        return Path.GetFullPath(d);
    }

    /// <summary>Whether GaldeVio Studio runs from that folder. A process that can't be read is skipped.</summary>
    public static bool Running(string dir)
    {
        var exe = Path.Combine(Path.GetFullPath(dir), "BridaVia.exe");
        foreach (var p in Process.GetProcessesByName("BridaVia"))
        {
            using (p)
            {
                try
                {
                    if (string.Equals(p.MainModule!.FileName, exe, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch { }
            }
        }
        return false;
    }

    /// <summary>Copies the program's files into dir, then makes the items asked for. Any failure throws.</summary>
    public static void Install(string dir, bool desktop, bool startMenu, bool uninstall, bool assoc, Action<int, string> progress)
    {
        // The program's files lie in files/ beside the setup.
        var src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "files");
        var all = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
        for (var i = 0; i < all.Length; i++)
        {
            var name = all[i].Substring(src.Length + 1);
            progress(i * 100 / all.Length, "Copying " + name + "...");
            var to = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            // Overwrites, since an update installs over the old files.
            File.Copy(all[i], to, true);
        }
        var exe = Path.Combine(dir, "BridaVia.exe");
        if (desktop)
        {
            Link(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GaldeVio Studio.lnk"), exe, dir);
        }
        if (startMenu)
        {
            Link(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "GaldeVio Studio.lnk"), exe, dir);
        }
        if (uninstall)
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BridaVia");
            k.SetValue("DisplayName", "GaldeVio Studio");
            k.SetValue("DisplayVersion", "5.3");
            k.SetValue("DisplayIcon", exe);
            k.SetValue("InstallLocation", dir);
            k.SetValue("UninstallString", "\"" + exe + "\" /uninstall");
        }
        if (assoc)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.rbs"))
            {
                k.SetValue("", "BridaVia.Project");
            }
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\BridaVia.Project\shell\open\command"))
            {
                k.SetValue("", "\"" + exe + "\" \"%1\"");
            }
        }
        progress(100, "Installed.");
    }

    /// <summary>Writes a shortcut in the Shell Link format, since there is no COM to make one.</summary>
    private static void Link(string lnk, string target, string dir)
    {
        // The folder may be missing (a desktop that was never made). The full path also places a
        // bare name, as Mono's empty Start menu folder gives, in the working folder.
        lnk = Path.GetFullPath(lnk);
        Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
        var path = Encoding.Default.GetBytes(target + "\0");
        using var w = new BinaryWriter(File.Create(lnk));
        // The 76-byte header: its size, the class id, the flags HasLinkInfo, HasWorkingDir and
        // IsUnicode, attributes, times, size and icon left at 0, then SW_SHOWNORMAL and no hot key.
        w.Write(76);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x02 | 0x10 | 0x80);
        w.Write(new byte[36]);
        w.Write(1);
        w.Write(new byte[12]);
        // The LinkInfo: a 28-byte header, a 17-byte VolumeID of a fixed drive with an empty label,
        // the local path and an empty suffix.
        w.Write(28 + 17 + path.Length + 1);
        w.Write(28);
        w.Write(1);
        w.Write(28);
        w.Write(28 + 17);
        w.Write(0);
        w.Write(28 + 17 + path.Length);
        w.Write(17);
        w.Write(3);
        w.Write(0);
        w.Write(16);
        w.Write((byte)0);
        w.Write(path);
        w.Write((byte)0);
        // The working folder as counted UTF-16, then the terminal block.
        w.Write((short)dir.Length);
        w.Write(Encoding.Unicode.GetBytes(dir));
        w.Write(0);
    }
}
