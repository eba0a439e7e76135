/*
 * Defines delivery channels as combinable bit flags and the status values a single message can
 * hold.
 */
using System;

namespace Communications.Options
{
    [Flags]
    public enum CommChannel { None = 0, Push = 1, Sms = 2, Email = 3, WhatsApp = 4, All = Push | Sms | Email | WhatsApp }
    public enum CommStatus { Pending = 0, Sent = 1, Failed = 2, Skipped = 3 }
}
