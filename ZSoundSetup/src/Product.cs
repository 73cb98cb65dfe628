namespace ZSoundSetup;

using System;
using System.IO;

// What ZSound Setup installs, and where. Shared by Setup.exe and Uninstall.exe so the
// two agree on every path — the uninstaller is a copy of Setup.exe that knows how to
// take itself apart.
internal static class Product
{
    /// <summary>
    /// Every path below is built from this name, so Setup and Uninstall must agree on it.
    /// </summary>
    public const string Name = "ZSound";
    public const string Version = "1.0.0";
    public const string Publisher = "Lumenfield Software";
    public const string Website = "https://lumenfield.example/zsound";

    /// <summary>
    /// Install writes this key under HKLM and Uninstall deletes the whole tree, so both use this
    /// one path.
    /// </summary>
    public const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZSound";

    // Per-machine, because the audio engine ZSound registers is per-machine. A per-user
    // install would either show one user changes made for another, or vanish the moment
    // someone else signed in.
    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Name);

    public static string AppExe => Path.Combine(InstallDir, "ZSound.exe");
    public static string EngineDll => Path.Combine(InstallDir, "ZSoundAPO.dll");
    /// <summary>
    /// Program.Main switches to uninstall when the running file is named Uninstall.exe, so this
    /// name must match that check.
    /// </summary>
    public static string UninstallExe => Path.Combine(InstallDir, "Uninstall.exe");
    /// <summary>
    /// Both shortcut folders are all-users folders, to match the per-machine install.
    /// </summary>
    public static string StartMenuLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "ZSound.lnk");
    public static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "ZSound.lnk");

    // ProgramData, so every account on the PC keeps its saved tuning.
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Name);
}
