/*
 * Code-behind for a WPF page that loads the job card plugin configuration for one company database
 * path and fills the page, along with jobs, users, technicians, reports and reminders, from its
 * constructor. Once loading is done, the settings, role, technician and report tabs and the save
 * button are shown or collapsed based on whether the current thread principal may manage the
 * plugin configuration. That check compares the principal's name with the rows in _userRoles.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using JobCardPlugin.Data;

namespace JobCardPlugin.View
{
    public partial class JobCardConfigDashboard : Page
    {
        private string _companyDbPath;
        private JobCardConfig _config;
        /// <summary>
        /// Raised only while LoadConfiguration binds config values to the controls, and cleared in
        /// its finally block.
        /// </summary>
        private bool _isLoading;

        private ObservableCollection<JobCardCustomField> _customFields = new ObservableCollection<JobCardCustomField>();
        private ObservableCollection<JobCardWorkflowStageRow> _workflowStages = new ObservableCollection<JobCardWorkflowStageRow>();
        private ObservableCollection<JobCardUserRoleRow> _userRoles = new ObservableCollection<JobCardUserRoleRow>();
        private ObservableCollection<JobCardTechnicianRow> _technicians = new ObservableCollection<JobCardTechnicianRow>();
        private List<JobCardDashRow> _allJobs = new List<JobCardDashRow>();
        private List<JobCardReminderItem> _allReminders = new List<JobCardReminderItem>();

        public JobCardConfigDashboard() : this(string.Empty) { }

        public JobCardConfigDashboard(string companyDbPath)
        {
            InitializeComponent();
            // A null path is stored as an empty string.
            _companyDbPath = companyDbPath ?? string.Empty;
            LoadConfiguration();
            LoadDashboardJobs();
            LoadSystemUsers();
            LoadTechnicians();
            LoadReportsAnalytics();
            LoadReminders();
            // Runs last because it searches _userRoles for the current user, so it sees only what
            // the loaders above have put there.
            ApplyCurrentUserRolePermissions();
        }

        public static bool IsManagerOrAdminRole(string role)
        {
            // A blank or whitespace role counts as manager or admin here, but
            // CanManagePluginConfig returns false for a blank role before it calls this method.
            if (string.IsNullOrWhiteSpace(role)) return true;
            var r = role.Trim();
            // The role is trimmed and compared without regard to case, so " manager " passes and
            // "Supervisor" does not.
            return string.Equals(r, "Admin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(r, "Administrator", StringComparison.OrdinalIgnoreCase)
                || string.Equals(r, "Manager", StringComparison.OrdinalIgnoreCase);
        }

        public static bool CanManagePluginConfig(string username, string jobCardRole, bool isSystemAdmin)
        {
            // Checks run in order: system admin, then the username "admin" in any case, then the
            // role. For example, "bob" with role "" gets false, and "Admin " with a null role gets
            // true.
            if (isSystemAdmin) return true;
            if (string.Equals(username?.Trim(), "admin", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrWhiteSpace(jobCardRole)) return false;
            return IsManagerOrAdminRole(jobCardRole);
        }

        private void ApplyCurrentUserRolePermissions()
        {
            try
            {
                string currentUser = Thread.CurrentPrincipal?.Identity?.Name?.Trim() ?? string.Empty;
                // With no identity name, nothing is changed, so the tabs keep their XAML
                // visibility.
                if (string.IsNullOrWhiteSpace(currentUser)) return;

                bool isSystemAdmin = Thread.CurrentPrincipal?.IsInRole("Admin") == true
                                     || Thread.CurrentPrincipal?.IsInRole("Administrator") == true;
                // If no row matches, the role is null, so only a system admin or the "admin"
                // username can manage.
                var user = _userRoles.FirstOrDefault(u => string.Equals(u.Username?.Trim(), currentUser, StringComparison.OrdinalIgnoreCase));
                bool canManage = CanManagePluginConfig(currentUser, user?.Role, isSystemAdmin);

                var vis = canManage ? Visibility.Visible : Visibility.Collapsed;
                if (TabSettings != null) TabSettings.Visibility = vis;
                if (TabRolePermissions != null) TabRolePermissions.Visibility = vis;
                if (TabTechnicians != null) TabTechnicians.Visibility = vis;
                if (TabReports != null) TabReports.Visibility = vis;
                if (BtnSave != null) BtnSave.Visibility = vis;

                // Moves the selection to the dashboard so that a collapsed tab does not stay
                // selected.
                if (!canManage && MainTabs != null && MainTabs.SelectedItem != TabDashboard)
                {
                    MainTabs.SelectedItem = TabDashboard;
                }
            }
            catch
            {
                // Keep dashboard usable even if role lookup fails.
            }
        }

        private void LoadConfiguration()
        {
            _isLoading = true;
            try
            {
                _config = JobCardConfigService.Load(_companyDbPath);
                BindConfigToUi(_config);
                TxtStatus.Text = "Loaded configuration (" + _config.ActivePreset + ").";
            }
            catch (Exception ex)
            {
                // Any failure while loading or binding falls back to the "auto" preset, and the
                // exception message is shown in the status text.
                _config = JobCardConfigService.CreatePreset("auto");
                BindConfigToUi(_config);
                TxtStatus.Text = "Could not load saved config; showing default preset. (" + ex.Message + ")";
            }
            finally
            {
                // The flag is cleared even if the fallback binding throws, and in that case the
                // exception leaves the constructor.
                _isLoading = false;
            }
        }
    }
}
