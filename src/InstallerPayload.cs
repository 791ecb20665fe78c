using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace MelvoTia;

/// <summary>Downloading, checking and extracting the launcher archive.</summary>
internal static class InstallerPayload
{
    internal const string LauncherExeName = "SkyZenrivex.exe";
    private const int MaxRedirects = 10;

    /// <summary>
    /// The download address, once launcher_zip_url is an absolute http(s) address and
    /// launcher_zip_sha256 is 64 hex digits (spaces around it allowed).
    /// </summary>
    internal static Uri ValidateDownload(string url, string sha256)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || !IsHttp(uri))
            throw new InvalidDataException($"launcher_zip_url не является адресом http или https: «{url}».");
        var hash = sha256.Trim();
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
            throw new InvalidDataException("launcher_zip_sha256 должен содержать 64 шестнадцатеричных символа SHA-256.");
        return uri;
    }

    /// <summary>
    /// GET that returns once the headers are read. The handler does not follow redirects, so
    /// 301, 302, 303, 307 and 308 are followed here, to http(s) addresses only. Any other status
    /// is returned as it is.
    /// </summary>
    internal static async Task<HttpResponseMessage> GetDownloadResponseAsync(HttpClient http, Uri uri)
    {
        for (var redirects = 0; ; redirects++)
        {
            var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (status is not (301 or 302 or 303 or 307 or 308) ||
                !response.Headers.TryGetValues("Location", out var locations))
                return response;

            response.Dispose();
            if (redirects == MaxRedirects)
                throw new HttpRequestException($"Слишком много перенаправлений при загрузке {uri}.");
            // The raw header is resolved against the current address, so a relative Location works.
            var next = new Uri(uri, locations.First());
            if (!IsHttp(next))
                throw new HttpRequestException($"Перенаправление на неподдерживаемый адрес: {next}.");
            uri = next;
        }
    }

    /// <summary>
    /// Extracts every entry under destRoot, overwriting files, and returns the path of the
    /// shallowest SkyZenrivex.exe; with none in the archive, the path where it would stand at the top.
    /// </summary>
    internal static string Extract(string zipPath, string destRoot)
    {
        string? launcher = null;
        var launcherDepth = int.MaxValue;
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var target = GetDestinationPath(destRoot, entry.FullName);
            EnsureNoReparsePoints(target);
            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
            var depth = entry.FullName.Count(c => c == '/' || c == '\\');
            if (string.Equals(Path.GetFileName(target), LauncherExeName, StringComparison.OrdinalIgnoreCase) &&
                depth < launcherDepth)
            {
                launcher = target;
                launcherDepth = depth;
            }
        }

        return launcher ?? GetDestinationPath(destRoot, LauncherExeName);
    }

    /// <summary>
    /// The full path of relative under root, with \ and / both taken as separators. A path that
    /// is rooted or leaves root throws.
    /// </summary>
    internal static string GetDestinationPath(string root, string relative)
    {
        var separator = Path.DirectorySeparatorChar;
        var fullRoot = Path.GetFullPath(root).TrimEnd(separator) + separator;
        var normalized = relative.Replace('\\', separator).Replace('/', separator);
        var full = Path.GetFullPath(Path.Combine(fullRoot, normalized));
        if (Path.IsPathRooted(normalized) ||
            !(full.TrimEnd(separator) + separator).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Путь «{relative}» выходит за пределы папки {root}.");
        return full;
    }

    /// <summary>Throws when the path or an existing folder above it is a reparse point (a symlink under Mono).</summary>
    internal static void EnsureNoReparsePoints(string path)
    {
        for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException($"Путь {current} ведёт через точку повторной обработки (ссылку).");
        }
    }

    private static bool IsHttp(Uri uri) => uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
}
