/*
 * Builds the follow-up reminder list for the page from delivered job cards in the company
 * database. LoadReminders reads up to 500 recent job card headers for the current branch and keeps
 * one card per asset. It takes the next-service details from each card's JSON notes, stores the
 * result in _allReminders, then calls ApplyReminderFilter to show it. Any exception is reported in
 * TxtStatus rather than thrown. ApplyReminderFilter shows the rows that the reminder filter combo
 * selects, and runs again whenever that selection changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Business.Data.Common;
using Dapper;
using JobCardPlugin.Data;
using Newtonsoft.Json;

namespace JobCardPlugin.View
{
    public partial class JobCardConfigDashboard : Page
    {
        private void LoadReminders()
        {
            try
            {
                var companyDbPath = ResolveCompanyDbPath();
                // With no database file the method returns quietly, leaving _allReminders and the
                // status line as they were and skipping the filter.
                if (string.IsNullOrWhiteSpace(companyDbPath) || !File.Exists(companyDbPath))
                {
                    return;
                }

                // A missing instance or a branch id of zero or less falls back to branch 1.
                var branchId = GlobalProperty.Instance?.BranchId > 0 ? GlobalProperty.Instance.BranchId : 1L;
                var helper = new JobCardDbHelper(companyDbPath);
                using (var conn = helper.GetNewConnection())
                {
                    // Rows come back newest first, and the grouping below depends on that order.
                    var rows = conn.Query<dynamic>(
                        "SELECT ref_no, ref_dt, fld2, fld3, particular, notes FROM WorkOrder_header WHERE Branch_Id = @BranchId AND ledger_type = 4 AND fld1 = 'JOBCARD' ORDER BY ref_dt DESC LIMIT 500;",
                        new { BranchId = branchId }).ToList();

                    // Only cards whose fld2 stage resolves to the Delivered role and that have an
                    // fld3 asset key are kept. Grouping by the normalized key and taking First
                    // keeps the newest delivered card for each asset.
                    _allReminders = rows
                        .Where(r => string.Equals(JobCardFieldMap.ResolveSystemRole(Convert.ToString(r.fld2), _config?.WorkflowStages), "Delivered", StringComparison.OrdinalIgnoreCase) &&
                                    !string.IsNullOrWhiteSpace(Convert.ToString(r.fld3)))
                        .GroupBy(r => JobCardFieldMap.NormalizeAssetKey(Convert.ToString(r.fld3)))
                        .Select(g => g.First())
                        .Select((r) =>
                        {
                            string notes = Convert.ToString(r.notes) ?? string.Empty;
                            dynamic notesObj = null;
                            // Notes that are not valid JSON are ignored, so the card has no next
                            // date or odometer and is dropped by the filter after the projection.
                            try
                            {
                                if (!string.IsNullOrWhiteSpace(notes))
                                    notesObj = JsonConvert.DeserializeObject<dynamic>(notes);
                            }
                            catch
                            {
                            }
                            string serviceDate = (string)((notesObj == null ? null : notesObj.NextServiceDate) ?? string.Empty);
                            // A NextOdometer value that is not a whole number is left out, so one
                            // bad card does not end the whole load.
                            int? serviceKm = int.TryParse((string)Convert.ToString(notesObj == null ? null : notesObj.NextOdometer), out int km) ? km : (int?)null;
                            DateTime? dueDate = null;
                            // An unparseable NextServiceDate leaves dueDate null, so
                            // DaysUntilDue is null while NextServiceDate keeps the raw text.
                            if (DateTime.TryParse(serviceDate, out DateTime parsedDue))
                                dueDate = parsedDue.Date;
                            DateTime orderDate;
                            // An unparseable ref_dt falls back to today, so OrderDate and
                            // LastServiceDate both show today's date.
                            if (!DateTime.TryParse((string)Convert.ToString(r.ref_dt), out orderDate))
                                orderDate = DateTime.Today;

                            // DaysUntilDue counts whole days from today; for example, a due date
                            // three days ahead gives 3, and one two days past gives -2.
                            return new JobCardReminderItem
                            {
                                JobNo = (string)Convert.ToString(r.ref_no) ?? string.Empty,
                                OrderDate = orderDate.ToString("yyyy-MM-dd"),
                                AssetKey = (string)Convert.ToString(r.fld3) ?? string.Empty,
                                CustomerName = (string)Convert.ToString(r.particular) ?? "Customer",
                                LastServiceDate = orderDate.ToString("yyyy-MM-dd"),
                                NextServiceDate = serviceDate,
                                NextOdometer = serviceKm,
                                FollowUpStatus = (string)((notesObj == null ? null : notesObj.FollowUpStatus) ?? string.Empty),
                                FollowUpSnoozeUntil = (string)((notesObj == null ? null : notesObj.FollowUpSnoozeUntil) ?? string.Empty),
                                DaysUntilDue = dueDate.HasValue ? (int?)(int)((dueDate.Value - DateTime.Today).TotalDays) : null
                            };
                        })
                        .Where(x => !string.IsNullOrWhiteSpace(x.NextServiceDate) || x.NextOdometer.HasValue)
                        .OrderBy(x => x.DaysUntilDue.GetValueOrDefault(int.MaxValue))
                        .ToList();
                }

                // Entries without a due date sort last through int.MaxValue, after every dated
                // entry, including overdue ones with negative values.
                ApplyReminderFilter();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Could not load reminders: " + ex.Message;
            }
        }

        /// <summary>
        /// Binds GridReminders to _allReminders filtered by the tag of CmbReminderFilter's selected
        /// item: All keeps every row, Overdue keeps rows past their date, and Upcoming keeps rows
        /// due today or later, or with no date but a next odometer. Rows snoozed until a date after
        /// today are hidden except under All.
        /// </summary>
        private void ApplyReminderFilter()
        {
            if (GridReminders == null) return;
            string filter = (CmbReminderFilter?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
            GridReminders.ItemsSource = _allReminders.Where(r =>
            {
                if (filter == "All") return true;
                if (DateTime.TryParse(r.FollowUpSnoozeUntil, out DateTime snoozeUntil) && snoozeUntil.Date > DateTime.Today) return false;
                if (filter == "Overdue") return r.DaysUntilDue < 0;
                return r.DaysUntilDue >= 0 || (!r.DaysUntilDue.HasValue && r.NextOdometer.HasValue);
            }).ToList();
        }

        private void CmbReminderFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyReminderFilter();
    }
}
