/*
 * Drives InstallForm as a user would and checks the dialog texts each run collects, along with the
 * files, registry value and shortcuts left behind. Where a test needs a config, it writes
 * ConfigPath before starting the form, because the form reads bootstrap-config.json on start.
 * RunDownload also serves an archive from a TestServer and points the config's launcher_zip_url at
 * it. The FitToWorkingArea theory does not run an install: it builds the form on the UI thread and
 * reads its bounds and button height directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MelvoTia;
using Microsoft.Win32;
using Xunit;

namespace ZenrivexSetup.Tests;

/// <summary>What the setup does for a user, through the window. The test build carries the stand-in payload (stubs/build.sh).</summary>
public sealed class InstallFormTests : SetupTestBase
{
    /// <summary>
    /// Both shortcut paths are deleted before the download install, so the later content check only
    /// passes on files written by that run.
    /// </summary>
    private static readonly string DesktopShortcut = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Zenrivex.url");
    private static readonly string StartMenuShortcut = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Windows", "Start Menu", "Programs", "Zenrivex.url");

    [Fact]
    public void Start_ShowsConfiguredTextsAndWarnsOnUnreadableConfig()
    {
        // The C# text "\\\\n" becomes \\n in the file, which JSON reads as a backslash followed by
        // n; the form must turn that pair into Environment.NewLine, as checked below.
        File.WriteAllText(ConfigPath,
            "{\"setup_description\": \"Первая\\\\nВторая\", \"product_folder_name\": \"ZenTest\"}");
        string description = "", folder = "";
        Assert.Empty(RunForm(form =>
        {
            // Joins the Text of every descendant control with "|", so the description is found
            // whichever control shows it.
            description = string.Join("|", Descendants(form).Select(c => c.Text));
            folder = Find<SetupPathTextBox>(form).Text;
        }));
        Assert.Contains("Первая" + Environment.NewLine + "Вторая", description);
        // The default folder is C:\Games combined with product_folder_name, here giving
        // C:\Games\ZenTest.
        Assert.Equal(Path.Combine("C:\\Games", "ZenTest"), folder);

        // Truncated JSON must produce exactly one dialog naming the config file, and the folder
        // must fall back to the built-in name Zenrivex.
        File.WriteAllText(ConfigPath, "{\"product_folder_name\": ");
        var dialogs = RunForm(form => folder = Find<SetupPathTextBox>(form).Text);
        Assert.Contains("bootstrap-config.json не удалось прочитать", Assert.Single(dialogs));
        Assert.Equal(Path.Combine("C:\\Games", "Zenrivex"), folder);
    }

    /// <summary>
    /// A whitespace-only path counts as empty, and the warning must be the only dialog shown.
    /// </summary>
    [Fact]
    public void Install_WarnsOnEmptyPath() =>
        Assert.Equal("Выберите папку установки.", Assert.Single(RunSetup("  ")));

    [Fact]
    public void Install_FromEmbeddedArchive_ExtractsAndStartsLauncher()
    {
        var target = Path.Combine(Temp, "Zenrivex");
        var dialogs = RunSetup(target, true);

        Assert.Contains("Запустить игровой центр сейчас?", Assert.Single(dialogs));
        // A successful install leaves the launcher exe at the target root and creates the
        // Game\Zenrivex and cache\images folders under it.
        Assert.True(File.Exists(Path.Combine(target, "SkyZenrivex.exe")));
        Assert.True(Directory.Exists(Path.Combine(target, "Game", "Zenrivex")));
        Assert.True(Directory.Exists(Path.Combine(target, "cache", "images")));
    }

    [Fact]
    public void Install_Download_FollowsRedirectAndConfiguresLauncher()
    {
        // Every entry sits under Launcher/, so the install root is Temp\Launcher, the folder
        // holding the exe, not Temp itself.
        var zip = Zip("Launcher/SkyZenrivex.exe", "Launcher/data/readme.txt");
        File.Delete(DesktopShortcut);
        File.Delete(StartMenuShortcut);

        // The expected hash is upper-cased and padded with spaces, so the install must trim it and
        // compare it without regard to case.
        var dialogs = RunDownload(zip, "r/launcher.zip", $" {Sha256(zip).ToUpperInvariant()} ", false);

        Assert.Contains("Установка завершена", Assert.Single(dialogs));
        var installRoot = Path.Combine(Temp, "Launcher");
        var exe = Path.Combine(installRoot, "SkyZenrivex.exe");
        Assert.True(File.Exists(Path.Combine(installRoot, "data", "readme.txt")));
        // GameRoot under HKCU must be the install root plus Game\Zenrivex.
        using (var key = Registry.CurrentUser.OpenSubKey(RegistryKey))
            Assert.Equal(Path.Combine(installRoot, "Game", "Zenrivex"), key!.GetValue("GameRoot"));
        // Each .url shortcut must point at the installed exe through its file URI.
        foreach (var shortcut in new[] { DesktopShortcut, StartMenuShortcut })
            Assert.Contains("URL=" + new Uri(exe).AbsoluteUri, File.ReadAllText(shortcut));
    }

    /// <summary>
    /// An empty hash means the archive's real hash. The first case asks for a file the server lacks
    /// and expects a 404 at the download stage. The second passes a hash other than the archive's
    /// and expects the checksum stage and the config key to be named.
    /// </summary>
    [Theory]
    [InlineData("missing.zip", "", "Загрузка файлов лаунчера", "404")]
    [InlineData("launcher.zip", "0000000000000000000000000000000000000000000000000000000000000000",
        "Проверка контрольной суммы архива", "launcher_zip_sha256")]
    public void Install_DownloadFailure_ReportsStageArchiveAndLog(string file, string hash, string stage, string reason)
    {
        var zip = Zip("SkyZenrivex.exe");
        var message = Assert.Single(RunDownload(zip, file, hash == "" ? Sha256(zip) : hash));
        Assert.Contains("Этап: " + stage, message);
        Assert.Contains(reason, message);
        // Reads the temporary archive path from the "Путь:" line; after a failure that archive
        // must be gone and no launcher extracted into Temp.
        var archive = Regex.Match(message, @"Путь: (\S+launcher-setup-\w+\.zip)").Groups[1].Value;
        Assert.False(File.Exists(archive));
        Assert.False(File.Exists(Path.Combine(Temp, "SkyZenrivex.exe")));
        // The log path is taken as the text after the last ": ", so the message must end with it,
        // and the log file must repeat the stage.
        var log = message.Substring(message.LastIndexOf(": ", StringComparison.Ordinal) + 2);
        Assert.Contains("Этап: " + stage, File.ReadAllText(log));
    }

    [Fact]
    public void Install_OverExistingInstall_AsksAndStopsOnNo()
    {
        // GameRoot points at Old\Game\Zenrivex while the launcher sits in Old, two levels up, so
        // the detector must walk back from GameRoot to find it.
        var existing = Path.Combine(Temp, "Old", "SkyZenrivex.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(existing)!);
        File.WriteAllText(existing, "");
        using (var key = Registry.CurrentUser.CreateSubKey(RegistryKey))
            key!.SetValue("GameRoot", Path.Combine(Temp, "Old", "Game", "Zenrivex"));
        var target = Path.Combine(Temp, "New");

        // The single prompt names the existing exe; with false as the answer, nothing is created
        // at the new target.
        Assert.Contains(existing, Assert.Single(RunSetup(target, false)));
        Assert.False(Directory.Exists(target));

        // With the exe deleted, the detector returns null even though the registry value still
        // points there.
        File.Delete(existing);
        Assert.Null(LauncherInstallDetector.FindExistingLauncherExe(BootstrapConfig.EmbeddedInstallerDefaults()));
    }

    [Fact]
    public void Install_RefusedWhileLauncherRunsFromTarget()
    {
        var launcher = Path.Combine(Temp, "SkyZenrivex.exe");
        // /bin/sleep is copied under the launcher's name and run for 30 seconds, so a process with
        // that image path is alive during the install; finally kills it so it cannot outlive the
        // test.
        File.Copy("/bin/sleep", launcher);
        using var running = Process.Start(launcher, "30")!;
        try
        {
            var message = Assert.Single(RunSetup(Temp));
            Assert.Contains("Лаунчер запущен из папки установки: " + launcher, message);
        }
        finally
        {
            running.Kill();
        }
    }

    [Theory]
    [InlineData(640, 380, 96, true)]
    [InlineData(640, 380, 144, true)]
    [InlineData(1920, 1040, 96, false)]
    [InlineData(1920, 1040, 144, false)]
    public void FitToWorkingArea_StaysInsideAndCompactsOnlySmallAreas(int width, int height, int dpi, bool compact)
    {
        // The area is offset to (100, 50), so centring must add area.X rather than assume the
        // origin.
        var area = new Rectangle(100, 50, width, height);
        Rectangle bounds = default;
        var buttonHeight = 0;
        OnUiThread(() =>
        {
            using var form = new InstallForm();
            form.FitToWorkingArea(area, dpi);
            bounds = form.Bounds;
            buttonHeight = ((Control)form.AcceptButton).Height;
        });

        Assert.True(area.Contains(bounds), $"{bounds} outside {area}");
        // Horizontal centring: for area X 100 and width 640, a 600-wide form must sit at Left 120.
        Assert.Equal(area.X + (area.Width - bounds.Width) / 2, bounds.Left);
        // The button is 36 (compact) or 42 at 96 dpi, scaled and rounded: at 144 dpi that gives 54
        // or 63. Only the 640×380 area is compact.
        Assert.Equal((int)Math.Round((compact ? 36 : 42) * dpi / 96.0), buttonHeight);
    }

    /// <summary>Serves zip, points bootstrap-config.json at file on that server and installs into Temp from there.</summary>
    private List<string> RunDownload(byte[] zip, string file, string hash, params bool[] answers)
    {
        // The server lives until RunForm returns, covering the whole download.
        using var server = new TestServer(zip);
        File.WriteAllText(ConfigPath,
            $"{{\"launcher_zip_url\": \"{server.Url}{file}\", \"launcher_zip_sha256\": \"{hash}\"}}");
        return RunForm(form =>
        {
            WithoutEmbeddedArchive(form);
            Install(form, Temp);
        }, answers);
    }
}
