using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Zenrivex.Diagnostics;

/// <summary>
/// An append-only text log. Where its file can't be written it moves to the fallback file.
/// Writing never throws: it runs inside catch and finally blocks, where it must not hide the
/// error being reported.
/// </summary>
internal sealed class DiagnosticLog
{
    private readonly string _fallbackPath;
    private readonly object _sync = new();

    public DiagnosticLog(string path, string fallbackPath)
    {
        FilePath = path;
        _fallbackPath = fallbackPath;
    }

    /// <summary>The file in use: the first path, or the fallback once the first failed.</summary>
    public string FilePath { get; private set; }

    public void Write(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
        lock (_sync)
        {
            foreach (var path in new[] { FilePath, _fallbackPath })
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.AppendAllText(path, line, Encoding.UTF8);
                    FilePath = path;
                    return;
                }
                catch (Exception)
                {
                    // The next path is tried; with none left the line is lost.
                }
            }
        }
    }

    /// <summary>Records the stage, the exception with its inner ones, and the Data of each.</summary>
    public void Error(string stage, Exception ex)
    {
        var text = new StringBuilder($"Ошибка. Этап: {stage}").AppendLine().Append(ex);
        for (var current = ex; current != null; current = current.InnerException)
        {
            foreach (DictionaryEntry entry in current.Data)
                text.AppendLine().Append($"  {current.GetType().Name}.Data[{entry.Key}] = {entry.Value}");
        }

        Write(text.ToString());
    }
}
