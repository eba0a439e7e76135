/*
 * Describes one send: template id, user type, optional user id, optional channel selection and a
 * map of string variables.
 */
using System.Collections.Generic;

namespace Communications.Options
{
    public class CommRequest
    {
        public int TemplateId { get; set; }
        public int UserType { get; set; }
        public string? UserId { get; set; } = null;

        public CommChannel? Channels { get; set; }
        public Dictionary<string, string> Variables { get; set; } = new();
    }
}
