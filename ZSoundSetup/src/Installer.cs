namespace ZSoundSetup;

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Microsoft.Win32;

// The whole job: this executable carries ZSound.exe and ZSoundAPO.dll inside it, writes
// them to Program Files, points ZSound at the DLL ("ZSound.exe --admin install"), and
// adds the Start menu shortcut and the Apps & Features entry.
internal static class Installer
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string from, string to, int flags);
    /// <summary>
    /// With a null destination, MoveFileEx and this flag delete the file at the next restart.
    /// </summary>
    private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

    // --- Install -----------------------------------------------------------------

    public static void Install(bool desktop)
    {
        // Stopping ZSound first frees ZSound.exe so Extract can delete and replace it.
        StopRunning();

        Directory.CreateDirectory(Product.InstallDir);
        Extract("ZSound.exe", Product.AppExe);
        Extract("ZSoundAPO.dll", Product.EngineDll);
        // The uninstaller is just this program under another name.
        string self = Path.GetFullPath(Application.ExecutablePath);
        // When this already runs as the installed Uninstall.exe, there is nothing to copy; the
        // comparison ignores case as Windows paths do.
        if (!string.Equals(self, Path.GetFullPath(Product.UninstallExe), StringComparison.OrdinalIgnoreCase))
            File.Copy(self, Product.UninstallExe, true);

        Shortcut(Product.StartMenuLink);
        // An unchecked box also removes a desktop shortcut left by an earlier install.
        if (desktop) Shortcut(Product.DesktopLink);
        else DeleteFile(Product.DesktopLink);

        // Register the engine. ZSound does the actual work and tells us why when it can't.
        int code = RunApp("--admin install \"" + Product.EngineDll + "\"");
        // Any non-zero code fails, including 2 from a RunApp timeout. The Apps & Features entry
        // below is written only after the engine registered.
        if (code != 0)
            throw new InvalidOperationException(ReadError() ??
                "ZSound's engine setup failed (code " + code + ").");

        using RegistryKey key = Registry.LocalMachine.CreateSubKey(Product.UninstallKey)!;
        key.SetValue("DisplayName", Product.Name);
        key.SetValue("DisplayVersion", Product.Version);
        key.SetValue("Publisher", Product.Publisher);
        key.SetValue("DisplayIcon", Product.AppExe);
        key.SetValue("InstallLocation", Product.InstallDir);
        // Quoted because the Program Files path contains spaces.
        key.SetValue("UninstallString", "\"" + Product.UninstallExe + "\" /uninstall");
        key.SetValue("QuietUninstallString",
                     "\"" + Product.UninstallExe + "\" /uninstall /silent");
        key.SetValue("URLInfoAbout", Product.Website);
        key.SetValue("HelpLink", "mailto:info@lumenfield.example");
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        // These hide the Modify and Repair buttons in Apps & Features.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

        // EstimatedSize is in kilobytes and the division truncates, e.g. 3,146,000 bytes gives
        // 3072.
        long bytes = new FileInfo(Product.AppExe).Length + new FileInfo(Product.EngineDll).Length +
                     new FileInfo(Product.UninstallExe).Length;
        key.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
    }

    // One executable holds the app and the engine; Setup writes them out. Each file is
    // written under a temporary name first and then moved into place, so a target is
    // never left half-written.
    private static void Extract(string resource, string target)
    {
        // The ".new" file sits beside the target, so the final move is a rename in the same
        // folder. A leftover ".new" is overwritten.
        string fresh = target + ".new";
        using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)!)
        using (FileStream dst = File.Create(fresh))
            src.CopyTo(dst);

        // File.Move throws if the target exists, so the old file must be deleted or moved aside
        // first.
        if (File.Exists(target))
        {
            try { File.Delete(target); }
            catch (IOException) { MoveAside(target); }  // in use
            catch (UnauthorizedAccessException) { MoveAside(target); }
        }
        File.Move(fresh, target);
    }

    // Windows lets you *rename* a running DLL but not overwrite or delete it. Move it out of
    // the way and let Windows clear it at the next restart.
    private static void MoveAside(string path)
    {
        // The Ticks suffix keeps each aside name unique, so repeated upgrades before a restart
        // never collide.
        string away = path + ".old-" + DateTime.Now.Ticks;
        File.Move(path, away);
        // The return value is not checked; the renamed file is already out of the way either way.
        MoveFileEx(away, null, MOVEFILE_DELAY_UNTIL_REBOOT);
    }

    // --- Uninstall ---------------------------------------------------------------

    public static void Uninstall()
    {
        StopRunning();

        // ZSound itself removes the engine, so this runs before its exe is deleted and is skipped
        // if the exe is gone.
        if (File.Exists(Product.AppExe))
        {
            int code = RunApp("--admin uninstall");
            if (code != 0)
                throw new InvalidOperationException(ReadError() ??
                    "Removing ZSound from the playback devices failed (code " + code + ").");
        }

        DeleteFile(Product.StartMenuLink);
        DeleteFile(Product.DesktopLink);
        // false: no exception if the key is already absent.
        Registry.LocalMachine.DeleteSubKeyTree(Product.UninstallKey, false);
        // Only the running user's Run entry is removed.
        using (RegistryKey? run = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", true))
            run?.DeleteValue("ZSound", false);

        DeleteFile(Product.AppExe);
        // The engine may still be loaded by Windows Audio; if so it is moved aside and cleared at
        // restart.
        try { if (File.Exists(Product.EngineDll)) File.Delete(Product.EngineDll); }
        catch (IOException) { MoveAside(Product.EngineDll); }
        catch (UnauthorizedAccessException) { MoveAside(Product.EngineDll); }
        // This removes the saved tuning of every account. Failures here do not stop the uninstall.
        try { if (Directory.Exists(Product.DataDir)) Directory.Delete(Product.DataDir, true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }

        // cmd waits a couple of seconds so we can be out of the folder and hand
        // Windows a directory no file of which is still in use.
        Process.Start(new ProcessStartInfo("cmd.exe",
            "/c ping 127.0.0.1 -n 3 > nul & rd /s /q \"" + Product.InstallDir + "\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    private static int RunApp(string args)
    {
        ProcessStartInfo psi = new(Product.AppExe, args) { UseShellExecute = false, CreateNoWindow = true };
        using Process process = Process.Start(psi)!;
        // 120000 ms is two minutes.
        if (!process.WaitForExit(120000))
        {
            // No point waiting forever for an audio restart — but don't pretend it worked.
            try { process.Kill(); } catch (System.ComponentModel.Win32Exception) { }
            // Any non-zero code makes the callers report failure.
            return 2;
        }
        return process.ExitCode;
    }

    /// <summary>
    /// Returns null when there is no log or it can't be read, so callers fall back to their own
    /// message with the exit code.
    /// </summary>
    private static string? ReadError()
    {
        try
        {
            string log = Path.Combine(Product.DataDir, "last-error.txt");
            return File.Exists(log) ? File.ReadAllText(log) : null;
        }
        catch (IOException) { return null; }
    }

    // --- Small things --------------------------------------------------------------

    public static void Launch()
    {
        // Run it as the signed-in user. Setup is elevated, and ZSound's tray icon has to live
        // in that user's session, not wherever setup happened to run.
        Process.Start("explorer.exe", "\"" + Product.AppExe + "\"");
    }

    // Files that are still in use can't be replaced, so any running ZSound is stopped first.
    private static void StopRunning()
    {
        // Any process named ZSound is killed. Kill failures are ignored, so a file may still be in
        // use afterwards.
        foreach (Process p in Process.GetProcessesByName("ZSound"))
        {
            try
            {
                p.Kill();
                // Waits up to 5 seconds for the process to exit and release its files.
                p.WaitForExit(5000);
            }
            catch (InvalidOperationException) { /* already gone */ }
            catch (System.ComponentModel.Win32Exception) { }
            finally { p.Dispose(); }
        }
    }

    /// <summary>
    /// Best effort: a missing or locked file is ignored.
    /// </summary>
    private static void DeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    // IShellLink without the COM interop library — always there on Windows.
    private static void Shortcut(string path)
    {
        // Late binding through WScript.Shell needs no interop assembly.
        Type shell = Type.GetTypeFromProgID("WScript.Shell")!;
        object wsh = Activator.CreateInstance(shell)!;
        try
        {
            object lnk = shell.InvokeMember("CreateShortcut",
                BindingFlags.InvokeMethod, null, wsh, new object[] { path })!;
            Type t = lnk.GetType();
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { Product.AppExe });
            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { Product.InstallDir });
            t.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { "ZSound by Lumenfield Software" });
            // ",0" selects the first icon inside ZSound.exe.
            t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { Product.AppExe + ",0" });
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
            Marshal.ReleaseComObject(lnk);
        }
        finally { Marshal.ReleaseComObject(wsh); }
    }
}
