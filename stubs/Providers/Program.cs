// Stand-in for the outside HTTP services the notifications reach: the Azure Communication
// Services e-mail endpoint, the SMS vendor, the WhatsApp vendor, Google's OAuth token endpoint and
// FCM's send endpoint. Each accepted message is recorded on stdout and as one JSON line in the
// records file. Usage: dotnet run --project stubs/Providers -- <port> <records.jsonl> [<e-mail access key>]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? args[0] : "5090";
var recordsFile = args.Length > 1 ? args[1] : "provider-records.jsonl";
var accessKey = args.Length > 2 ? args[2] : null;
var operations = new ConcurrentDictionary<string, string>();
var tokens = new ConcurrentDictionary<string, bool>();
var recordLock = new object();

var app = WebApplication.CreateSlimBuilder().Build();
app.Urls.Add($"http://127.0.0.1:{port}");

void Record(string service, object message)
{
    var line = JsonSerializer.Serialize(new { service, at = DateTime.UtcNow, message });
    lock (recordLock)
    {
        Console.WriteLine(line);
        File.AppendAllText(recordsFile, line + "\n");
    }
}

static IResult Error(int status, string code, string message) =>
    Results.Json(new { error = new { code, message } }, statusCode: status);

// ── Azure Communication Services e-mail (HMAC-SHA256 signed requests) ───────
bool SignedByKey(HttpRequest req, string body)
{
    // Without an access key, any Authorization value that starts with the HMAC prefix passes,
    // whereas Azure Communication Services checks the signature itself.
    if (accessKey == null) return req.Headers.Authorization.ToString().StartsWith("HMAC-SHA256 ");
    var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
    var toSign = $"{req.Method}\n{req.Path}{req.QueryString}\n{req.Headers["x-ms-date"]};{req.Host};{hash}";
    using var hmac = new HMACSHA256(Convert.FromBase64String(accessKey));
    var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
    return req.Headers["x-ms-content-sha256"] == hash && req.Headers.Authorization.ToString().EndsWith("&Signature=" + signature);
}

app.MapPost("/emails:send", async (HttpRequest req) =>
{
    var body = await new StreamReader(req.Body).ReadToEndAsync();
    if (!SignedByKey(req, body)) return Error(401, "Denied", "Denied by the resource provider.");
    var message = JsonNode.Parse(body)!;
    if (string.IsNullOrWhiteSpace((string?)message["senderAddress"]) || message["recipients"]?["to"]?.AsArray().Count is null or 0)
        return Error(400, "InvalidRequest", "The sender and at least one recipient are required.");
    var id = Guid.NewGuid().ToString();
    operations[id] = "Running";
    Record("email", message);
    var location = $"http://127.0.0.1:{port}/emails/operations/{id}?api-version={req.Query["api-version"]}";
    req.HttpContext.Response.Headers["Operation-Location"] = location;
    return Results.Json(new { id, status = "Running" }, statusCode: 202);
});

app.MapGet("/emails/operations/{id}", (string id, HttpRequest req) =>
{
    if (!SignedByKey(req, "")) return Error(401, "Denied", "Denied by the resource provider.");
    if (!operations.TryGetValue(id, out _)) return Error(404, "NotFound", "Operation not found.");
    // The first poll of any known id reports Succeeded. The real operation reports its actual
    // progress and can end as Failed.
    operations[id] = "Succeeded";
    return Results.Json(new { id, status = "Succeeded" });
});

// ── SMS vendor ──────────────────────────────────────────────────────────────
app.MapPost("/sms", async (HttpRequest req) =>
{
    var message = (await JsonNode.ParseAsync(req.Body))!;
    if (string.IsNullOrWhiteSpace((string?)message["username"]) || string.IsNullOrWhiteSpace((string?)message["password"]))
        return Results.Json(new { status = "error", message = "Invalid credentials" }, statusCode: 401);
    if (string.IsNullOrWhiteSpace((string?)message["to"]) || string.IsNullOrWhiteSpace((string?)message["text"]))
        return Results.Json(new { status = "error", message = "Number and text are required" }, statusCode: 400);
    Record("sms", message);
    return Results.Json(new { status = "sent", id = Guid.NewGuid() });
});

// ── WhatsApp vendor ─────────────────────────────────────────────────────────
app.MapPost("/whatsapp", async (HttpRequest req) =>
{
    if (string.IsNullOrWhiteSpace(req.Headers["apikey"])) return Results.Json(new { status = "error", message = "Missing apikey" }, statusCode: 401);
    var message = (await JsonNode.ParseAsync(req.Body))!;
    if (string.IsNullOrWhiteSpace((string?)message["to"])) return Results.Json(new { status = "error", message = "Number is required" }, statusCode: 400);
    Record("whatsapp", message);
    return Results.Json(new { status = "sent", id = Guid.NewGuid() });
});

// ── Google OAuth token endpoint (JWT bearer grant) ──────────────────────────
app.MapPost("/token", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    var assertion = form["assertion"].ToString().Split('.');
    if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer" || assertion.Length != 3)
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
    // The assertion's claims are decoded, but its signature, audience and expiry go unchecked.
    // Google's token endpoint verifies the signed assertion before it issues a token.
    var claims = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(assertion[1].Replace('-', '+').Replace('_', '/').PadRight((assertion[1].Length + 3) / 4 * 4, '='))))!;
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    // Tokens stay valid for as long as the process runs, although the answer states expires_in
    // 3600.
    tokens[token] = true;
    Record("token", new { iss = (string?)claims["iss"], scope = (string?)claims["scope"] });
    return Results.Json(new { access_token = token, expires_in = 3600, token_type = "Bearer" });
});

// ── FCM HTTP v1 send ────────────────────────────────────────────────────────
app.MapPost("/v1/projects/{project}/messages:send", async (string project, HttpRequest req) =>
{
    var bearer = req.Headers.Authorization.ToString();
    if (!bearer.StartsWith("Bearer ") || !tokens.ContainsKey(bearer[7..]))
        return Results.Json(new { error = new { code = 401, status = "UNAUTHENTICATED" } }, statusCode: 401);
    var message = (await JsonNode.ParseAsync(req.Body))!["message"];
    if (string.IsNullOrWhiteSpace((string?)message?["token"]))
        return Results.Json(new { error = new { code = 400, status = "INVALID_ARGUMENT" } }, statusCode: 400);
    Record("push", new { project, message });
    return Results.Json(new { name = $"projects/{project}/messages/{Guid.NewGuid():N}" });
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Providers stand-in listening on http://127.0.0.1:{port}"));
app.Run();
