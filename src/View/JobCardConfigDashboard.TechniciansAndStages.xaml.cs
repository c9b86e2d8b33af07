/*
 * Loads technician records from the company database and, when any exist, turns on the host's
 * broker feature under a Technicians label: first in the Label_Info and Defaults tables, then by
 * reflection in the running host's in-memory settings. The stage buttons edit the shared
 * _workflowStages collection in place, and every structural change ends with
 * ReindexWorkflowStageOrders so the Order values follow list position. BuildConfigFromUi folds the
 * form controls, the custom fields and the stage list back into _config, using fixed defaults for
 * blank or invalid entries. Export validates the resulting stages before it writes the package as
 * indented JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using JobCardPlugin.Data;
using Microsoft.Win32;

namespace JobCardPlugin.View
{
    /// <summary>
    /// Job Card Settings dashboard.
    /// </summary>
    public partial class JobCardConfigDashboard : Page
    {
        /// <summary>
        /// Only rows whose is_deleted is 0 or null are returned, sorted by name, and null text
        /// columns become empty strings.
        /// </summary>
        public static List<JobCardTechnicianRow> QueryTechnicians(IDbConnection conn)
        {
            var rows = conn.Query<dynamic>(@"SELECT Id, name, phone, email FROM Brokerage WHERE IFNULL(is_deleted, 0) = 0 ORDER BY name;").ToList();
            return rows.Select(r => new JobCardTechnicianRow
            {
                Id = Convert.ToInt64(r.Id),
                Name = Convert.ToString(r.name) ?? string.Empty,
                Phone = Convert.ToString(r.phone) ?? string.Empty,
                Email = Convert.ToString(r.email) ?? string.Empty,
            }).ToList();
        }

        private void LoadTechnicians()
        {
            try {
                string dbPath = ResolveCompanyDbPath();
                // With no usable database path the grid is bound to an empty list and the method
                // returns before the subtitle is touched.
                if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath)) {
                    _technicians = new ObservableCollection<JobCardTechnicianRow>();
                    if (GridTechnicians != null) GridTechnicians.ItemsSource = _technicians;
                    return;
                }
                var helper = new JobCardDbHelper(dbPath);
                // The connection is opened only if the helper hands it back closed, and it is
                // disposed when the block ends.
                using (var conn = helper.GetNewConnection()) {
                    if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                    _technicians = new ObservableCollection<JobCardTechnicianRow>(QueryTechnicians(conn));
                    // If technicians were added, ensure they are enabled.
                    if (_technicians.Count > 0) {
                        // This runs on every load that finds at least one technician, so the
                        // Defaults and label rows are rewritten each time the page loads
                        // technicians.
                        EnableTechnicianBrokerageInDb(conn);
                        // The host refresh comes after the database writes, so the in-memory
                        // settings match what was just stored.
                        RefreshHostTechnicianSettings(true);
                    }
                }
                // Binding happens after the connection has closed; the rows are already
                // materialised in memory.
                if (GridTechnicians != null) GridTechnicians.ItemsSource = _technicians;
                if (TxtTechnicianSubtitle != null) {
                    TxtTechnicianSubtitle.Text = _technicians.Count > 0
                        ? $"{_technicians.Count} technician(s) active. Technician option is enabled in Default Settings."
                        : "No technicians added yet. Click Add / Manage Technicians to add one and enable the Technician option.";
                }
            } catch (Exception ex) {
                // Any failure, including a failed Defaults update, only reaches the status text,
                // and the grid keeps whatever it was bound to before.
                TxtStatus.Text = "Could not load technicians: " + ex.Message;
            }
        }

        /// <summary>Renames the Brokers label to Technicians.</summary>
        public static void EnsureTechnicianLabelInDb(System.Data.IDbConnection conn)
        {
            // A row matches on either column, and only Edited_Value is rewritten.
            conn.Execute(@"UPDATE Label_Info SET Edited_Value = 'Technicians' WHERE Lable_Name = 'Brokers' OR Label_Value = 'Brokers';");
        }

        /// <summary>Enables brokerage in the defaults with the Technicians label.</summary>
        public static void EnableTechnicianBrokerageInDb(System.Data.IDbConnection conn)
        {
            EnsureTechnicianLabelInDb(conn);
            // There is no WHERE clause, so every row in Defaults is switched on and relabelled.
            conn.Execute(@"UPDATE Defaults SET enable_brokerage = 1, brokerage_label = 'Technicians';");
        }

        /// <summary>
        /// Every loaded assembly is searched by type name without throwing, and each missing type,
        /// property or method is skipped through the null checks. When enableBrokerage is false,
        /// only the label is changed.
        /// </summary>
        private static void RefreshHostTechnicianSettings(bool enableBrokerage)
        {
            try {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    var globalPropType = asm.GetType("InventoryPlus.Library.GlobalProperty", false);
                    if (globalPropType != null) {
                        var instanceProp = globalPropType.GetProperty("Instance");
                        var instance = instanceProp?.GetValue(null);
                        var ds = instance?.GetType().GetProperty("DefaultSettings")?.GetValue(instance);
                        if (ds != null) {
                            if (enableBrokerage) {
                                ds.GetType().GetProperty("enable_brokerage")?.SetValue(ds, true);
                            }
                            ds.GetType().GetProperty("brokerage_label")?.SetValue(ds, "Technicians");
                        }
                    }

                    var serviceType = asm.GetType("InventoryPlus.Service.ServiceFactory", false);
                    if (serviceType != null) {
                        var masterData = serviceType.GetProperty("MasterData")?.GetValue(null);
                        // Calls GetLabelInfo(true) on the MasterData object so the host reloads
                        // its label data after the Label_Info change.
                        masterData?.GetType().GetMethod("GetLabelInfo", new[] { typeof(bool) })?.Invoke(masterData, new object[] { true });
                    }
                }

                // The main window's DataContext gets the new label directly when it exposes a
                // Brokerage_Label property.
                var win = Application.Current?.MainWindow;
                var dc = win?.DataContext;
                if (dc != null) {
                    var brokeProp = dc.GetType().GetProperty("Brokerage_Label");
                    brokeProp?.SetValue(dc, "Technicians");
                }
            } catch { /* host refresh is best-effort */ }
        }

        private void BtnAddStage_Click(object sender, RoutedEventArgs e)
        {
            // Only enabled stages count toward the limit, so disabled stages can push the total
            // above 15.
            if (_workflowStages.Count(s => s.Enabled) >= 15)
            {
                MessageBox.Show("A maximum of 15 enabled stages is supported.", "Job Card Settings", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The label comes from the total stage count; with 5 stages the new one is "Stage 6".
            // Existing stages are passed as models with 1-based orders so the generated key can be
            // checked against them.
            var stageLabel = $"Stage {_workflowStages.Count + 1}";
            var key = JobCardConfigService.GenerateStageKey(stageLabel,
                _workflowStages.Select((s, idx) => s.ToModel(idx + 1)));
            var newStage = new JobCardWorkflowStageRow
            {
                Key = key, Label = stageLabel, SystemRole = "Active",
                Order = _workflowStages.Count + 1, Enabled = true, ShowOnBoard = true,
                Color = "info",
            };
            // The new stage goes in front of the first terminal-role stage. With Received, Working
            // and Delivered (terminal), it lands at index 2, just before Delivered, and the
            // reindex then corrects its provisional Order.
            int terminalIdx = _workflowStages.ToList().FindIndex(
                s => JobCardFieldMap.IsTerminalRole(s.SystemRole));
            if (terminalIdx >= 0) _workflowStages.Insert(terminalIdx, newStage);
            else _workflowStages.Add(newStage);
            ReindexWorkflowStageOrders();
        }

        private void BtnMoveStageUp_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is JobCardWorkflowStageRow row)
            {
                int idx = _workflowStages.IndexOf(row);
                // idx > 0 blocks moving the top row and also skips a row that is not in the list
                // (IndexOf gives -1).
                if (idx > 0) { _workflowStages.Move(idx, idx - 1); ReindexWorkflowStageOrders(); }
            }
        }

        private void BtnMoveStageDown_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is JobCardWorkflowStageRow row)
            {
                int idx = _workflowStages.IndexOf(row);
                // Both bounds are checked, so the last row and a row that is not in the list are
                // ignored.
                if (idx >= 0 && idx < _workflowStages.Count - 1)
                { _workflowStages.Move(idx, idx + 1); ReindexWorkflowStageOrders(); }
            }
        }

        private void BtnDeleteStage_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.Tag is JobCardWorkflowStageRow row)) return;

            // System anchor stages cannot be removed from here; only non-system rows go on to the
            // in-use check.
            if (row.IsSystem)
            {
                MessageBox.Show($"'{row.Label}' is a core anchor stage and cannot be deleted. You may rename it instead.", "Job Card Settings", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A job belongs to a stage when its Status equals the stage Key, compared
            // case-insensitively.
            int activeJobs = _allJobs.Count(j => string.Equals(j.Status, row.Key, System.StringComparison.OrdinalIgnoreCase));
            if (activeJobs > 0)
            {
                MessageBox.Show($"{activeJobs} job card(s) are currently in '{row.Label}'. Move those jobs to another stage first, or uncheck Enabled to hide this stage safely.", "Stage In Use", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show($"Delete workflow stage '{row.Label}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                _workflowStages.Remove(row);
                ReindexWorkflowStageOrders();
            }
        }

        private void BtnResetStages_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Reset workflow stages to the selected preset defaults?", "Confirm Reset", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
                
            // When no preset is selected, or the item has no Tag, the "auto" preset is used.
            var presetTag = (CmbPreset.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
            var defaults = JobCardConfigService.CreateDefaultWorkflowStages(presetTag);
            _workflowStages.Clear();
            // Preset stages are added in Order sequence, so list position matches the preset
            // order. Nothing is written to the database here.
            foreach (var s in defaults.OrderBy(s => s.Order)) _workflowStages.Add(JobCardWorkflowStageRow.FromModel(s));
            TxtStatus.Text = "Workflow stages reset to preset defaults. Click Save Configuration to persist.";
        }

        private JobCardConfig BuildConfigFromUi()
        {
            // The existing _config is changed in place, so properties the form does not set keep
            // their loaded values.
            var cfg = _config ?? new JobCardConfig();
            if ((CmbPreset.SelectedItem as ComboBoxItem)?.Tag is string preset) cfg.ActivePreset = preset;
            cfg.AssetLabel = string.IsNullOrWhiteSpace(TxtAssetLabel.Text) ? "Asset / Serial No" : TxtAssetLabel.Text.Trim();
            // Reminder and warranty accept zero, but negative or non-numeric text falls back to
            // 180 and 90; for example "-5" gives 180.
            cfg.DefaultReminderDays = int.TryParse(TxtReminderDays.Text, out int rd) && rd >= 0 ? rd : 180;
            cfg.DefaultWarrantyDays = int.TryParse(TxtWarrantyDays.Text, out int wd) && wd >= 0 ? wd : 90;
            // Retention must be strictly positive, so "0" also falls back to 180.
            cfg.AttachmentRetentionDays = int.TryParse(TxtRetentionDays.Text, out int ret) && ret > 0 ? ret : 180;
            // An indeterminate checkbox (null) counts as enabled.
            cfg.AutoPrintOnSave = ChkAutoPrint.IsChecked ?? true;
            cfg.EnableInsuranceClaims = ChkEnableInsurance?.IsChecked == true;
            cfg.ReminderTemplate = TxtReminderTemplate?.Text?.Trim() ?? string.Empty;
            // Parsing uses the invariant culture with NumberStyles.Any, so "1,250.50" reads as
            // 1250.50, while negative or unparsable text becomes 0.
            cfg.DefaultServiceCharge = decimal.TryParse((TxtDefaultServiceCharge.Text ?? "0").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var dsc) && dsc >= 0 ? dsc : 0m;
            // The item is updated only when one is selected. An option with Id 0 or less stores
            // its Id but keeps the previous item name.
            if (CmbServiceChargeItem.SelectedItem is JobCardServiceItemOption item) {
                cfg.ServiceChargeItemId = item.Id;
                if (item.Id > 0) cfg.ServiceChargeItemName = item.Name;
            }
            cfg.Bays = SplitLines(TxtBays.Text); cfg.SubletVendors = SplitLines(TxtVendors.Text);
            // Each non-empty line becomes a checklist item, and its key is the sanitized label,
            // lower-cased, with spaces replaced by underscores.
            cfg.ChecklistItems = SplitLines(TxtChecklist.Text).Select(label => new JobCardChecklistItem { Key = JobCardFieldMap.SanitizePathSegment(label).ToLowerInvariant().Replace(' ', '_'), Label = label }).ToList();
            // Rows with a blank label are dropped. An explicit key is kept after trimming,
            // otherwise one is derived from the label the same way as checklist keys. The type
            // defaults to "text", and null options become an empty list.
            cfg.CustomFields = _customFields.Where(f => !string.IsNullOrWhiteSpace(f.Label)).Select(f => new JobCardCustomField { Key = string.IsNullOrWhiteSpace(f.Key) ? JobCardFieldMap.SanitizePathSegment(f.Label).ToLowerInvariant().Replace(' ', '_') : f.Key.Trim(), Label = f.Label.Trim(), Type = string.IsNullOrWhiteSpace(f.Type) ? "text" : f.Type.Trim().ToLowerInvariant(), Required = f.Required, IsSensitive = f.IsSensitive, Options = f.Options ?? new List<string>() }).ToList();
            cfg.WorkflowStages = BuildWorkflowStageModels();
            return cfg;
        }

        private void BtnExportSettings_Click(object sender, RoutedEventArgs e)
        {
            try {
                var cfg = BuildConfigFromUi();
                // Validation runs before the save dialog opens, so invalid stages never reach the
                // file.
                if (!JobCardConfigService.ValidateWorkflowStages(cfg.WorkflowStages, out string msg)) { MessageBox.Show(msg, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // A null preset gives the file name JobCardSettings_custom.json.
                var sfd = new SaveFileDialog { Filter = "Job Card Settings (*.json)|*.json", FileName = "JobCardSettings_" + (cfg.ActivePreset ?? "custom") + ".json" };
                if (sfd.ShowDialog() != true) return;
                var package = JobCardConfigService.ExportSettingsPackage(cfg, cfg.ActivePreset + " Settings");
                // WriteAllText replaces any existing file at the chosen path.
                File.WriteAllText(sfd.FileName, Newtonsoft.Json.JsonConvert.SerializeObject(package, Newtonsoft.Json.Formatting.Indented));
                TxtStatus.Text = "All Settings & Presets exported successfully.";
            } catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
