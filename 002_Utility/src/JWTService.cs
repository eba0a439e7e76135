/*
 * Issues HS256 JWTs, validates them and maps their claims back into JWTClaimsData, and looks up
 * the matching active session row in tblUserLogs through Dapper. The constructor reads the
 * connection string and the Jwt key, issuer and audience from configuration. GenerateJWT and
 * BuildValidationParameters both build the key through GetSecurityKey, so they use the same key
 * bytes and key id. Custom claims are made by reflection over the public properties of
 * JWTClaimsData and parsed back the same way in ClaimData. GetJwtSessionData turns claims into ids
 * and passes them to GetAsync.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Dapper;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace Utility;

public class JWTService
{
    private readonly string _connectionString;
    private readonly string jwtKey;
    private readonly string jwtIssuer;
    private readonly string jwtAudience;
    private const string KEY_ID = "authKey";
    public JWTService(IConfiguration configuration)
    {

        // Only absent settings throw here; a value made only of spaces trims to an empty string
        // and is accepted at construction.
        _connectionString = configuration.GetConnectionString("DefaultConnection")
               ?? throw new ArgumentNullException("DefaultConnection missing");
        var key = configuration["Jwt:Key"]?.Trim();
        if (key == null) { throw new ArgumentNullException("Jwt:Key missing"); }
        jwtKey = key;

        var issuer = configuration["Jwt:Issuer"]?.Trim();
        if (issuer == null) { throw new ArgumentNullException("Jwt:Issuer missing"); }
        jwtIssuer = issuer;
        var audience = configuration["Jwt:Audience"]?.Trim();
        if (audience == null) { throw new ArgumentNullException("Jwt:Audience missing"); }
        jwtAudience = audience;
    }
    /// <summary>
    /// Each call builds a new key from the UTF-8 bytes of the trimmed key; the KeyId "authKey" is
    /// written into the kid header of signed tokens.
    /// </summary>
    SymmetricSecurityKey GetSecurityKey() => new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey)) { KeyId = KEY_ID };
    private async Task<SqlConnection> OpenConnectionAsync()
    {
        SqlConnection conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        return conn;
    }
    public string GenerateJWT(JWTClaimsData jwtData, int? minutes = null)
    {
        // The length is counted in characters, not bytes; 32 ASCII characters give 32 bytes, which
        // is 256 bits. Only token generation applies this check.
        if (jwtKey.Length < 32)
            throw new InvalidOperationException("JWT Key must be at least 256 bits (32 characters)");

        var key = GetSecurityKey();
        var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);
        DateTime now = DateTime.UtcNow;
        // Jti gives each token a fresh unique id, and Iat records the issue time in Unix seconds.
        var claims = new List<Claim>
        {
            new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
            new Claim(JwtRegisteredClaimNames.Iat,new DateTimeOffset(now).ToUnixTimeSeconds().ToString(),ClaimValueTypes.Integer64)
         };

        // Dynamically add all properties of JWTClaimsData as claims
        foreach (var prop in typeof(JWTClaimsData).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // A property is skipped when it is null, when ToString gives blank text, or when it is
            // an int of zero. A nullable InstituteID of 0 boxes as a plain int, so it is skipped
            // just like null.
            var value = prop.GetValue(jwtData);
            if (value == null)
                continue;

            // Convert value to string (handles int, string, date, etc.)
            var stringValue = value.ToString();

            // Skip empty strings or zero integers
            if (string.IsNullOrWhiteSpace(stringValue))
                continue;
            if (value is int intVal && intVal == 0)
                continue;

            // The property name becomes the claim type, which is what ClaimData and GetUserContext
            // look up later.
            claims.Add(new Claim(prop.Name, stringValue));
        }
        // With no minutes given, the token lives 1440 minutes (24 hours) from now and is not valid
        // before now.
        var token = new JwtSecurityToken(
              jwtIssuer,              // issuer
              jwtAudience,                // audience
              claims,
              notBefore: now,
              expires: now.AddMinutes(minutes??1440),
              signingCredentials: creds);

        return new JwtSecurityTokenHandler().WriteToken(token);
    }
    /// <summary>
    /// Returns null for blank input, for any validation exception, or when the header alg is not
    /// HS256. A failed cast is also caught and gives null.
    /// </summary>
    public ClaimsPrincipal ValidateToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        try
        {
            var principal = new JwtSecurityTokenHandler()
                .ValidateToken(token, BuildValidationParameters(), out var validatedToken);
            // Ensure HS256 signing
            if (((JwtSecurityToken)validatedToken).Header.Alg != SecurityAlgorithms.HmacSha256)
            {
                return null;
            }
            return principal;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 64 random bytes encode to an 88-character Base64 string.
    /// </summary>
    public string GenerateRefreshToken()
    {
        var randomBytes = new byte[64];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(randomBytes);

        return Convert.ToBase64String(randomBytes);
    }
    /// <summary>
    /// Reads the token without checking its signature, issuer or lifetime. If it is not a
    /// well-formed JWT, an ArgumentException is thrown. When a claim type repeats, the last value
    /// wins.
    /// </summary>
    public JWTClaimsData GetTokenPayload(string token)
    {
        var tokenHandler = new JwtSecurityTokenHandler();
        if (!tokenHandler.CanReadToken(token))
            throw new ArgumentException("Invalid JWT token");

        var jwt = tokenHandler.ReadJwtToken(token);

        var claims = new Dictionary<string, string>();
        foreach (var claim in jwt.Claims)
        {
            claims[claim.Type] = claim.Value;
        }
        return ClaimData(claims);
    }

    /// <summary>
    /// Only string, int and int? properties are filled. A claim that is missing leaves the default
    /// value. An unparsable int becomes 0, and an unparsable int? becomes null; for example, LogID
    /// "abc" maps to 0. Errors are written to the console and mapping goes on.
    /// </summary>
    private JWTClaimsData ClaimData(Dictionary<string, string> claims)
    {

        var jwtData = new JWTClaimsData();
        var props = typeof(JWTClaimsData).GetProperties();

        foreach (var prop in props)
        {
            if (claims.TryGetValue(prop.Name, out var value))
            {
                try
                {
                    if (prop.PropertyType == typeof(string))
                        prop.SetValue(jwtData, value);
                    else if (prop.PropertyType == typeof(int))
                        prop.SetValue(jwtData, int.TryParse(value, out var intVal) ? intVal : 0);
                    else if (prop.PropertyType == typeof(int?))
                        prop.SetValue(jwtData, int.TryParse(value, out var intVal) ? intVal : (int?)null);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Mapping error: {ex.Message}");
                }
            }
        }
        return jwtData;
    }

    /// <summary>
    /// Reads the principal already set on the request. It returns null when the user is not
    /// authenticated. Missing ints become 0, and a missing InstituteID becomes null. This list is
    /// written by hand, so a new JWTClaimsData property must be added here too.
    /// </summary>
    public JWTClaimsData GetUserContext(HttpContext context)
    {
        ClaimsPrincipal? user = context.User;
        if (user == null || !user.Identity.IsAuthenticated)
            return null;
        return new JWTClaimsData
        {
            UserID = GetIntClaim(user, "UserID"),
            UserTypeID = GetIntClaim(user, "UserTypeID"),
            InstituteID = GetNullableIntClaim(user, "InstituteID"),
            LogID = GetIntClaim(user, "LogID"),
            ClassDepID = GetIntClaim(user, "ClassDepID"),
            SectionDesigID = GetIntClaim(user, "SectionDesigID"),
            AcadamicYearCode = user.FindFirst("AcadamicYearCode")?.Value ?? string.Empty
        };
    }

    private int GetIntClaim(ClaimsPrincipal user, string type)
    {
        var value = user.FindFirst(type)?.Value;
        return int.TryParse(value, out var result) ? result : 0;
    }

    private int? GetNullableIntClaim(ClaimsPrincipal user, string type)
    {
        var value = user.FindFirst(type)?.Value;
        return int.TryParse(value, out var result) ? result : null;
    }
    /// <summary>
    /// With no UserTypeID, a non-numeric UserTypeID or a value of 0, it returns null without a
    /// database call. Missing InstituteID or UserID default to 0. For example, UserTypeID "3" with
    /// no InstituteID calls GetAsync(0, uId, 3).
    /// </summary>
    public async Task<JwtSession?> GetJwtSessionData(IEnumerable<Claim> claims)
    {
        // UserTypeID guard — no DB hit if missing
        var userTypeId = claims
            .FirstOrDefault(c => c.Type == "UserTypeID")?.Value;

        if (!int.TryParse(userTypeId, out var utId) || utId == 0)
            return null;

        // Safe parse with null check
        if (!int.TryParse(claims
            .FirstOrDefault(c => c.Type == "InstituteID")?.Value, out var iId)) iId = 0;
        if (!int.TryParse(claims
            .FirstOrDefault(c => c.Type == "UserID")?.Value, out var uId)) uId = 0;
        // call the clean version
        return await GetAsync(iId, uId, utId);
    }
    /// <summary>
    /// Opens a new connection for each call and disposes it on return. It gives the first active
    /// matching row, or null if there is none.
    /// </summary>
    public async Task<JwtSession?> GetAsync(int instituteId, int userId, int userTypeId)
    {
        using var conn = await OpenConnectionAsync();
        string sql = @"SELECT * FROM tblUserLogs 
                             WHERE UserId = @userId 
                               AND UserTypeId = @userTypeId 
                               AND Institute_id = @instituteId and IsActive = 1";
        return await conn.QueryFirstOrDefaultAsync<JwtSession>(sql, new
        {
            instituteId,
            userId,
            userTypeId
        });
    }
    /// <summary>
    /// Uses the same key as GenerateJWT. A ClockSkew of zero means a token fails the moment it
    /// expires, and tokens without an expiry or signature are rejected.
    /// </summary>
    internal TokenValidationParameters BuildValidationParameters() => new()
    {
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = GetSecurityKey(),

        ValidateIssuer = true,
        ValidIssuer = jwtIssuer,

        ValidateAudience = true,
        ValidAudience = jwtAudience,

        ValidateLifetime = true,
        ClockSkew = TimeSpan.Zero,
        RequireExpirationTime = true,
        RequireSignedTokens = true,
        ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 }
    };
}

/// <summary>
/// Dapper fills these properties by column name from SELECT *; columns with no matching property
/// are ignored.
/// </summary>
public class JwtSession
{
    public int LogsId { get; set; }
    public int Institute_id { get; set; }
    public int UserTypeId { get; set; }
    public int UserId { get; set; }
    public string JwtToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public int Version { get; set; }
    public DateTime ExpireTime { get; set; }
}

/// <summary>
/// keep separate data in these claims
/// </summary>
public class JWTClaimsData
{
    /// <summary>
    /// Each public property here becomes a claim in GenerateJWT and is read back by ClaimData, as
    /// long as its type is string, int or int?.
    /// </summary>
    public int LogID { get; set; }
    public int UserTypeID { get; set; }
    public int UserID { get; set; }
    public int? InstituteID { get; set; }
    public int ClassDepID { get; set; }
    public int SectionDesigID { get; set; }
    public string AcadamicYearCode { get; set; } = string.Empty;
}
