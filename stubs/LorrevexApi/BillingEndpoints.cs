// Stand-in for the Lorrevex API server: billing. A plain stand-in of the real billing service:
// every user is unpaid until a test's own call (StandInStore.GrantSeconds) gives minutes.
using System.Text.Json.Nodes;

namespace Lorrevex.StandIn;

internal static class BillingEndpoints
{
    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<StandInStore>();

        app.MapGet("/api/billing/summary", (HttpContext context) =>
        {
            if (AuthEndpoints.ResolveUser(context, store) is not { } user)
            {
                return AuthEndpoints.Unauthorized();
            }

            lock (store.Gate)
            {
                var account = store.Billing(user);
                return Results.Json(new
                {
                    workspaceId = store.Settings.WorkspaceId,
                    subscription = Subscription(account),
                    usage = Usage(account)
                });
            }
        });

        app.MapPost("/api/billing/usage-events", (HttpContext context, JsonObject body) =>
        {
            if (AuthEndpoints.ResolveUser(context, store) is not { } user)
            {
                return AuthEndpoints.Unauthorized();
            }

            lock (store.Gate)
            {
                var account = store.Billing(user);
                int accepted = 0, duplicates = 0;
                var rejected = new List<object>();
                foreach (var usageEvent in body["events"]?.AsArray() ?? [])
                {
                    var eventId = usageEvent?["eventId"]?.GetValue<string>() ?? string.Empty;
                    var seconds = usageEvent?["durationSeconds"]?.GetValue<int>() ?? 0;
                    if (account.SeenEventIds.Contains(eventId))
                    {
                        duplicates++;
                    }
                    else if (account.Status != "active")
                    {
                        rejected.Add(new { eventId, reason = "Подписка не активна. Оформите тариф, чтобы продолжить." });
                    }
                    else if (seconds > account.RemainingSeconds)
                    {
                        rejected.Add(new { eventId, reason = "Доступные минуты закончились." });
                    }
                    else
                    {
                        account.SeenEventIds.Add(eventId);
                        account.RemainingSeconds -= seconds;
                        accepted++;
                    }
                }

                return Results.Json(new
                {
                    acceptedEvents = accepted,
                    duplicateEvents = duplicates,
                    rejectedEvents = rejected,
                    serverTime = DateTimeOffset.UtcNow,
                    subscription = Subscription(account),
                    usage = Usage(account)
                });
            }
        });
    }

    private static object Subscription(BillingAccount account) => new
    {
        status = account.Status,
        planName = account.PlanName,
        currentPeriodEnd = account.Status == "active" ? DateTimeOffset.UtcNow.AddDays(30) : (DateTimeOffset?)null
    };

    private static object Usage(BillingAccount account) => new
    {
        remainingSeconds = account.RemainingSeconds,
        canUseTranscription = account.CanUseTranscription,
        isLimitReached = account.RemainingSeconds <= 0
    };
}
