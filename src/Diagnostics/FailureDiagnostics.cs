using System;
using System.Net.Http;
using System.Text;

namespace Zenrivex.Diagnostics;

internal static class FailureDiagnostics
{
    private const string StageKey = "Stage";
    private const string PathKey = "Path";

    /// <summary>
    /// Records the stage and path in ex.Data. What was recorded first stays, so an outer handler
    /// does not replace the context of an inner one.
    /// </summary>
    public static void AddContext(Exception ex, string stage, string? path = null)
    {
        if (!ex.Data.Contains(StageKey))
            ex.Data[StageKey] = stage;
        if (path != null && !ex.Data.Contains(PathKey))
            ex.Data[PathKey] = path;
    }

    /// <summary>The one text the user sees: action, stage, path, the messages, and the log file.</summary>
    public static string UserMessage(string action, Exception ex, string logPath)
    {
        var text = new StringBuilder($"{action}: не удалось.").AppendLine().AppendLine();
        if (ex.Data[StageKey] is string stage)
            text.AppendLine("Этап: " + stage);
        if (ex.Data[PathKey] is string path)
            text.AppendLine("Путь: " + path);
        text.Append("Причина: ").Append(ex.Message);
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            text.AppendLine().Append(inner.Message);
        return text.AppendLine().AppendLine().Append("Подробности в журнале: ").Append(logPath).ToString();
    }
}

internal sealed class ApplicationRunningException : Exception
{
    public ApplicationRunningException(string name, string path, int[] processIds)
        : base($"{name} запущен из папки установки: {path}\r\nЗакройте его и повторите установку.") =>
        Data["ProcessIds"] = string.Join(", ", processIds);
}

internal sealed class HttpFailureException : Exception
{
    public HttpFailureException(HttpResponseMessage response, string url)
        : base($"Сервер ответил {(int)response.StatusCode} {response.ReasonPhrase} на запрос {url}.")
    {
    }
}
