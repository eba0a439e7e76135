/*
 * Holds one template's content for a single channel: template id and name, optional subject and
 * body, and provider template identifiers for WhatsApp and SMS DLT.
 */
namespace Communications.Options
{
    public class CommTemplateChannel
    {
        public int TemplateID { get; set; }
        public CommChannel Channel { get; set; }
        public string? TemplateName { get; set; } = null;
        public string? Subject { get; set; }              // email / notification
        public string? Body { get; set; } = null;

        public string? WaTemplateName { get; set; }       // WhatsApp provider template
        public string? SmsDltCode { get; set; }           // SMS DLT template code
    }
}
