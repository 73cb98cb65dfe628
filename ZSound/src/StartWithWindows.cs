/*
 * Turns sign-in start on or off for the current user by adding or removing one value under the Run
 * key, and reports whether that value exists.
 */
using Microsoft.Win32;

namespace ZSound
{
    // "Start when I sign in" for the current user, via HKCU's Run key.
    // The value carries --tray, so a login start brings up the tray with the window
    // still hidden.
    internal static class StartWithWindows
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "ZSound";

        public static bool Enabled
        {
            get
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    // Only checks that the value exists, not which path it holds.
                    return k != null && k.GetValue(ValueName) != null;
                }
            }
        }

        public static void Set(bool on)
        {
            // CreateSubKey opens the key and creates it if it is absent.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The path is quoted so a path with spaces stays one argument; deleting with false
                // does nothing when the value is already gone.
                if (on)
                    k.SetValue(ValueName,
                        "\"" + System.Windows.Forms.Application.ExecutablePath + "\" --tray");
                else
                    k.DeleteValue(ValueName, false);
            }
        }
    }
}
