/*
 * Holds one service-reminder row for display, with every text value starting as an empty string
 * rather than null.
 */
namespace JobCardPlugin.View
{
    public class JobCardReminderItem
    {
        public string JobNo { get; set; } = string.Empty;
        public string OrderDate { get; set; } = string.Empty;
        public string AssetKey { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string LastServiceDate { get; set; } = string.Empty;
        public string NextServiceDate { get; set; } = string.Empty;
        public int? NextOdometer { get; set; }
        /// <summary>
        /// The odometer reading and the day count are nullable, so a row can carry no value for
        /// them.
        /// </summary>
        public int? DaysUntilDue { get; set; }
        public string FollowUpStatus { get; set; } = string.Empty;
        public string FollowUpSnoozeUntil { get; set; } = string.Empty;
    }
}
