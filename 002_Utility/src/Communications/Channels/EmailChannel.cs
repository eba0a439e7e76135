using Azure;
using Azure.Communication.Email;
using Communications.Options;
using Microsoft.Extensions.Logging;
using System.Net.Mail;

namespace Communications.Channels;

/// <summary>
/// Sends e-mail through Azure Communication Services. Failures are logged and reported as false, or
/// skipped per batch, and never thrown to the caller.
/// </summary>
public class EmailChannel
{
    private readonly EmailClient _client;
    private readonly string _sender;
    private readonly ILogger<EmailChannel> _logger;

    // ACS hard limit: max 50 recipients per message (To + Cc + Bcc combined)
    private const int AcsRecipientLimit = 50;

    public EmailChannel(CommOptions opts, ILogger<EmailChannel> logger)
    {
        _logger = logger;

        // Strip quotes, whitespace and line breaks that sneak in from copy-paste into appsettings.json
        string cleanConnStr = (opts.Email.ConnectionString ?? "")
            .Trim()
            .Replace("\n", "")
            .Replace("\r", "")
            .Replace(" ", "");

        // The check only looks for an accesskey= segment; a key that is present but malformed
        // surfaces later as a FormatException in SendAsync.
        if (string.IsNullOrWhiteSpace(cleanConnStr) || !cleanConnStr.Contains("accesskey=", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Azure Communication Services connection string is missing or invalid. " +
                "Check Communication:Email:ConnectionString in appsettings.json. " +
                "Copy it verbatim from Azure Portal → your Communication Service → Keys.");

        _client = new EmailClient(cleanConnStr);
        _sender = opts.Email.SenderAddress;
    }

    /// <summary>
    /// Returns true only when the service reports Succeeded; every other status and every exception
    /// yields false.
    /// </summary>
    public async Task<bool> SendAsync(string to, string subject, string body,
        CancellationToken ct = default)
    {
        // Guard against null / empty / malformed address before it ever reaches ACS
        if (!IsValidEmail(to))
        {
            _logger.LogWarning("Invalid email address skipped. To={To}", to);
            return false;
        }

        try
        {
            var msg = BuildMessage([to], subject, body);
            // WaitUntil.Completed = synchronous poll to terminal state. Fine for transactional.
            var operation = await _client.SendAsync(WaitUntil.Completed, msg, ct);

            var status = operation.Value.Status;
            if (status == EmailSendStatus.Succeeded)
            {
                _logger.LogInformation("ACS email delivered. OperationId={OpId} To={To} Subject={Subject}",
                    operation.Id, to, subject);
                return true;
            }

            _logger.LogWarning("ACS email not delivered. OperationId={OpId} To={To} Status={Status}",
                operation.Id, to, status);
            return false;
        }
        catch (RequestFailedException ex)
        {
            // This ex.Message is your debugging goldmine:
            //   ErrorCode=9000  → Unauthenticated   : access key wrong / from a different resource
            //   ErrorCode=9001  → NotAuthorized      : ACS resource doesn't have an Email domain attached
            //   ErrorCode=9087  → Invalid sender     : SenderAddress not linked to the SENDER USERNAME below
            //   ErrorCode=MismatchRecipientDomain    : recipient/sender domain not linked to same SRS
            _logger.LogError(ex, "ACS email rejected. To={To} ErrorCode={Code} Status={Status}",
                to, ex.ErrorCode, ex.Status);
            return false;
        }
        catch (FormatException ex)
        {
            // Thrown when the connection string key is not valid Base64
            _logger.LogError(ex, "ACS access key is not valid Base64. Re-copy it from Azure Portal → Keys.");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error sending email to {To}", to);
            return false;
        }
    }

    public async Task SendBulkAsync(IEnumerable<string> recipients, string subject, string body,
        CancellationToken ct = default)
    {
        // ACS caps To+Cc+Bcc combined at 50, so we must chunk.
        int batchNumber = 0;

        // The sender takes one place in To, so a list of 120 recipients becomes batches of 49, 49
        // and 22; all members of a batch share one message, in Bcc, so none sees the others.
        foreach (var chunk in recipients.Chunk(AcsRecipientLimit - 1))
        {
            batchNumber++;
            // A failing batch is only logged, and the method gives the caller no way to tell which
            // batches failed.
            try
            {
                var msg = BuildMessage([_sender], subject, body);
                foreach (var address in chunk) msg.Recipients.BCC.Add(new EmailAddress(address));

                // Each batch waits until ACS reports a terminal state.
                var operation = await _client.SendAsync(WaitUntil.Completed, msg, ct);

                var status = operation.Value.Status;
                if (status == EmailSendStatus.Succeeded)
                    _logger.LogInformation(
                        "ACS bulk email batch {Batch} delivered. OperationId={OpId} Recipients={Count}",
                        batchNumber, operation.Id, chunk.Length);
                else
                    _logger.LogWarning(
                        "ACS bulk email batch {Batch} not delivered. OperationId={OpId} Status={Status}",
                        batchNumber, operation.Id, status);
            }
            catch (RequestFailedException ex)
            {
                _logger.LogError(ex, "ACS bulk email batch {Batch} rejected. ErrorCode={Code}",
                    batchNumber, ex.ErrorCode);
                // continue with other batches — one bad recipient shouldn't kill the whole send
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ACS bulk email batch {Batch} failed unexpectedly", batchNumber);
            }
        }
    }

    private EmailMessage BuildMessage(IEnumerable<string> to, string subject, string body)
    {
        var recipients = new EmailRecipients(to.Select(e => new EmailAddress(e)));

        // ACS requires at least one of PlainText or Html on EmailContent.
        // If your body contains HTML, send only Html (leaving PlainText null) — ACS will
        // auto-strip tags for the plain-text fallback, which is what most clients prefer.
        bool isHtml = !string.IsNullOrWhiteSpace(body) && HtmlTagRx.IsMatch(body);
        var content = new EmailContent(subject)
        {
            Html = isHtml ? body : null,
            PlainText = isHtml ? null : body
        };

        // SenderAddress here MUST be one of the MailFrom addresses tied to the sender
        // username you created under the ACS email resource. Otherwise 9087.
        return new EmailMessage(_sender, recipients, content);
    }

    private static bool IsValidEmail(string email)
    {
        try
        {
            var addr = new MailAddress(email);
            // Rejects input that MailAddress would rewrite, such as a display-name form or
            // surrounding whitespace, so only a bare address passes.
            return addr.Address == email.Trim();
        }
        catch { return false; }
    }

    private static readonly System.Text.RegularExpressions.Regex HtmlTagRx =
        new("<[^>]+>", System.Text.RegularExpressions.RegexOptions.Compiled);
}
