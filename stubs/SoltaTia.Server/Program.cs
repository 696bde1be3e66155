// Stand-in for the SoltaTia server (the real one can't be had): dotnet run --project stubs/SoltaTia.Server -- --urls http://127.0.0.1:5080
SoltaTia.Server.StubServer.Build(args).Run();
