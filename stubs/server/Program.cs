// A stand-in for the PatchVault web service, for local runs and tests.
// All state is held in memory and lost on exit. This is not the real service.
// Usage: dotnet run --project stubs/server -- [port]   (http://127.0.0.1:<port>, default 5080)

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

// All state below is guarded by this one lock.
var gate = new object();
var codes = new Dictionary<string, string>();   // one-time code -> account
var tokens = new Dictionary<string, string>();  // token -> account
var uploads = new Dictionary<string, Dictionary<string, JsonObject>>(); // account -> character -> latest upload

const string CodeAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

// Stand-in only: what the account page does when the user asks for a pairing code.
app.MapPost("/stub/codes", async (HttpRequest request) =>
{
    var body = await ReadObject(request);
    var account = Text(body, "account");
    if (account is null)
        return Error(400, "Expected a JSON body with a non-blank \"account\".");

    var chars = new char[6];
    lock (gate)
    {
        // Draw again in the unlikely case the code is already waiting to be redeemed.
        string code;
        do
        {
            for (var i = 0; i < chars.Length; i++)
                chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
            code = new string(chars);
        } while (codes.ContainsKey(code));
        codes[code] = account;
        return Results.Json(new JsonObject { ["code"] = code, ["account"] = account });
    }
});

app.MapPost("/api/pair", async (HttpRequest request) =>
{
    var body = await ReadObject(request);
    var code = Text(body, "code");
    var device = Text(body, "device");
    if (code is null || device is null)
        return Error(400, "Expected a JSON body with a non-blank \"code\" and \"device\".");

    lock (gate)
    {
        // Codes are single use: redeeming one removes it.
        if (!codes.Remove(code, out var account))
            return Error(404, "That pairing code is not valid or was already used.");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        tokens[token] = account;
        return Results.Json(new JsonObject { ["token"] = token, ["account"] = account });
    }
});

app.MapPost("/api/characters", async (HttpRequest request) =>
{
    var header = request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : "";
    string? owner;
    lock (gate)
        tokens.TryGetValue(token, out owner);
    if (owner is null)
        return Error(401, "The token is missing or not valid.");

    var body = await ReadObject(request);
    if (body is null)
        return Error(400, "The request body is not a JSON object.");
    var character = Text(body, "character");
    if (character is null)
        return Error(400, "The character is missing.");
    if (body["data"] is not JsonObject data)
        return Error(400, "The character data is missing or not an object.");
    if (Text(data, "name") is null)
        return Error(400, "The character has no name.");

    var upload = new JsonObject
    {
        ["character"] = character,
        ["account"] = body["account"]?.DeepClone(),
        ["data"] = data.DeepClone(),
        ["receivedAt"] = DateTime.UtcNow.ToString("O"),
    };
    lock (gate)
    {
        if (!uploads.TryGetValue(owner, out var latest))
            uploads[owner] = latest = [];
        latest[character] = upload; // replaces any earlier upload of this character
    }
    return Results.Json(new JsonObject { ["ok"] = true });
});

// Stand-in only: lets tests see what was stored for an account.
app.MapGet("/stub/characters", (string? account) =>
{
    var list = new JsonArray();
    lock (gate)
    {
        if (account is not null && uploads.TryGetValue(account, out var latest))
            foreach (var upload in latest.Values)
                list.Add(upload.DeepClone());
    }
    return Results.Json(list);
});

app.Run();

// Reads the request body as a JSON object; null when it is empty, not JSON, or not an object.
static async Task<JsonObject?> ReadObject(HttpRequest request)
{
    try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
    catch (JsonException) { return null; }
}

// A non-blank string property, or null.
static string? Text(JsonObject? obj, string name) =>
    obj?[name] is JsonValue value && value.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;

static IResult Error(int status, string message) =>
    Results.Json(new JsonObject { ["error"] = message }, statusCode: status);
