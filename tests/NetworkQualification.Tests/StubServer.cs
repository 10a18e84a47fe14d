using Microsoft.AspNetCore.Builder;
using NetworkQualification.Server;

namespace NetworkQualification.Tests;

/// <summary>The server stand-in, started in-process on free loopback ports with the given settings.</summary>
internal sealed class StubServer : IAsyncDisposable
{
    private StubServer(WebApplication app) => App = app;

    public WebApplication App { get; }
    public string Url => App.Urls.First();

    public static async Task<StubServer> StartAsync(params string[] settings)
    {
        var app = ServerApp.Build(["--urls=http://127.0.0.1:0", "--Qualification:Udp:Port=0", .. settings]);
        await app.StartAsync();
        return new StubServer(app);
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
