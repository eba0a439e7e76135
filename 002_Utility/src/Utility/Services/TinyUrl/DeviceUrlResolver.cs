using System;
using Utility.Services.TinyUrl.Models;

namespace Utility.Services.TinyUrl;

/// <summary>
/// Picks the most specific destination URL for the requesting device,
/// falling back to the desktop destination when no platform match exists.
/// </summary>
public static class DeviceUrlResolver
{
    /// <summary>
    /// An empty user agent, or one with no platform match, or a blank platform URL, gets the
    /// default LongUrl.
    /// </summary>
    public static string Resolve(UrlEntry entry, string userAgent)
    {
        if (!string.IsNullOrEmpty(userAgent))
        {
            // Android is checked before iOS, so a user agent naming both resolves to the Android
            // URL.
            if (userAgent.Contains("Android", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(entry.AndroidLongUrl))
            {
                return entry.AndroidLongUrl;
            }

            if ((userAgent.Contains("iPhone", StringComparison.OrdinalIgnoreCase)
                    || userAgent.Contains("iPad", StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrWhiteSpace(entry.IosLongUrl))
            {
                return entry.IosLongUrl;
            }
        }

        return entry.LongUrl;
    }
}
