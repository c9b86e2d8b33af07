/*
 * Loads up to 500 of the newest job-card headers from the company database and sums their
 * stock-register lines into one amount per job. Headers and lines are matched on a key made of the
 * reference number and the date. Each header becomes a dashboard row with its workflow stage and
 * role looked up from the shared `_config`. The KPI counters are then filled and
 * `ApplyDashboardFilter` refreshes the list from `_allJobs`.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Dapper;
using System.Windows.Controls;
using JobCardPlugin.Data;

namespace JobCardPlugin.View
{
    public partial class JobCardConfigDashboard : Page
    {
        private void LoadDashboardJobs()
        {
            try
            {
                string companyDbPath = ResolveCompanyDbPath();
                // When the database file is missing, the list is emptied and refiltered but the
                // KPI texts keep their previous values.
                if (string.IsNullOrWhiteSpace(companyDbPath) || !File.Exists(companyDbPath))
                {
                    _allJobs = new List<JobCardDashRow>();
                    ApplyDashboardFilter();
                    return;
                }

                var helper = new JobCardDbHelper(companyDbPath);
                using (DbConnection conn = helper.GetNewConnection())
                {
                    // Only the newest 500 headers are kept, while the lines query below reads
                    // lines for every job card, so some totals are never used.
                    var headers = conn.Query("SELECT ref_no, ref_dt, fld2, fld3, particular, fld4, fld5, sales_bill_no, due_dt, Add_other FROM WorkOrder_header WHERE fld1 = 'JOBCARD' ORDER BY ref_dt DESC, ref_no DESC LIMIT 500;").ToList();

                    var lines = conn.Query("SELECT sr.ref_no, sr.ref_dt, sr.qty, sr.rate, sr.fld2, sr.fld4 FROM Stock_register sr WHERE sr.ref_no IN (SELECT ref_no FROM WorkOrder_header WHERE fld1 = 'JOBCARD');").ToList();

                    var amountByJob = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                    foreach (var l in lines)
                    {
                        // The key is ref_no, a pipe, then the date as yyyy-MM-dd, or empty if the
                        // date will not parse; headers build the same key, so both sides must
                        // format dates identically.
                        string key = (l.ref_no?.ToString() ?? string.Empty) + "|" + (DateTime.TryParse((string)Convert.ToString(l.ref_dt), out DateTime dt) ? dt.ToString("yyyy-MM-dd") : string.Empty);
                        decimal amt = ComputeLineAmount(Convert.ToString(l.fld4), l.qty != null ? Convert.ToDecimal(l.qty) : 0m, l.rate != null ? Convert.ToDecimal(l.rate) : 0m, Convert.ToString(l.fld2));
                        // Several lines with the same key add up, compared without case; a job
                        // with lines of 10 and 5 totals 15.
                        amountByJob[key] = (amountByJob.TryGetValue(key, out decimal existing) ? existing : 0m) + amt;
                    }

                    _allJobs = headers.Select(r => 
                    {
                        string jobNo = r.ref_no?.ToString() ?? string.Empty;
                        string dtStr = DateTime.TryParse((string)Convert.ToString(r.ref_dt), out DateTime p) ? p.ToString("yyyy-MM-dd") : string.Empty;
                        string key = jobNo + "|" + dtStr;
                        
                        // A blank status is treated as "Intake" before the stage lookup.
                        string statusVal = string.IsNullOrWhiteSpace((string)Convert.ToString(r.fld2)) ? "Intake" : (string)Convert.ToString(r.fld2);
                        // `stage` can be null when there is no config or no match, so the label
                        // falls back to the raw status and both flags to false.
                        JobCardWorkflowStage stage = JobCardFieldMap.ResolveStage(statusVal, _config?.WorkflowStages);
                        string systemRole = JobCardFieldMap.ResolveSystemRole(statusVal, _config?.WorkflowStages);
                        var job = new JobCardDashRow
                        {
                            JobNo = jobNo, OrderDate = dtStr, Status = statusVal,
                            StatusLabel = stage?.Label ?? statusVal,
                            SystemRole = systemRole,
                            AllowBillingFlag = stage?.AllowBilling ?? false,
                            AllowDeliverFlag = stage?.AllowDeliver ?? false,
                            AssetKey = r.fld3?.ToString() ?? string.Empty, CustomerName = r.particular?.ToString() ?? string.Empty,
                            TechnicianName = r.fld4?.ToString() ?? string.Empty, Bay = r.fld5?.ToString() ?? string.Empty
                        };

                        // Jobs with no matching lines show an amount of 0.
                        job.Amount = amountByJob.TryGetValue(key, out decimal am) ? am : 0m;
                        job.AdvanceAmount = r.Add_other != null ? Convert.ToDecimal(r.Add_other) : 0m;
                        job.SalesBillNo = r.sales_bill_no?.ToString() ?? string.Empty;
                        // An unparsable due date becomes null, so that job never counts as
                        // overdue.
                        job.DueDate = DateTime.TryParse((string)Convert.ToString(r.due_dt), out DateTime dueDt) ? dueDt : (DateTime?)null;
                        return job;
                    }).ToList();
                }

                // Evaluate KPIs
                TxtKpiOpen.Text = _allJobs.Count(j => !IsClosed(j.Status)).ToString();
                TxtKpiReady.Text = _allJobs.Count(j => string.Equals(j.SystemRole, "Ready", StringComparison.OrdinalIgnoreCase)).ToString();
                // Overdue means not closed and due before the current local time.
                TxtKpiOverdue.Text = _allJobs.Count(j => !IsClosed(j.Status) && j.DueDate.HasValue && j.DueDate.Value < DateTime.Now).ToString();
                TxtKpiDelivered.Text = _allJobs.Count(j => string.Equals(j.SystemRole, "Delivered", StringComparison.OrdinalIgnoreCase)).ToString();

                ApplyDashboardFilter();
            }
            catch (Exception ex)
            {
                // Any failure only sets the status line, so the existing list and counters stay on
                // screen.
                TxtStatus.Text = "Dashboard load note: " + ex.Message;
            }
        }
    }
}
