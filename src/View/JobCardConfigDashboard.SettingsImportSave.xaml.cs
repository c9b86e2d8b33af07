/*
 * Code-behind for the job card settings page, covering settings import, workflow stage and custom
 * field editing, role assignment and saving. Import checks a JSON package against the stages of
 * open jobs and swaps it into `_config`, keeping the current user roles, then rebinds the editor.
 * Nothing is written until Save, which rebuilds the config from the UI, validates the workflow
 * stages and passes it to `JobCardConfigService.Save`. Roles take a separate path, with per-user
 * UPDATEs run through the nested DB helper.
 */
using JobCardPlugin.Data;
using Dapper;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using InvPlusDBProvider;

namespace JobCardPlugin.View
{
    public partial class JobCardConfigDashboard : Page
    {
        /// <summary>
        /// Id/Name pair for a service item choice; Name starts as an empty string rather than null.
        /// </summary>
        public sealed class JobCardServiceItemOption
        {
            public long Id { get; set; }
            public string Name { get; set; } = string.Empty;
        }

        private void BtnImportSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ofd = new OpenFileDialog { Filter = "Job Card Settings (*.json)|*.json" };
                if (ofd.ShowDialog() != true)
                    return;

                var json = File.ReadAllText(ofd.FileName);
                // Distinct statuses of jobs that `IsClosed` rejects, compared case-sensitively, so
                // the import check can spot open-job stages missing from the file.
                var jobStatuses = _allJobs
                    .Where(j => !IsClosed(j.Status))
                    .Select(j => j.Status)
                    .Distinct()
                    .ToList();

