// A plain stand-in for the game's server (which this repository doesn't hold): ASP.NET Core, in
// memory, bound to 127.0.0.1 on the port given at its start. It answers the routes the game calls
// (TorsaTec.Online.Routes) with the Online part's request and reply types and error codes.
//   dotnet run --project stubs/TorsaTec.Server -- --port 5080
using TorsaTec.Server;

int port = 5080;
int at = Array.IndexOf(args, "--port");
if (at >= 0 && at + 1 < args.Length) port = int.Parse(args[at + 1], System.Globalization.CultureInfo.InvariantCulture);

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Services.AddSingleton<Store>();
var app = builder.Build();
app.UseWebSockets();
var store = app.Services.GetRequiredService<Store>();
Accounts.Map(app, store);
Saves.Map(app, store);
Codes.Map(app, store);
Reports.Map(app, store);
LiveRooms.Map(app, store);
Launcher.Map(app);
app.Run();
