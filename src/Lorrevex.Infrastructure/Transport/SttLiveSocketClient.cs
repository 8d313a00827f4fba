/*
 * Streams audio to a live speech-to-text WebSocket and turns the server's JSON messages into
 * SttTranscriptUpdate values. The client builds the language-specific endpoint from the options
 * and connects through AuthorizedWebSocketFactory. OpenSessionAsync wraps the socket in a session
 * that immediately starts a background receive loop, which reassembles text messages and hands
 * transcript updates to the callback in arrival order. The loop ends with an exception carrying a
 * Russian message when the server closes unexpectedly or reports an error. CloseAsync and
 * DisposeAsync cancel the loop before touching the socket, so an expected close does not surface
 * as a failure.
 */
using System.Net.WebSockets;
using System.Linq;
using System.Text;
using System.Text.Json;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.Infrastructure.Transport;

internal sealed class SttLiveSocketClient : ISttStreamingService
{
    private readonly AuthorizedWebSocketFactory _socketFactory;
    private readonly LorrevexEnvironmentOptions _options;

    public SttLiveSocketClient(
        AuthorizedWebSocketFactory socketFactory,
        LorrevexEnvironmentOptions options)
    {
        _socketFactory = socketFactory;
        _options = options;
    }

    /// <summary>
    /// Returns the bare socket with no receive loop, so the caller owns it and must read from it
    /// and dispose it.
    /// </summary>
    public ValueTask<ClientWebSocket> ConnectAsync(
        SessionRuntimeConfig runtimeConfig,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(runtimeConfig);
        return _socketFactory.ConnectAsync(
            _options.GetSttLiveWebSocketUri(runtimeConfig.InputLanguage),
            cancellationToken);
    }

    public async ValueTask<ISttStreamingSession> OpenSessionAsync(
        Func<SttTranscriptUpdate, ValueTask> onTranscript,
        SessionRuntimeConfig runtimeConfig,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(onTranscript);
        ArgumentNullException.ThrowIfNull(runtimeConfig);
        var socket = await ConnectAsync(runtimeConfig, cancellationToken);
        // Ownership of the socket passes to the session, which disposes it in DisposeAsync.
        return new SttStreamingSession(socket, onTranscript);
    }

    internal static bool TryParseTranscriptUpdate(string message, out SttTranscriptUpdate update)
    {
        // The out value is assigned first, so every false result leaves an empty update.
        update = new SttTranscriptUpdate();
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;

            // UtteranceEnd is checked first. It yields a final update with no text whose
            // StartSeconds is last_word_end, or 0 when that field is absent or not numeric.
            if (TryReadUtteranceEndPayload(root, out var lastWordEndSeconds))
            {
                update = new SttTranscriptUpdate
                {
                    IsFinal = true,
                    IsSpeechFinal = true,
                    IsUtteranceEnd = true,
                    StartSeconds = lastWordEndSeconds,
                    UpdatedAtUtc = DateTimeOffset.UtcNow
                };
                return true;
            }

            // Whether speech_final was present is discarded, and a missing flag leaves
            // IsSpeechFinal false.
            if (!TryReadResultsPayload(
                    root,
                    out var transcript,
                    out var confidence,
                    out var isSegmentFinal,
                    out var isSpeechFinal,
                    out _,
                    out var startSeconds,
                    out var durationSeconds))
            {
                return false;
            }

            // A Results message whose transcript is empty or whitespace produces no update, so the
            // callback never receives blank text.
            if (string.IsNullOrWhiteSpace(transcript))
            {
                return false;
            }

            // IsFinal and IsSegmentFinal both mirror is_final, and the text is trimmed. Example:
            // type Results, is_final true, start 1.5, duration 0.8 and a first alternative with
            // transcript ' hi ' and confidence 0.9 give Text 'hi', StartSeconds 1.5,
            // DurationSeconds 0.8 and Confidence 0.9.
            update = new SttTranscriptUpdate
            {
                Confidence = confidence,
                DurationSeconds = durationSeconds,
                IsFinal = isSegmentFinal,
                IsSegmentFinal = isSegmentFinal,
                IsSpeechFinal = isSpeechFinal,
                StartSeconds = startSeconds,
                Text = transcript.Trim(),
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON yields false instead of an exception. The receive loop then tries the
            // error parser, which also rejects it, so the message is skipped.
            return false;
        }
    }

