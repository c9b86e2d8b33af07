/*
 * Reads one branch's job-card work-order headers and stock-register lines from the company
 * database file, then fills the report text boxes and grids in two passes. The first pass gives
 * both row sets to ComputeAnalyticsReport for the money, hours, warranty and ageing figures. The
 * second turns each header into a JobCardAnalyticsJobInput and combines it with the branch's
 * status history in JobCardStatusAuditService.ComputeStageAnalytics. Any exception stops the load
 * and shows its message in the status text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Business.Data.Common;
using JobCardPlugin.Data;
using Dapper;

namespace JobCardPlugin.View
{
    public partial class JobCardConfigDashboard : Page
    {
        /// <summary>
        /// If the database path is blank or the file is missing, this returns without a
        /// message, and the controls keep what they showed before.
        /// </summary>
        private void LoadReportsAnalytics()
        {
            try
            {
                var dataFilePath = ResolveCompanyDbPath();
                if (string.IsNullOrWhiteSpace(dataFilePath) || !File.Exists(dataFilePath)) return;

                // If GlobalProperty.Instance is missing or its branch id is zero or below, branch
                // 1 is used, so BranchId 0 reads branch 1's rows.
                long branchId = (GlobalProperty.Instance?.BranchId ?? 0) > 0 ? GlobalProperty.Instance.BranchId : 1;
                var db = new JobCardDbHelper(dataFilePath);

                using var connection = db.GetNewConnection();
                if (connection.State != ConnectionState.Open) connection.Open();

                // Headers must have ledger_type 4 and 'JOBCARD' in fld1. The stock query filters
                // only on ledger_type 4.
                var headers = connection.Query("SELECT ref_no, ref_dt, due_dt, wo_received_dt, wo_finish_dt, fld2, fld4, sales_bill_no, notes FROM WorkOrder_header WHERE Branch_Id = @BranchId AND ledger_type = 4 AND fld1 = 'JOBCARD';", new { BranchId = branchId }).ToList();
                var stockLines = connection.Query("SELECT ref_no, ref_dt, Item_Id, fld1, qty, rate, fld2, fld4, fld5, type FROM Stock_register WHERE Branch_Id = @BranchId AND ledger_type = 4;", new { BranchId = branchId }).ToList();

                var analytics = ComputeAnalyticsReport(headers, stockLines, DateTime.Now, _config?.WorkflowStages);
                TxtRptRevenue.Text = analytics.TotalRevenue.ToString("N2");
                TxtRptBilledRevenue.Text = analytics.BilledRevenue.ToString("N2");
                TxtRptTurnaround.Text = analytics.AvgTurnaroundHours.ToString("0.0");
                TxtRptLaborHours.Text = analytics.TotalLaborHours.ToString("0.##");
                TxtRptWarrantyCount.Text = analytics.WarrantyReworkCount.ToString();
                TxtRptAgeing.Text = $"{analytics.Under24h} / {analytics.Days1To3} / {analytics.Over3Days}";
                GridRptTechnicians.ItemsSource = analytics.Technicians;
                GridRptParts.ItemsSource = analytics.Parts;

                // Stage history is read on the same open connection, so it has to stay inside the
                // using block.
                var stageHistory = JobCardStatusAuditService.LoadBranchHistory(connection, branchId);
                // CreatedAt is parsed from wo_received_dt, with the parsed ref_dt as the second
                // argument. A null fld2 becomes "Intake".
                var jobInputs = headers.Select(h => new JobCardAnalyticsJobInput
                {
                    JobNo = Convert.ToString(h.ref_no) ?? string.Empty,
                    OrderDate = ParseDynamicDate(h.ref_dt, DateTime.Now).ToString("yyyy-MM-dd"),
                    CreatedAt = ParseDynamicDate(h.wo_received_dt, ParseDynamicDate(h.ref_dt, DateTime.Now)),
                    CurrentStatus = Convert.ToString(h.fld2) ?? "Intake",
                    TechnicianName = Convert.ToString(h.fld4) ?? string.Empty,
                    DueDate = ParseNullableDynamicDate(h.due_dt),
                    FinishedAt = ParseNullableDynamicDate(h.wo_finish_dt)
                }).ToList();

                var stageAnalytics = JobCardStatusAuditService.ComputeStageAnalytics(jobInputs, stageHistory,
                    _config?.WorkflowStages ?? new List<JobCardWorkflowStage>(), DateTime.Now);
                TxtRptOnTimePct.Text = $"{stageAnalytics.OnTimeDeliveryPercent:0.#}%";
                // A bottleneck average of zero or less shows a dash instead of a stage label.
                TxtRptBottleneck.Text = stageAnalytics.BottleneckAvgHours > 0
                    ? $"{stageAnalytics.BottleneckStageLabel} ({stageAnalytics.BottleneckAvgHours:0.0}h)"
                    : "—";
                TxtRptReworkMoves.Text = stageAnalytics.ReworkMoves.ToString();
                GridRptStages.ItemsSource = stageAnalytics.Stages;
            }
            catch (Exception ex)
            {
                // Controls filled before the failure keep their new values.
                TxtStatus.Text = "Could not load reports: " + ex.Message;
            }
        }
    }
}
