// Stand-in for the Lorrevex API server (the README's stand-in section): builds the host, maps every
// route, and lets tests start it in-process on a free loopback port.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Lorrevex.StandIn;

public sealed class LorrevexApiStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private LorrevexApiStandIn(WebApplication app)
    {
        _app = app;
    }

    public Uri BaseAddress => new(_app.Services.GetRequiredService<IServer>()
        .Features.Get<IServerAddressesFeature>()!.Addresses.First());

    public StandInStore Store => _app.Services.GetRequiredService<StandInStore>();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.AddSingleton(sp => new StandInStore(
            sp.GetRequiredService<IConfiguration>().GetSection("StandIn").Get<StandInSettings>() ?? new StandInSettings()));

        var app = builder.Build();
        app.UseWebSockets();
        AuthEndpoints.Map(app);
        BillingEndpoints.Map(app);
        MeetingSessionGraphql.Map(app);
        LiveSockets.Map(app);
        return app;
    }

    public static async Task<LorrevexApiStandIn> StartAsync()
    {
        var app = Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return new LorrevexApiStandIn(app);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync(TimeSpan.FromSeconds(2));
        await _app.DisposeAsync();
    }
}
