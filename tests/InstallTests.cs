// ZSound's --admin verbs and Setup, as processes on the stand-ins.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ZSound.Tests;

public class InstallTests : Harness
{
    private const string Render = @"Software\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Render";
    private const string Fx = "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},5";
    private static string LastError => Path.Combine(EngineLink.Folder, "last-error.txt");

    private static Dictionary<string, object> Devices()
    {
        using RegistryKey r = Registry.LocalMachine.OpenSubKey(Render);
        return r.GetSubKeyNames().ToDictionary(id => id, id => Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + Render + "\\" + id + @"\FxProperties", Fx, null));
    }

    [Fact]
    public void UninstallGivesEveryDeviceBackExactlyWhatItHad()
    {
        Registry.LocalMachine.CreateSubKey(Render + @"\{0.0.0.00000000}.{no-effects}\FxProperties").Dispose();
        try
        {
            Dictionary<string, object> before = Devices();
            string dll = Path.Combine(Temp, "ZSoundAPO.dll");
            File.WriteAllText(dll, "engine");
            // Twice, as an upgrade does; Mono then refuses EngineLink.Create its ACLs. In this
            // process, since Mono's registry reads each key once per process.
            Assert.Equal(1, Admin.Run(new[] { "install", dll }));
            Assert.Equal(1, Admin.Run(new[] { "install", dll }));
            Assert.Single(Devices().Values.Distinct());
            Assert.NotEqual(before.Values.First(), Devices().Values.First());
            Assert.Equal(0, Admin.Run(new[] { "uninstall" }));
            Assert.Equal(before, Devices());
            Assert.Null(before[@"{0.0.0.00000000}.{no-effects}"]);
            Assert.False(File.Exists(LastError));
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(Render + @"\{0.0.0.00000000}.{no-effects}");
        }
    }

    [Fact]
    public void AFailedInstallLeavesItsReason()
    {
        Assert.Equal(1, Run(ZSoundExe, "--admin install \"/nowhere/ZSoundAPO.dll\""));
        Assert.Contains("/nowhere/ZSoundAPO.dll", File.ReadAllText(LastError));
        Assert.Equal(1, Run(ZSoundExe, "--admin repair"));
        Assert.StartsWith("Usage", File.ReadAllText(LastError));
    }

    [Fact]
    public void WizardInstallWritesTheFilesThenShowsWhyItStopped()
    {
        string was = Directory.GetCurrentDirectory();
        // Mono's ProgramFiles is "", so the install folder is ZSound/ under the working folder.
        Directory.SetCurrentDirectory(Temp);
        try
        {
            using var form = new ZSoundSetup.SetupForm();
            form.Show();
            Answer(DialogResult.OK);
            ((Button)form.AcceptButton).PerformClick();
            Assert.True(File.Exists("ZSound/ZSound.exe") && File.Exists("ZSound/ZSoundAPO.dll"));
            Assert.Contains(form.Controls.OfType<Label>(), l => l.Text.StartsWith("Setup didn't finish"));
        }
        finally
        {
            Directory.SetCurrentDirectory(was);
        }
    }

    [Fact]
    public void SilentInstallThenSilentUninstallRemovesTheFolder()
    {
        // The files land, then Mono has no COM for the Start menu shortcut.
        Assert.Equal(1, Run(SetupExe, "/silent", Temp));
        string dir = Path.Combine(Temp, "ZSound");
        Assert.True(File.Exists(Path.Combine(dir, "Uninstall.exe")));
        // Windows has no exec bit; Mono starts a program by a relative path only with one.
        Run("chmod", "+x ZSound/ZSound.exe", Temp);
        Assert.Equal(0, Run(SetupExe, "/uninstall /silent", Temp));
        Assert.False(File.Exists(Path.Combine(dir, "ZSound.exe")));
        Assert.True(Until(() => !Directory.Exists(dir), 8000));
    }
}
