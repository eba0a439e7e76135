/*
 * Drives the example program over HTTP and through its DI container, checking the Utility
 * library's JWT, short-link and email jobs against the fixture's database and the providers
 * records. Shorten and Visit wrap the two routes most tests use. Visit sets a User-Agent because
 * the redirect target depends on it. All tests share one database and the links they create stay
 * in it, so each test uses its own alias and URLs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Communications.Channels;
using Microsoft.Extensions.DependencyInjection;
using Utility;
using Utility.Services.TinyUrl;
using Utility.Services.TinyUrl.Models;

namespace BackEnd.Tests;

/// <summary>The Utility library's jobs through the example's routes.</summary>
[Collection("example")]
public sealed class ExampleTests(ExampleFixture example)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh client that does not
    /// follow redirects.
    /// </summary>
    private readonly HttpClient _client = example.CreateClient();

    private async Task<JsonNode> Shorten(object request)
    {
        var response = await _client.PostAsJsonAsync("/shorten", request);
        // Shorten checks for 200 itself, so callers only handle the parsed body.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!;
    }

    private async Task<HttpResponseMessage> Visit(string code, string userAgent = "curl/8")
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/" + code);
        // The default agent contains neither Android nor an Apple device name, so it resolves to
        // LongUrl.
        request.Headers.UserAgent.ParseAdd(userAgent);
        return await _client.SendAsync(request);
    }

    [Fact]
    public async Task TokenRouteIssuesATokenTheServiceReadsBack()
    {
        // The three ids go in through the token route. The JWTService from a DI scope must
        // validate the token and read the same three values back, which ties issuing and reading
        // to one configuration.
        var token = (string)(await (await _client.PostAsJsonAsync("/token", new { UserID = 7, UserTypeID = 2, InstituteID = 3 })).Content.ReadFromJsonAsync<JsonNode>())!["token"]!;

        using var scope = example.Services.CreateScope();
        var jwt = scope.ServiceProvider.GetRequiredService<JWTService>();
        Assert.NotNull(jwt.ValidateToken(token));
        var payload = jwt.GetTokenPayload(token);
        Assert.Equal((7, 2, 3), (payload.UserID, payload.UserTypeID, payload.InstituteID));
    }

    [Fact]
    public async Task ShortenReusesTheCodeOfTheSameUrlTakesAnAliasAndRefusesRequestsThatBreakItsRules()
    {
        var first = await Shorten(new { LongUrl = "https://School.Example/fees?id=1" });
        var again = await Shorten(new { LongUrl = "https://school.example/fees?id=1" });
        // The two URLs differ only in the case of the host, yet they get the same code, so an
        // existing entry is matched without regard to host case.
        Assert.Equal((string)first["shortCode"]!, (string)again["shortCode"]!);
        // shortUrl is BaseUrls:TinyUrl with the code appended, and generated codes are 7
        // characters long.
        Assert.Equal("http://short.test/" + first["shortCode"], (string)first["shortUrl"]!);
        Assert.Equal(7, ((string)first["shortCode"]!).Length);

        // A custom alias is accepted for a URL that already has a generated code, and the alias
        // itself becomes the code that resolve maps back to the URL.
        var alias = await Shorten(new { LongUrl = "https://school.example/fees?id=1", CustomAlias = "fees-2026" });
        Assert.Equal("fees-2026", (string)alias["shortCode"]!);
        Assert.Equal("https://school.example/fees?id=1", (string)(await _client.GetFromJsonAsync<JsonNode>("/resolve/fees-2026"))!["longUrl"]!);

        // A request that breaks ShortenUrlRequest's rules is refused before the service sees it.
        foreach (var (request, field) in new (object, string)[]
        {
            (new { LongUrl = "https://school.example/a", CustomAlias = "a!" }, "CustomAlias"),
            (new { LongUrl = "https://school.example/a", MaxClicks = 0 }, "MaxClicks"),
            (new { LongUrl = "school/fees" }, "LongUrl"),
        })
        {
            // Each invalid body must get 400 with an errors object that names the offending field,
            // which shows that model validation stopped it.
            var response = await _client.PostAsJsonAsync("/shorten", request);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.NotNull((await response.Content.ReadFromJsonAsync<JsonNode>())!["errors"]![field]);
        }
    }

    [Fact]
    public async Task RedirectFollowsTheDeviceUntilTheClickLimitAndCountsClicks()
    {
        // With MaxClicks = 2, the Android visit and the iPhone visit use up both clicks, and each
        // is sent to its platform URL. The third visit gets 410 Gone. Stats then read 2 clicks, 0
        // remaining and inactive, and resolve treats the spent link as not found.
        await Shorten(new { LongUrl = "https://school.example/app", AndroidLongUrl = "https://play.example/app", IosLongUrl = "https://apps.example/app", CustomAlias = "app-2", MaxClicks = 2 });

        Assert.Equal("https://play.example/app", (await Visit("app-2", "Mozilla/5.0 (Linux; Android 14)")).Headers.Location!.ToString());
        Assert.Equal("https://apps.example/app", (await Visit("app-2", "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0)")).Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.Gone, (await Visit("app-2")).StatusCode);

        var stats = (await _client.GetFromJsonAsync<JsonNode>("/app-2/stats"))!;
        Assert.Equal((2, 0, false), ((int)stats["clickCount"]!, (int)stats["remainingClicks"]!, (bool)stats["isActive"]!));
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/resolve/app-2")).StatusCode);
        // An unknown code gets 404, while a spent link gets 410.
        Assert.Equal(HttpStatusCode.NotFound, (await Visit("no-such")).StatusCode);
    }

    [Fact]
    public async Task ExpiredLinksAreRefusedAndDeletedOnesAreGone()
    {
        // A link whose ExpiresAtUtc is a minute in the past is still accepted when it is created,
        // and the first visit gets 410.
        await Shorten(new { LongUrl = "https://school.example/old", CustomAlias = "old-1", ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1) });
        Assert.Equal(HttpStatusCode.Gone, (await Visit("old-1")).StatusCode);

        // Delete answers 204 once. After that, both stats and a second delete get 404.
        Assert.Equal(HttpStatusCode.NoContent, (await _client.DeleteAsync("/old-1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/old-1/stats")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.DeleteAsync("/old-1")).StatusCode);
    }

    [Fact]
    public async Task ATakenAliasIsAnsweredByTheExceptionLog()
    {
        await Shorten(new { LongUrl = "https://school.example/fees?id=2", CustomAlias = "fees-2027" });
        // The token is sent as the access_token query value, so the test can check that it never
        // reaches the exception log.
        var token = (string)(await (await _client.PostAsJsonAsync("/token", new { UserID = 8, UserTypeID = 1, InstituteID = 3 })).Content.ReadFromJsonAsync<JsonNode>())!["token"]!;
        // The alias is already taken by another URL, so the service throws, and the example
        // answers with a generic 500 body.
        var response = await _client.PostAsJsonAsync("/shorten?access_token=" + token, new { LongUrl = "https://school.example/other", CustomAlias = "fees-2027" });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("Internal Server Error", (string)(await response.Content.ReadFromJsonAsync<JsonNode>())!["error"]!);
        var log = await File.ReadAllTextAsync(Path.Combine("Exception", $"exception_{DateTime.UtcNow:yyyyMMdd}.json"));
        Assert.Contains("The custom alias \\u0027fees-2027\\u0027 is already in use.", log);
        Assert.DoesNotContain(token, log);
    }

    [Fact]
    public async Task EmailReachesTheServiceWithItsRecipients()
    {
        // The route answers 202 Accepted. The recorded message keeps the to and cc addresses
        // separate and carries Body as its HTML content.
        var response = await _client.PostAsJsonAsync("/email", new { Subject = "Welcome 6", Body = "<p>Hello</p>", To = new[] { "a@x.example" }, CC = new[] { "b@x.example" } });

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        var sent = example.Records("email").Single(m => (string)m["content"]!["subject"]! == "Welcome 6");
        Assert.Equal("a@x.example", (string)sent["recipients"]!["to"]![0]!["address"]!);
        Assert.Equal("b@x.example", (string)sent["recipients"]!["cc"]![0]!["address"]!);
        Assert.Equal("<p>Hello</p>", (string)sent["content"]!["html"]!);
    }

    [Fact]
    public async Task BulkEmailHidesTheRecipientsFromEachOther()
    {
        // SendBulkAsync is called on the registered EmailChannel without going through any route.
        // The recorded message has a single fixed to address, and every real recipient sits in
        // bcc, so none of them sees the others.
        await example.Services.GetRequiredService<EmailChannel>().SendBulkAsync(["c@x.example", "d@x.example"], "Bulk 6", "Hello");

        var sent = example.Records("email").Single(m => (string)m["content"]!["subject"]! == "Bulk 6");
        Assert.Equal(["noreply@school.example"], sent["recipients"]!["to"]!.AsArray().Select(a => (string)a!["address"]!));
        Assert.Equal(["c@x.example", "d@x.example"], sent["recipients"]!["bcc"]!.AsArray().Select(a => (string)a!["address"]!));
    }

    [Fact]
    public void DeviceResolverPrefersAndroidThenIosThenTheLongUrl()
    {
        // Android wins even when iPad also appears in the agent, and iPad alone picks IosLongUrl.
        // An empty agent falls back to LongUrl, and so does an Android agent when AndroidLongUrl
        // is not set.
        var entry = new UrlEntry { LongUrl = "l", AndroidLongUrl = "a", IosLongUrl = "i" };
        Assert.Equal("a", DeviceUrlResolver.Resolve(entry, "Android on an iPad"));
        Assert.Equal("i", DeviceUrlResolver.Resolve(entry, "iPad"));
        Assert.Equal("l", DeviceUrlResolver.Resolve(entry, ""));
        Assert.Equal("l", DeviceUrlResolver.Resolve(new UrlEntry { LongUrl = "l" }, "Android"));
    }
}
