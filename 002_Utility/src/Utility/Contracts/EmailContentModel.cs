/*
 * Data carriers for an outgoing email. Subject and Body must be set when the object is created,
 * the recipient lists start empty, and IsHtml defaults to true.
 */
namespace Utility.Contracts;

/// <summary>
/// Model for sending email
/// </summary>
public class EmailContentModel
{
    public required string Subject { get; set; }
    public required string Body { get; set; }
    public List<string> To { get; set; } = new();
    public List<string> CC { get; set; } = new();
    public List<string> BCC { get; set; } = new();
    public bool IsHtml { get; set; } = true;

    public List<EmailAttachmentModel> Attachments { get; set; } = new();
}

public class EmailAttachmentModel
{
    public string Name { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    /// <summary>
    /// Attachment content travels as base64 text, not raw bytes, and each attachment pairs it with
    /// a file name and a MIME content type.
    /// </summary>
    public string ContentBase64 { get; set; } = string.Empty;
}
