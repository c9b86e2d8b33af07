/*
 * Static helpers decide which status keys are valid, which status changes are allowed, which stage
 * comes next and what a job must have before it enters a stage. Most of them have two forms: one
 * uses the fixed built-in status set, the other uses a caller-supplied list of workflow stages.
 * Keys are matched case-insensitively, and a stage's system role, or a built-in fallback by key,
 * drives both the terminal checks and the numeric order code. Other helpers normalise asset keys,
 * file-name segments, QR codes and timestamps, and plain classes carry audit, deadline and
 * per-stage statistics data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace JobCardPlugin.Data
{
    public static class JobCardFieldMap
    {
        public const string JobCardMarker = "JOBCARD";
        /// <summary>
        /// Added by FormatJobQrCode, which also uses it to avoid adding it twice.
        /// </summary>
        public const string QrPrefix = "JC-";
        /// <summary>
        /// Both formats give digits only, with no separators; the timestamp is precise to the
        /// minute and the date key to the day.
        /// </summary>
        public const string TimestampFormat = "yyyyMMddHHmm";
        public const string DateKeyFormat = "yyyyMMdd";

        public const string StatusIntake = "Intake";
        public const string StatusDiagnosing = "Diagnosing";
        public const string StatusAwaitingApproval = "AwaitingApproval";
        public const string StatusInProgress = "InProgress";
        public const string StatusOutsourced = "Outsourced";
        public const string StatusReady = "Ready";
        public const string StatusDelivered = "Delivered";
        public const string StatusCancelled = "Cancelled";

        public const string RoleInitial = "Initial";
        public const string RoleActive = "Active";
        public const string RoleApproval = "Approval";
        public const string RoleOutsourced = "Outsourced";
        public const string RoleReady = "Ready";
        public const string RoleDelivered = "Delivered";
        public const string RoleCancelled = "Cancelled";
        /// <summary>
        /// A stage's SystemRole is trusted only if it is in this set, compared ignoring case, so a
        /// misspelt role falls through to the key-based fallback in ResolveSystemRole.
        /// </summary>
        private static readonly HashSet<string> ValidSystemRoles =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                RoleInitial,
                RoleActive,
                RoleApproval,
                RoleOutsourced,
                RoleReady,
                RoleDelivered,
                RoleCancelled
            };

        /// <summary>
        /// Trims before the lookup, so " active " counts as valid, while null or blank input is
        /// rejected.
        /// </summary>
        public static bool IsValidSystemRole(string role)
        {
            return !string.IsNullOrWhiteSpace(role) &&
                ValidSystemRoles.Contains(role.Trim());
        }

        /// <summary>
        /// Compares exactly, ignoring only case and doing no trimming, so only Delivered and
        /// Cancelled lock a card.
        /// </summary>
        public static bool IsTerminalRole(string role)
        {
            return string.Equals(role, RoleDelivered, StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, RoleCancelled, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The stage list is read in the order given, and null entries are skipped. With duplicate
        /// keys the first match wins. Returns null for a blank key, a null list or no match; only
        /// the search key is trimmed, not the stage keys.
        /// </summary>
        public static JobCardWorkflowStage ResolveStage(
            string statusKey,
            IEnumerable<JobCardWorkflowStage> stages)
        {
            if (string.IsNullOrWhiteSpace(statusKey) || stages == null) return null;
            var key = statusKey.Trim();
            return stages.FirstOrDefault(s =>
                s != null && string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A valid role on a matching stage wins. Otherwise the built-in status names map to their
        /// roles, and every other key, including null or unknown ones, becomes Active. For example,
        /// "Diagnosing" with no matching stage gives Active, and "Delivered" with no stage gives
        /// Delivered. The fallback compares the untrimmed key.
        /// </summary>
        public static string ResolveSystemRole(
            string statusKey,
            IEnumerable<JobCardWorkflowStage> stages)
        {
            var stage = ResolveStage(statusKey, stages);
            if (stage != null && IsValidSystemRole(stage.SystemRole))
                return stage.SystemRole;

            if (string.Equals(statusKey, StatusDelivered, StringComparison.OrdinalIgnoreCase))
                return RoleDelivered;
            if (string.Equals(statusKey, StatusCancelled, StringComparison.OrdinalIgnoreCase))
                return RoleCancelled;
            if (string.Equals(statusKey, StatusReady, StringComparison.OrdinalIgnoreCase))
                return RoleReady;
            if (string.Equals(statusKey, StatusIntake, StringComparison.OrdinalIgnoreCase))
                return RoleInitial;
            if (string.Equals(statusKey, StatusAwaitingApproval, StringComparison.OrdinalIgnoreCase))
                return RoleApproval;
            if (string.Equals(statusKey, StatusOutsourced, StringComparison.OrdinalIgnoreCase))
                return RoleOutsourced;
            return RoleActive;
        }
        /// <summary>
        /// Used only when no stage list is supplied.
        /// </summary>
        private static readonly HashSet<string> ValidStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StatusIntake,
            StatusDiagnosing,
            StatusAwaitingApproval,
            StatusInProgress,
            StatusOutsourced,
            StatusReady,
            StatusDelivered,
            StatusCancelled
        };

        public static bool IsValidStatus(string status)
        {
            return !string.IsNullOrWhiteSpace(status) && ValidStatuses.Contains(status.Trim());
        }

        /// <summary>
        /// With a stage list, a status is valid only if a stage with that key exists and is
        /// Enabled, so a built-in name that is missing from the list is rejected; a null list falls
        /// back to the built-in set.
        /// </summary>
        public static bool IsValidStatus(
            string status,
            IEnumerable<JobCardWorkflowStage> stages)
        {
            if (string.IsNullOrWhiteSpace(status)) return false;
            if (stages == null) return IsValidStatus(status);
            var stage = ResolveStage(status, stages);
            return stage != null && stage.Enabled;
        }

        /// <summary>
        /// Built-in rules: a blank current status means a new card, so any valid target is allowed.
        /// Staying on the same status is always allowed. Nothing may leave Cancelled or Delivered,
        /// and every other move is allowed, including moving backward.
        /// </summary>
        public static bool CanTransition(string currentStatus, string nextStatus)
        {
            if (!IsValidStatus(nextStatus)) return false;
            if (string.IsNullOrWhiteSpace(currentStatus)) return true;
            var current = currentStatus.Trim();
            var next = nextStatus.Trim();
            // Checked before the terminal tests, so re-saving a Delivered or Cancelled card with
            // its own status still passes.
            if (string.Equals(current, next, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(current, StatusCancelled, StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(current, StatusDelivered, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        /// <summary>
        /// Same as the built-in rules, except that the terminal check uses the resolved role, so a
        /// custom stage with role Delivered also locks the card. Administrators may move a card out
        /// of a terminal stage.
        /// </summary>
        public static bool CanTransition(
            string currentStatus,
            string nextStatus,
            IEnumerable<JobCardWorkflowStage> stages,
            bool isAdministrator = false)
        {
            if (!IsValidStatus(nextStatus, stages)) return false;
            if (string.IsNullOrWhiteSpace(currentStatus)) return true;
            var current = currentStatus.Trim();
            var next = nextStatus.Trim();
            if (string.Equals(current, next, StringComparison.OrdinalIgnoreCase)) return true;

            var currentRole = ResolveSystemRole(current, stages);
            if (IsTerminalRole(currentRole)) return isAdministrator;
            return true;
        }

        /// <summary>
        /// Delivered gives 2 and Cancelled gives 3; anything else, including null or unknown text,
        /// gives 1.
        /// </summary>
        public static int ToWorkOrderStatusCode(string status)
        {
            if (string.Equals(status, StatusDelivered, StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(status, StatusCancelled, StringComparison.OrdinalIgnoreCase)) return 3;
            return 1;
        }

        /// <summary>
        /// Role-based, so a custom stage whose SystemRole is Cancelled gives 3 even though its key
        /// differs.
        /// </summary>
        public static int ToWorkOrderStatusCode(
            string status,
            IEnumerable<JobCardWorkflowStage> stages)
        {
            var role = ResolveSystemRole(status, stages);
            if (string.Equals(role, RoleDelivered, StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(role, RoleCancelled, StringComparison.OrdinalIgnoreCase)) return 3;
            return 1;
        }

        /// <summary>
        /// Walks the enabled stages by Order and leaves out Cancelled-role stages, so the suggested
        /// next step is never a cancellation. For stages Intake(1), InProgress(2), Ready(3) and
        /// Delivered(4): from Ready the next stage is Delivered, from Delivered it is null, and
        /// from an unknown or blank key it is Intake. Stages with equal Order keep their input
        /// order.
        /// </summary>
        public static JobCardWorkflowStage GetNextStage(
            string currentStatus,
            IEnumerable<JobCardWorkflowStage> stages)
        {
            if (stages == null) return null;
            var ordered = stages.Where(s => s != null && s.Enabled
                    && !string.Equals(s.SystemRole, RoleCancelled, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.Order)
                .ToList();
            if (ordered.Count == 0) return null;

            var idx = ordered.FindIndex(s =>
                string.Equals(s.Key, currentStatus?.Trim(), StringComparison.OrdinalIgnoreCase));
            // A current key that is missing from the filtered list, for example a disabled or
            // cancelled stage, restarts at the first stage.
            if (idx < 0) return ordered[0];
            if (idx + 1 >= ordered.Count) return null;
            var currentRole = ResolveSystemRole(currentStatus, ordered);
            // This catches a terminal-role stage that is not last in the order, so it still gets
            // no successor.
            if (IsTerminalRole(currentRole)) return null;
            return ordered[idx + 1];
        }

        /// <summary>
        /// Checks run in a fixed order and return the message for the first unmet requirement only.
        /// Null means no target or all checks pass. For example, a target that needs a technician
        /// and a photo, given technicianId 0 and photoCount 0, returns only the technician message.
        /// Zero or negative counts count as missing.
        /// </summary>
        public static string EvaluateStageGuards(
            JobCardWorkflowStage targetStage,
            long technicianId,
            int photoCount,
            bool isApproved,
            bool checklistComplete)
        {
            if (targetStage == null) return null;
            if (targetStage.RequireTechnician && technicianId <= 0)
                return "Assign a technician before moving to '" + targetStage.Label + "'.";
            if (targetStage.RequirePhoto && photoCount <= 0)
                return "Attach at least one photo before moving to '" + targetStage.Label + "'.";
            if (targetStage.RequireApproval && !isApproved)
                return "Customer approval is required before moving to '" + targetStage.Label + "'.";
            if (targetStage.RequireChecklist && !checklistComplete)
                return "Complete the intake checklist before moving to '" + targetStage.Label + "'.";
            return null;
        }

        /// <summary>
        /// Trims, drops whitespace, hyphens and underscores, and uppercases invariantly, so "
        /// ab-12_c d " becomes "AB12CD" and different spellings of one key compare equal. Blank
        /// input gives an empty string.
        /// </summary>
        public static string NormalizeAssetKey(string assetKey)
        {
            if (string.IsNullOrWhiteSpace(assetKey)) return string.Empty;
            var sb = new StringBuilder(assetKey.Length);
            foreach (var ch in assetKey.Trim())
            {
                if (char.IsWhiteSpace(ch) || ch == '-' || ch == '_') continue;
                sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces path separators, colons and the platform's invalid file-name characters with
        /// '_' one for one, so the length is unchanged. The three separators are listed explicitly
        /// so they are replaced whatever GetInvalidFileNameChars returns.
        /// </summary>
        public static string SanitizePathSegment(string segment)
        {
            if (string.IsNullOrWhiteSpace(segment)) return "UNKNOWN";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(segment.Length);
            foreach (var ch in segment.Trim())
            {
                if (ch == '/'
                    || ch == '\\'
                    || ch == ':'
                    || invalid.Contains(ch))
                    sb.Append('_');
                else
                    sb.Append(ch);
            }
            // Stripping leading and trailing dots stops "." or ".." from becoming a path step. For
            // example, ".." becomes empty and then "UNKNOWN", while "a/b:c" gives "a_b_c".
            var result = sb.ToString().Trim('.');
            return string.IsNullOrWhiteSpace(result) ? "UNKNOWN" : result;
        }

        /// <summary>
        /// Safe to call twice: "42" becomes "JC-42", and "jc-42" is returned unchanged because the
        /// prefix check ignores case. Blank input gives an empty string.
        /// </summary>
        public static string FormatJobQrCode(string jobNo)
        {
            if (string.IsNullOrWhiteSpace(jobNo)) return string.Empty;
            var trimmed = jobNo.Trim();
            if (trimmed.StartsWith(QrPrefix, StringComparison.OrdinalIgnoreCase))
                return trimmed;
            return QrPrefix + trimmed;
        }

        /// <summary>
        /// Invariant culture keeps the digits and calendar the same whatever the user's regional
        /// settings are.
        /// </summary>
        public static string FormatTimestamp(DateTime dt)
        {
            return dt.ToString(TimestampFormat, CultureInfo.InvariantCulture);
        }

        public static string FormatDateKey(DateTime dt)
        {
            return dt.ToString(DateKeyFormat, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The JSON names are shorter than the property names, so stored payloads use from, to,
    /// fromLabel, toLabel, reason and user.
    /// </summary>
    public class JobCardStatusAuditPayload
    {
        [JsonProperty("from")]
        public string FromKey { get; set; } = string.Empty;

        [JsonProperty("to")]
        public string ToKey { get; set; } = string.Empty;

        [JsonProperty("fromLabel")]
        public string FromLabel { get; set; } = string.Empty;

        [JsonProperty("toLabel")]
        public string ToLabel { get; set; } = string.Empty;

        [JsonProperty("reason")]
        public string Reason { get; set; } = string.Empty;

        [JsonProperty("user")]
        public string User { get; set; } = string.Empty;
    }

    public class JobCardStatusAuditEntry
    {
        public DateTime ChangedAt { get; set; }
        public string JobNo { get; set; } = string.Empty;
        public string OrderDate { get; set; } = string.Empty;
        public string FromKey { get; set; } = string.Empty;
        public string ToKey { get; set; } = string.Empty;
        public string FromLabel { get; set; } = string.Empty;
        public string ToLabel { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string ChangedBy { get; set; } = string.Empty;
    }

    /// <summary>
    /// Level starts as "none", so a new instance is readable before any deadline is worked out.
    /// </summary>
    public class JobCardSlaStatus
    {
        public string Level { get; set; } = "none";
        public string BadgeText { get; set; } = string.Empty;
        public double HoursInStage { get; set; }
        public int? SlaHours { get; set; }
    }

    public class JobCardAnalyticsJobInput
    {
        public string JobNo { get; set; } = string.Empty;
        public string OrderDate { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public string CurrentStatus { get; set; } = string.Empty;
        public DateTime? DueDate { get; set; }
        public DateTime? FinishedAt { get; set; }
        public string TechnicianName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Color defaults to "info", so a row built without one still has a display value.
    /// </summary>
    public class JobCardStageMetricRow
    {
        public string StageKey { get; set; } = string.Empty;
        public string StageLabel { get; set; } = string.Empty;
        public string Color { get; set; } = "info";
        public int JobsReached { get; set; }
        public int CurrentlyInStage { get; set; }
        public double AvgHours { get; set; }
        public double MedianHours { get; set; }
        public int SlaBreachCount { get; set; }
        public int ReworkBackCount { get; set; }
        public int CancelledAtStageCount { get; set; }
    }

    public class JobCardStageAnalyticsResult
    {
        public int TotalJobs { get; set; }
        public int DeliveredJobs { get; set; }
        public int CancelledJobs { get; set; }
        public int ReworkMoves { get; set; }
        public double AvgIntakeToReadyHours { get; set; }
        public double AvgIntakeToDeliveredHours { get; set; }
        public double OnTimeDeliveryPercent { get; set; }
        public double BottleneckAvgHours { get; set; }
        /// <summary>
        /// Defaults to a dash, so the label shows text even when no bottleneck stage has been set.
        /// </summary>
        public string BottleneckStageLabel { get; set; } = "—";
        public List<JobCardStageMetricRow> Stages { get; set; } = new List<JobCardStageMetricRow>();
    }
}
