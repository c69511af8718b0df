/*
 * Turns a timestamp into a short phrase relative to now, or into a local date and time once a day
 * or more has passed.
 */
using System;

namespace PatchVault.App.Views
{
    internal static class Format
    {
        /// <summary>A short, human description of when something happened.</summary>
        public static string Moment(DateTimeOffset at)
        {
            var ago = DateTimeOffset.UtcNow - at;
            // A future time, such as one from a skewed clock, also reads as just now.
            if (ago < TimeSpan.Zero) return "just now";
            if (ago < TimeSpan.FromMinutes(1)) return "just now";
            // Counts truncate: 119 seconds gives 1 minute ago.
            if (ago < TimeSpan.FromHours(1)) { int m = (int)ago.TotalMinutes; return m == 1 ? "1 minute ago" : $"{m} minutes ago"; }
            if (ago < TimeSpan.FromDays(1)) { int h = (int)ago.TotalHours; return h == 1 ? "1 hour ago" : $"{h} hours ago"; }
            return at.ToLocalTime().ToString("d MMM, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
