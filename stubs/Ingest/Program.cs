// A stand-in for the TALNENIX ingest API, which can't be had here. It takes the accepted key from
// its configuration (Ingest:Key), answers 401 to a missing or wrong key, 400 to a body without an
// "events" array and 202 otherwise, and writes each accepted event to standard output as one JSON line.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var key = app.Configuration["Ingest:Key"];
var readable = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

app.MapPost("/v1/events", async (HttpRequest request) =>
{
    if (string.IsNullOrEmpty(key) || request.Headers.Authorization.ToString() != "Bearer " + key)
        return Results.Unauthorized();

    JsonNode? body;
    try { body = await JsonNode.ParseAsync(request.Body); }
    catch (JsonException) { body = null; }
    if (body is not JsonObject envelope || envelope["events"] is not JsonArray events)
        return Results.BadRequest();

    foreach (var e in events)
        Console.WriteLine(e?.ToJsonString(readable));
    return Results.Accepted();
});

app.Run();
