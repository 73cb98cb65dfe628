namespace ZSoundSetup;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// ZSound's installer and uninstaller, as one Windows program.
//
// Setup.exe installs behind a small wizard (or silently); Uninstall.exe, a copy of this
// same file, removes everything again.
internal static class Program
{
    /// <summary>
    /// Without this, Windows stretches the window on high-DPI screens; SetupForm scales its layout
    /// itself from the real DPI.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    [STAThread]
    private static int Main(string[] args)
    {
        bool silent = false, uninstall = false;
        // Flags may come in any order and case; other arguments are ignored.
        foreach (string a in args)
        {
            if (a.Equals("/silent", StringComparison.OrdinalIgnoreCase)) silent = true;
            if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) uninstall = true;
        }
        // Uninstall.exe is just a copy of this — so the file's own name is the other way in.
        if (Path.GetFileName(Application.ExecutablePath)
                .Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase))
            uninstall = true;

        // These must run before any window is created.
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        if (uninstall)
        {
            // Silent mode skips the prompt. Declining returns 1, the same code as a failure.
            if (!silent && MessageBox.Show(
                    "Remove ZSound from this PC?\n\n" +
                    "Your playback devices go back to exactly how they were. " +
                    "Sound pauses for a second while Windows Audio restarts.",
                    "Uninstall ZSound", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes)
                return 1;
            try
            {
                Installer.Uninstall();
            }
            catch (Exception ex)
            {
                if (!silent)
                    MessageBox.Show("ZSound could not be removed completely:\n\n" + ex.Message,
                                    "Uninstall ZSound", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Exit codes for scripts: 0 removed, 1 declined or failed.
                return 1;
            }
            if (!silent)
                MessageBox.Show("ZSound was removed.", "Uninstall ZSound",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        // A silent install never adds a desktop shortcut and reports failure only through exit
        // code 1.
        if (silent)
        {
            // For IT / scripted installs:  Setup.exe /silent
            try { Installer.Install(false); return 0; }
            catch (Exception) { return 1; }
        }

        // Returns 0 whether the wizard installed or was cancelled.
        Application.Run(new SetupForm());
        return 0;
    }
}
