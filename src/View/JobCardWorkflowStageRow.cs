/*
 * Holds the editable form of a workflow stage and converts it to and from the JobCardWorkflowStage
 * model. Both directions fill defaults for blank text and for warning percentages of zero or less.
 * FromModel flattens the allowed-roles list into one comma-separated text. ToModel trims and
 * normalises the edited values and splits that text back into a list.
 */
using System;
using System.Linq;
using JobCardPlugin.Data;

namespace JobCardPlugin.View
{
    /// <summary>Editable row for a workflow stage.</summary>
    public class JobCardWorkflowStageRow
    {
        /// <summary>
        /// These property defaults match the fallbacks ToModel applies, so a new row converts to
        /// the same values it shows.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string SystemRole { get; set; } = "Active";
        public int Order { get; set; }
        public bool Enabled { get; set; } = true;
        public bool ShowOnBoard { get; set; } = true;
        public string Color { get; set; } = "info";
        public bool AllowBilling { get; set; }
        public bool AllowDeliver { get; set; }
        public bool IsSystem { get; set; }
        public bool RequireTechnician { get; set; }
        public bool RequirePhoto { get; set; }
        public bool RequireApproval { get; set; }
        public bool RequireChecklist { get; set; }
        public string NotifyTemplate { get; set; } = string.Empty;
        public string NotifyChannel { get; set; } = "whatsapp";
        public int? SlaHours { get; set; }
        public int WarnAtPercent { get; set; } = 80;
        public string AllowedRolesText { get; set; } = string.Empty;

        /// <summary>
        /// A null notify template or channel becomes its default, a WarnAtPercent of zero or less
        /// becomes 80, and a null roles list becomes empty text. A roles list of Tech and Admin
        /// becomes "Tech, Admin".
        /// </summary>
        public static JobCardWorkflowStageRow FromModel(JobCardWorkflowStage s) => new JobCardWorkflowStageRow
        {
            Key = s.Key,
            Label = s.Label,
            SystemRole = s.SystemRole,
            Order = s.Order,
            Enabled = s.Enabled,
            ShowOnBoard = s.ShowOnBoard,
            Color = s.Color,
            AllowBilling = s.AllowBilling,
            AllowDeliver = s.AllowDeliver,
            IsSystem = s.IsSystem,
            RequireTechnician = s.RequireTechnician,
            RequirePhoto = s.RequirePhoto,
            RequireApproval = s.RequireApproval,
            RequireChecklist = s.RequireChecklist,
            NotifyTemplate = s.NotifyTemplate ?? string.Empty,
            NotifyChannel = s.NotifyChannel ?? "whatsapp",
            SlaHours = s.SlaHours,
            WarnAtPercent = s.WarnAtPercent > 0 ? s.WarnAtPercent : 80,
            AllowedRolesText = s.AllowedRoles != null
                ? string.Join(", ", s.AllowedRoles)
                : string.Empty
        };

        /// <summary>
        /// Order comes from orderIndex rather than the row's own Order, so the caller's list
        /// position decides the stored order. Color is trimmed and lower-cased, so " Warning "
        /// becomes "warning". Roles split on commas or semicolons with blank pieces dropped: "Tech;
        /// Admin,,Front " gives Tech, Admin and Front. SlaHours passes through unchanged, and null
        /// is allowed.
        /// </summary>
        public JobCardWorkflowStage ToModel(int orderIndex)
        {
            return new JobCardWorkflowStage
            {
                Key = Key?.Trim() ?? string.Empty,
                Label = Label?.Trim() ?? string.Empty,
                SystemRole = string.IsNullOrWhiteSpace(SystemRole) ? "Active" : SystemRole.Trim(),
                Order = orderIndex,
                Enabled = Enabled,
                ShowOnBoard = ShowOnBoard,
                Color = string.IsNullOrWhiteSpace(Color) ? "info" : Color.Trim().ToLowerInvariant(),
                AllowBilling = AllowBilling,
                AllowDeliver = AllowDeliver,
                IsSystem = IsSystem,
                RequireTechnician = RequireTechnician,
                RequirePhoto = RequirePhoto,
                RequireApproval = RequireApproval,
                RequireChecklist = RequireChecklist,
                NotifyTemplate = NotifyTemplate?.Trim() ?? string.Empty,
                NotifyChannel = string.IsNullOrWhiteSpace(NotifyChannel) ? "whatsapp" : NotifyChannel.Trim(),
                SlaHours = SlaHours,
                WarnAtPercent = WarnAtPercent > 0 ? WarnAtPercent : 80,
                AllowedRoles = (AllowedRolesText ?? string.Empty)
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .ToList()
            };
        }
    }
}
