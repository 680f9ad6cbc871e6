// Stand-in host's entry point: `dotnet run --project stubs/Host -- --urls http://127.0.0.1:5080`.
var app = await BTCPayServer.Host.StubHost.BuildAsync(args);
await app.RunAsync();