    private static bool TryReadResultsPayload(
        JsonElement root,
        out string transcript,
        out double? confidence,
        out bool isSegmentFinal,
        out bool isSpeechFinal,
        out bool hasSpeechFinal,
        out double startSeconds,
        out double durationSeconds)
    {
        transcript = string.Empty;
        confidence = null;
        isSegmentFinal = false;
        isSpeechFinal = false;
        hasSpeechFinal = false;
        startSeconds = 0;
        durationSeconds = 0;

        // The type comparison ignores case. Any other type, or no type, returns false with every
        // out value at its default.
        if (!root.TryGetProperty("type", out var typeElement) ||
            !string.Equals(typeElement.GetString(), "Results", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A flag counts only when it is a JSON boolean, so a string such as "true" leaves it
        // false.
        if (root.TryGetProperty("is_final", out var isFinalElement) &&
            isFinalElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            isSegmentFinal = isFinalElement.GetBoolean();
        }

        if (root.TryGetProperty("speech_final", out var speechFinalElement) &&
            speechFinalElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            hasSpeechFinal = true;
            isSpeechFinal = speechFinalElement.GetBoolean();
        }

        if (root.TryGetProperty("start", out var startElement) &&
            startElement.TryGetDouble(out var start))
        {
            startSeconds = start;
        }

        if (root.TryGetProperty("duration", out var durationElement) &&
            durationElement.TryGetDouble(out var duration))
        {
            durationSeconds = duration;
        }

        // Only the first alternative is read, and missing channel or alternatives data fails the
        // parse even when the type is Results.
        if (!root.TryGetProperty("channel", out var channelElement) ||
            !channelElement.TryGetProperty("alternatives", out var alternativesElement) ||
            alternativesElement.ValueKind != JsonValueKind.Array ||
            alternativesElement.GetArrayLength() == 0)
        {
            return false;
        }

        var firstAlternative = alternativesElement[0];
        if (firstAlternative.TryGetProperty("transcript", out var transcriptElement))
        {
            transcript = transcriptElement.GetString() ?? string.Empty;
        }

        if (firstAlternative.TryGetProperty("confidence", out var confidenceElement) &&
            confidenceElement.TryGetDouble(out var confidenceValue))
        {
            confidence = confidenceValue;
        }

        // Returns true even for an empty transcript; TryParseTranscriptUpdate filters that case.
        return true;
    }

    private static bool TryReadUtteranceEndPayload(JsonElement root, out double lastWordEndSeconds)
    {
        lastWordEndSeconds = 0;
        if (!root.TryGetProperty("type", out var typeElement) ||
            !string.Equals(typeElement.GetString(), "UtteranceEnd", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (root.TryGetProperty("last_word_end", out var lastWordEndElement) &&
            lastWordEndElement.TryGetDouble(out var lastWordEnd))
        {
            lastWordEndSeconds = lastWordEnd;
        }

        return true;
    }

    /// <summary>
    /// Owns one connected socket for its whole lifetime. The background receive loop reads from it,
    /// while SendAudioAsync writes to it on the caller's side.
    /// </summary>
    private sealed class SttStreamingSession : ISttStreamingSession, IAsyncDisposable
    {
        private readonly Func<SttTranscriptUpdate, ValueTask> _onTranscript;
        private readonly ClientWebSocket _socket;
        private readonly Task _receiveLoop;
        private readonly CancellationTokenSource _receiveLoopCancellation =
            new();

        public SttStreamingSession(
            ClientWebSocket socket,
            Func<SttTranscriptUpdate, ValueTask> onTranscript)
        {
            _socket = socket;
            _onTranscript = onTranscript;
            // The loop starts as soon as the session is constructed. CancellationToken.None means
            // Task.Run always schedules it.
            _receiveLoop = Task.Run(
                () => RunReceiveLoopAsync(_receiveLoopCancellation.Token),
                CancellationToken.None);
        }

        public bool IsConnected => _socket.State == WebSocketState.Open;

        /// <summary>
        /// Completion faults when the loop throws on an unexpected close, a server error or a
        /// callback exception. It completes normally when the Close frame arrives after
        /// cancellation.
        /// </summary>
        public Task Completion => _receiveLoop;

        public async ValueTask SendAudioAsync(
            AudioChunk chunk,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(chunk);
            // Audio is silently dropped when the socket is not open or the chunk is empty, and
            // each chunk goes out as one complete binary message.
            if (_socket.State != WebSocketState.Open || chunk.Payload.Length == 0)
            {
                return;
            }

            await _socket.SendAsync(
                new ArraySegment<byte>(chunk.Payload),
                WebSocketMessageType.Binary,
                endOfMessage: true,
                cancellationToken);
        }

        public async ValueTask CloseAsync(CancellationToken cancellationToken = default)
        {
            // Cancelling first marks the Close frame the loop is about to receive as expected, so
            // the loop returns instead of throwing.
            _receiveLoopCancellation.Cancel();

            // CloseReceived is included so that a close started by the server still gets its
            // reply.
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                try
                {
                    // Only exceptions whose message says the close handshake was not completed are
                    // swallowed, and the match is on the message text.
                    await _socket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        "closing",
                        cancellationToken);
                }
                catch (WebSocketException exception)
                    when (IsExpectedCloseHandshakeException(exception))
                {
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            _receiveLoopCancellation.Cancel();
            // ReceiveAsync runs with CancellationToken.None, so cancelling the token cannot end a
            // pending receive; Abort is what unblocks it.
            _socket.Abort();
            try
            {
                await _receiveLoop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Disposal runs whatever the loop's outcome, and the token source is disposed only
                // after the loop no longer reads it.
                _receiveLoopCancellation.Dispose();
                _socket.Dispose();
            }
        }

        private async Task RunReceiveLoopAsync(CancellationToken cancellationToken)
        {
            // The decoder keeps state across receives, so a multi-byte UTF-8 character split
            // between two frames still decodes correctly. The char buffer is sized for the largest
            // output of one full byte buffer.
            var buffer = new byte[16 * 1024];
            var builder = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            var characters = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

            // Cancellation is seen only between receives and when a Close frame arrives.
            while (!cancellationToken.IsCancellationRequested)
            {
                var result = await _socket.ReceiveAsync(
                    new ArraySegment<byte>(buffer),
                    CancellationToken.None);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    throw new InvalidOperationException(DescribeCloseResult(result));
                }

                if (result.MessageType != WebSocketMessageType.Text)
                {
                    continue;
                }

                // The flush flag is true on the final fragment, so the decoder emits any bytes it
                // holds and resets for the next message.
                builder.Append(characters, 0, decoder.GetChars(buffer, 0, result.Count, characters, 0, result.EndOfMessage));
                if (!result.EndOfMessage)
                {
                    continue;
                }

                var payload = builder.ToString();
                builder.Clear();

                // The callback is awaited inline, so a slow handler delays the next receive and an
                // exception from it ends the loop.
                if (TryParseTranscriptUpdate(payload, out var update))
                {
                    await _onTranscript(update);
                    continue;
                }

                // Payloads that are neither transcripts nor Error messages, including malformed
                // JSON, are ignored.
                if (TryReadErrorMessage(payload, out var errorMessage))
                {
                    throw new InvalidOperationException(errorMessage);
                }
            }
        }

        private static string DescribeCloseResult(WebSocketReceiveResult result)
        {
            // Each listed close status maps to a Russian phrase, and any other or missing status
            // uses the generic fallback.
            var closeReason = result.CloseStatus switch
            {
                WebSocketCloseStatus.NormalClosure => "нормальное завершение",
                WebSocketCloseStatus.EndpointUnavailable => "сервис недоступен",
                WebSocketCloseStatus.ProtocolError => "ошибка протокола",
                WebSocketCloseStatus.InvalidMessageType => "неподдерживаемый тип сообщения",
                WebSocketCloseStatus.InvalidPayloadData => "некорректные данные",
                WebSocketCloseStatus.PolicyViolation => "нарушение правил сервиса",
                WebSocketCloseStatus.MessageTooBig => "сообщение слишком велико",
                WebSocketCloseStatus.InternalServerError => "внутренняя ошибка сервера",
                _ => "причина не указана"
            };

            var serverReason = LocalizeServerReason(result.CloseStatusDescription);
            return $"Сервер распознавания речи закрыл соединение ({closeReason}: {serverReason}).";
        }

        private static bool IsExpectedCloseHandshakeException(WebSocketException exception)
        {
            // Detection depends on the exception's message text rather than on an error code.
            return exception.Message.Contains(
                "without completing the close handshake",
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryReadErrorMessage(string message, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                using var document = JsonDocument.Parse(message);
                var root = document.RootElement;
                var type = root.TryGetProperty("type", out var typeElement)
                    ? typeElement.GetString()
                    : null;
                if (!string.Equals(type, "Error", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var description = root.TryGetProperty("description", out var descriptionElement)
                    ? descriptionElement.GetString()
                    : null;
                var reason = root.TryGetProperty("reason", out var reasonElement)
                    ? reasonElement.GetString()
                    : null;
                // The description is preferred, and reason is used only when the description is
                // absent or JSON null.
                description ??= reason;
                var localizedReason = LocalizeServerReason(description);
                errorMessage = $"Ошибка распознавания речи: {localizedReason}.";
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static string LocalizeServerReason(string? reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return "подробности не указаны";
            }

            // A reason that names one specific external provider is replaced by a generic Russian
            // message about an external recognition service.
            if (reason.Contains("Alibaba ASR", StringComparison.OrdinalIgnoreCase))
            {
                return "ошибка внешнего сервиса распознавания речи";
            }

            // U+0400 to U+04FF is the Cyrillic block. A reason with no Cyrillic letter is replaced
            // by a generic Russian message; otherwise it is passed through with outer spaces and
            // trailing periods removed.
            var hasCyrillic = reason.Any(character => character is >= '\u0400' and <= '\u04ff');
            if (!hasCyrillic)
            {
                return "внутренняя ошибка сервиса распознавания речи";
            }

            return reason.Trim().TrimEnd('.');
        }
    }
}
