using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.Infrastructure.Transport;

internal sealed class TranslationLiveSocketClient : ITranslationStreamingService
{
    private readonly AuthorizedWebSocketFactory _socketFactory;
    private readonly LorrevexEnvironmentOptions _options;

    public TranslationLiveSocketClient(
        AuthorizedWebSocketFactory socketFactory,
        LorrevexEnvironmentOptions options)
    {
        _socketFactory = socketFactory;
        _options = options;
    }

    public async ValueTask<ITranslationStreamingSession> OpenSessionAsync(
        string workspaceId,
        string meetingSessionId,
        SessionRuntimeConfig runtimeConfig,
        Func<TranslationLiveUpdate, ValueTask> onTranslation,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(meetingSessionId);
        ArgumentNullException.ThrowIfNull(runtimeConfig);
        ArgumentNullException.ThrowIfNull(onTranslation);

        var socket = await _socketFactory.ConnectAsync(
            _options.GetTranslationLiveWebSocketUri(),
            cancellationToken);
        var session = new TranslationStreamingSession(socket, onTranslation);
        try
        {
            await session.SendAsync(
                new
                {
                    type = "start",
                    workspaceId,
                    meetingSessionId,
                    sourceLanguage = runtimeConfig.InputLanguage,
                    targetLanguage = runtimeConfig.TranslationLanguage
                },
                cancellationToken);
        }
        catch
        {
            await session.DisposeAsync();
            throw;
        }

        return session;
    }

    internal static bool TryParseTranslationUpdate(string message, out TranslationLiveUpdate update)
    {
        update = new TranslationLiveUpdate();
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("type", out var typeElement) ||
                !string.Equals(typeElement.GetString(), "translation", StringComparison.OrdinalIgnoreCase) ||
                !root.TryGetProperty("text", out var textElement) ||
                string.IsNullOrWhiteSpace(textElement.GetString()))
            {
                return false;
            }

            update = new TranslationLiveUpdate
            {
                Revision = root.TryGetProperty("revision", out var revisionElement) &&
                    revisionElement.TryGetInt32(out var revision)
                    ? revision
                    : 0,
                SourceSequence = root.TryGetProperty("sourceSeq", out var sourceElement) &&
                    sourceElement.TryGetInt32(out var sourceSequence)
                    ? sourceSequence
                    : null,
                Language = root.TryGetProperty("language", out var languageElement) &&
                    !string.IsNullOrWhiteSpace(languageElement.GetString())
                    ? languageElement.GetString()!
                    : "ru",
                Text = textElement.GetString()!.Trim(),
                IsFinal = !root.TryGetProperty("isFinal", out var finalElement) ||
                    finalElement.ValueKind != JsonValueKind.False,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            return true;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    internal static bool TryReadErrorMessage(string message, out string errorMessage)
    {
        errorMessage = string.Empty;
        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("type", out var typeElement) ||
                !string.Equals(typeElement.GetString(), "error", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var reason = root.TryGetProperty("message", out var messageElement)
                ? messageElement.GetString()
                : null;
            errorMessage = string.IsNullOrWhiteSpace(reason)
                ? "Ошибка онлайн-перевода: подробности не указаны."
                : $"Ошибка онлайн-перевода: {reason.Trim().TrimEnd('.')}.";
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private sealed class TranslationStreamingSession : ITranslationStreamingSession
    {
        private readonly Func<TranslationLiveUpdate, ValueTask> _onTranslation;
        private readonly ClientWebSocket _socket;
        private readonly SemaphoreSlim _sendGate = new(1, 1);
        private readonly Task _receiveLoop;
        private readonly CancellationTokenSource _receiveLoopCancellation = new();

        public TranslationStreamingSession(
            ClientWebSocket socket,
            Func<TranslationLiveUpdate, ValueTask> onTranslation)
        {
            _socket = socket;
            _onTranslation = onTranslation;
            _receiveLoop = Task.Run(
                () => RunReceiveLoopAsync(_receiveLoopCancellation.Token),
                CancellationToken.None);
        }

        public bool IsConnected => _socket.State == WebSocketState.Open;

        public Task Completion => _receiveLoop;

        public ValueTask SendTurnAsync(TranscriptTurn turn, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(turn);
            if (string.IsNullOrWhiteSpace(turn.Text))
            {
                return ValueTask.CompletedTask;
            }

            return SendAsync(
                new { type = "turn", seq = turn.Sequence, text = turn.Text, isFinal = turn.IsFinal },
                cancellationToken);
        }

        public ValueTask SendPingAsync(CancellationToken cancellationToken = default)
            => SendAsync(new { type = "ping" }, cancellationToken);

        public ValueTask ResetAsync(CancellationToken cancellationToken = default)
            => SendAsync(new { type = "reset" }, cancellationToken);

        public async ValueTask SendAsync(object message, CancellationToken cancellationToken)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(message);
            await _sendGate.WaitAsync(cancellationToken);
            try
            {
                if (_socket.State != WebSocketState.Open)
                {
                    return;
                }

                await _socket.SendAsync(payload, WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
            }
            finally
            {
                _sendGate.Release();
            }
        }

        public async ValueTask CloseAsync(CancellationToken cancellationToken = default)
        {
            _receiveLoopCancellation.Cancel();

            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                try
                {
                    await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", cancellationToken);
                }
                catch (WebSocketException)
                {
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            _receiveLoopCancellation.Cancel();
            _socket.Abort();
            try
            {
                await _receiveLoop.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            finally
            {
                _receiveLoopCancellation.Dispose();
                _socket.Dispose();
            }
        }

        private async Task RunReceiveLoopAsync(CancellationToken cancellationToken)
        {
            var buffer = new byte[16 * 1024];
            var builder = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            var characters = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

            while (!cancellationToken.IsCancellationRequested)
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    throw new InvalidOperationException(
                        $"Сервер перевода закрыл соединение ({result.CloseStatusDescription ?? result.CloseStatus?.ToString() ?? "причина не указана"}).");
                }

                if (result.MessageType != WebSocketMessageType.Text)
                {
                    continue;
                }

                builder.Append(characters, 0, decoder.GetChars(buffer, 0, result.Count, characters, 0, result.EndOfMessage));
                if (!result.EndOfMessage)
                {
                    continue;
                }

                var payload = builder.ToString();
                builder.Clear();

                if (TryParseTranslationUpdate(payload, out var update))
                {
                    await _onTranslation(update);
                    continue;
                }

                if (TryReadErrorMessage(payload, out var errorMessage))
                {
                    throw new InvalidOperationException(errorMessage);
                }
            }
        }
    }
}
