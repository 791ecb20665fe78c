using System;
using System.IO;
using System.Text;

namespace MelvoTia;

/// <summary>
/// Shortcuts as Internet Shortcut files (.url): plain INI text that Windows opens without COM.
/// They are written in the ANSI code page, which is how Windows reads them.
/// </summary>
internal static class SetupShortcuts
{
    private const string ShortcutFileName = "Zenrivex.url";

    internal static void CreateDesktopShortcut(string exe, string workingDir) =>
        WriteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe, workingDir);

    // SpecialFolder.Programs is this folder on Windows; Mono has no path for it.
    internal static void CreateStartMenuShortcut(string exe, string workingDir) =>
        WriteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs"), exe, workingDir);

    private static void WriteShortcut(string folder, string exe, string workingDir)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllLines(Path.Combine(folder, ShortcutFileName), new[]
        {
            "[InternetShortcut]",
            "URL=" + new Uri(exe).AbsoluteUri,
            "WorkingDirectory=" + workingDir,
            "IconFile=" + exe,
            "IconIndex=0"
        }, Encoding.Default);
    }
}
