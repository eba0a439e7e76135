/*
 * Checks request logging and the log viewer. Each response through the API carries an X-Trace-Id,
 * and a matching entry is stored with its level, status, user, system, body and query. The
 * /logs/api routes accept the X-Log-Key header and filter entries by level, system and search
 * text; they also report stats, systems and dates. The file also checks three more things: the
 * middleware refuses every API request when no key is configured, the HTML page is gated by the
 * user query value, and LogEntry maps each compact-JSON level to a name.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Utility.Middlewares;

namespace BackEnd.Tests;

[Collection("api")]
public sealed class LogViewerTests(ApiFixture api)
{
    /// <summary>
    /// Every logged response carries exactly one X-Trace-Id. Searching by it narrows the viewer to
    /// this test's own entry, whatever other tests have logged.
    /// </summary>
    private static string Trace(HttpResponseMessage r) => r.Headers.GetValues("X-Trace-Id").Single();

    [Fact]
    public async Task RequestsAreLoggedAndServedByTheViewerApi()
    {
        var client = await api.Client(userId: 902, instituteId: 902);
        var ok = await client.GetAsync("/Module/getDefaultRoles");
        // This role mapping does not exist, so the route fails. Its entry is logged as WARN under
        // the UserRoleManagement system, with the request body.
        var bad = await client.PostAsJsonAsync("/RoleManagement/RoleManagement/DeleteEmployeeFromRole", new { RoleID = 9020, EmployeeID = 9020 });
        // This request has no bearer token and an access_token that is not a JWT, so it is refused
        // and logged as WARN.
        var refused = await api.CreateClient().PostAsJsonAsync("/Mobile/getUserModules?access_token=not-a-jwt", new { UserName = "asha", Password = "Wrong-Pass-902" });
        var viewer = api.CreateClient();
        // The viewer client uses the fixture's LogKey, the same value the host was given as
        // LogViewer:ApiKey.
        viewer.DefaultRequestHeaders.Add("X-Log-Key", ApiFixture.LogKey);

        async Task<JsonArray> Entries(string query) =>
            (await viewer.GetFromJsonAsync<JsonNode>("/logs/api/entries?" + query))!["entries"]!.AsArray();

        var okEntry = Assert.Single(await Entries("search=" + Uri.EscapeDataString(Trace(ok))))!;
        // The userId is taken from the token's claims and comes back as the string "902".
        Assert.Equal(("INFO", 200, "902"), ((string)okEntry["level"]!, (int)okEntry["statusCode"]!, (string?)okEntry["userId"]));
        // Level filters ignore case: the value is warn here and WARN below.
        var badEntry = Assert.Single(await Entries("level=warn&system=UserRoleManagement&search=" + Uri.EscapeDataString(Trace(bad))))!;
        Assert.Contains("9020", (string)badEntry["body"]!);
        var refusedEntry = Assert.Single(await Entries("level=WARN&search=" + Uri.EscapeDataString(Trace(refused))))!;
        // In the logged body the password value is replaced with ***, and in the logged query the
        // access_token value is replaced with ***. The user name stays readable.
        Assert.Equal(("{\"userName\":\"asha\",\"password\":\"***\"}", "?access_token=***"), ((string)refusedEntry["body"]!, (string)refusedEntry["query"]!));
        // The entry's own level or system does not match these filters, so combining a filter with
        // search yields nothing.
        Assert.Empty(await Entries("level=ERROR&search=" + Uri.EscapeDataString(Trace(ok))));
        Assert.Empty(await Entries("system=Other&search=" + Uri.EscapeDataString(Trace(ok))));

        var stats = (await viewer.GetFromJsonAsync<JsonNode>("/logs/api/stats"))!;
        Assert.True((int)stats["warn"]! >= 2 && (int)stats["info"]! >= 1);
        // The day's total must equal the sum of all the hourly INFO, WARN and ERROR buckets.
        Assert.Equal((int)stats["totalToday"]!, stats["hourlyInfo"]!.AsArray().Concat(stats["hourlyWarn"]!.AsArray()).Concat(stats["hourlyError"]!.AsArray()).Sum(n => (int)n!));
        Assert.Contains("UserRoleManagement", (await viewer.GetFromJsonAsync<string[]>("/logs/api/systems"))!);
        // Dates are listed in UTC in yyyy-MM-dd form, so today's requests appear under today's UTC
        // date.
        Assert.Contains(DateTime.UtcNow.ToString("yyyy-MM-dd"), (await viewer.GetFromJsonAsync<string[]>("/logs/api/dates"))!);
        // Unknown /logs/api paths get 404 even when the key is valid.
        Assert.Equal(HttpStatusCode.NotFound, (await viewer.GetAsync("/logs/api/nothing")).StatusCode);
    }

    [Fact]
    public async Task WithoutAKeySettingTheViewerApiRefusesEveryone()
    {
        var context = new DefaultHttpContext();
        context.Request.Path = "/logs/api/entries";
        // The configuration is empty, so no LogViewer:ApiKey is set. The next delegate does
        // nothing, so the 401 can only come from the middleware.
        await new LogViewerMiddleware(_ => Task.CompletedTask, new ConfigurationBuilder().Build()).Invoke(context);
        Assert.Equal(StatusCodes.Status401Unauthorized, context.Response.StatusCode);
    }

    [Fact]
    public async Task ThePageOpensOnlyForTheViewerUser()
    {
        var viewer = api.CreateClient();

        var page = await viewer.GetAsync("/logs?user=" + Uri.EscapeDataString("<LOG_VIEWER_USER>"));
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("<title>Trace log</title>", await page.Content.ReadAsStringAsync());
        // The same page without the user query value gets 403, not 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("/logs")).StatusCode);
    }

    [Theory]
    [InlineData("""{"@t":"2026-01-01T00:00:00Z"}""", "INFO")]
    [InlineData("""{"@t":"2026-01-01T00:00:00Z","@l":"Warning"}""", "WARN")]
    [InlineData("""{"@t":"2026-01-01T00:00:00Z","@l":"Error"}""", "ERROR")]
    [InlineData("""{"@t":"2026-01-01T00:00:00Z","@l":"Fatal"}""", "FATAL")]
    [InlineData("""{"@t":"2026-01-01T00:00:00Z","@l":"Debug"}""", "DEBUG")]
    [InlineData("""{"@t":"2026-01-01T00:00:00Z","@l":"Verbose"}""", "VERBOSE")]
    public void LevelIsNormalisedFromTheCompactJsonLevel(string line, string level) =>
        Assert.Equal(level, JsonSerializer.Deserialize<LogEntry>(line)!.Level);
}
