/*
 * Checks the API's authentication gate over HTTP. A token passes only while its tblUserLogs row
 * stays active, and requests with no token or an unreadable bearer value get 401. The Swagger page
 * answers 200 with no token at all.
 */
using System.Net;
using System.Net.Http.Json;

namespace BackEnd.Tests;

[Collection("api")]
public sealed class AuthGateTests(ApiFixture api)
{
    [Fact]
    public async Task ActiveSessionPassesAndRevokedSessionIsRefused()
    {
        // The ids 901 keep this session row apart from those of other tests, because the UPDATE
        // below matches on user and institute.
        var client = await api.Client(userId: 901, instituteId: 901);

        var ok = await client.GetAsync("/Module/getDefaultRoles");
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal(["value1", "value2"], (await ok.Content.ReadFromJsonAsync<string[]>())!);

        // The client and token stay the same and only the session row changes, so the 401 that
        // follows can only come from the session check.
        await api.Db.Execute("UPDATE tblUserLogs SET IsActive = 0 WHERE UserId = 901 AND Institute_id = 901");
        var revoked = await client.GetAsync("/Module/getDefaultRoles");
        Assert.Equal(HttpStatusCode.Unauthorized, revoked.StatusCode);
        Assert.Contains("Session expired or revoked", await revoked.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task MissingOrForgedTokenIsRefused()
    {
        var client = api.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/Module/getDefaultRoles")).StatusCode);

        // A value that is not a JWT is refused in the same way as a request with no header at all.
        client.DefaultRequestHeaders.Add("Authorization", "Bearer not.a.token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/Module/getDefaultRoles")).StatusCode);
    }

    [Fact]
    public async Task SwaggerUiIsServed()
    {
        var response = await api.CreateClient().GetAsync("/swagger/index.html");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }
}
