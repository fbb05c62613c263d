using Zenvavel.Framework.Web;
using Zenvavel.Platform;

var builder = WebApplication.CreateBuilder(args);

// appsettings.Local.json overrides appsettings.* but not the sources that follow them.
builder.Configuration.AddJsonFile("appsettings.Local.json", optional: true, reloadOnChange: true);
// Move it right after the last appsettings.* source so later sources still override it.
// Moving the source in-place preserves correct precedence without forcing a Build() call.
var sources = builder.Configuration.Sources;
// The just-added Local file is always the last source; take it out so the search below sees only
// the earlier sources.
var lastSource = sources[^1];
sources.RemoveAt(sources.Count - 1);
// If no appsettings.* JSON source exists, it goes back at the end, keeping the default last-wins
// position.
int insertAt = sources.Count;
// Scan from the end so the match is the latest appsettings.* file.
for (int i = sources.Count - 1; i >= 0; i--)
    if (sources[i] is Microsoft.Extensions.Configuration.Json.JsonConfigurationSource { Path: { } p }
        && p.StartsWith("appsettings.", StringComparison.OrdinalIgnoreCase))
    { insertAt = i + 1; break; }
sources.Insert(insertAt, lastSource);

builder.AddServiceDefaults();
builder.AddZenvavel().AddPlatform();

var app = builder.Build();

app.UseZenvavel();
app.MapDefaultEndpoints();

app.Run();
