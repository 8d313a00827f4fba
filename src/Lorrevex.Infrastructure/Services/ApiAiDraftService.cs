/*
 * Turns a meeting's final transcript into a bullet-point summary by posting a chat-completions
 * request to a server proxy through the shared API transport. GenerateSummaryAsync joins the
 * transcript, picks a system prompt from the session's input and translation languages, sends both
 * as a system/user message pair, and reads the first choice of the reply. The private records
 * mirror the request and response JSON through explicit property names, so renaming a C# property
 * does not change the wire format.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Lorrevex.Application.Abstractions;
using Lorrevex.Application.Models;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Transport;

namespace Lorrevex.Infrastructure.Services;

/// <summary>
/// Сервис AI-функций LorrevexApp, работающий через server-side DeepSeek proxy.
/// Клиент остается без прямого ключа DeepSeek.
/// </summary>
internal sealed class ApiAiDraftService : IAiDraftService
{
    /// <summary>
    /// Relative path of the proxy endpoint that receives every summary request.
    /// </summary>
    private const string SummaryEndpoint = "/api/ai/deepseek/chat/completions";
    private readonly LorrevexApiTransport _transport;

    /// <summary>
    /// Создает сервис через HTTP-транспорт.
    /// </summary>
    public ApiAiDraftService(LorrevexApiTransport transport)
    {
        _transport = transport;
    }

    /// <summary>
    /// Generates the post-meeting summary through the server-side DeepSeek proxy.
    /// </summary>
    public async Task<string> GenerateSummaryAsync(
        MeetingSession session,
        SummaryGenerationContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(context);

        // Only final, non-blank turns are kept, ordered by Sequence rather than list order, then
        // trimmed and joined by newlines; e.g. turns (3,"b"), (1," a ") and a non-final (2,"c")
        // give "a" and "b" on two lines.
        string transcript = string.Join(
            Environment.NewLine,
            session.Transcript
                .Where(turn => turn.IsFinal && !string.IsNullOrWhiteSpace(turn.Text))
                .OrderBy(turn => turn.Sequence)
                .Select(turn => turn.Text.Trim()));

        // When every turn is non-final or blank the joined text is empty, so the request is
        // refused before any network call.
        if (string.IsNullOrWhiteSpace(transcript))
        {
            throw new InvalidOperationException("Для создания саммари нужен непустой транскрипт.");
        }

        // The request body uses the record defaults of stream off, temperature 0 and at most 640
        // tokens; only the messages vary per session.
        ChatCompletionResponse response = await _transport.ReadAuthorizedJsonAsync<ChatCompletionResponse>(
                HttpMethod.Post,
                SummaryEndpoint,
                new ChatCompletionRequest
                {
                    Messages =
                    [
                        new ChatMessage("system", BuildSystemPrompt(session)),
                        new ChatMessage("user", transcript)
                    ]
                },
                cancellationToken);

        // Only the first choice is read; an empty Choices list or a choice without a message
        // yields null here.
        ChatResponseMessage? responseMessage = response?.Choices.FirstOrDefault()?.Message;
        // When Content is null or blank, ReasoningContent is used instead, so a reply that carries
        // text only there still produces a summary.
        string summary = string.IsNullOrWhiteSpace(responseMessage?.Content)
            ? responseMessage?.ReasoningContent
            : responseMessage.Content;

        // If both fields are blank, the server's error message is surfaced when one was returned,
        // otherwise a fixed message; a non-blank result is trimmed.
        return string.IsNullOrWhiteSpace(summary)
            ? throw new InvalidOperationException(response?.Error?.Message ?? "Сервис не вернул текст саммари.")
            : summary.Trim();
    }

    /// <summary>
    /// Явный placeholder-контракт, когда будущие функции еще не подключены.
    /// </summary>
    public ValueTask<string> GenerateProtocolAsync(
        MeetingSession session,
        CancellationToken cancellationToken = default)
    {
        return ValueTask.FromException<string>(
            new NotSupportedException("Генерация протокола пока не подключена."));
    }

    /// <summary>
    /// Явный placeholder-контракт, когда будущие функции еще не подключены.
    /// </summary>
    public ValueTask<string> GenerateSuggestedAnswerAsync(
        MeetingSession session,
        CancellationToken cancellationToken = default)
    {
        return ValueTask.FromException<string>(
            new NotSupportedException("Генерация ответа пока не подключена."));
    }

    private static string BuildSystemPrompt(MeetingSession session)
    {
        // Language codes are matched case-insensitively; e.g. "DE" becomes German, while any
        // unlisted code such as "it" falls back to English.
        string inputLanguageName = session.InputLanguage.ToLowerInvariant() switch
        {
            "ru" => "Russian",
            "de" => "German",
            "es" => "Spanish",
            "fr" => "French",
            _ => "English"
        };

        // A bilingual summary is requested only when the input is not Russian but the translation
        // is; e.g. input "en" with translation "RU" asks for English bullets followed by a Russian
        // copy, while Russian input gets the single-section prompt.
        if (!string.Equals(session.InputLanguage, "ru", StringComparison.OrdinalIgnoreCase)
            && string.Equals(session.TranslationLanguage, "ru", StringComparison.OrdinalIgnoreCase))
        {
            return "You summarize meeting transcripts. Return two sections: first 8-12 concise fact-only bullet points in " + inputLanguageName + ", then the same summary in Russian. Do not invent facts.";
        }

        return "You summarize meeting transcripts. Return 8-12 concise fact-only bullet points in " + inputLanguageName + ". Do not invent facts, and do not add headings.";
    }

    /// <summary>
    /// Mirrors the chat-completions request JSON; the initializers supply the fixed defaults, and
    /// only Messages is set by the caller.
    /// </summary>
    private sealed record ChatCompletionRequest
    {
        /// <summary>AI model identifier. Только транспортный идентификатор LorrevexApp.</summary>
        [JsonPropertyName("model")]
        public string Model { get; init; } = "deepseek-chat";

        /// <summary>Признак потоковой передачи. Здесь поддержка отключена.</summary>
        [JsonPropertyName("stream")]
        public bool Stream { get; init; }

        /// <summary>Температура генерации. Здесь держим детерминированный режим.</summary>
        [JsonPropertyName("temperature")]
        public int Temperature { get; init; }

        /// <summary>Максимальное число генерируемых токенов для одного саммари.</summary>
        [JsonPropertyName("max_tokens")]
        public int MaxTokens { get; init; } = 640;

        /// <summary>Сообщения, которые отправляются в модель.</summary>
        [JsonPropertyName("messages")]
        public IReadOnlyList<ChatMessage> Messages { get; init; } = Array.Empty<ChatMessage>();
    }

    private sealed record ChatMessage(
        [property: JsonPropertyName("role")] string Role,
        [property: JsonPropertyName("content")] string Content);

    /// <summary>
    /// Choices defaults to an empty list, so a reply without a choices array deserializes to no
    /// choices and the caller's FirstOrDefault returns null.
    /// </summary>
    private sealed record ChatCompletionResponse
    {
        /// <summary>Набор готовых вариантов ответа модели.</summary>
        [JsonPropertyName("choices")]
        public IReadOnlyList<ChatChoice> Choices { get; init; } = Array.Empty<ChatChoice>();

        /// <summary>Ошибка, возвращенная модельным слоем.</summary>
        [JsonPropertyName("error")]
        public ChatError? Error { get; init; }
    }

    private sealed record ChatChoice
    {
        /// <summary>Сообщение первого варианта ответа.</summary>
        [JsonPropertyName("message")]
        public ChatResponseMessage? Message { get; init; }
    }

    private sealed record ChatResponseMessage
    {
        /// <summary>Основной текст саммари.</summary>
        [JsonPropertyName("content")]
        public string? Content { get; init; }

        /// <summary>Дополнительный текст, если модель не поместила ответ в content.</summary>
        [JsonPropertyName("reasoning_content")]
        public string? ReasoningContent { get; init; }
    }

    private sealed record ChatError
    {
        /// <summary>Описание ошибки модели.</summary>
        [JsonPropertyName("message")]
        public string? Message { get; init; }
    }
}
