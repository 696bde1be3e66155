// Small stand-in for the SoltaTia server (the real one can't be had), for local runs and tests.
// dotnet run --project stubs/SoltaTia.Server -- --urls http://127.0.0.1:5080
SoltaTia.Server.StubServer.Build(args).Run();