                JobCardSettingsPackage package;
                List<string> orphaned;
                string error;
                // On failure only `error` is used; on success `package` and `orphaned` drive the
                // confirmation text.
                if (!JobCardConfigService.ValidateAndPrepareSettingsImport(json, jobStatuses, out package, out orphaned, out error))
                {
                    MessageBox.Show(error, "Invalid Settings File",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Each count falls back to 0 when a list is null, so a sparse file still builds
                // the message.
                var msg = $"Import all Settings & Presets from '{package.PackageName}'?\n" +
                          $"Includes preset, defaults, " +
                          $"bays ({package.Settings.Bays?.Count ?? 0}), " +
                          $"vendors ({package.Settings.SubletVendors?.Count ?? 0}), " +
                          $"checklist ({package.Settings.ChecklistItems?.Count ?? 0}), " +
                          $"custom fields ({package.Settings.CustomFields?.Count ?? 0}), and " +
                          $"workflow stages ({package.Settings.WorkflowStages?.Count ?? 0}).\n\n" +
                          "Existing Role Permissions will be preserved.";

                // Orphaned stages only add a note; they do not block the import.
                if (orphaned.Count > 0)
                    msg += $"\n\nNote: {orphaned.Count} open-job stage(s) ({string.Join(", ", orphaned)}) " +
                           "are not in this file and will remain visible under All Open until moved.";

                // No is the default button, so anything other than an explicit Yes leaves the
                // editor unchanged.
                if (MessageBox.Show(msg, "Confirm Settings Import",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;

                // The package's own UserRoles are discarded: the current roles are kept, or an
                // empty case-insensitive dictionary is used when no config is loaded yet.
                var roles = _config?.UserRoles ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _config = package.Settings;
                _config.UserRoles = roles;

                // Only the editor changes here; persisting needs Save. The flag keeps the preset
                // combo's SelectionChanged from swapping in preset defaults mid-bind.
                _isLoading = true;
                BindConfigToUi(_config);
                _isLoading = false;
                TxtStatus.Text = "Settings & Presets imported into editor. Click Save Configuration to persist.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import failed: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Renumbers stages 1-based in collection order, e.g. after moving the third of three rows
        /// to the top, the orders become 1, 2, 3.
        /// </summary>
        private void ReindexWorkflowStageOrders()
        {
            for (var i = 0; i < _workflowStages.Count; i++)
                _workflowStages[i].Order = i + 1;
        }

        /// <summary>
        /// Order comes from grid position (i + 1), not from row.Order. A blank key is generated
        /// from the label and the models built so far, then written back to the row so later builds
        /// reuse it.
        /// </summary>
        private List<JobCardWorkflowStage> BuildWorkflowStageModels()
        {
            var list = new List<JobCardWorkflowStage>();
            for (var i = 0; i < _workflowStages.Count; i++)
            {
                var row = _workflowStages[i];
                if (string.IsNullOrWhiteSpace(row.Key))
                    row.Key = JobCardConfigService.GenerateStageKey(row.Label, list);
                list.Add(row.ToModel(i + 1));
            }
            return list;
        }

        private void BtnDeleteCustomField_Click(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            // Buttons whose Tag is not a custom field are ignored.
            if (!(fe?.Tag is JobCardCustomField field)) return;

            if (field.Required)
            {
                MessageBox.Show(
                    "Required fields cannot be deleted. Uncheck 'Required' first if you want to remove it.",
                    "Custom Intake Field", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Falls back to the key when the label is blank, so the prompt always names something.
            var name = string.IsNullOrWhiteSpace(field.Label) ? field.Key : field.Label;
            if (MessageBox.Show($"Delete custom field '{name}'?", "Confirm Delete",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // Only the bound collection changes; the field disappears from storage once the config
            // is saved.
            _customFields.Remove(field);
            TxtStatus.Text = $"Removed custom field '{name}'. Click Save Configuration to persist.";
        }

        /// <summary>
        /// Adds a text field labelled by its position, e.g. "Field 4"; its key is derived from the
        /// label when the config is built, unless one is typed.
        /// </summary>
        private void BtnAddCustomField_Click(object sender, RoutedEventArgs e)
        {
            _customFields.Add(new JobCardCustomField { Label = $"Field {_customFields.Count + 1}" });
            TxtStatus.Text = "Added a custom field. Click Save Configuration to persist.";
        }

        private void BtnSaveRoles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Commits a cell still being edited so its value is in `_userRoles` before saving.
                UserRolesView?.CommitEditing();
                var dbPath = ResolveCompanyDbPath();
                if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
                {
                    TxtStatus.Text = "Company database not connected.";
                    return;
                }

                var helper = new JobCardDbHelper(dbPath);
                using (var conn = helper.GetNewConnection())
                {
                    // Opens the connection only if the helper returned it closed.
                    if (conn.State != ConnectionState.Open) conn.Open();
                    foreach (var user in _userRoles)
                    {
                        // One UPDATE per user, with a null role stored as an empty string; if a
                        // later update throws, earlier ones stay written and the catch reports the
                        // error.
                        conn.Execute(
                            "UPDATE Users SET splFld1 = @Role WHERE Id = @Id;",
                            new { Role = user.Role ?? string.Empty, Id = user.Id });
                    }
                }

                // Reloads users so the grid shows what is now stored.
                LoadSystemUsers();
                TxtStatus.Text = $"Saved role configuration for {_userRoles.Count} user(s).";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Failed saving user roles: " + ex.Message;
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // `_config` is replaced before validation, so it holds the UI state even if
                // validation fails or the user declines.
                _config = BuildConfigFromUi();
                if (!JobCardConfigService.ValidateWorkflowStages(_config.WorkflowStages, out var workflowError))
                {
                    MessageBox.Show(workflowError, "Workflow Validation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (MessageBox.Show("Save Job Card configuration changes?", "Confirm Save",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // Writes to `_companyDbPath`, not to the path from `ResolveCompanyDbPath` that the
                // roles save uses.
                JobCardConfigService.Save(_companyDbPath, _config);
                PopulateDashboardStatusFilter();
                TxtStatus.Text = "Configuration saved successfully.";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Save failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Splits on CRLF or LF, trims, drops blanks and removes case-insensitive duplicates,
        /// keeping the first occurrence, e.g. "Oil\r\noil\n\n Tyre " gives ["Oil", "Tyre"].
        /// </summary>
        private static List<string> SplitLines(string raw)
        {
            return (raw ?? string.Empty)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Points the base helper at the given company database through `DBCompanyNamePath`.
        /// </summary>
        private sealed class JobCardDbHelper : DBHelperInvPlus
        {
            public JobCardDbHelper(string dbPath)
            {
                DBCompanyNamePath = dbPath;
            }
        }
    }
}
