// Stand-in for the add-on web service that GameModDownloader talks to, which this machine lacks.
// It serves the game list and the add-on lists from data/*.json to the account in
// appsettings.json (HTTP Basic), the add-on archives under /files/ and the support page.
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
string dataPath = Path.Combine(AppContext.BaseDirectory, "data");
string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(
    app.Configuration["Account:UserName"] + ":" + app.Configuration["Account:Password"]));

IResult List(HttpContext context, IEnumerable<JsonNode> objects)
{
    if (context.Request.Headers.Authorization.ToString() != expected)
    {
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"add-ons\"";
        return Results.Unauthorized();
    }
    var list = new JsonArray(objects.Select(o => o.DeepClone()).ToArray());
    return Results.Text(new JsonObject { ["meta"] = new JsonObject { ["total_count"] = list.Count }, ["objects"] = list }.ToJsonString(), "application/json");
}

JsonArray Read(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(dataPath, name)))!.AsArray();

app.MapGet("/api/v1/game/", (HttpContext context) => List(context, Read("games.json").Select(g => g!)));

app.MapGet("/api/v1/mod/", (HttpContext context, int game__id, string category__name) =>
{
    string files = context.Request.Scheme + "://" + context.Request.Host + "/files/";
    var addOns = Read("addons.json").Select(a => a!)
        .Where(a => (int)a["game"]! == game__id && (string)a["category"]!["name"]! == category__name)
        .Select(a => { a["file"] = files + (string)a["file"]!; return a; });
    return List(context, addOns);
});

app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(dataPath, "files")), RequestPath = "/files" });

app.MapGet("/support/", () => Results.File(Path.Combine(dataPath, "support.html"), "text/html"));

app.Run();
