// Stand-in for the SelnoNor backend: starts the in-memory stub API, e.g.
// dotnet run --project stubs/SelnoNorApi -- --urls http://127.0.0.1:5080
await SelnoNor.Stubs.StubApi.Create(args).App.RunAsync();
