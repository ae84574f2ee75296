// Starts the stand-ins: dotnet run --project stubs -- --urls "http://127.0.0.1:5080;http://127.0.0.1:5038"
await Stubs.StubHost.Build(args).RunAsync();
