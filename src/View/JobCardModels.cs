/*
 * Holds the plain data rows behind a WPF job-card dashboard. Job rows turn two flags, a role
 * string and a sales bill number into Visible or Collapsed states for the bill, deliver and print
 * buttons. User-role rows raise change events so a derived permissions text refreshes when the
 * role is edited. The remaining classes carry technician details and analytics totals, turnaround
 * buckets, and per-technician and per-part lists. Generate Bill and Deliver both defer to
 * JobCardFieldMap.IsTerminalRole, so what it treats as terminal hides both lanes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using JobCardPlugin.Data;

namespace JobCardPlugin.View
{
    public class JobCardDashRow
    {
        /// <summary>
        /// Strings default to empty, so bound cells and the IsNullOrWhiteSpace checks below get no
        /// null unless a caller assigns one.
        /// </summary>
        public string JobNo { get; set; } = string.Empty;
        public string OrderDate { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string StatusLabel { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Active", which is neither "Ready" nor "Delivered", so on a fresh row the
        /// actions rest on the flags and SalesBillNo.
        /// </summary>
        public string SystemRole { get; set; } = "Active";
        public string AssetKey { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string TechnicianName { get; set; } = string.Empty;
        public string Bay { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal AdvanceAmount { get; set; }
        public DateTime? DueDate { get; set; }
        public bool AllowBillingFlag { get; set; }
        public bool AllowDeliverFlag { get; set; }
        public string SalesBillNo { get; set; } = string.Empty;

        /// <summary>Generate Bill: billable lifecycle only. Hidden (Collapsed) once Sales Bill exists or job is terminal.</summary>
        public bool CanGenerateBill =>
            (AllowBillingFlag || string.Equals(SystemRole, "Ready", StringComparison.OrdinalIgnoreCase))
            && !JobCardFieldMap.IsTerminalRole(SystemRole)
            && string.IsNullOrWhiteSpace(SalesBillNo);

        /// <summary>
        /// SalesBillNo splits the two lanes: blank allows Generate Bill and non-blank allows
        /// Deliver, so a row never shows both. For example, a "ready" row with no bill shows
        /// Generate Bill, and once the bill number is set it shows Deliver and Print Bill instead.
        /// </summary>
        public Visibility GenerateBillVisibility => CanGenerateBill ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Deliver lane: needs a Sales Bill; hidden once the job is terminal.</summary>
        public bool CanDeliver =>
            (AllowDeliverFlag || string.Equals(SystemRole, "Ready", StringComparison.OrdinalIgnoreCase))
            && !JobCardFieldMap.IsTerminalRole(SystemRole)
            && !string.IsNullOrWhiteSpace(SalesBillNo);

        public Visibility DeliverVisibility => CanDeliver ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Print Bill: available once a Sales Bill number exists (pre- or post-delivery).</summary>
        public bool CanPrintBill =>
            !string.IsNullOrWhiteSpace(SalesBillNo)
            || string.Equals(SystemRole, "Delivered", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// No terminal-role check here, so a "Delivered" row can still print even if SalesBillNo is
        /// blank.
        /// </summary>
        public Visibility PrintBillVisibility => CanPrintBill ? Visibility.Visible : Visibility.Collapsed;
    }

    public class JobCardUserRoleRow : INotifyPropertyChanged
    {
        private string _role = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        public long Id { get; set; }
        public string Username { get; set; } = string.Empty;
        public string Role
        {
            get => _role;
            set
            {
                // Uses ordinal, case-sensitive comparison, so a change from "admin" to "Admin"
                // still raises both events.
                if (_role != value)
                {
                    _role = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Role)));
                    // PermissionsSummary has no setter and is computed from Role, so this second
                    // event is what makes bound views read it again.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PermissionsSummary)));
                }
            }
        }

        public string PermissionsSummary
        {
            get
            {
                // Admin and Manager match in any case. A null, empty or whitespace Role gets the
                // default text, and any other value, including unknown ones, falls through to
                // workshop access.
                if (string.Equals(Role, "Admin", StringComparison.OrdinalIgnoreCase) 
                    || string.Equals(Role, "Manager", StringComparison.OrdinalIgnoreCase))
                    return "Full Access (Settings, Reports, Cancel Job, Archive, Billing)";
                if (string.IsNullOrWhiteSpace(Role))
                    return "Default System Rights";
                return "Workshop / Counter Access (Intake, Checklist, Photos, Parts)";
            }
        }
    }

    public class JobCardTechProductivityRow
    {
        public string Technician { get; set; } = string.Empty;
        public int TotalJobs { get; set; }
        public int DeliveredJobs { get; set; }
        public decimal LaborHours { get; set; }
        public decimal Revenue { get; set; }
        public int WarrantyCount { get; set; }
    }

    public class JobCardPartConsumptionRow
    {
        public string ItemName { get; set; } = string.Empty;
        public decimal Qty { get; set; }
        public decimal Revenue { get; set; }
        public string TypeLabel { get; set; } = string.Empty;
    }

    public class JobCardAnalyticsResult
    {
        public decimal TotalRevenue { get; set; }
        public decimal BilledRevenue { get; set; }
        public double AvgTurnaroundHours { get; set; }
        public decimal TotalLaborHours { get; set; }
        public int WarrantyReworkCount { get; set; }
        public int Under24h { get; set; }
        public int Days1To3 { get; set; }
        public int Over3Days { get; set; }
        /// <summary>
        /// Both lists start empty, so bindings and loops see zero rows rather than null before the
        /// analytics are filled.
        /// </summary>
        public List<JobCardTechProductivityRow> Technicians { get; set; } = new List<JobCardTechProductivityRow>();
        public List<JobCardPartConsumptionRow> Parts { get; set; } = new List<JobCardPartConsumptionRow>();
    }

    public class JobCardTechnicianRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
    }
}
