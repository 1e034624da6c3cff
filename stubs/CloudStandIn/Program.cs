// Stand-in for the cloud and the relay that QuaraLia's daemon and desktop talk to (they can't be reached from
// here). One loopback HTTP/WebSocket server does their work for real, in memory and in a temp folder, for as long
// as it runs; every answer is computed from the request:
//   relay (relay.url = http://127.0.0.1:PORT): /api/mesh/pairing-code, redeem, enroll, machine-ticket,
//     client-ticket, rotate-token, machines, and the /api/mesh/machine and /api/mesh/client WebSockets that carry
//     command and result frames between a client and the machine it names;
//   cloud (cloudBaseUrl = http://127.0.0.1:PORT/api): mail, media (with the upload its upload-init points to),
//     chat sync (/sync/chats) and auth/session/renew;
//   sign-in: a plain stand-in that gives a session to whoever asks, with no password.
// Serve:   dotnet run --project stubs/CloudStandIn -- [--port 47816]
// Sign in: dotnet run --project stubs/CloudStandIn -- signin --home DIR --email ADDRESS [--name NAME] [--url URL]
//          (writes DIR/.config/QuaraLia/cloud-auth.json as the desktop's sign-in does and prints the token)
using CloudStandIn;

string Arg(string name, string fallback)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
}

if (args.FirstOrDefault() == "signin")
    return await SignIn.RunAsync(Arg("--url", "http://127.0.0.1:47816"), Arg("--home", Environment.GetEnvironmentVariable("HOME") ?? "."),
        Arg("--email", "dev@example.com"), Arg("--name", ""));

var port = int.Parse(Arg("--port", "47816"));
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
var store = new Store(Directory.CreateTempSubdirectory("cloud-standin-").FullName);
Relay.Map(app, store);
Cloud.Map(app, store);
Console.WriteLine($"cloud stand-in: relay.url http://127.0.0.1:{port}, cloudBaseUrl http://127.0.0.1:{port}/api, files in {store.Folder}");
await app.RunAsync();
return 0;
