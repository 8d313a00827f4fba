// Stand-in for the Lorrevex API server: started with
// `dotnet run --project stubs/LorrevexApi -- --urls http://127.0.0.1:5080`.
using Lorrevex.StandIn;

var app = LorrevexApiStandIn.Build(args);
app.Run();
