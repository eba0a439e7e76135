/*
 * Sends one WhatsApp message as JSON to the address of the job's WhatsApp vendor through the named
 * "WhatsApp" HttpClient. It authenticates with an apikey header rather than with credentials in
 * the body as the SMS channel does.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using Utility.Services.Communication;

namespace Communications.Channels;

/// <summary>
/// Sends one WhatsApp template message through the institute's WhatsApp vendor named in the job,
/// with the template's parameters in order. Failures are logged and reported as false.
/// </summary>
public class WhatsAppChannel
{
    private readonly IHttpClientFactory _http;
    private readonly ILogger<WhatsAppChannel> _logger;

    public WhatsAppChannel(IHttpClientFactory http, ILogger<WhatsAppChannel> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task<bool> SendAsync(string number, JobQueryModel job, List<string>? parameters,
        CancellationToken ct = default)
    {
        try
        {
            var vendor = job.WhastappVendor;
            using var client = _http.CreateClient("WhatsApp");
            // The request message is built by hand rather than posted with PostAsJsonAsync so that
            // the per-request apikey header can be set. A null parameters list is sent as an empty
            // array.
            using var req = new HttpRequestMessage(HttpMethod.Post, vendor.Address)
            {
                Content = JsonContent.Create(new
                {
                    from = vendor.PhoneNoID,
                    to = number,
                    templateCode = job.Template.TemplateCode,
                    text = job.Template.Description,
                    parameters = parameters ?? new List<string>()
                })
            };
            req.Headers.Add("apikey", vendor.ApiKey);
            var res = await client.SendAsync(req, ct);
            if (res.IsSuccessStatusCode) return true;

            _logger.LogWarning("WhatsApp to {Number} failed. HTTP {Status}: {Body}",
                number, (int)res.StatusCode, await res.Content.ReadAsStringAsync(ct));
            return false;
        }
        catch (Exception ex)
        {
            // Cancellation lands here too, so a cancelled send returns false, as does a job whose
            // vendor or template is null.
            _logger.LogError(ex, "WhatsApp exception");
            return false;
        }
    }
}
