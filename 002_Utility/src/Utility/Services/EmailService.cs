using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Azure.Communication.Email;
using Azure;
using System.Linq;               // 👈 REQUIRED for .Select() and .ToList()
using System.Threading.Tasks;
using System.Threading;
using Utility.Contracts;

namespace Utility.Services
{
    public class EmailService
    {
        private readonly EmailClient _emailClient;
        private readonly string _fromEmail;

        /// <summary>
        /// Throws at construction when the connection string is empty or lacks "accesskey=", so
        /// misconfiguration fails fast rather than on first send.
        /// </summary>
        public EmailService(IConfiguration configuration)
        {
            // Fallback to empty strings to prevent 'String cannot be null' crashes
            string connectionString = configuration["Communication:Email:ConnectionString"] ?? "";
            _fromEmail = configuration["Communication:Email:Sender"] ?? "";

            // Radically clean the connection string (removes \n, \r, and spaces)
            string cleanConnectionString = connectionString.Trim().Replace("\n", "").Replace("\r", "");

            // Check if it's actually an ACS string before trying to create the client
            if (string.IsNullOrWhiteSpace(cleanConnectionString) || !cleanConnectionString.Contains("accesskey="))
            {
                // Throw a specific error so we know it's a config issue, not a Hangfire issue
                throw new InvalidOperationException("ACS Connection String is invalid. Check your appsettings.json.");
            }

            _emailClient = new EmailClient(cleanConnectionString);
        }

        public async Task SendAsync(EmailContentModel email, CancellationToken token = default)
        {
            try
            {
                // A null To, CC or BCC list becomes an empty list, so callers may omit any of
                // them.
                var toList = (email.To ?? new List<string>()).Select(x => new EmailAddress(x)).ToList();
                var ccList = (email.CC ?? new List<string>()).Select(x => new EmailAddress(x)).ToList();
                var bccList = (email.BCC ?? new List<string>()).Select(x => new EmailAddress(x)).ToList();

                var recipients = new EmailRecipients(
                    toList,
                    cc: ccList,
                    bcc: bccList);

                // Exactly one of Html or PlainText is set, chosen by IsHtml.
                var content = new EmailContent(email.Subject)
                {
                    Html = email.IsHtml ? email.Body : null,
                    PlainText = !email.IsHtml ? email.Body : null
                };

                var message = new EmailMessage(_fromEmail, recipients, content);

                // WaitUntil.Started returns once the service accepts the message; delivery is not
                // awaited, so later delivery failures do not surface here.
                await _emailClient.SendAsync(WaitUntil.Started, message, token);
            }
            catch (RequestFailedException ex)
            {
                throw new Exception($"Request Failed", ex);
            }
            catch (FormatException ex)
            {
                // A malformed access key shows up as a FormatException when the request is signed.
                throw new Exception("CRITICAL: The Azure Access Key is not a valid Base64 string. Please re-copy it from the Azure Portal.", ex);
            }
            catch (Exception ex)
            {
                // Every other failure is wrapped with its message, so callers always receive a
                // plain Exception.
                throw new Exception($"Email Error: {ex.Message}", ex);
            }


        }
    }
}
