// Stand-in for the provider's API server named in ExitLocation.cs and ProviderLocations.cs, for running
// WelriRix here. /1.0/ipcheck answers for the caller's own address from ranges.json, read at each request so
// that an edit shows at once; /1.0/locations serves locations.json.
using System.Net;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
string Data(string name) => File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, name));

app.MapGet("/1.0/ipcheck", (HttpContext context) =>
{
    IPAddress caller = context.Connection.RemoteIpAddress!;
    foreach (JsonObject row in JsonNode.Parse(Data("ranges.json"))!.AsArray().Cast<JsonObject>())
        if (IPNetwork.Parse((string)row["range"]!).Contains(caller))
        {
            row.Remove("range");
            row["ip"] = caller.ToString();
            return Results.Text(row.ToJsonString(), "application/json");
        }
    return Results.NotFound();
});
app.MapGet("/1.0/locations", () => Results.Text(Data("locations.json"), "application/json"));
app.Run();
