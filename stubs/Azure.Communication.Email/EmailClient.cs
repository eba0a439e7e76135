// Stand-in for the Azure.Communication.Email package, which NuGet does not serve here.
// Only the members that EmailChannel and EmailService call. It does a client's real work: it
// signs the message with the connection string's access key (HMAC-SHA256), posts it to the
// endpoint's emails:send route, follows the operation until it ends when asked to wait, and
// reports what the service answered.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Azure;

namespace Azure.Communication.Email;

public class EmailClient
{
    private const string ApiVersion = "2023-03-31";
    /// <summary>
    /// Each request goes out once on this shared HttpClient with no retry, whereas the SDK's
    /// EmailClient retries transient failures through its Azure.Core pipeline.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly Uri _endpoint;
    private readonly string _accessKey;

    public EmailClient(string connectionString)
    {
        var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .ToDictionary(p => p[0].Trim(), p => p.Length > 1 ? p[1].Trim() : "", StringComparer.OrdinalIgnoreCase);
        _endpoint = new Uri(parts["endpoint"]);
        _accessKey = parts["accesskey"];
    }

    public async Task<EmailSendOperation> SendAsync(WaitUntil wait, EmailMessage message, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.Serialize(new
        {
            senderAddress = message.SenderAddress,
            recipients = new
            {
                to = message.Recipients.To.Select(a => new { address = a.Address }),
                cc = message.Recipients.CC.Select(a => new { address = a.Address }),
                bcc = message.Recipients.BCC.Select(a => new { address = a.Address })
            },
            content = new { subject = message.Content.Subject, plainText = message.Content.PlainText, html = message.Content.Html }
        });
        var res = await SendSignedAsync(HttpMethod.Post, new Uri(_endpoint, $"./emails:send?api-version={ApiVersion}"), body, cancellationToken);
        var result = await ReadResultAsync(res, cancellationToken);

        if (wait == WaitUntil.Completed && res.Headers.TryGetValues("Operation-Location", out var locations))
        {
            var location = new Uri(locations.First());
            while (result.Status == EmailSendStatus.NotStarted || result.Status == EmailSendStatus.Running)
            {
                await Task.Delay(200, cancellationToken);
                result = await ReadResultAsync(await SendSignedAsync(HttpMethod.Get, location, "", cancellationToken), cancellationToken);
            }
        }
        return new EmailSendOperation(result.Id, result);
    }

    private async Task<HttpResponseMessage> SendSignedAsync(HttpMethod method, Uri uri, string body, CancellationToken ct)
    {
        var date = DateTime.UtcNow.ToString("r");
        var contentHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        var toSign = $"{method.Method}\n{uri.PathAndQuery}\n{date};{uri.Authority};{contentHash}";
        using var hmac = new HMACSHA256(Convert.FromBase64String(_accessKey));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)));

        using var req = new HttpRequestMessage(method, uri);
        if (method == HttpMethod.Post) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        req.Headers.Add("x-ms-date", date);
        req.Headers.Add("x-ms-content-sha256", contentHash);
        req.Headers.TryAddWithoutValidation("Authorization",
            $"HMAC-SHA256 SignedHeaders=x-ms-date;host;x-ms-content-sha256&Signature={signature}");
        return await Http.SendAsync(req, ct);
    }

    private static async Task<EmailSendResult> ReadResultAsync(HttpResponseMessage res, CancellationToken ct)
    {
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            string? code = null, msg = text;
            try
            {
                var error = JsonDocument.Parse(text).RootElement.GetProperty("error");
                code = error.GetProperty("code").GetString();
                msg = error.GetProperty("message").GetString();
            }
            catch (Exception) { }
            throw new RequestFailedException((int)res.StatusCode, msg ?? res.ReasonPhrase ?? "", code, null);
        }
        var json = JsonDocument.Parse(text).RootElement;
        return new EmailSendResult(json.GetProperty("id").GetString() ?? "",
            new EmailSendStatus(json.GetProperty("status").GetString() ?? ""));
    }
}

/// <summary>
/// Holds only the id and the last result read. The SDK's EmailSendOperation can also refresh its
/// status later and wait for completion, which this stub cannot.
/// </summary>
public class EmailSendOperation(string id, EmailSendResult value)
{
    public string Id { get; } = id;
    public EmailSendResult Value { get; } = value;
}

public class EmailSendResult(string id, EmailSendStatus status)
{
    public string Id { get; } = id;
    public EmailSendStatus Status { get; } = status;
}

public readonly record struct EmailSendStatus(string Value)
{
    public static EmailSendStatus NotStarted { get; } = new("NotStarted");
    public static EmailSendStatus Running { get; } = new("Running");
    public static EmailSendStatus Succeeded { get; } = new("Succeeded");
    public static EmailSendStatus Failed { get; } = new("Failed");
    public static EmailSendStatus Canceled { get; } = new("Canceled");
    public override string ToString() => Value;
}

/// <summary>
/// Has no attachments, reply-to addresses or headers, which the SDK's EmailMessage carries, and
/// EmailAddress here has no display name.
/// </summary>
public class EmailMessage(string senderAddress, EmailRecipients recipients, EmailContent content)
{
    public string SenderAddress { get; } = senderAddress;
    public EmailRecipients Recipients { get; } = recipients;
    public EmailContent Content { get; } = content;
}

public class EmailRecipients(IEnumerable<EmailAddress> to, IEnumerable<EmailAddress>? cc = null, IEnumerable<EmailAddress>? bcc = null)
{
    public IList<EmailAddress> To { get; } = to.ToList();
    public IList<EmailAddress> CC { get; } = (cc ?? []).ToList();
    public IList<EmailAddress> BCC { get; } = (bcc ?? []).ToList();
}

public class EmailAddress(string address)
{
    public string Address { get; } = address;
}

public class EmailContent(string subject)
{
    public string Subject { get; } = subject;
    public string? PlainText { get; set; }
    public string? Html { get; set; }
}
