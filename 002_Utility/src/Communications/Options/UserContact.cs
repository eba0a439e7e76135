/*
 * Collects a user's contact points, including push tokens.
 */
using System.Collections.Generic;

namespace Communications.Options
{
    public class UserContact
    {
        public string? Name { get; set; }
        public string? Email { get; set; }
        public string? Mobile { get; set; }
        public string? WhatsAppNumber { get; set; }
        public List<string> FcmTokens { get; set; } = new();
        /// <summary>
        /// Takes the first non-null of Mobile, WhatsAppNumber and Email, else an empty string; an
        /// empty but non-null Mobile still wins.
        /// </summary>
        public string ContactID =>Mobile ??WhatsAppNumber ??Email ??"";
    }
}
