using Lorrevex.Application.Abstractions;
using Lorrevex.Application.Exceptions;
using Lorrevex.Domain.Enums;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lorrevex.Tests;

public sealed class ListeningJobTests
{
    [Fact]
    public async Task AnUnpaidUserCannotStartListening()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        var provider = await harness.SignedInProviderAsync();
        var orchestrator = provider.GetRequiredService<ISessionOrchestrator>();

        var billing = await provider.GetRequiredService<IBillingService>().GetSummaryAsync();
        Assert.Equal(("none", 0, false), (billing.SubscriptionStatus, billing.RemainingSeconds, billing.CanUseTranscription));

        await Assert.ThrowsAsync<BillingUsageRejectedException>(
            () => orchestrator.StartAsync("Unpaid", "mic", LorrevexHarness.RuntimeConfig()).AsTask());

        var state = orchestrator.CurrentState;
        Assert.False(state.IsActive || state.IsBusy);
        Assert.False(string.IsNullOrWhiteSpace(state.ErrorText));
        Assert.Empty(harness.Server.Store.MeetingSessions);
    }

    [Fact]
    public async Task AListeningSessionIsTranscribedTranslatedBilledAndSaved()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        harness.Server.Store.GrantSeconds(LorrevexHarness.DemoEmail, 600);
        var provider = await harness.SignedInProviderAsync();
        var orchestrator = provider.GetRequiredService<ISessionOrchestrator>();
        var interimSequences = new HashSet<int>();
        orchestrator.StateChanged += (_, state) =>
        {
            foreach (var turn in state.Session?.Transcript.Where(turn => !turn.IsFinal) ?? [])
            {
                lock (interimSequences)
                {
                    interimSequences.Add(turn.Sequence);
                }
            }
        };

        await orchestrator.StartAsync("Weekly sync", "mic", LorrevexHarness.RuntimeConfig());
        Assert.True(orchestrator.CurrentState.IsActive);
        await LorrevexHarness.WaitUntilAsync(() =>
            orchestrator.CurrentState.Session!.Translations.Count(translation => translation.IsFinal) >= 2);
        await orchestrator.StopAsync();

        var state = orchestrator.CurrentState;
        var session = state.Session!;
        Assert.False(state.IsActive);
        Assert.True(state.SentAudioChunkCount > 0);
        Assert.Contains(1, interimSequences);
        Assert.Equal("second 1 level 0.000", session.Transcript.Single(turn => turn.Sequence == 1).Text);
        Assert.Equal("[ru] second 1 level 0.000", session.Translations.Single(translation => translation.SourceSequence == 1).Text);

        var saved = await provider.GetRequiredService<IMeetingSessionService>().GetAsync(session.Id);
        Assert.Equal(MeetingSessionStatus.Completed, saved.Status);
        Assert.NotNull(saved.EndedAtUtc);
        Assert.Equal(session.Transcript.Select(turn => turn.Text), saved.Transcript.Select(turn => turn.Text));
        Assert.Equal(session.Translations.Select(item => item.Text), saved.Translations.Select(item => item.Text));
        Assert.True((await provider.GetRequiredService<IBillingService>().GetSummaryAsync()).RemainingSeconds < 600);
        Assert.Null(await provider.GetRequiredService<IDraftPersistenceService>().LoadAsync());
    }

    [Fact]
    public async Task AContinuedSessionIsBilledForItsContinuedPart()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        harness.Server.Store.GrantSeconds(LorrevexHarness.DemoEmail, 600);
        var provider = await harness.SignedInProviderAsync();
        var orchestrator = provider.GetRequiredService<ISessionOrchestrator>();
        var billing = provider.GetRequiredService<IBillingService>();

        await orchestrator.StartAsync("Continued", "mic", LorrevexHarness.RuntimeConfig(translation: false));
        await Task.Delay(1200);
        await orchestrator.StopAsync();
        var afterFirstPart = (await billing.GetSummaryAsync()).RemainingSeconds;
        await orchestrator.StartAsync("Continued", "mic", LorrevexHarness.RuntimeConfig(translation: false), continueCurrentSession: true);
        await Task.Delay(1200);
        await orchestrator.StopAsync();

        Assert.True((await billing.GetSummaryAsync()).RemainingSeconds < afterFirstPart);
    }

    [Fact]
    public async Task RecordingWritesAWavFileOfTheCapturedAudioAndCatalogsIt()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        harness.Server.Store.GrantSeconds(LorrevexHarness.DemoEmail, 600);
        var provider = await harness.SignedInProviderAsync();
        var orchestrator = provider.GetRequiredService<ISessionOrchestrator>();

        await orchestrator.StartAsync("Recorded", "mic", LorrevexHarness.RuntimeConfig(translation: false, recording: true));
        await LorrevexHarness.WaitUntilAsync(() => orchestrator.CurrentState.CapturedAudioChunkCount >= 4);
        await orchestrator.StopAsync();

        var state = orchestrator.CurrentState;
        var bytes = await File.ReadAllBytesAsync(state.LocalRecordingPath!);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
        Assert.Equal(16_000, BitConverter.ToInt32(bytes, 24));
        Assert.Equal(bytes.Length - 44, BitConverter.ToInt32(bytes, 40));
        Assert.Equal(state.CapturedAudioChunkCount * 8_000, bytes.Length - 44);
        Assert.Equal(
            Path.GetFullPath(state.LocalRecordingPath!),
            await provider.GetRequiredService<ILocalRecordingCatalog>().GetPathAsync(state.Session!.Id));
    }

    [Fact]
    public async Task ASessionLeftUnstoppedIsRecoveredOnTheNextStart()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        harness.Server.Store.GrantSeconds(LorrevexHarness.DemoEmail, 600);
        var timing = new DesktopSessionOrchestratorTiming { PeriodicAutosaveInterval = TimeSpan.FromMilliseconds(300) };
        var crashed = await harness.SignedInProviderAsync(timing);
        var orchestrator = crashed.GetRequiredService<ISessionOrchestrator>();
        var drafts = crashed.GetRequiredService<IDraftPersistenceService>();
        await orchestrator.StartAsync("Crashed", "mic", LorrevexHarness.RuntimeConfig(translation: false));
        var sessionId = orchestrator.CurrentState.Session!.Id;
        await LorrevexHarness.WaitUntilAsync(() => drafts.LoadAsync().AsTask().Result?.Transcript.Any(turn => turn.IsFinal) == true);
        await crashed.DisposeAsync();

        var restarted = await harness.CreateProviderAsync();
        var recovering = restarted.GetRequiredService<ISessionOrchestrator>();
        await recovering.RecoverPendingSessionAsync();
        Assert.Equal("Crashed", recovering.CurrentState.Session!.Title);

        var saved = await restarted.GetRequiredService<IMeetingSessionService>().GetAsync(sessionId);
        Assert.Equal(MeetingSessionStatus.Completed, saved.Status);
        Assert.StartsWith("second 1 level", saved.Transcript.First().Text);
        Assert.Null(await restarted.GetRequiredService<IDraftPersistenceService>().LoadAsync());
    }

    [Fact]
    public async Task ARejectedUsageEventStopsTheSessionWithItsReason()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        harness.Server.Store.GrantSeconds(LorrevexHarness.DemoEmail, 2);
        var timing = new DesktopSessionOrchestratorTiming { BillingHeartbeatInterval = TimeSpan.FromMilliseconds(1100) };
        var provider = await harness.SignedInProviderAsync(timing);
        var orchestrator = provider.GetRequiredService<ISessionOrchestrator>();

        await orchestrator.StartAsync("Short of minutes", "mic", LorrevexHarness.RuntimeConfig(translation: false));
        await LorrevexHarness.WaitUntilAsync(() => !orchestrator.CurrentState.IsActive && !orchestrator.CurrentState.IsBusy);

        Assert.Equal("Доступные минуты закончились.", orchestrator.CurrentState.ErrorText);
        var saved = await provider.GetRequiredService<IMeetingSessionService>().GetAsync(orchestrator.CurrentState.Session!.Id);
        Assert.Equal(MeetingSessionStatus.Completed, saved.Status);
    }
}
