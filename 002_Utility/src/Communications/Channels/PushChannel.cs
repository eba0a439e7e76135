using Google.Apis.Auth.OAuth2;
using Communications.Options;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Net.Http;

namespace Communications.Channels;

/// <summary>
/// Sends FCM HTTP v1 notifications, one POST per device token.
/// </summary>
public class PushChannel
{
    private readonly IHttpClientFactory _http;
    private readonly PushOptions _opts;
    private readonly ILogger<PushChannel> _logger;

    // https://www.googleapis.com/auth/firebase.messaging is the FCM HTTP v1 scope
    private static readonly string[] _scopes =
    {
        "https://www.googleapis.com/auth/firebase.messaging"
    };

    public PushChannel(IHttpClientFactory http, CommOptions opts, ILogger<PushChannel> logger)
    {
        _http = http;
        _opts = opts.Push;
        _logger = logger;
    }

    /// <summary>Send to a single device token.</summary>
    public async Task<bool> SendAsync(
        string fcmToken,
        string title,
        string body,
        IDictionary<string, string>? data = null,
        CancellationToken ct = default)
    {
        // Each send reads the key file and fetches a new OAuth token, so a bulk send repeats this
        // work once per token.
        var accessToken = await GetTokenAsync();
        var url = $"{_opts.FcmBaseAddress.TrimEnd('/')}/v1/projects/{_opts.ProjectId}/messages:send";

        // NOTE on payload shape: FCM v1 wants `message`, and data values MUST be
        // strings (no ints/booleans) or FCM 400s with no useful error.
        var payload = new
        {
            message = new
            {
                token = fcmToken,
                notification = new { title, body },
                android = new
                {
                    priority = "high",
                    notification = new { sound = "default" }
                },
                apns = new
                {
                    headers = new { apns_priority = "10", apns_push_type = "alert" },
                    payload = new { aps = new { sound = "default" } }
                },
                data = data ?? new Dictionary<string, string>()
            }
        };

        try
        {
            // The named client "Fcm" comes from IHttpClientFactory; the header is set on this
            // short-lived instance only.
            using var client = _http.CreateClient("Fcm");
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", accessToken);

            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var res = await client.PostAsync(url, content, ct);

            // Worker can treat `true` as terminal success and drop the token
            // from the retry loop.
            if (res.IsSuccessStatusCode) return true;

            var err = await res.Content.ReadAsStringAsync(ct);
            _logger.LogWarning("Push to token …{Token} failed. HTTP {Status}: {Body}",
                fcmToken[..Math.Min(8, fcmToken.Length)], (int)res.StatusCode, err);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Push exception");
            return false;
        }
    }

    /// <summary>
    /// Multicast to many tokens. FCM HTTP v1 has no native multicast endpoint,
    /// so we fan out concurrently.
    /// </summary>
    public async Task SendBulkAsync(
        IEnumerable<string> tokens,
        string title,
        string body,
        IDictionary<string, string>? data = null,
        CancellationToken ct = default)
    {
        // Every token is sent at the same time with no limit on concurrency; individual failures
        // are logged inside SendAsync and do not cause this call to fail.
        await Task.WhenAll(tokens.Select(t => SendAsync(t, title, body, data, ct)));
    }

    private async Task<string> GetTokenAsync()
    {
        // A relative key path is resolved against the application's base directory, not the
        // current working directory.
        var path = Path.IsPathRooted(_opts.ServiceAccountKeyPath)
            ? _opts.ServiceAccountKeyPath
            : Path.Combine(AppContext.BaseDirectory, _opts.ServiceAccountKeyPath);

        _logger.LogInformation("[PUSH] Resolved key path: {Path} | Exists: {Exists}",
            path, File.Exists(path));
        var credential = GoogleCredential
            .FromFile(path)
            .CreateScoped(_scopes);

        // UnderlyingCredential is the ITokenAccess that actually mints the token.
        // This avoids reflection entirely.
        var token = await credential.UnderlyingCredential
            .GetAccessTokenForRequestAsync();

        _logger.LogInformation("[PUSH] OAuth token acquired successfully.");
        return token;
    }
}
