/*
 * Tests summary generation for a live session and for a session opened from history, plus history
 * paging and search, against the harness server. The live path records a real session through the
 * orchestrator. The history path saves sessions directly through SaveCompletedAsync. That helper
 * is internal static so ServiceRuleTests can reuse it. History summaries depend on the granted
 * usage seconds: they are rejected before any grant and succeed after one.
 */
using Lorrevex.Application.Abstractions;
using Lorrevex.Application.Exceptions;
using Lorrevex.Application.Models;
using Lorrevex.Domain.Enums;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Lorrevex.Tests;

public sealed class SummaryAndHistoryJobTests
{
    [Fact]
    public async Task TheLiveSessionSummaryIsSavedToItsServerSession()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        harness.Server.Store.GrantSeconds(LorrevexHarness.DemoEmail, 600);
        var provider = await harness.SignedInProviderAsync();
        var orchestrator = provider.GetRequiredService<ISessionOrchestrator>();
        // Translation is turned off so only the STT stream feeds the transcript.
        await orchestrator.StartAsync("Summarised", "mic", LorrevexHarness.RuntimeConfig(translation: false));
        // Waits until the harness STT stream has produced at least one final turn, so the summary
        // has text to work from.
        await LorrevexHarness.WaitUntilAsync(() => orchestrator.CurrentState.Session!.Transcript.Any(turn => turn.IsFinal));
        await orchestrator.StopAsync();

        var summarised = await provider.GetRequiredService<ISummaryGenerationService>().GenerateAndSaveSummaryAsync(
            orchestrator.CurrentState.Session!,
            new SummaryGenerationContext(SummaryGenerationOrigin.LiveSession));

        // Only the start of the summary is fixed; it is the first final turn's text prefixed with
        // "- ".
        Assert.StartsWith("- second 1 level 0.000", summarised.SummaryText);
        var saved = await provider.GetRequiredService<IMeetingSessionService>().GetAsync(summarised.Id);
        // Reading the session back checks that the summary was persisted on the server as well as
        // returned.
        Assert.Equal(summarised.SummaryText, saved.SummaryText);
        Assert.True(saved.HasSummary);
    }

    [Fact]
    public async Task HistoryListsSearchesOpensAndSummarisesWithinTheUsersMinutes()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        var provider = await harness.SignedInProviderAsync();
        var sessions = provider.GetRequiredService<IMeetingSessionService>();
        var workspaceId = provider.GetRequiredService<LorrevexEnvironmentOptions>().DefaultWorkspaceId;
        // Budget review is 40 seconds long and is saved before Hiring (20 seconds); the paging
        // asserts rely on this order.
        var budget = await SaveCompletedAsync(sessions, workspaceId, "Budget review", "We agreed the budget", 40);
        await SaveCompletedAsync(sessions, workspaceId, "Hiring", "Two new engineers", 20);

        // With limit 1 the later-saved Hiring comes first, its NextCursor leads to Budget review,
        // and the last page has a null cursor.
        var all = await sessions.ListAsync(workspaceId, limit: 1);
        var next = await sessions.ListAsync(workspaceId, limit: 1, cursor: all.NextCursor);
        // The lower-case query "budget" returns only the Budget review session.
        var found = await sessions.ListAsync(workspaceId, search: "budget");
        Assert.Equal("Hiring", all.Items.Single().Title);
        Assert.Equal("Budget review", next.Items.Single().Title);
        Assert.Null(next.NextCursor);
        Assert.Equal(budget.Id, found.Items.Single().Id);

        var opened = await sessions.GetAsync(budget.Id);
        Assert.Equal("We agreed the budget", opened.Transcript.Single().Text);

        var summaries = provider.GetRequiredService<ISummaryGenerationService>();
        var history = new SummaryGenerationContext(SummaryGenerationOrigin.History);
        // Before any seconds are granted, a history-origin summary is rejected with
        // BillingUsageRejectedException.
        await Assert.ThrowsAsync<BillingUsageRejectedException>(() => summaries.GenerateAndSaveSummaryAsync(opened, history));
        // Grants 30 seconds; after this grant and one summary, billing must report 20 seconds
        // remaining.
        harness.Server.Store.GrantSeconds(LorrevexHarness.DemoEmail, 30);

        var summarised = await summaries.GenerateAndSaveSummaryAsync(opened, history);

        Assert.Equal("- We agreed the budget", summarised.SummaryText);
        Assert.Equal(20, (await provider.GetRequiredService<IBillingService>().GetSummaryAsync()).RemainingSeconds);
    }

    /// <summary>
    /// Creates a session on the server and at once updates it to Completed with the given duration,
    /// an end time and one final turn (Sequence 1). It returns the session as updated, so its
    /// Revision is the post-update one.
    /// </summary>
    internal static async Task<MeetingSession> SaveCompletedAsync(
        IMeetingSessionService sessions, string workspaceId, string title, string text, int durationSeconds)
    {
        var started = await sessions.StartAsync(workspaceId, title, "mic", LorrevexHarness.RuntimeConfig(translation: false));
        return await sessions.UpdateAsync(started with
        {
            Status = MeetingSessionStatus.Completed,
            DurationSeconds = durationSeconds,
            EndedAtUtc = DateTimeOffset.UtcNow,
            Transcript = [new TranscriptTurn { Sequence = 1, Text = text, IsFinal = true }]
        });
    }
}
