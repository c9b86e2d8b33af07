/*
 * These page helpers turn loosely typed values into dates by formatting each value as text and
 * parsing it, substituting the caller's fallback or returning null when that fails.
 */
using System;
using System.Windows.Controls;

namespace JobCardPlugin.View
{
    public partial class JobCardConfigDashboard : Page
    {
        private static DateTime ParseDynamicDate(object raw, DateTime fallback)
        {
            // Convert.ToString and DateTime.TryParse both follow the current culture, so identical
            // day-month text can parse differently under other regional settings.
            if (raw != null && DateTime.TryParse(Convert.ToString(raw), out var parsed))
                return parsed;
            return fallback;
        }

        private static DateTime? ParseNullableDynamicDate(object raw)
        {
            // Parsing here matches ParseDynamicDate, so any object whose string form reads as a
            // date parses.
            if (raw != null && DateTime.TryParse(Convert.ToString(raw), out var parsed))
                return parsed;
            return null;
        }

    }
}
