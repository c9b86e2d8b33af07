/*
 * Backs the job-card settings page. BindConfigToUi pushes a JobCardConfig into the page's text
 * boxes, grids and combos, and choosing a preset swaps in a fresh config before binding it again.
 * Every database lookup gets its path from ResolveCompanyDbPath, which caches the path and asks
 * the shared JobCardService when the cached file is gone. Each lookup opens its own short-lived
 * connection, and failures are shown in the status text or swallowed so the page stays usable with
 * no company open. The technician ledger is a host window found by type name at run time, and the
 * technician list is reloaded after it closes.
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

namespace JobCardPlugin.View
{
    public partial class JobCardConfigDashboard : Page
    {
        void BtnOpenUserManual_Click(object sender, RoutedEventArgs e)
        {
            TrayIconManager.OpenUserManual();
        }

        /// <summary>Internal, so JobCardService can run the same reload for the tray's RefreshJobs.</summary>
        internal void BtnRefreshDashboard_Click(object sender, RoutedEventArgs e)
        {
            LoadDashboardJobs();
            LoadSystemUsers();
            LoadTechnicians();
        }

        /// <summary>
        /// Only fills controls and saves nothing. Null lists show as empty text and a null asset
        /// label falls back to the default label. Assigning CmbPreset.SelectedItem raises
        /// SelectionChanged, so callers set _isLoading around this call.
        /// </summary>
        void BindConfigToUi(JobCardConfig cfg)
        {
            // Preset combo
            foreach (ComboBoxItem item in CmbPreset.Items)
            {
                // Tags match without regard to case; if none matches, the combo keeps its current
                // selection.
                if (string.Equals(item.Tag?.ToString(), cfg.ActivePreset, StringComparison.OrdinalIgnoreCase))
                {
                    CmbPreset.SelectedItem = item;
                    break;
                }
            }

            TxtAssetLabel.Text = cfg.AssetLabel ?? "Vehicle Reg No";
            TxtReminderDays.Text = cfg.DefaultReminderDays.ToString();
            TxtWarrantyDays.Text = cfg.DefaultWarrantyDays.ToString();
            TxtRetentionDays.Text = cfg.AttachmentRetentionDays.ToString();
            ChkAutoPrint.IsChecked = cfg.AutoPrintOnSave;
            if (ChkEnableInsurance != null) ChkEnableInsurance.IsChecked = cfg.EnableInsuranceClaims;
            if (TxtReminderTemplate != null) TxtReminderTemplate.Text = cfg.ReminderTemplate ?? string.Empty;
            // Each list entry goes on its own line. Checklist items show only their Label, so no
            // other checklist property is edited here.
            TxtBays.Text = string.Join(Environment.NewLine, cfg.Bays ?? new List<string>());
            TxtVendors.Text = string.Join(Environment.NewLine, cfg.SubletVendors ?? new List<string>());
            TxtChecklist.Text = string.Join(Environment.NewLine, (cfg.ChecklistItems ?? new List<JobCardChecklistItem>()).Select(c => c.Label));

            // Custom Fields
            _customFields = new ObservableCollection<JobCardCustomField>(cfg.CustomFields ?? new List<JobCardCustomField>());
            GridCustomFields.ItemsSource = _customFields;

            // Stages are sorted by Order before they become rows, so grid position follows Order
            // rather than list position: stages with Order 3, 1, 2 show as 1, 2, 3.
            _workflowStages = new ObservableCollection<JobCardWorkflowStageRow>(
                (cfg.WorkflowStages ?? new List<JobCardWorkflowStage>())
                    .OrderBy(s => s.Order)
                    .Select(JobCardWorkflowStageRow.FromModel));
            if (GridWorkflowStages != null)
                GridWorkflowStages.ItemsSource = _workflowStages;
            PopulateDashboardStatusFilter();

            // Invariant culture keeps the dot as the decimal separator. "0.##" drops trailing
            // zeros and rounds to two places: 150.50 shows "150.5" and 99.999 shows "100".
            TxtDefaultServiceCharge.Text = cfg.DefaultServiceCharge.ToString("0.##", CultureInfo.InvariantCulture);
            LoadServiceChargeItems(cfg);
        }

        /// <summary>
        /// The placeholder with Id 0 always comes first. A null connection returns only the
        /// placeholder. The connection is opened here if needed but never closed, so the caller
        /// owns it.
        /// </summary>
        public static List<JobCardServiceItemOption> QueryServiceItemOptions(IDbConnection conn)
        {
            var options = new List<JobCardServiceItemOption>
            {
                new JobCardServiceItemOption { Id = 0, Name = "-- None / Auto-Match --" }
            };
            if (conn == null)
                return options;

            if (conn.State != System.Data.ConnectionState.Open)
                conn.Open();

            // Items whose group has stock_type 4 sort first. Items with no group or a null
            // stock_type count as 1 and sort after, and both blocks are alphabetical.
            var items = conn.Query<JobCardServiceItemOption>(
                "SELECT i.Id, i.name AS Name " +
                "FROM Items i " +
                "LEFT JOIN Item_groups g ON i.Group_Id = g.Id " +
                "WHERE IFNULL(i.is_deleted, 0) = 0 " +
                "ORDER BY CASE WHEN IFNULL(g.stock_type, 1) = 4 THEN 0 ELSE 1 END, i.name;");
            options.AddRange(items);
            return options;
        }

        /// <summary>
        /// If the database is missing or the query throws, the combo offers only the placeholder.
        /// </summary>
        void LoadServiceChargeItems(JobCardConfig cfg)
        {
            var options = new List<JobCardServiceItemOption>
            {
                new JobCardServiceItemOption { Id = 0, Name = "-- None / Auto-Match --" }
            };

            try
            {
                var dbPath = ResolveCompanyDbPath();
                if (!string.IsNullOrWhiteSpace(dbPath) && File.Exists(dbPath))
                {
                    var db = new JobCardDbHelper(dbPath);
                    using (var conn = db.GetNewConnection())
                    {
                        options = QueryServiceItemOptions(conn);
                    }
                }
            }
            catch { /* fallback to none option */ }

            CmbServiceChargeItem.ItemsSource = options;

            // A saved Id wins only while it is still in the list. Otherwise the saved name is
            // matched without regard to case: if Id 12 was deleted but its name matches the item
            // with Id 30, 30 is selected.
            if (cfg != null && cfg.ServiceChargeItemId > 0 && options.Any(o => o.Id == cfg.ServiceChargeItemId))
            {
                CmbServiceChargeItem.SelectedValue = cfg.ServiceChargeItemId;
            }
            else if (cfg != null && !string.IsNullOrWhiteSpace(cfg.ServiceChargeItemName))
            {
                var match = options.FirstOrDefault(o => string.Equals(o.Name, cfg.ServiceChargeItemName, StringComparison.OrdinalIgnoreCase));
                // With no name match, the placeholder is selected.
                CmbServiceChargeItem.SelectedValue = match?.Id ?? 0L;
            }
            else
            {
                CmbServiceChargeItem.SelectedValue = 0L;
            }
        }

        /// <summary>
        /// Returns the cached path while that file exists. Otherwise it lets the service build its
        /// connection string and adopts the service's path if it is non-empty. The result can still
        /// be null or point to a missing file, so callers check File.Exists themselves.
        /// </summary>
        string ResolveCompanyDbPath()
        {
            if (string.IsNullOrWhiteSpace(_companyDbPath) || !File.Exists(_companyDbPath))
            {
                JobCardService.Instance?.EnsureConnectionString();
                if (!string.IsNullOrWhiteSpace(JobCardService.Instance?.CompanyDbPath))
                    _companyDbPath = JobCardService.Instance.CompanyDbPath;
            }

            return _companyDbPath;
        }

        void LoadSystemUsers()
        {
            try
            {
                var dbPath = ResolveCompanyDbPath();
                if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
                {
                    // The grid is emptied so users from a previously opened company don't stay on
                    // screen.
                    _userRoles = new ObservableCollection<JobCardUserRoleRow>();
                    GridUserRoles.ItemsSource = _userRoles;
                    TxtStatus.Text = "Company database not connected. Click Reload Users after opening a company.";
                    return;
                }

                var db = new JobCardDbHelper(dbPath);
                using (var conn = db.GetNewConnection())
                {
                    if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                    var rows = conn.Query(
                        "SELECT Id, Username, splFld1 FROM Users WHERE IFNULL(is_deleted, 0) = 0 ORDER BY Username;")
                        .ToList();

                    // The untyped Dapper query returns dynamic rows, so each column is converted
                    // explicitly. Role comes from splFld1, trimmed, and defaults to "Technician"
                    // when blank.
                    _userRoles = new ObservableCollection<JobCardUserRoleRow>(rows.Select(r => new JobCardUserRoleRow
                    {
                        Id = Convert.ToInt64(r.Id),
                        Username = Convert.ToString(r.Username) ?? string.Empty,
                        Role = string.IsNullOrWhiteSpace(Convert.ToString(r.splFld1)) ? "Technician" : Convert.ToString(r.splFld1).Trim()
                    }));
                }

                GridUserRoles.ItemsSource = _userRoles;
                TxtStatus.Text = $"Loaded {_userRoles.Count} user(s).";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Could not load users: " + ex.Message;
            }
        }

        void CmbPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips events raised while controls are being filled, including those from the rebind
            // below.
            if (_isLoading)
                return;

            // The "custom" tag, or an item with no string tag, leaves the current values
            // untouched.
            if (CmbPreset.SelectedItem is ComboBoxItem item && item.Tag is string preset && preset != "custom")
            {
                var fresh = JobCardConfigService.CreatePreset(preset);
                // Preserve service packages and user roles
                fresh.ServicePackages = _config?.ServicePackages ?? fresh.ServicePackages;
                fresh.UserRoles = _config?.UserRoles ?? fresh.UserRoles;
                _config = fresh;

                // Without this flag, setting CmbPreset.SelectedItem inside BindConfigToUi would
                // re-enter this handler.
                _isLoading = true;
                BindConfigToUi(_config);
                _isLoading = false;

                // The preset lives only in memory until the user saves.
                TxtStatus.Text = $"Applied '{item.Content}' preset. Click Save Configuration to persist.";
            }
        }

        void BtnReloadUsers_Click(object sender, RoutedEventArgs e) => LoadSystemUsers();

        void BtnReloadTechnicians_Click(object sender, RoutedEventArgs e) => LoadTechnicians();

        void BtnOpenBrokerage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The label write and host refresh happen only when the database file exists. The
                // ledger still opens without it.
                var dbPath = ResolveCompanyDbPath();
                if (!string.IsNullOrWhiteSpace(dbPath) && File.Exists(dbPath))
                {
                    var helper = new JobCardDbHelper(dbPath);
                    using (var conn = helper.GetNewConnection())
                    {
                        if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                        EnsureTechnicianLabelInDb(conn);
                    }

                    RefreshHostTechnicianSettings(false);
                }

                var owner = System.Windows.Application.Current?.MainWindow;
                // Looks in the main window's assembly first. All loaded assemblies are scanned
                // only when there is no main window.
                var assembly = owner?.GetType().Assembly
                    ?? AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => a.GetType("InventoryPlus.Views.BrokerageDlg", false) != null);

                var dialogType = assembly?.GetType("InventoryPlus.Views.BrokerageDlg", false);
                if (dialogType == null)
                {
                    TxtStatus.Text = "Technician ledger screen is unavailable in the current host.";
                    return;
                }

                // Built with its parameterless constructor. If the result isn't a Window, the
                // method returns without a message.
                var dialog = Activator.CreateInstance(dialogType) as System.Windows.Window;
                if (dialog == null) return;

                if (owner != null)
                    dialog.Owner = owner;

                dialog.Title = "Technicians Ledger";

                // Modal, so LoadTechnicians runs only after the ledger closes and then shows any
                // changes made there.
                dialog.ShowDialog();
                LoadTechnicians();
            }
            catch (Exception ex)
            {
                // Errors from the database steps and from the dialog both end here.
                TxtStatus.Text = "Could not open Technician ledger: " + ex.Message;
            }
        }
    }
}
