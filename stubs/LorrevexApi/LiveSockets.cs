// Stand-in for the Lorrevex API server: the speech-to-text and live translation sockets and the AI
// completions. No served package recognises, translates or summarises here, so each answer is plain
// and computed from what it receives, as the README's stand-in section describes.
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lorrevex.StandIn;

internal static class LiveSockets
{
    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<StandInStore>();

        app.Map("/api/stt/deepgram/live", async (HttpContext context) =>
        {
            if (await AcceptAsync(context, store) is not { } socket)
            {
                return;
            }

            var sampleRate = int.TryParse(context.Request.Query["sample_rate"], out var rate) ? rate : 16_000;
            await RunSpeechToTextAsync(socket, sampleRate * 2, context.RequestAborted);
        });

        app.Map("/api/ai/translation/live", async (HttpContext context) =>
        {
            if (await AcceptAsync(context, store) is not { } socket)
            {
                return;
            }

            await RunTranslationAsync(socket, context.RequestAborted);
        });

        app.MapPost("/api/ai/deepseek/chat/completions", (HttpContext context, JsonObject body) =>
        {
            if (AuthEndpoints.ResolveUser(context, store) is null)
            {
                return AuthEndpoints.Unauthorized();
            }

            var userText = body["messages"]?.AsArray()
                .LastOrDefault(message => message?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(userText))
            {
                return Results.BadRequest(new { error = new { message = "A user message is required." } });
            }

            var bullets = userText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => "- " + line);
            return Results.Json(new { choices = new[] { new { message = new { role = "assistant", content = string.Join('\n', bullets) } } } });
        });
    }

    private static async Task<WebSocket?> AcceptAsync(HttpContext context, StandInStore store)
    {
        if (AuthEndpoints.ResolveUser(context, store) is null)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return null;
        }

        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return null;
        }

        return await context.WebSockets.AcceptWebSocketAsync();
    }

    /// <summary>For each second of PCM16 audio: an interim result, a final one with the second's level, an UtteranceEnd.</summary>
    private static async Task RunSpeechToTextAsync(WebSocket socket, int bytesPerSecond, CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        var pending = new List<byte>();
        var second = 0;
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closing", cancellationToken);
                return;
            }

            if (result.MessageType != WebSocketMessageType.Binary)
            {
                continue;
            }

            if (result.Count % 2 != 0)
            {
                await SendAsync(socket, new { type = "Error", description = "Аудио должно быть в формате PCM16." }, cancellationToken);
                await socket.CloseOutputAsync(WebSocketCloseStatus.InvalidPayloadData, "invalid audio", cancellationToken);
                return;
            }

            pending.AddRange(buffer.AsSpan(0, result.Count));
            while (pending.Count >= bytesPerSecond)
            {
                var samples = pending.GetRange(0, bytesPerSecond).ToArray();
                pending.RemoveRange(0, bytesPerSecond);
                second++;
                var level = MeasureLevel(samples);
                await SendAsync(socket, SttResult(second, $"second {second}", isFinal: false, confidence: 0.5), cancellationToken);
                await SendAsync(socket, SttResult(second, $"second {second} level {level:0.000}", isFinal: true, confidence: 0.9), cancellationToken);
                await SendAsync(socket, new { type = "UtteranceEnd", last_word_end = (double)second }, cancellationToken);
            }
        }
    }

    private static object SttResult(int second, string transcript, bool isFinal, double confidence) => new
    {
        type = "Results",
        is_final = isFinal,
        speech_final = isFinal,
        start = (double)(second - 1),
        duration = 1.0,
        channel = new { alternatives = new[] { new { transcript, confidence } } }
    };

    private static double MeasureLevel(byte[] pcm16)
    {
        double sum = 0;
        for (var offset = 0; offset + 1 < pcm16.Length; offset += 2)
        {
            var sample = BitConverter.ToInt16(pcm16, offset) / 32768.0;
            sum += sample * sample;
        }

        return Math.Sqrt(sum / Math.Max(1, pcm16.Length / 2));
    }

    /// <summary>Each turn is answered by a draft and then a final translation, both marked with the target language;
    /// the stand-in keeps no context, so reset has nothing to forget.</summary>
    private static async Task RunTranslationAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        var message = new StringBuilder();
        string? targetLanguage = null;
        var revision = 0;
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closing", cancellationToken);
                return;
            }

            message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            if (!result.EndOfMessage)
            {
                continue;
            }

            var frame = JsonNode.Parse(message.ToString());
            message.Clear();
            switch (frame?["type"]?.GetValue<string>())
            {
                case "start":
                    targetLanguage = frame["targetLanguage"]?.GetValue<string>() ?? "ru";
                    break;
                case "ping":
                    await SendAsync(socket, new { type = "pong" }, cancellationToken);
                    break;
                case "reset":
                    break;
                case "turn" when targetLanguage is not null:
                    var seq = frame["seq"]!.GetValue<int>();
                    var text = frame["text"]?.GetValue<string>() ?? string.Empty;
                    var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var draft = string.Join(' ', words.Take((words.Length + 1) / 2));
                    await SendAsync(socket, Translation(++revision, seq, targetLanguage, draft, isFinal: false), cancellationToken);
                    await SendAsync(socket, Translation(++revision, seq, targetLanguage, text, isFinal: true), cancellationToken);
                    break;
                default:
                    await SendAsync(socket, new { type = "error", message = "Ожидалось сообщение start, затем turn, ping или reset." }, cancellationToken);
                    break;
            }
        }
    }

    private static object Translation(int revision, int sourceSeq, string language, string text, bool isFinal)
        => new { type = "translation", revision, sourceSeq, language, text = $"[{language}] {text}", isFinal };

    /// <summary>Non-ASCII text goes out as plain UTF-8, as a real server writes it.</summary>
    private static readonly JsonSerializerOptions Utf8Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static Task SendAsync(WebSocket socket, object message, CancellationToken cancellationToken)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, Utf8Json), WebSocketMessageType.Text, true, cancellationToken);
}
