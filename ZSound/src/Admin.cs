/*
 * The elevated part Setup runs: "install <dll>" puts ZSound's engine on every playback device,
 * keeping what each had, and "uninstall" puts every device back exactly as it was. Both restart
 * Windows Audio. 0 on success; on failure 1, with the reason in last-error.txt for Setup to show.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ZSound
{
    internal static class Admin
    {
        private const string Devices = @"Software\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Render";
        private const string FxValue = "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},5";
        private const string EngineClsid = "{5A534E44-0001-4C75-6D65-6E6669656C64}";
        private const string ClsidKey = @"Software\Classes\CLSID\" + EngineClsid;
        // One subkey per device; its Fx value is what the device had, and no value means it had none.
        private const string KeptKey = @"Software\ZSound\Kept";

        public static int Run(string[] args)
        {
            // The log goes to the same ProgramData folder that holds the shared engine file.
            string log = Path.Combine(EngineLink.Folder, "last-error.txt");
            try
            {
                // Any other argument shape throws, so its usage text becomes the log and the exit
                // code is 1.
                if (args.Length == 2 && args[0] == "install") Install(args[1]);
                else if (args.Length == 1 && args[0] == "uninstall") Uninstall();
                else throw new ArgumentException("Usage: ZSound.exe --admin install \"<dll>\" | --admin uninstall");
                // A log left by an earlier failed run is removed, so a log that is present always
                // describes the latest run.
                if (File.Exists(log)) File.Delete(log);
                return 0;
            }
            catch (Exception ex)
            {
                try
                {
                    // The folder may not exist yet if the failure came before EngineLink.Create. A
                    // log that still cannot be written is dropped, and 1 is returned anyway.
                    Directory.CreateDirectory(EngineLink.Folder);
                    File.WriteAllText(log, ex.Message);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return 1;
            }
        }

        private static void Install(string dll)
        {
            // This check runs before any registry change, so a missing DLL leaves every device
            // untouched.
            if (!File.Exists(dll)) throw new FileNotFoundException("The sound engine was not found: " + dll);
            // When the Render key is absent, no device is changed, yet the COM registration and
            // the restart still go ahead. CreateSubKey makes FxProperties for any device that
            // lacks it.
            using (RegistryKey devices = Registry.LocalMachine.OpenSubKey(Devices))
            using (RegistryKey kept = Registry.LocalMachine.CreateSubKey(KeptKey))
                foreach (string id in devices == null ? new string[0] : devices.GetSubKeyNames())
                    using (RegistryKey fx = Registry.LocalMachine.CreateSubKey(Devices + "\\" + id + "\\FxProperties"))
                    {
                        // A second install keeps what the first kept, not ZSound's own value.
                        if (Array.IndexOf(kept.GetSubKeyNames(), id) < 0)
                            using (RegistryKey k = kept.CreateSubKey(id))
                            {
                                object was = fx.GetValue(FxValue);
                                // The original registry kind is stored with the value so that
                                // uninstall writes it back identically. A device that had no value
                                // gets an empty subkey, which means none.
                                if (was != null) k.SetValue("Fx", was, fx.GetValueKind(FxValue));
                            }
                        // Every device present is pointed at the engine, including devices that
                        // were already pointed at it.
                        fx.SetValue(FxValue, EngineClsid);
                    }
            using (RegistryKey server = Registry.LocalMachine.CreateSubKey(ClsidKey + "\\InprocServer32"))
            {
                // The path is made absolute, so a relative argument is resolved against the
                // current directory at install time.
                server.SetValue("", Path.GetFullPath(dll));
                server.SetValue("ThreadingModel", "Both");
            }
            // Create writes these built-in defaults only when the shared file is new, so a
            // reinstall keeps the current sound.
            var first = new Sound();
            Preset.BuiltIns[0].ApplyTo(first);
            EngineLink.Create(first);
            // The restart comes last, so the service starts with the registry entries and the
            // shared file already in place.
            RestartAudio();
        }

        private static void Uninstall()
        {
            // Only devices recorded under Kept are touched; any other device is left as it is.
            using (RegistryKey kept = Registry.LocalMachine.OpenSubKey(KeptKey))
                foreach (string id in kept == null ? new string[0] : kept.GetSubKeyNames())
                    using (RegistryKey k = kept.OpenSubKey(id))
                    using (RegistryKey fx = Registry.LocalMachine.CreateSubKey(Devices + "\\" + id + "\\FxProperties"))
                    {
                        object was = k.GetValue("Fx");
                        // The value goes back with its original kind. DeleteValue with false does
                        // not throw when the value is already gone.
                        if (was != null) fx.SetValue(FxValue, was, k.GetValueKind("Fx"));
                        else fx.DeleteValue(FxValue, false);
                    }
            // Passing false lets a missing key pass quietly, so uninstalling twice does not fail.
            Registry.LocalMachine.DeleteSubKeyTree(ClsidKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(KeptKey, false);
            RestartAudio();
        }

        // Windows Audio loads the engine only when it starts.
        private static void RestartAudio()
        {
            // The stop's exit code is ignored, since the service may already be stopped. "/y"
            // confirms stopping the services that depend on it.
            Net("stop Audiosrv /y");
            int code = Net("start Audiosrv");
            if (code != 0) throw new InvalidOperationException("Windows Audio did not start again (code " + code + ").");
        }

        private static int Net(string args)
        {
            var psi = new ProcessStartInfo("net.exe", args) { UseShellExecute = false, CreateNoWindow = true };
            using (Process process = Process.Start(psi))
            {
                // The wait is two minutes. A timeout returns 2, which RestartAudio treats as a
                // failure. A Win32Exception from Kill is ignored, and 2 is still returned.
                if (!process.WaitForExit(120000))
                {
                    try { process.Kill(); } catch (System.ComponentModel.Win32Exception) { }
                    return 2;
                }
                return process.ExitCode;
            }
        }
    }
}
