// Stand-in for the qualification server, which is not here: a small ASP.NET Core app on loopback,
// written from the client's calls. See ServerApp for what it serves.
await NetworkQualification.Server.ServerApp.Build(args).RunAsync();
