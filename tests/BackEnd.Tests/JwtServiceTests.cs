/*
 * Unit-tests JWTService against an in-memory configuration with no host. Tokens round-trip their
 * claims. Expired tokens and tokens signed with another key are refused, and a key that is too
 * short throws. GetUserContext maps claims only for an authenticated principal. Service builds a
 * fresh JWTService on each call from the given Jwt:Key and a fixed issuer and audience, so two
 * services with different keys can be set against each other.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Utility;

namespace BackEnd.Tests;

public sealed class JwtServiceTests
{
    /// <summary>
    /// This key is long enough for signing. The "short" key below shows what happens when it is
    /// not.
    /// </summary>
    private const string Key = "a-key-for-tests-that-is-at-least-32-characters";

    private static JWTService Service(string key = Key) =>
        new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:DefaultConnection"] = "Server=127.0.0.1;Encrypt=False",
            ["Jwt:Key"] = key,
            ["Jwt:Issuer"] = "issuer",
            ["Jwt:Audience"] = "audience",
        }).Build());

    [Fact]
    public void TokenRoundTripsItsClaims()
    {
        var jwt = Service();
        // LogID is left unset, so its expected read-back value is the default 0.
        var token = jwt.GenerateJWT(new JWTClaimsData { UserID = 7, UserTypeID = 1, InstituteID = 3, AcadamicYearCode = "2026-27" });

        Assert.NotNull(jwt.ValidateToken(token));
        var payload = jwt.GetTokenPayload(token);
        Assert.Equal((7, 1, 3, "2026-27", 0), (payload.UserID, payload.UserTypeID, payload.InstituteID, payload.AcadamicYearCode, payload.LogID));
    }

    [Fact]
    public void ExpiredOrForeignTokensAreRejected()
    {
        var jwt = Service();
        var claims = new JWTClaimsData { UserID = 7, UserTypeID = 1 };
        // This token has the right key, issuer and audience but was valid only from two hours ago
        // until one hour ago, so the lifetime check alone must reject it.
        var expired = new JwtSecurityToken("issuer", "audience", [new Claim("UserID", "7")], DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddHours(-1),
            new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Key)), SecurityAlgorithms.HmacSha256));
        Assert.Null(jwt.ValidateToken(new JwtSecurityTokenHandler().WriteToken(expired)));
        // The token is signed by a service with a different key, so the signature check refuses it
        // and ValidateToken returns null instead of throwing.
        Assert.Null(jwt.ValidateToken(Service("another-key-for-tests-that-is-32-characters-long").GenerateJWT(claims)));
        // A five-character key makes building the service or signing with it throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Service("short").GenerateJWT(claims));
    }

    [Fact]
    public void UserContextMapsTheClaimsOfAnAuthenticatedUserOnly()
    {
        var jwt = Service();
        // "x" does not parse as a number and must map to UserTypeID 0. InstituteID is absent and
        // must stay null. Passing an authentication type makes the identity count as
        // authenticated.
        var identity = new ClaimsIdentity([new Claim("UserID", "7"), new Claim("UserTypeID", "x"), new Claim("AcadamicYearCode", "2026-27")], "jwt");
        var context = new Microsoft.AspNetCore.Http.DefaultHttpContext { User = new ClaimsPrincipal(identity) };

        var user = jwt.GetUserContext(context)!;
        Assert.Equal((7, 0, (int?)null, "2026-27"), (user.UserID, user.UserTypeID, user.InstituteID, user.AcadamicYearCode));
        // A new DefaultHttpContext carries an unauthenticated user, so the result is null.
        Assert.Null(jwt.GetUserContext(new Microsoft.AspNetCore.Http.DefaultHttpContext()));
        // Only the length of the refresh token and the fact that two calls differ are checked. Its
        // content is not read.
        Assert.Equal(88, jwt.GenerateRefreshToken().Length);
        Assert.NotEqual(jwt.GenerateRefreshToken(), jwt.GenerateRefreshToken());
    }
}
