/*
 * Plain data classes hold the job card plugin's configuration, with every property given a default
 * so a new instance is usable at once. JobCardConfig is the root: it carries scalar settings plus
 * lists of workflow stages, custom fields, checklist items, bays, service packages, sublet vendors
 * and a user-role map. JobCardSettingsPackage wraps a whole JobCardConfig for export, while
 * JobCardWorkflowTemplate carries only a stage list. No validation happens here, so any value
 * assigned is kept as given.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JobCardPlugin.Data
{
    /// <summary>
    /// One workflow stage; its Key, Label and Order start empty or zero and are left for the caller
    /// to fill.
    /// </summary>
    public class JobCardWorkflowStage
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public int Order { get; set; }
        /// <summary>
        /// Stages start as enabled, board-visible, with role "Active" and color "info", so a bare
        /// instance is already usable.
        /// </summary>
        public string SystemRole { get; set; } = "Active";
        public bool Enabled { get; set; } = true;
        public bool AllowBilling { get; set; }
        public bool AllowDeliver { get; set; }
        public bool IsSystem { get; set; }
        public bool ShowOnBoard { get; set; } = true;
        public string Color { get; set; } = "info";
        public bool RequireTechnician { get; set; }
        public bool RequirePhoto { get; set; }
        public bool RequireApproval { get; set; }
        public bool RequireChecklist { get; set; }
        /// <summary>
        /// Nullable, so an unset hour limit stays distinct from zero.
        /// </summary>
        public int? SlaHours { get; set; }
        public string NotifyTemplate { get; set; } = string.Empty;
        public string NotifyChannel { get; set; } = "whatsapp";
        public int WarnAtPercent { get; set; } = 80;
        /// <summary>
        /// Starts empty rather than null, so callers can add roles without a null check.
        /// </summary>
        public List<string> AllowedRoles { get; set; } = new List<string>();
    }

    /// <summary>
    /// Export wrapper for a full configuration; ExportedAt is a plain string, so no date format is
    /// enforced.
    /// </summary>
    public class JobCardSettingsPackage
    {
        public int SchemaVersion { get; set; } = 1;
        public string PackageName { get; set; } = string.Empty;
        public string ExportedAt { get; set; } = string.Empty;
        public JobCardConfig Settings { get; set; } = new JobCardConfig();
    }

    /// <summary>
    /// Carries only workflow stages, so a template holds none of the other JobCardConfig settings.
    /// </summary>
    public class JobCardWorkflowTemplate
    {
        public int SchemaVersion { get; set; } = 1;
        public string TemplateName { get; set; } = string.Empty;
        public string PresetId { get; set; } = "custom";
        public string ExportedAt { get; set; } = string.Empty;
        public List<JobCardWorkflowStage> WorkflowStages { get; set; } = new List<JobCardWorkflowStage>();
    }

    public class JobCardCustomField
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "text"; Options starts empty for any type.
        /// </summary>
        public string Type { get; set; } = "text";
        public List<string> Options { get; set; } = new List<string>();
        public bool Required { get; set; }
        public bool IsSensitive { get; set; }
    }

    public class JobCardChecklistItem
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }

    public class JobCardServicePackageItem
    {
        public long ItemId { get; set; }
        public string ItemName { get; set; } = string.Empty;
        /// <summary>
        /// Qty defaults to 1 while Rate defaults to zero.
        /// </summary>
        public decimal Qty { get; set; } = 1m;
        public decimal Rate { get; set; }
    }

    public class JobCardServicePackage
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public List<JobCardServicePackageItem> Items { get; set; } = new List<JobCardServicePackageItem>();
    }

    /// <summary>
    /// Root settings object; every list is initialized, so none is null on a new instance.
    /// </summary>
    public class JobCardConfig
    {
        public int Version { get; set; } = 1;
        public int WorkflowVersion { get; set; } = 1;
        public string ActivePreset { get; set; } = "auto";
        public string AssetLabel { get; set; } = "Vehicle Reg No";
        public int DefaultReminderDays { get; set; } = 180;
        public int DefaultWarrantyDays { get; set; } = 90;
        public int AttachmentRetentionDays { get; set; } = 180;
        public bool AutoPrintOnSave { get; set; } = true;
        public string ReminderTemplate { get; set; } = "Hello {Customer}, your {Asset} is due for periodic service on {DueDate}. Reply to book an appointment.";

        /// <summary>
        /// Zero is the starting item id, paired with a default display name.
        /// </summary>
        public long ServiceChargeItemId { get; set; } = 0;
        public string ServiceChargeItemName { get; set; } = "Service charge";
        public bool EnableInsuranceClaims { get; set; }
        public long SubletServiceItemId { get; set; } = 0;
        public string SubletServiceItemName { get; set; } = "Outsourced / Sublet Service";
        public List<JobCardWorkflowStage> WorkflowStages { get; set; } = new List<JobCardWorkflowStage>();
        public List<JobCardCustomField> CustomFields { get; set; } = new List<JobCardCustomField>();
        public List<JobCardChecklistItem> ChecklistItems { get; set; } = new List<JobCardChecklistItem>();
        /// <summary>
        /// A new config starts with three bays rather than an empty list; a loaded list replaces
        /// them instead of being appended to them.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> Bays { get; set; } = new List<string> { "Bay 1", "Bay 2", "Bay 3" };
        public List<JobCardServicePackage> ServicePackages { get; set; } = new List<JobCardServicePackage>();
        public List<string> SubletVendors { get; set; } = new List<string>();
        /// <summary>
        /// Keys compare case-insensitively, so "Admin" and "admin" name one entry; calling Add with
        /// both throws ArgumentException.
        /// </summary>
        public Dictionary<string, string> UserRoles { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// There is no range check, so negative amounts are stored unchanged.
        /// </summary>
        public decimal DefaultServiceCharge { get; set; }
    }
}
