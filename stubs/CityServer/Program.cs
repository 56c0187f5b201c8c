// Stand-in for the city's servers, for running the launcher without them: the FiveM server's gate
// resource and status (Gate.cs), the community website with its Discord sign-in and the update
// download (Website.cs) and the local Discord client's IPC pipe (DiscordIpcPipe.cs). Everything
// listens on loopback only, and every port serves every route.
//   dotnet run --project stubs/CityServer -- [--gate-port 30120] [--web-port 5080] [--https-port 443 [--https-host play.example]] [--settings <file>]
// --https-port serves https with the ASP.NET Core development certificate (issued for localhost),
// or with --https-host with the certificate of that name from the current user's personal store.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using CityServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var gatePort = builder.Configuration.GetValue("gate-port", 30120);
var webPort = builder.Configuration.GetValue("web-port", 5080);
var httpsPort = builder.Configuration.GetValue<int?>("https-port");
var httpsHost = builder.Configuration["https-host"];
var settings = CitySettings.Load(builder.Configuration["settings"] ?? Path.Combine(AppContext.BaseDirectory, "citysettings.json"));

builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, gatePort);
    kestrel.Listen(IPAddress.Loopback, webPort);
    if (httpsPort is int port)
        kestrel.Listen(IPAddress.Loopback, port, listen =>
        {
            if (httpsHost is null) listen.UseHttps();
            else listen.UseHttps(StoreName.My, httpsHost, allowInvalid: true, StoreLocation.CurrentUser);
        });
});

var app = builder.Build();
Gate.Map(app, settings, httpsPort);
Website.Map(app, settings);
_ = DiscordIpcPipe.ServeAsync(settings, app.Logger, app.Lifetime.ApplicationStopping);
app.Run();
