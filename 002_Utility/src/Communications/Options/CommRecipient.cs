/*
 * Holds one recipient's optional user id and its named template variables.
 */
using System.Collections.Generic;

namespace Communications.Options
{
    public class CommRecipient
    {
        public string? UserId { get; set; } = null;

        public Dictionary<string, string> Variables { get; set; } = new();
    }
}
