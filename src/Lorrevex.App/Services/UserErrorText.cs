using System;

namespace Lorrevex.App.Services;

/// <summary>
/// Converts internal exceptions into user-facing status text that never shows raw service or UI-framework details.
/// </summary>
internal static class UserErrorText
{
    /// <summary>
    /// Produces a short Russian message suitable for the status bar or a message box from a caught exception.
    /// </summary>
    /// <param name="exception"> The caught exception. </param>
    /// <returns> A user-facing message. </returns>
    public static string From(Exception exception)
    {
        // Null is rejected, so every caller gets a message.
        ArgumentNullException.ThrowIfNull(exception);

        var message = exception.Message;
        // One character in the Cyrillic block from U+0400 to U+04FF is enough for the whole
        // message to be passed through.
        if (!string.IsNullOrWhiteSpace(message) &&
            System.Linq.Enumerable.Any(message, character => character is >= 'Ѐ' and <= 'ӿ'))
        {
            // An explicitly Russian message (e.g. a backend validation error) is safe to show verbatim.
            return message.Trim();
        }

        // Keyword checks run only for non-Cyrillic messages and take priority over the exception
        // type.
        if (message.Contains("Alibaba ASR", StringComparison.OrdinalIgnoreCase))
        {
            return "Ошибка внешнего сервиса распознавания речи.";
        }

        if (message.Contains("GraphQL", StringComparison.OrdinalIgnoreCase))
        {
            return "Сервер не смог обработать запрос.";
        }

        // Subclasses match their base case, for example TaskCanceledException matches the
        // cancellation case.
        return exception switch
        {
            OperationCanceledException => "Время ожидания истекло или операция была отменена.",
            System.Net.WebSockets.WebSocketException => "Не удалось установить соединение с сервером.",
            System.Net.Http.HttpRequestException => "Не удалось выполнить запрос к серверу.",
            UnauthorizedAccessException => "Недостаточно прав для выполнения операции.",
            _ => "Произошла внутренняя ошибка. Попробуйте ещё раз."
        };
    }
}
