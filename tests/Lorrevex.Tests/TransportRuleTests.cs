/*
 * Tests the live-socket frame parsers, the URI and profile settings, and two live sockets against
 * the harness. The parsers are static Try methods: frames with no usable update, unknown types or
 * malformed JSON return false instead of throwing. Addresses are checked only after ApplyDefaults,
 * which derives paths, schemes and fallbacks from the raw options. The socket tests run the STT
 * and translation clients against the harness server and check error frames, large multi-byte
 * messages and a clean close.
 */
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Enums;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Auth;
using Lorrevex.Infrastructure.Configuration;
using Lorrevex.Infrastructure.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace Lorrevex.Tests;

public sealed class TransportRuleTests
{
    [Fact]
    public void SttFramesParseIntoInterimFinalAndUtteranceEndUpdates()
    {
        Assert.True(SttLiveSocketClient.TryParseTranscriptUpdate(
            """{"type":"Results","is_final":false,"start":1.5,"duration":0.5,"channel":{"alternatives":[{"transcript":" hello ","confidence":0.8}]}}""",
            out var interim));
        // Interim results keep is_final false, trim the transcript, and copy start and confidence
        // straight from the frame.
        Assert.Equal(("hello", false, 1.5, 0.8), (interim.Text, interim.IsFinal, interim.StartSeconds, interim.Confidence));

        Assert.True(SttLiveSocketClient.TryParseTranscriptUpdate(
            """{"type":"Results","is_final":true,"speech_final":true,"channel":{"alternatives":[{"transcript":"hello there"}]}}""",
            out var final));
        Assert.True(final.IsFinal && final.IsSpeechFinal);

        // An UtteranceEnd frame counts as both an utterance end and a final update, with
        // last_word_end becoming StartSeconds (3.2 here).
        Assert.True(SttLiveSocketClient.TryParseTranscriptUpdate("""{"type":"UtteranceEnd","last_word_end":3.2}""", out var end));
        Assert.True(end.IsUtteranceEnd && end.IsFinal);
        Assert.Equal(3.2, end.StartSeconds);

        // A whitespace-only transcript, a Metadata frame and non-JSON text all yield false rather
        // than an exception.
        Assert.False(SttLiveSocketClient.TryParseTranscriptUpdate(
            """{"type":"Results","is_final":true,"channel":{"alternatives":[{"transcript":"  "}]}}""", out _));
        Assert.False(SttLiveSocketClient.TryParseTranscriptUpdate("""{"type":"Metadata"}""", out _));
        Assert.False(SttLiveSocketClient.TryParseTranscriptUpdate("not json", out _));
    }

    [Fact]
    public void TranslationFramesParseIntoUpdatesAndServerErrors()
    {
        Assert.True(TranslationLiveSocketClient.TryParseTranslationUpdate(
            """{"type":"translation","revision":4,"sourceSeq":2,"language":"de","text":" Hallo ","isFinal":false}""",
            out var update));
        // The translation text is trimmed, and sourceSeq maps to a nullable int.
        Assert.Equal((4, (int?)2, "de", "Hallo", false), (update.Revision, update.SourceSequence, update.Language, update.Text, update.IsFinal));

        Assert.True(TranslationLiveSocketClient.TryParseTranslationUpdate("""{"type":"translation","revision":1,"text":"x"}""", out var bare));
        // Missing fields fall back: no sourceSeq gives null, no language gives "ru", and no
        // isFinal gives true.
        Assert.Equal((null, "ru", true), (bare.SourceSequence, bare.Language, bare.IsFinal));

        Assert.False(TranslationLiveSocketClient.TryParseTranslationUpdate("""{"type":"pong"}""", out _));
        // A non-numeric revision makes the whole frame unparseable.
        Assert.False(TranslationLiveSocketClient.TryParseTranslationUpdate("""{"type":"translation","revision":"x","text":"y"}""", out _));

        Assert.True(TranslationLiveSocketClient.TryReadErrorMessage("""{"type":"error","message":"Квота исчерпана."}""", out var error));
        // Server error messages are wrapped in a localised translation-error prefix; frames of
        // other types return false.
        Assert.Equal("Ошибка онлайн-перевода: Квота исчерпана.", error);
        Assert.False(TranslationLiveSocketClient.TryReadErrorMessage("""{"type":"translation"}""", out _));
    }

