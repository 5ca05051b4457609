// Stand-in for the suite's web service (WSPWG4), which cannot be had here.
// dotnet run --project stubs/WSPWG4Server -- --urls http://127.0.0.1:5080 [--data DIR]
WSPWG4Server.WsStandIn.Build(args).Run();
