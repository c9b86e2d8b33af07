/*
 * Works out where the job-card setup file lives next to the company database, builds trade presets
 * with their default workflow stages, and checks stage lists against a fixed set of rules. Every
 * path that stores or brings in stages runs ValidateWorkflowStages first: saving, settings-package
 * import and workflow-template import. The two import methods return the parsed object plus the
 * open-job stage keys that the incoming enabled stages no longer cover. Load and Save both find
 * the file through GetConfigFilePath, so they resolve the same location for the same database
 * path.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
namespace JobCardPlugin.Data {
    public static class JobCardConfigService {
        public const string ConfigFileName = "jobcard_config.json";
        /// <summary>
        /// Always returns a path named jobcard_config.json inside whatever directory
        /// ResolveConfigDirectory settles on, so the result is never empty.
        /// </summary>
        public static string GetConfigFilePath(string companyDbPath) { string dir = ResolveConfigDirectory(companyDbPath); return Path.Combine(dir, ConfigFileName); }
        public static string ResolveConfigDirectory(string companyDbPath) {
            if (string.IsNullOrWhiteSpace(companyDbPath)) return AppDomain.CurrentDomain.BaseDirectory;
            // Surrounding quotes are stripped so a quoted path copied from a connection string or
            // a command line still resolves.
            string value = companyDbPath.Trim().Trim('"', '\'');
            // An equals sign is read as a sign of a connection string; only its Data Source value
            // is used, and a string without that key gives the base directory.
            if (value.IndexOf('=') >= 0) {
                try {
                    var builder = new DbConnectionStringBuilder { ConnectionString = value };
                    if (builder.TryGetValue("Data Source", out object source) && source != null) value = source.ToString().Trim().Trim('"', '\'');
                    else return AppDomain.CurrentDomain.BaseDirectory;
                } catch { return AppDomain.CurrentDomain.BaseDirectory; }
            }
            if (value.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) {
                try { value = new Uri(value).LocalPath; } catch { return AppDomain.CurrentDomain.BaseDirectory; }
            }
            try {
                // An existing directory is used as it is; any other value is treated as a file,
                // and its parent becomes the config directory.
                if (Directory.Exists(value)) return Path.GetFullPath(value);
                string directory = Path.GetDirectoryName(value);
                return string.IsNullOrWhiteSpace(directory) ? AppDomain.CurrentDomain.BaseDirectory : Path.GetFullPath(directory);
            } catch { return AppDomain.CurrentDomain.BaseDirectory; }
        }
        /// <summary>
        /// The preset id is matched after trimming and lower-casing, and null or any unrecognised
        /// id falls through to the vehicle ("auto") preset. Each call builds new lists, so callers
        /// can edit the result without affecting later presets.
        /// </summary>
        public static JobCardConfig CreatePreset(string presetId) {
            string id = (presetId ?? "auto").Trim().ToLowerInvariant();
            switch (id) {
                case "electronics": return new JobCardConfig { ActivePreset = "electronics", AssetLabel = "IMEI / Serial No", DefaultReminderDays = 365, DefaultWarrantyDays = 90, Bays = new List<string> { "Bench A", "Bench B", "Micro-Solder Station"}, CustomFields = new List<JobCardCustomField> { new JobCardCustomField{Key="brand_model",Label="Brand / Model",Type="text",Required=true}, new JobCardCustomField{Key="passcode",Label="Passcode / Lock",Type="text",IsSensitive=true}, new JobCardCustomField{Key="warranty_status",Label="Warranty Status",Type="select",Options=new List<string>{"Out of Warranty","In Warranty","Extended"}}, new JobCardCustomField{Key="reported_fault",Label="Reported Fault",Type="text",Required=true}}, ChecklistItems = new List<JobCardChecklistItem>{ new JobCardChecklistItem{Key="charger",Label="Charger / Adapter"}, new JobCardChecklistItem{Key="bag",Label="Carry Bag / Case"}, new JobCardChecklistItem{Key="sim_tray",Label="SIM / Tray"}, new JobCardChecklistItem{Key="memory_card",Label="Memory Card"}}, SubletVendors = new List<string>{"Chip-Level Repair Lab","Authorized Brand Center"}, WorkflowStages = CreateDefaultWorkflowStages("electronics") };
                case "appliance": return new JobCardConfig { ActivePreset = "appliance", AssetLabel = "Serial No", DefaultReminderDays = 180, DefaultWarrantyDays = 90, Bays = new List<string> { "Bench 1", "Bench 2", "Field Van 1"}, CustomFields = new List<JobCardCustomField> { new JobCardCustomField{Key="appliance_model",Label="Appliance / Model",Type="text",Required=true}, new JobCardCustomField{Key="service_type",Label="Site / Carry-in",Type="select",Options=new List<string>{"Carry-In","On-Site Visit"}}, new JobCardCustomField{Key="reported_fault",Label="Reported Fault",Type="text",Required=true}}, ChecklistItems = new List<JobCardChecklistItem>{ new JobCardChecklistItem{Key="power_cord",Label="Power Cord"}, new JobCardChecklistItem{Key="remote",Label="Remote Control"}, new JobCardChecklistItem{Key="accessories",Label="Stand / Attachments"}}, SubletVendors = new List<string>{"Motor Rewinding Shop","PCB Specialist"}, WorkflowStages = CreateDefaultWorkflowStages("appliance") };
                case "tailoring": return new JobCardConfig { ActivePreset = "tailoring", AssetLabel = "Garment Tag", DefaultReminderDays = 90, DefaultWarrantyDays = 30, Bays = new List<string> { "Cutting Table", "Stitching Line 1", "Finishing"}, CustomFields = new List<JobCardCustomField> { new JobCardCustomField{Key="garment_type",Label="Garment Type",Type="text",Required=true}, new JobCardCustomField{Key="measurements",Label="Measurements",Type="text"}, new JobCardCustomField{Key="trial_date",Label="Trial Date",Type="date"}, new JobCardCustomField{Key="fabric_notes",Label="Fabric Notes",Type="text"}}, ChecklistItems = new List<JobCardChecklistItem>{ new JobCardChecklistItem{Key="lining",Label="Lining Provided"}, new JobCardChecklistItem{Key="sample_garment",Label="Sample Garment"}, new JobCardChecklistItem{Key="buttons_zip",Label="Buttons / Zippers"}}, SubletVendors = new List<string>{"Embroidery Unit","Dry Cleaning & Steam"}, WorkflowStages = CreateDefaultWorkflowStages("tailoring") };
                case "simple": return new JobCardConfig { ActivePreset = "simple", AssetLabel = "Reference / Tag", DefaultReminderDays = 180, DefaultWarrantyDays = 30, Bays = new List<string> { "Desk 1","Desk 2" }, CustomFields = new List<JobCardCustomField> { new JobCardCustomField{Key="reported_fault",Label="Service Request",Type="text",Required=true}}, ChecklistItems = new List<JobCardChecklistItem>(), SubletVendors = new List<string>(), WorkflowStages = CreateDefaultWorkflowStages("simple") };
                default: return new JobCardConfig { ActivePreset = "auto", AssetLabel = "Vehicle Reg No", DefaultReminderDays = 180, DefaultWarrantyDays = 90, Bays = new List<string> { "Bay 1","Bay 2","Quick Lube Bay"}, CustomFields = new List<JobCardCustomField> { new JobCardCustomField{Key="make_model",Label="Make / Model",Type="text",Required=true}, new JobCardCustomField{Key="odometer",Label="Odometer (KM)",Type="number",Required=true}, new JobCardCustomField{Key="fuel_level",Label="Fuel Level",Type="select",Options=new List<string>{"Empty","1/4","1/2","3/4","Full"}}, new JobCardCustomField{Key="reported_fault",Label="Customer Complaint",Type="text"}}, ChecklistItems = new List<JobCardChecklistItem>{ new JobCardChecklistItem{Key="spare_tire",Label="Spare Tire"}, new JobCardChecklistItem{Key="jack",Label="Jack"}, new JobCardChecklistItem{Key="tool_kit",Label="Tool Kit"}, new JobCardChecklistItem{Key="floor_mats",Label="Floor Mats"}}, SubletVendors = new List<string>{"Wheel Alignment & Balancing","Body & Paint Shop","AC Specialist"}, WorkflowStages = CreateDefaultWorkflowStages("auto") };
            }
        }
        /// <summary>
        /// Uses the same id normalisation and fallback as CreatePreset. In every preset, exactly
        /// one enabled stage has each of the Initial, Delivered and Cancelled roles, so each list
        /// passes ValidateWorkflowStages.
        /// </summary>
        public static List<JobCardWorkflowStage> CreateDefaultWorkflowStages(string presetId) {
            string id = (presetId ?? "auto").Trim().ToLowerInvariant();
            switch (id) {
                // The trailing booleans follow Stage's parameter order: enabled, showOnBoard,
                // allowBilling, allowDeliver, isSystem. Here Ready allows both billing and
                // delivery, Delivered allows billing only, and Cancelled is hidden from the board.
                case "electronics": return new List<JobCardWorkflowStage> { Stage("Intake","Received","Initial",1,"primary",true,true,false,false,true),Stage("Diagnosing","Diagnostics","Active",2,"info"),Stage("AwaitingApproval","Quote Sent","Approval",3,"warning"),Stage("InProgress","Under Repair","Active",4,"primary"),Stage("Outsourced","Chip-Level Lab","Outsourced",5,"secondary"),Stage("TestingQC","Testing & QC","Active",6,"info"),Stage("Ready","Ready","Ready",7,"success",true,true,true,true,true),Stage("Delivered","Delivered","Delivered",8,"success",true,true,true,false,true),Stage("Cancelled","Cancelled","Cancelled",9,"danger",true,false,false,false,true)};
                // In this preset the Outsourced stage is the only default stage that is created
                // disabled, through the single false argument.
                case "appliance": return new List<JobCardWorkflowStage> { Stage("Intake","Logged","Initial",1,"primary",true,true,false,false,true),Stage("Diagnosing","Inspection","Active",2,"info"),Stage("AwaitingApproval","Awaiting Approval","Approval",3,"warning"),Stage("WaitingForSpares","Waiting for Spares","Active",4,"warning"),Stage("InProgress","Repairing","Active",5,"primary"),Stage("Outsourced","Outsourced","Outsourced",6,"secondary",false),Stage("Ready","Ready","Ready",7,"success",true,true,true,true,true),Stage("Delivered","Delivered","Delivered",8,"success",true,true,true,false,true),Stage("Cancelled","Cancelled","Cancelled",9,"danger",true,false,false,false,true)};
                case "tailoring": return new List<JobCardWorkflowStage> { Stage("Intake","Order Taken","Initial",1,"primary",true,true,false,false,true),Stage("Cutting","Cutting","Active",2,"info"),Stage("InProgress","Stitching","Active",3,"primary"),Stage("Outsourced","Embroidery","Outsourced",4,"secondary"),Stage("AwaitingApproval","Trial Ready","Approval",5,"warning"),Stage("Finishing","Finishing & Ironing","Active",6,"info"),Stage("Ready","Ready for Pickup","Ready",7,"success",true,true,true,true,true),Stage("Delivered","Delivered","Delivered",8,"success",true,true,true,false,true),Stage("Cancelled","Cancelled","Cancelled",9,"danger",true,false,false,false,true)};
                // The simple preset's InProgress stage allows billing and delivery while it is
                // still active, but it is not marked as a system stage.
                case "simple": return new List<JobCardWorkflowStage> { Stage("Intake","Received","Initial",1,"primary",true,true,false,false,true),Stage("InProgress","In Progress","Active",2,"info",true,true,true,true,false),Stage("Ready","Ready","Ready",3,"success",true,true,true,true,true),Stage("Delivered","Delivered","Delivered",4,"success",true,true,true,false,true),Stage("Cancelled","Cancelled","Cancelled",5,"danger",true,false,false,false,true)};
                default: return new List<JobCardWorkflowStage> { Stage("Intake","Intake","Initial",1,"primary",true,true,false,false,true),Stage("Diagnosing","Diagnosing","Active",2,"info"),Stage("AwaitingApproval","Awaiting Approval","Approval",3,"warning"),Stage("InProgress","In Progress","Active",4,"primary"),Stage("Outsourced","Outsourced","Outsourced",5,"secondary"),Stage("Ready","Ready","Ready",6,"success",true,true,true,true,true),Stage("Delivered","Delivered","Delivered",7,"success",true,true,true,false,true),Stage("Cancelled","Cancelled","Cancelled",8,"danger",true,false,false,false,true)};
            }
        }
        /// <summary>
        /// Every stage built here gets WarnAtPercent set to 80. The optional flags default to an
        /// enabled, board-visible, non-billing, non-delivering, non-system stage.
        /// </summary>
        private static JobCardWorkflowStage Stage(string key, string label, string role, int order, string color, bool enabled = true, bool showOnBoard = true, bool allowBilling = false, bool allowDeliver = false, bool isSystem = false) => new JobCardWorkflowStage { Key=key,Label=label,SystemRole=role,Order=order,Enabled=enabled,ShowOnBoard=showOnBoard,Color=color,AllowBilling=allowBilling,AllowDeliver=allowDeliver,IsSystem=isSystem,WarnAtPercent=80 };
        /// <summary>
        /// Derives a key from the label's ASCII letters and digits and makes it unique against the
        /// existing keys, ignoring case. For example, "Quality Check!" becomes QualityCheck; if
        /// QualityCheck and QualityCheck2 are both taken, the result is QualityCheck3.
        /// </summary>
        public static string GenerateStageKey(string label, IEnumerable<JobCardWorkflowStage> existingStages) {
            string baseKey = System.Text.RegularExpressions.Regex.Replace(label ?? string.Empty, @"[^A-Za-z0-9]+", string.Empty);
            if (string.IsNullOrWhiteSpace(baseKey)) baseKey = "CustomStage";
            // The 24-character cap applies before the number suffix is added, so a deduplicated
            // key can be longer than 24 characters.
            if (baseKey.Length > 24) baseKey = baseKey.Substring(0, 24);
            // Null stages and blank keys are skipped, and keys are trimmed, matching how
            // ValidateWorkflowStages compares them.
            var existing = new HashSet<string>((existingStages ?? Enumerable.Empty<JobCardWorkflowStage>()).Where(s => s != null && !string.IsNullOrWhiteSpace(s.Key)).Select(s => s.Key.Trim()), StringComparer.OrdinalIgnoreCase);
            string candidate = baseKey; int suffix = 2;
            while (existing.Contains(candidate)) candidate = $"{baseKey}{suffix++}";
            return candidate;
        }
        /// <summary>
        /// Returns at the first problem found, with one message in error. Stage order does not
        /// matter, and counts are only checked after the whole list has been read.
        /// </summary>
        public static bool ValidateWorkflowStages(IList<JobCardWorkflowStage> stages, out string error) {
            error = null;
            if (stages == null || stages.Count == 0) { error = "At least one workflow stage is required."; return false; }
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int enabled = 0, initial = 0, delivered = 0, cancelled = 0;
            foreach (var stage in stages) {
                if (stage == null) { error = "Workflow contains an empty stage entry."; return false; }
                if (string.IsNullOrWhiteSpace(stage.Key)) { error = "Every workflow stage must have an internal key."; return false; }
                string key = stage.Key.Trim();
                // Keys must be unique across all stages, disabled ones included, ignoring case and
                // surrounding spaces.
                if (!keys.Add(key)) { error = $"Duplicate stage key '{key}'."; return false; }
                string label = (stage.Label ?? string.Empty).Trim();
                if (label.Length < 1 || label.Length > 30) { error = $"Stage label '{label}' must be between 1 and 30 characters."; return false; }
                // Which role strings count as valid is decided by
                // JobCardFieldMap.IsValidSystemRole; the role counts below compare against
                // Initial, Delivered and Cancelled without regard to case.
                if (!JobCardFieldMap.IsValidSystemRole(stage.SystemRole)) { error = $"Stage '{label}' has an invalid system role '{stage.SystemRole}'."; return false; }
                if (!string.IsNullOrWhiteSpace(stage.NotifyTemplate)) {
                    string template = stage.NotifyTemplate.ToLowerInvariant();
                    // The template is lower-cased first, so placeholders such as {PIN} or
                    // {Passcode} are also rejected.
                    if (template.Contains("{passcode}") || template.Contains("{password}") || template.Contains("{pin}") || template.Contains("{lock}")) {
                        error = $"Notification template for '{label}' cannot include sensitive security placeholders."; return false;
                    }
                }
                // Only enabled stages take part in the name-uniqueness check and the role counts,
                // so a disabled stage may repeat a label or add a second Initial role.
                if (stage.Enabled) {
                    enabled++;
                    if (!names.Add(label)) { error = $"Duplicate enabled stage name '{label}'."; return false; }
                    if (string.Equals(stage.SystemRole, "Initial", StringComparison.OrdinalIgnoreCase)) initial++;
                    if (string.Equals(stage.SystemRole, "Delivered", StringComparison.OrdinalIgnoreCase)) delivered++;
                    if (string.Equals(stage.SystemRole, "Cancelled", StringComparison.OrdinalIgnoreCase)) cancelled++;
                }
            }
            // With 16 enabled stages this fails even if every role count is correct, because the
            // stage limit is checked before the role counts.
            if (enabled > 15) { error = "A maximum of 15 enabled stages is supported."; return false; }
            if (initial != 1) { error = "Exactly one enabled stage must have the 'Initial' role."; return false; }
            if (delivered != 1) { error = "Exactly one enabled stage must have the 'Delivered' role."; return false; }
            if (cancelled != 1) { error = "Exactly one enabled stage must have the 'Cancelled' role."; return false; }
            return true;
        }
        
        // ─────────────────────────────────────────────────────────────────────────
        // ROBUST PORTABLE SETTINGS PACKAGE EXPORT & IMPORT 
        // ─────────────────────────────────────────────────────────────────────────
        public static JobCardSettingsPackage ExportSettingsPackage(JobCardConfig config, string packageName) {
            if (config == null) throw new ArgumentNullException(nameof(config));
            // A JSON round trip gives a separate copy, so clearing UserRoles below does not change
            // the caller's config.
            var sanitizedConfig = JsonConvert.DeserializeObject<JobCardConfig>(JsonConvert.SerializeObject(config));
            sanitizedConfig.UserRoles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return new JobCardSettingsPackage {
                SchemaVersion = 1,
                PackageName = string.IsNullOrWhiteSpace(packageName) ? $"{sanitizedConfig.ActivePreset} Settings" : packageName.Trim(),
                ExportedAt = DateTime.UtcNow.ToString("o"),
                Settings = sanitizedConfig
            };
        }

        /// <summary>
        /// On success, package holds the parsed settings and unmatchedOpenKeys lists the stage keys
        /// of open jobs that have no enabled stage in the import. A failure returns false with a
        /// message, and package may then still hold a partly checked object.
        /// </summary>
        public static bool ValidateAndPrepareSettingsImport(string json, IEnumerable<string> existingOpenJobKeys, out JobCardSettingsPackage package, out List<string> unmatchedOpenKeys, out string error) {
            package = null;
            // Both out lists start empty, so callers can read unmatchedOpenKeys even when the
            // import fails or no open keys are passed in.
            unmatchedOpenKeys = new List<string>();
            error = null;
            if (string.IsNullOrWhiteSpace(json)) {
                error = "Settings file is empty.";
                return false;
            }
            try {
                package = JsonConvert.DeserializeObject<JobCardSettingsPackage>(json);
            } catch (Exception ex) {
                // JSON parser messages are passed through inside the error text instead of being
                // thrown.
                error = "Invalid settings file format: " + ex.Message;
                return false;
            }
            // Only schema version 1 is accepted here, and a package that has no Settings object is
            // rejected.
            if (package == null || package.SchemaVersion <= 0 || package.SchemaVersion > 1 || package.Settings == null) {
                error = "Unsupported or invalid Job Card settings package.";
                return false;
            }
            if (!ValidateWorkflowStages(package.Settings.WorkflowStages, out error)) return false;

            // After validation every stage is non-null and has a non-blank key, so Trim here
            // cannot meet a null.
            var importedKeys = new HashSet<string>(
                package.Settings.WorkflowStages.Where(s => s.Enabled).Select(s => s.Key.Trim()),
                StringComparer.OrdinalIgnoreCase);
            if (existingOpenJobKeys != null) {
                // For example, open keys "Diagnosing", " diagnosing " and "Hold" checked against
                // enabled stages Intake, Ready, Delivered and Cancelled give Diagnosing and Hold:
                // keys are trimmed and duplicates are removed without regard to case.
                unmatchedOpenKeys = existingOpenJobKeys
                    .Where(k => !string.IsNullOrWhiteSpace(k) && !importedKeys.Contains(k.Trim()))
                    .Select(k => k.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            return true;
        }

        // ─────────────────────────────────────────────────────────────────────────
        // WORKFLOW TEMPLATE EXPORT & PRE-FLIGHT IMPORT VALIDATION
        // ─────────────────────────────────────────────────────────────────────────
        public static JobCardWorkflowTemplate ExportTemplate(JobCardConfig config, string templateName) {
            if (config == null) throw new ArgumentNullException(nameof(config));
            return new JobCardWorkflowTemplate {
                SchemaVersion = 1,
                TemplateName = string.IsNullOrWhiteSpace(templateName) ? $"{config.ActivePreset} Workflow" : templateName.Trim(),
                PresetId = config.ActivePreset ?? "custom",
                ExportedAt = DateTime.UtcNow.ToString("o"),
                WorkflowStages = config.WorkflowStages ?? new List<JobCardWorkflowStage>()
            };
        }

        /// <summary>
        /// Follows the same steps and out-parameter rules as ValidateAndPrepareSettingsImport, but
        /// parses a workflow template and checks only its stages.
        /// </summary>
        public static bool ValidateAndPrepareImport(string json, IEnumerable<string> existingOpenJobKeys, out JobCardWorkflowTemplate template, out List<string> unmatchedOpenKeys, out string error) {
            template = null;
            unmatchedOpenKeys = new List<string>();
            error = null;
            if (string.IsNullOrWhiteSpace(json)) {
                error = "Template file is empty.";
                return false;
            }
            try {
                template = JsonConvert.DeserializeObject<JobCardWorkflowTemplate>(json);
            } catch (Exception ex) {
                error = "Invalid template file format: " + ex.Message;
                return false;
            }
            // Only schema version 1 is accepted; PresetId and TemplateName are not checked, and a
            // missing stage list is caught by ValidateWorkflowStages.
            if (template == null || template.SchemaVersion <= 0 || template.SchemaVersion > 1) {
                error = "Unsupported or missing workflow template schema version.";
                return false;
            }
            if (!ValidateWorkflowStages(template.WorkflowStages, out error)) return false;

            // Disabled stages are left out, so a job sitting in a stage that the template disables
            // is reported as unmatched.
            var importedKeys = new HashSet<string>(
                template.WorkflowStages.Where(s => s.Enabled).Select(s => s.Key.Trim()),
                StringComparer.OrdinalIgnoreCase);

            if (existingOpenJobKeys != null) {
                unmatchedOpenKeys = existingOpenJobKeys
                    .Where(k => !string.IsNullOrWhiteSpace(k) && !importedKeys.Contains(k.Trim()))
                    .Select(k => k.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            return true;
        }

        /// <summary>
        /// A missing file gives a new auto preset without writing anything to disk. A file that
        /// exists but has a bad version or no stages throws instead of falling back to a preset.
        /// </summary>
        public static JobCardConfig Load(string companyDbPath) {
            string path = GetConfigFilePath(companyDbPath);
            if (!File.Exists(path)) return CreatePreset("auto");
            string json = File.ReadAllText(path);
            // Malformed JSON throws here, and the exception reaches the caller.
            var loaded = JsonConvert.DeserializeObject<JobCardConfig>(json);
            // A config whose Version is missing deserializes as zero, assuming Version is an int,
            // and is rejected.
            if (loaded == null || loaded.Version <= 0) throw new InvalidDataException("Invalid jobcard_config.json: missing or invalid schema version.");
            if (loaded.WorkflowStages == null || loaded.WorkflowStages.Count == 0) throw new InvalidDataException("Job Card workflow stages are not configured. Open Settings & Presets to apply a preset.");
            return loaded;
        }

        /// <summary>
        /// Changes the passed config in place: it fills in Version and raises WorkflowVersion by
        /// one on every successful save.
        /// </summary>
        public static void Save(string companyDbPath, JobCardConfig config) {
            if (config == null) throw new ArgumentNullException(nameof(config));
            // This default is set before validation, so Version may already be 1 even when the
            // save then throws.
            if (config.Version <= 0) config.Version = 1;
            // Validation runs before the WorkflowVersion bump, so a rejected stage list leaves
            // WorkflowVersion unchanged.
            if (!ValidateWorkflowStages(config.WorkflowStages, out string error)) throw new InvalidOperationException(error);
            // A config with WorkflowVersion 0 is written as 1; one with 3 is written as 4.
            config.WorkflowVersion = config.WorkflowVersion <= 0 ? 1 : config.WorkflowVersion + 1;
            string path = GetConfigFilePath(companyDbPath);
            string dir = Path.GetDirectoryName(path);
            // Creates the target directory when needed, for example when the directory came from a
            // connection string that points into a folder that does not exist yet.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // The whole file is replaced with indented JSON, which is the same shape that Load
            // reads back.
            File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
        }
    }
}
