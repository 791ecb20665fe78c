/*
 * Calls the static pieces beneath the install directly, without the form: BootstrapConfig.Load,
 * the InstallerPayload path, extraction, validation and download methods, FailureDiagnostics and
 * DiagnosticLog. Each test builds its own files, archives and symlinks under Temp, then checks the
 * results and exceptions along with what was or was not written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using MelvoTia;
using Xunit;
using Zenrivex.Diagnostics;

namespace ZenrivexSetup.Tests;

/// <summary>The rules that the install rests on: config, archive paths, downloads and diagnostics.</summary>
public sealed class RuleTests : SetupTestBase
{
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 hex digest, so it passes the format check.
    /// </summary>
    private static readonly string GoodHash = new('a', 64);

    [Fact]
    public void BootstrapConfig_Load_ReadsKeysAndTellsMissingFromBroken()
    {
        var path = Path.Combine(Temp, "bootstrap-config.json");
        // All five keys are set; the C# text "G\\\\Z" becomes G\Z once parsed.
        File.WriteAllText(path, "{\"launcher_zip_url\": \"http://h/l.zip\", \"launcher_zip_sha256\": \"ab\", " +
                                "\"game_root_subfolder\": \"G\\\\Z\", \"setup_description\": \"D\", \"product_folder_name\": \"P\"}");
        var full = BootstrapConfig.Load(path)!;
        Assert.Equal(new[] { "http://h/l.zip", "ab", "G\\Z", "D", "P" }, new[]
            { full.LauncherZipUrl, full.LauncherZipSha256, full.GameRootSubfolder, full.SetupDescription, full.ProductFolderName });

        // An explicit null and an absent key both read back as empty strings, so the concatenation
        // is empty.
        File.WriteAllText(path, "{\"setup_description\": null}");
        var partial = BootstrapConfig.Load(path)!;
        Assert.Equal("", partial.LauncherZipUrl + partial.SetupDescription + partial.ProductFolderName);

        // A missing file returns null while malformed JSON throws, so callers can tell an absent
        // config from a broken one.
        Assert.Null(BootstrapConfig.Load(Path.Combine(Temp, "missing.json")));
        File.WriteAllText(path, "{\"launcher_zip_url\": ");
        Assert.ThrowsAny<Exception>(() => BootstrapConfig.Load(path));
    }

    /// <summary>
    /// A leading "..", a ".." that climbs out partway through, and an absolute path must all throw
    /// InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("Game/../../outside.txt")]
    [InlineData("/etc/outside.txt")]
    public void GetDestinationPath_RefusesPathsLeavingRoot(string relative) =>
        Assert.Throws<InvalidDataException>(() => InstallerPayload.GetDestinationPath(Temp, relative));

    [Fact]
    public void Extract_TakesShallowestLauncherAndOverwritesAndRefusesEscapingEntries()
    {
        var zip = Path.Combine(Temp, "payload.zip");
        // Three launcher entries at different depths; Launcher/SkyZenrivex.exe, the shallowest,
        // must win. The second Extract overwrites the files from the first and must return the
        // same path.
        File.WriteAllBytes(zip, Zip("Launcher/old/SkyZenrivex.exe", "Launcher/SkyZenrivex.exe", "Launcher/z/SkyZenrivex.exe"));
        var root = Path.Combine(Temp, "root");
        var expected = Path.Combine(root, "Launcher", "SkyZenrivex.exe");
        Assert.Equal(expected, InstallerPayload.Extract(zip, root));
        Assert.Equal(expected, InstallerPayload.Extract(zip, root));
        // Backslashes in the relative path count as separators, so Game\Zenrivex lands in two
        // nested folders.
        Assert.Equal(Path.Combine(root, "Launcher", "Game", "Zenrivex"),
            InstallerPayload.GetDestinationPath(Path.GetDirectoryName(expected)!, "Game\\Zenrivex"));

        // One escaping entry makes the whole Extract throw, and nothing may be written outside the
        // root.
        File.WriteAllBytes(zip, Zip("SkyZenrivex.exe", "../escaped.txt"));
        Assert.Throws<InvalidDataException>(() => InstallerPayload.Extract(zip, root));
        Assert.False(File.Exists(Path.Combine(Temp, "escaped.txt")));
    }

    [Fact]
    public void Extract_RefusesSymlinkedTargetFolder()
    {
        var real = Directory.CreateDirectory(Path.Combine(Temp, "real")).FullName;
        var link = Path.Combine(Temp, "link");
        // Creates a symlink with ln -s; both Extract into it and the check on a path beneath it
        // must throw IOException, leaving the real folder empty.
        Process.Start("ln", $"-s \"{real}\" \"{link}\"")!.WaitForExit();
        var zip = Path.Combine(Temp, "payload.zip");
        File.WriteAllBytes(zip, Zip("SkyZenrivex.exe"));

        Assert.Throws<IOException>(() => InstallerPayload.Extract(zip, link));
        Assert.Throws<IOException>(() => InstallerPayload.EnsureNoReparsePoints(Path.Combine(link, "Game", "Zenrivex")));
        Assert.False(File.Exists(Path.Combine(real, "SkyZenrivex.exe")));
    }

    /// <summary>
    /// The first two cases (a non-http scheme and a relative URL) must name the url key. The last
    /// two (a hash too short and one with non-hex letters) must name the sha256 key.
    /// </summary>
    [Theory]
    [InlineData("ftp://host/launcher.zip", "launcher_zip_url")]
    [InlineData("launcher.zip", "launcher_zip_url")]
    [InlineData("http://host/launcher.zip", "launcher_zip_sha256", "abc")]
    [InlineData("http://host/launcher.zip", "launcher_zip_sha256", "gggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggg")]
    public void ValidateDownload_NamesTheBadKey(string url, string key, string? hash = null) =>
        Assert.Contains(key, Assert.ThrowsAny<Exception>(() => InstallerPayload.ValidateDownload(url, hash ?? GoodHash)).Message);

    [Fact]
    public async Task GetDownloadResponse_EndsRedirectLoop()
    {
        using var server = new TestServer(Zip("SkyZenrivex.exe"));
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // The space-padded hash must be accepted, and ValidateDownload returns the Uri.
        var uri = InstallerPayload.ValidateDownload(server.Url + "loop", " " + GoodHash + " ");
        // Automatic redirects are off, so GetDownloadResponseAsync must follow redirects itself
        // and give up with HttpRequestException on a loop.
        await Assert.ThrowsAsync<HttpRequestException>(() => InstallerPayload.GetDownloadResponseAsync(http, uri));
    }

    [Fact]
    public void FailureDiagnostics_KeepsFirstContextInUserMessage()
    {
        var ex = new InvalidOperationException("outer", new IOException("inner cause"));
        // Two contexts are added, and the first must win: the stage and path come from the first
        // call, the second is dropped, and the inner exception's text is still included.
        FailureDiagnostics.AddContext(ex, "Запуск установленного лаунчера", "/games/SkyZenrivex.exe");
        FailureDiagnostics.AddContext(ex, "Распаковка файлов", "/games");

        var message = FailureDiagnostics.UserMessage("Установка", ex, "/logs/setup.log");
        Assert.Contains("Этап: Запуск установленного лаунчера", message);
        Assert.Contains("Путь: /games/SkyZenrivex.exe", message);
        Assert.Contains("inner cause", message);
        Assert.Contains("/logs/setup.log", message);
        Assert.DoesNotContain("Распаковка", message);
    }

    [Fact]
    public void DiagnosticLog_FallsBackWhenFirstPathCannotBeWritten()
    {
        // A regular file blocks the first path, since a folder cannot be created under it. The log
        // must switch to the fallback, report it in FilePath, and write the stage, the message and
        // the ex.Data keys.
        var blocker = Path.Combine(Temp, "file");
        File.WriteAllText(blocker, "");
        var fallback = Path.Combine(Temp, "fallback", "setup.log");
        var log = new DiagnosticLog(Path.Combine(blocker, "setup.log"), fallback);

        var ex = new IOException("disk full");
        ex.Data["InstallDirectory"] = "/games";
        log.Error("Распаковка файлов", ex);

        Assert.Equal(fallback, log.FilePath);
        var text = File.ReadAllText(fallback);
        Assert.Contains("Распаковка файлов", text);
        Assert.Contains("disk full", text);
        Assert.Contains("InstallDirectory", text);
    }
}