    [Fact]
    public void SettingsBuildTheApiAndSocketAddresses()
    {
        var options = new LorrevexEnvironmentOptions { ApiOrigin = "https://api.example.test/", DataRootPath = "/data/lorrevex", DefaultWorkspaceId = " " };
        // ApplyDefaults must run before the derived getters: it builds DatabasePath under
        // DataRootPath and replaces the blank workspace id with DefaultWorkspaceIdValue.
        options.ApplyDefaults();

        // The trailing slash on ApiOrigin does not produce a double slash before "graphql".
        Assert.Equal("https://api.example.test/graphql", options.GetGraphqlUri().ToString());
        Assert.Equal(Path.Combine("/data/lorrevex", "lorrevex.db"), options.DatabasePath);
        Assert.Equal(LorrevexEnvironmentOptions.DefaultWorkspaceIdValue, options.DefaultWorkspaceId);
        // An https origin becomes a wss socket; for the language argument "xx" the query asserts
        // language=en, with a 16000 Hz sample rate.
        var stt = options.GetSttLiveWebSocketUri("xx");
        Assert.Equal(("wss", "/api/stt/deepgram/live"), (stt.Scheme, stt.AbsolutePath));
        Assert.Contains("language=en", stt.Query);
        Assert.Contains("sample_rate=16000", stt.Query);

        var local = new LorrevexEnvironmentOptions { ApiOrigin = "http://127.0.0.1:5080", Profile = AppEnvironment.Local };
        local.ApplyDefaults();
        // Under the Local profile, an http origin gives a plain ws socket address, and the
        // redirect URI points at the local port 5173 callback.
        Assert.Equal("ws://127.0.0.1:5080/api/ai/translation/live", local.GetTranslationLiveWebSocketUri().ToString());
        Assert.Equal("http://localhost:5173/apple-auth-callback", local.AppleRedirectUri);
        // The token is appended as access_token after the existing query, with "+" percent-encoded
        // as %2B.
        Assert.Equal(
            "ws://h:1/live?language=ru&access_token=a%2Bb",
            AuthorizedWebSocketFactory.BuildAuthorizedUri(new Uri("ws://h:1/live?language=ru"), "a+b").ToString());
    }

    [Fact]
    public void ProfilesAndTokenExpiryAreReadFromTheirSources()
    {
        // An explicit profile variable wins, DOTNET_ENVIRONMENT "development" maps to Dev, no
        // source gives Prod, and an attached debugger with no source gives Dev.
        Assert.Equal(AppEnvironment.Local, EnvironmentProfileResolver.Resolve(name => name == "SOLNOVIA_APP_PROFILE" ? "Local" : null));
        Assert.Equal(AppEnvironment.Dev, EnvironmentProfileResolver.Resolve(name => name == "DOTNET_ENVIRONMENT" ? "development" : null));
        Assert.Equal(AppEnvironment.Prod, EnvironmentProfileResolver.Resolve(_ => null));
        Assert.Equal(AppEnvironment.Dev, EnvironmentProfileResolver.Resolve(_ => null, isDebuggerAttached: true));
        // Unknown profile names throw rather than falling back to a default.
        Assert.Throws<InvalidOperationException>(() => EnvironmentProfileResolver.Parse("staging"));

        // A three-part token yields its expiry as a DateTimeOffset; a token without dot-separated
        // parts gives null.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_900_000_000), JsonWebTokenParser.TryGetExpirationUtc("e30.eyJleHAiOjE5MDAwMDAwMDB9.sig"));
        Assert.Null(JsonWebTokenParser.TryGetExpirationUtc("opaque-token"));
    }

    [Fact]
    public async Task AnSttServerErrorFrameFailsTheSocketWithALocalisedReason()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        var provider = await harness.SignedInProviderAsync();
        var stt = provider.GetRequiredService<ISttStreamingService>();
        var session = await stt.OpenSessionAsync(_ => ValueTask.CompletedTask, LorrevexHarness.RuntimeConfig());

        // Three bytes are not a whole number of 16-bit PCM samples, and the harness answers them
        // with an error frame.
        await session.SendAudioAsync(new AudioChunk { Payload = new byte[3] });

        // The server error frame faults the session's Completion task with the message under a
        // localised speech-recognition prefix, instead of surfacing through the update callback.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => session.Completion);
        Assert.Equal("Ошибка распознавания речи: Аудио должно быть в формате PCM16.", failure.Message);
    }

    [Fact]
    public async Task LiveSocketsKeepSplitCharactersWholeAndCloseWithAHandshake()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        var provider = await harness.SignedInProviderAsync();
        var stt = await provider.GetRequiredService<ISttStreamingService>()
            .OpenSessionAsync(_ => ValueTask.CompletedTask, LorrevexHarness.RuntimeConfig());
        string? translated = null;
        var translation = await provider.GetRequiredService<ITranslationStreamingService>().OpenSessionAsync(
            "workspace", "session", LorrevexHarness.RuntimeConfig(),
            update => { if (update.IsFinal) translated = update.Text; return ValueTask.CompletedTask; });
        // "я " repeated 40,000 times and trimmed is 79,999 characters, or 119,999 UTF-8 bytes,
        // since each "я" takes two bytes; the message spans many receive buffers, so a character
        // split across buffer boundaries would corrupt the echo.
        var longTurn = string.Concat(Enumerable.Repeat("я ", 40_000)).Trim();

        await translation.SendTurnAsync(new TranscriptTurn { Sequence = 1, Text = longTurn, IsFinal = true });
        await LorrevexHarness.WaitUntilAsync(() => translated is not null);
        // The harness echoes the turn with a "[ru] " prefix, so an exact match shows every
        // multi-byte character arrived whole.
        Assert.Equal("[ru] " + longTurn, translated);

        // Both sockets are closed before their Completion tasks are awaited; those tasks must
        // finish without faulting once the close handshake ends.
        await stt.CloseAsync();
        await translation.CloseAsync();
        await stt.Completion;
        await translation.Completion;
    }
}
