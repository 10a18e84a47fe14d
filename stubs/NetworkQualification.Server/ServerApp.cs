// Stand-in for the qualification server, which is not part of this repository. It serves the
// routes the client calls, from the accounts and policies in appsettings.json, on loopback only.
using System.Security.Cryptography;

namespace NetworkQualification.Server;

public static class ServerApp
{
    /// <summary>
    /// Builds the app; settings come from appsettings.json beside the binary and can be overridden
    /// with --Section:Key=value arguments, as the tests do.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        // Support bundles and speed-test uploads are larger than Kestrel's 30 MB default.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = 512L * 1024 * 1024);
        builder.Services.AddSingleton(builder.Configuration.GetSection("Qualification").Get<QualificationSettings>()
            ?? new QualificationSettings());
        builder.Services.AddSingleton<QualificationSessions>();
        builder.Services.AddSingleton<UdpProbeListener>();
        builder.Services.AddHostedService(services => services.GetRequiredService<UdpProbeListener>());
        builder.Services.AddSingleton(builder.Configuration.GetSection("Support").Get<SupportSettings>() ?? new SupportSettings());
        builder.Services.AddSingleton<SupportSessions>();
        builder.Services.AddSingleton(builder.Configuration.GetSection("Agents").Get<AgentSettings>() ?? new AgentSettings());
        builder.Services.AddSingleton<AgentSessions>();
        builder.Services.AddSingleton(builder.Configuration.GetSection("Belvoto").Get<BelvotoSettings>() ?? new BelvotoSettings());

        var app = builder.Build();
        // Uploads, check runs, consents and BELVOTO reports are stored as files under this folder.
        var dataDirectory = Path.GetFullPath(builder.Configuration["DataDirectory"] ?? "data", AppContext.BaseDirectory);
        app.MapQualificationRoutes();
        app.MapSupportRoutes(dataDirectory);
        app.MapAgentRoutes();
        app.MapBelvotoRoutes(dataDirectory);
        return app;
    }

    internal static IResult Error(int statusCode, string message) =>
        Results.Json(new { error = message }, statusCode: statusCode);

    internal static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>Compares in fixed time, so a token check does not reveal how much matched.</summary>
    internal static bool SameToken(string? presented, string expected) =>
        presented is not null && CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(presented), System.Text.Encoding.UTF8.GetBytes(expected));
}
