using System;
using System.IO;
using Microsoft.Win32;

namespace MelvoTia;

internal static class LauncherInstallDetector
{
    /// <summary>
    /// The SkyZenrivex.exe of an earlier install, or null. It is looked for in the install root
    /// behind the GameRoot value that the setup writes (GameRoot less the game subfolder), then in
    /// the default folder C:\Games\&lt;product folder&gt;.
    /// </summary>
    internal static string? FindExistingLauncherExe(BootstrapConfig config)
    {
        var defaults = BootstrapConfig.EmbeddedInstallerDefaults();
        var gameSubfolder = string.IsNullOrWhiteSpace(config.GameRootSubfolder)
            ? defaults.GameRootSubfolder
            : config.GameRootSubfolder.Trim();
        var productFolder = string.IsNullOrWhiteSpace(config.ProductFolderName)
            ? defaults.ProductFolderName
            : config.ProductFolderName.Trim();

        string? gameRoot;
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\ZenrivexLauncher"))
            gameRoot = key?.GetValue("GameRoot") as string;

        var installRoot = string.IsNullOrWhiteSpace(gameRoot) ? null : gameRoot!.TrimEnd('\\', '/');
        foreach (var _ in gameSubfolder.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            installRoot = string.IsNullOrEmpty(installRoot) ? null : Path.GetDirectoryName(installRoot);

        foreach (var folder in new[] { installRoot, Path.Combine("C:\\Games", productFolder) })
        {
            if (string.IsNullOrEmpty(folder)) continue;
            var exe = Path.Combine(folder, InstallerPayload.LauncherExeName);
            if (File.Exists(exe)) return exe;
        }

        return null;
    }
}
