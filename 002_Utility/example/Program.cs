// A short example of a service that uses the Utility library: tokens, short URLs, the exception
// log, e-mail and notifications, one route per call.
using Utility;
using Utility.Contracts;
using Utility.Extensions;
using Utility.Middlewares;
using Utility.Services;
using Utility.Services.Communication;
using Utility.Services.TinyUrl;
using Utility.Services.TinyUrl.Models;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddTinyUrlServices(builder.Configuration);
builder.Services.AddJwtServices();
builder.Services.AddSingleton<EmailService>();
builder.Services.AddCommunicationServices(builder.Configuration);
builder.Services.AddValidation();

var app = builder.Build();
app.UseExceptionMiddleware();

// Issue a token for the posted claims.
app.MapPost("/token", (JWTClaimsData claims, JWTService jwt) => Results.Ok(new { token = jwt.GenerateJWT(claims) }));

// Shorten a URL; the same URL again gives the same code, a custom alias is taken once.
app.MapPost("/shorten", async (ShortenUrlRequest request, IUrlShortenerService urls) => Results.Ok(await urls.ShortenAsync(request)));

// Resolve an active code without counting a click.
app.MapGet("/resolve/{shortCode}", async (string shortCode, IUrlShortenerService urls) =>
    await urls.ResolveAsync(shortCode) is { } entry ? Results.Ok(entry) : Results.NotFound());

// Stats of a code, active or not.
app.MapGet("/{shortCode}/stats", async (string shortCode, IUrlShortenerService urls) =>
    await urls.GetStatsAsync(shortCode)! is { } stats ? Results.Ok(stats) : Results.NotFound());

app.MapDelete("/{shortCode}", async (string shortCode, IUrlShortenerService urls) =>
    await urls.DeleteAsync(shortCode) ? Results.NoContent() : Results.NotFound());

// Redirect by the caller's device; an unknown code is 404, an inactive, expired or used-up one 410.
app.MapGet("/{shortCode:regex(^[A-Za-z0-9_-]{{3,16}}$)}", async (string shortCode, HttpRequest request, IUrlShortenerService urls) =>
    await urls.TryConsumeClickAsync(shortCode, request.Headers.UserAgent.ToString()) switch
    {
        null => Results.NotFound(),
        { Allowed: true, LongUrl: { } url } => Results.Redirect(url),
        _ => Results.StatusCode(StatusCodes.Status410Gone)
    });

app.MapPost("/email", async (EmailContentModel email, EmailService emails) =>
{
    await emails.SendAsync(email);
    return Results.Accepted();
});

app.MapPost("/notifications", async (NotificationRequest request, ICommunicationService communications) =>
    Results.Ok(await communications.TriggerNotification(request)));

app.Run();
