/*
 * Checks session, draft, summary and mapping rules. Most tests start a LorrevexHarness server,
 * build a DI provider from it (signed in or not), resolve one service and assert on its state or
 * on what the server stored. `await using` disposes the harness at the end of each test. The last
 * two tests need no server: they deserialize JSON literals and check the GraphQL and billing
 * mappers in both directions.
 */
using System.Text.Json;
using Lorrevex.Application.Abstractions;
using Lorrevex.Application.Models;
using Lorrevex.Domain.Enums;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Configuration;
using Lorrevex.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lorrevex.Tests;

public sealed class ServiceRuleTests
{
    [Fact]
    public async Task StartingWithoutSignInFailsAndShowsWhy()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        // This provider comes from CreateProviderAsync rather than SignedInProviderAsync, so no
        // user is signed in when StartAsync runs.
        var orchestrator = (await harness.CreateProviderAsync()).GetRequiredService<ISessionOrchestrator>();

        // StartAsync returns a ValueTask, so AsTask is needed to hand Assert.ThrowsAsync the
        // Task-returning delegate it takes.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(
            () => orchestrator.StartAsync("Anonymous", "mic", LorrevexHarness.RuntimeConfig()).AsTask());

        // The thrown message must also reach CurrentState.ErrorText, and IsBusy must be cleared
        // after the failure.
        Assert.Equal(failure.Message, orchestrator.CurrentState.ErrorText);
        Assert.False(orchestrator.CurrentState.IsBusy);
    }

    [Fact]
    public async Task ALostSttServerShowsInTheStateOfTheActiveSession()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        // Grants 600 seconds of usage to the demo account before the session is started.
        harness.Server.Store.GrantSeconds(LorrevexHarness.DemoEmail, 600);
        var orchestrator = (await harness.SignedInProviderAsync()).GetRequiredService<ISessionOrchestrator>();
        await orchestrator.StartAsync("Lost", "mic", LorrevexHarness.RuntimeConfig());

        // Disposing the server mid-session drops the live STT connection; WaitUntilAsync then
        // polls until the state reports the disconnect.
        await harness.Server.DisposeAsync();
        await LorrevexHarness.WaitUntilAsync(() => !orchestrator.CurrentState.IsSttConnected);

        // Losing the STT server leaves the session active and sets a non-blank error text.
        Assert.True(orchestrator.CurrentState.IsActive);
        Assert.False(string.IsNullOrWhiteSpace(orchestrator.CurrentState.ErrorText));
        // The server is gone, so saving on stop fails and ErrorText must hold the Russian
        // save-failure text checked below.
        await orchestrator.StopAsync();
        Assert.Contains("Не удалось сохранить сессию", orchestrator.CurrentState.ErrorText);
    }

    [Fact]
    public async Task AnotherUsersDraftIsNotRecovered()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        var provider = await harness.SignedInProviderAsync();
        var drafts = provider.GetRequiredService<IDraftPersistenceService>();
        // Stores a draft for the session id "elsewhere" owned by "user-desktop"; the assert below
        // needs this draft to survive recovery unchanged.
        await drafts.SaveAsync(new SessionDraft { MeetingSessionId = "elsewhere", AuthUserId = "user-desktop" });

        await provider.GetRequiredService<ISessionOrchestrator>().RecoverPendingSessionAsync();

        Assert.Equal("elsewhere", (await drafts.LoadAsync())?.MeetingSessionId);
    }

    [Fact]
    public async Task ASummaryIsSavedOverAnOutdatedRevision()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        var provider = await harness.SignedInProviderAsync();
        var sessions = provider.GetRequiredService<IMeetingSessionService>();
        var workspaceId = provider.GetRequiredService<LorrevexEnvironmentOptions>().DefaultWorkspaceId;
        // The helper saves a completed session; the update below bumps its revision on the server,
        // so `stale` is one revision behind.
        var stale = await SummaryAndHistoryJobTests.SaveCompletedAsync(sessions, workspaceId, "Stale", "Line one", 10);
        await sessions.UpdateAsync(stale with { DurationSeconds = 11 });

        var summarised = await provider.GetRequiredService<ISummaryGenerationService>()
            .GenerateAndSaveSummaryAsync(stale, new SummaryGenerationContext(SummaryGenerationOrigin.LiveSession));

        // With stale.Revision = r, the duration update gives r+1 and the summary save gives r+2,
        // so the summary is written over the newer revision instead of failing.
        Assert.Equal(stale.Revision + 2, summarised.Revision);
        // The expected summary is the single transcript line prefixed with "- ".
        Assert.Equal("- Line one", (await sessions.GetAsync(stale.Id)).SummaryText);
    }

    [Fact]
    public void GraphqlPayloadsMapToSessionsAndBack()
    {
        var payload = JsonSerializer.Deserialize<GraphqlMeetingSessionPayload>(
            """
            {"id":"s1","revision":0,"status":"canceled","title":"","startedAt":"2026-01-02T03:04:05Z",
             "translationEnabled":false,"translationLanguage":"off","transcriptText":"first\nsecond",
             "translationJson":[{"text":"eins","sourceSeq":1,"language":"de"}],"sessionParams":{"startWithMicrophone":false}}
            """,
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        var session = MeetingSessionGraphqlMapper.MapSession(payload);

        // The mapper normalises the payload: revision 0 becomes 1, "canceled" becomes Cancelled,
        // an empty title becomes "Untitled session", and the language "off" becomes null.
        Assert.Equal((1, MeetingSessionStatus.Cancelled, "Untitled session", (string?)null), (session.Revision, session.Status, session.Title, session.TranslationLanguage));
        // transcriptText is split on newlines, giving one turn per line.
        Assert.Equal(["first", "second"], session.Transcript.Select(turn => turn.Text));
        Assert.Equal((int?)1, session.Translations.Single().SourceSequence);
        Assert.False(session.RuntimeConfig.StartWithMicrophone);

        // Mapping back writes the status in lowercase and turns a null translation language into
        // "off"; the payload had no endedAt, and the update input has no such key.
        var input = MeetingSessionGraphqlMapper.CreateUpdateInput(session with { Status = MeetingSessionStatus.Completed });
        Assert.Equal(("completed", "off"), ((string)input["status"]!, (string)input["translationLanguage"]!));
        Assert.False(input.ContainsKey("endedAt"));
    }

    [Fact]
    public void BillingSummariesMapFromNestedAndFlatPayloads()
    {
        // The nested shape carries subscription and usage objects; the flat shape carries
        // top-level fields, including the snake_case expired_at.
        var nested = ApiBillingService.BillingSummaryMapper.Map(JsonSerializer.Deserialize<ApiBillingService.BillingSummaryTransportPayload>(
            """{"workspaceId":"w","subscription":{"status":"active","planName":"pro"},"usage":{"remainingSeconds":90,"isLimitReached":false}}"""));
        var flat = ApiBillingService.BillingSummaryMapper.Map(JsonSerializer.Deserialize<ApiBillingService.BillingSummaryTransportPayload>(
            """{"canTranscribe":false,"secondsRemaining":5,"plan":"free","status":"expired","expired_at":"2026-01-01T00:00:00Z"}"""));

        // The nested payload has no canTranscribe field, yet CanUseTranscription comes out true
        // while isLimitReached is false.
        Assert.Equal((true, 90, "pro", "active", "w"), (nested.CanUseTranscription, nested.RemainingSeconds, nested.PlanName, nested.SubscriptionStatus, nested.WorkspaceId));
        Assert.Equal((false, 5, "free", "expired"), (flat.CanUseTranscription, flat.RemainingSeconds, flat.PlanName, flat.SubscriptionStatus));
        Assert.NotNull(flat.SubscriptionExpiredAtUtc);
    }
}
