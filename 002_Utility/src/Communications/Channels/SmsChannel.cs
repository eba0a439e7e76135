/*
 * Posts one SMS as a JSON body to the address of the job's SMS vendor through the named "PointSms"
 * HttpClient. The vendor's user name and password travel inside the body, and any success status
 * counts as sent.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using Utility.Services.Communication;

namespace Communications.Channels;

/// <summary>
/// Sends one SMS through the institute's SMS vendor named in the job. Failures are logged and
/// reported as false, never thrown to the caller.
/// </summary>
public class SmsChannel
{
    private readonly IHttpClientFactory _http;
    private readonly ILogger<SmsChannel> _logger;

    public SmsChannel(IHttpClientFactory http, ILogger<SmsChannel> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task<bool> SendAsync(string number, JobQueryModel job, List<string>? parameters,
        CancellationToken ct = default)
    {
        try
        {
            // A job without an SmsVendor or Template throws here or below, and the catch turns
            // that into false.
            var vendor = job.SmsVendor;
            using var client = _http.CreateClient("PointSms");
            var res = await client.PostAsJsonAsync(vendor.Address, new
            {
                username = vendor.UserName,
                password = vendor.Password,
                to = number,
                templateCode = job.Template.TemplateCode,
                text = job.Template.Description,
                parameters
            }, ct);
            if (res.IsSuccessStatusCode) return true;

            _logger.LogWarning("SMS to {Number} failed. HTTP {Status}: {Body}",
                number, (int)res.StatusCode, await res.Content.ReadAsStringAsync(ct));
            return false;
        }
        catch (Exception ex)
        {
            // The catch also takes OperationCanceledException, so a cancelled send returns false
            // instead of throwing.
            _logger.LogError(ex, "SMS exception");
            return false;
        }
    }
}
