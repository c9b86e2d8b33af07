/*
 * Builds the dashboard result from job card header rows and line rows. A first header pass records
 * each job's key, made of the reference number and the opened date, and marks the cancelled ones.
 * A pass over the lines then sums revenue per key for non-cancelled jobs and keeps those lines. A
 * second header pass reads labor and warranty data from a JSON payload in notes, adds to the
 * totals, sorts late open jobs into buckets, gathers turnaround hours and builds per-technician
 * rows. The kept lines are finally grouped into the top consumed items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using JobCardPlugin.Data;
using Newtonsoft.Json;

namespace JobCardPlugin.View
{
    public partial class JobCardConfigDashboard : Page
    {
        /// <summary>
        /// The caller supplies now, so lateness is measured against its clock. The stages list goes
        /// to JobCardFieldMap.ResolveSystemRole, which maps each stored status to a role name.
        /// </summary>
        public static JobCardAnalyticsResult ComputeAnalyticsReport(
            IEnumerable<dynamic> headers,
            IEnumerable<dynamic> lines,
            DateTime now,
            IReadOnlyList<JobCardWorkflowStage> stages = null)
        {
            var result = new JobCardAnalyticsResult();
            // Null inputs become empty lists, so the result then holds zero totals and empty
            // collections.
            var headerList = headers?.ToList() ?? new List<dynamic>();
            var lineList = lines?.ToList() ?? new List<dynamic>();

            var revenueByJob = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var partLines = new List<dynamic>();
            var headerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cancelledKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in headerList)
            {
                // The key uses the opened date only to the day, so the same ref_no on two
                // different days makes two separate jobs. An unparsable date falls back to
                // DateTime.Today, both here and for the lines.
                string refNo = Convert.ToString(row.ref_no) ?? string.Empty;
                DateTime openedDt = ParseDynamicDate(row.ref_dt, DateTime.Today);
                var jobKey = $"{refNo}|{openedDt:yyyy-MM-dd}";
                headerKeys.Add(jobKey);

                // A missing status is treated as "Intake" before its role is resolved.
                var role = JobCardFieldMap.ResolveSystemRole(Convert.ToString(row.fld2) ?? "Intake", stages);
                if (string.Equals(role, "Cancelled", StringComparison.OrdinalIgnoreCase))
                    cancelledKeys.Add(jobKey);
            }

            foreach (var line in lineList)
            {
                string refNo = Convert.ToString(line.ref_no) ?? string.Empty;
                DateTime openedDt = ParseDynamicDate(line.ref_dt, DateTime.Today);
                var jobKey = $"{refNo}|{openedDt:yyyy-MM-dd}";

                // A line whose key matches no header, or matches a cancelled job, counts toward
                // neither revenue nor item consumption.
                if (headerKeys.Contains(jobKey) && !cancelledKeys.Contains(jobKey))
                {
                    partLines.Add(line);

                    // A missing qty counts as 1 for revenue. The item quantity sum further down
                    // counts it as 0.
                    decimal qty = line.qty != null ? Convert.ToDecimal(line.qty) : 1m;
                    decimal rate = line.rate != null ? Convert.ToDecimal(line.rate) : 0m;
                    decimal discount = decimal.TryParse(Convert.ToString(line.fld2), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsedDiscount)
                        ? parsedDiscount
                        : 0m;
                    // A parsable stored amount in fld4 wins. Otherwise revenue is qty*rate minus
                    // discount, floored at zero and rounded to 2 places away from zero. For
                    // example, qty 3, rate 10.005 and discount 5 give 25.015, which rounds to
                    // 25.02. Qty 1, rate 4 and discount 10 give 0.
                    decimal lineRevenue = decimal.TryParse(Convert.ToString(line.fld4), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsedAmount)
                        ? parsedAmount
                        : Math.Round(Math.Max(0m, qty * rate - discount), 2, MidpointRounding.AwayFromZero);
                    revenueByJob[jobKey] = revenueByJob.TryGetValue(jobKey, out var existing) ? existing + lineRevenue : lineRevenue;
                }
            }

            var turnaroundHours = new List<double>();
            var technicianRows = new Dictionary<string, JobCardTechProductivityRow>(StringComparer.OrdinalIgnoreCase);

            // This pass must follow the line pass, because it reads the per-key revenue built
            // there.
            foreach (var row in headerList)
            {
                string refNo = Convert.ToString(row.ref_no) ?? string.Empty;
                DateTime jobOpened = ParseDynamicDate(row.ref_dt, DateTime.Today);
                var jobKey = $"{refNo}|{jobOpened:yyyy-MM-dd}";
                string status = Convert.ToString(row.fld2) ?? "Intake";
                var role = JobCardFieldMap.ResolveSystemRole(status, stages);

                bool isDelivered = string.Equals(role, "Delivered", StringComparison.OrdinalIgnoreCase);
                bool isCancelled = string.Equals(role, "Cancelled", StringComparison.OrdinalIgnoreCase);

                // A blank technician goes under "Unassigned". Names are trimmed, and the
                // case-insensitive dictionary merges names that differ only in case.
                string techName = string.IsNullOrWhiteSpace(Convert.ToString(row.fld4))
                    ? "Unassigned"
                    : Convert.ToString(row.fld4).Trim();
                string billNo = Convert.ToString(row.sales_bill_no) ?? string.Empty;

                decimal revenue = 0m;
                // Cancelled jobs and jobs without matching lines contribute zero revenue.
                if (!isCancelled && revenueByJob.TryGetValue(jobKey, out var computedRevenue))
                    revenue = computedRevenue;

                decimal laborHours = 0m;
                bool isWarranty = false;
                string payloadStr = Convert.ToString(row.notes);
                if (!string.IsNullOrWhiteSpace(payloadStr))
                {
                    // A payload that cannot be deserialized is ignored, which leaves zero labor
                    // hours and no warranty flag.
                    try
                    {
                        var payload = JsonConvert.DeserializeObject<JobCardEditorPayload>(payloadStr);
                        if (payload != null)
                        {
                            laborHours = payload.LaborHours;
                            // A job counts as warranty rework if it is flagged or if it names a
                            // source job number.
                            isWarranty = payload.IsWarrantyRework || !string.IsNullOrWhiteSpace(payload.WarrantySourceJobNo);
                        }
                    }
                    catch { }
                }

                // Only revenue skips cancelled jobs. Labor hours and warranty counts below still
                // include them.
                if (!isCancelled)
                {
                    result.TotalRevenue += revenue;
                    if (!string.IsNullOrWhiteSpace(billNo))
                        result.BilledRevenue += revenue;
                }
                result.TotalLaborHours += laborHours;
                if (isWarranty) result.WarrantyReworkCount++;

                bool treatedAsClosed = isDelivered || isCancelled;

                DateTime? dueDt = ParseNullableDynamicDate(row.due_dt);
                // Only jobs that are neither delivered nor cancelled and whose due date has passed
                // count as late.
                if (!treatedAsClosed && dueDt.HasValue && dueDt.Value < now)
                {
                    var lateHours = (now - dueDt.Value).TotalHours;
                    // Under 24 hours goes to the first bucket, 24 to 72 hours inclusive to the
                    // second, and anything above to the third. Exactly 72 hours lands in Days1To3,
                    // while 72.5 hours lands in Over3Days.
                    if (lateHours < 24) result.Under24h++;
                    else if (lateHours <= 72) result.Days1To3++;
                    else result.Over3Days++;
                }

                DateTime? finishDt = ParseNullableDynamicDate(row.wo_finish_dt);
                if (isDelivered && finishDt.HasValue)
                {
                    // The received time falls back to the opened date. A finish time earlier than
                    // the received time is skipped rather than added as a negative duration.
                    DateTime received = ParseDynamicDate(row.wo_received_dt, jobOpened);
                    if (finishDt.Value >= received)
                        turnaroundHours.Add((finishDt.Value - received).TotalHours);
                }

                // Each technician gets one row, created the first time the name appears. Cancelled
                // jobs still add to TotalJobs.
                if (!technicianRows.TryGetValue(techName, out var technicianRow))
                {
                    technicianRow = new JobCardTechProductivityRow { Technician = techName };
                    technicianRows[techName] = technicianRow;
                }

                technicianRow.TotalJobs++;
                if (isDelivered) technicianRow.DeliveredJobs++;
                technicianRow.LaborHours += laborHours;
                technicianRow.Revenue += revenue;
                if (isWarranty) technicianRow.WarrantyCount++;
            }

            // The mean is rounded to one decimal place. The value stays 0 when no delivered job
            // has a usable finish time.
            result.AvgTurnaroundHours = turnaroundHours.Count > 0
                ? Math.Round(turnaroundHours.Average(), 1)
                : 0;

            result.Technicians = technicianRows.Values
                .OrderByDescending(x => x.TotalJobs)
                .ToList();

            // Lines are grouped by item name together with a type label, so the same name can
            // appear as separate rows for parts and labor.
            result.Parts = partLines
                .GroupBy(l =>
                {
                    string supplyFlag = string.Empty;
                    // Any failure reading fld5 from the dynamic row leaves the flag empty instead
                    // of aborting the report.
                    try { supplyFlag = Convert.ToString(l.fld5) ?? string.Empty; }
                    catch { }
                    // The customer-supplied label overrides both the labor and the part label.
                    bool customerSupplied = string.Equals(supplyFlag, "CUST_SUPPLIED", StringComparison.OrdinalIgnoreCase);
                    // Type "S" is labelled Labor, and every other type is labelled Part.
                    bool isLabor = string.Equals(Convert.ToString(l.type), "S", StringComparison.OrdinalIgnoreCase);
                    return new { Name = Convert.ToString(l.fld1) ?? string.Empty, TypeLabel = customerSupplied ? "Cust. Supplied" : (isLabor ? "Labor" : "Part") };
                })
                .Select(g => new JobCardPartConsumptionRow
                {
                    ItemName = g.Key.Name,
                    TypeLabel = g.Key.TypeLabel,
                    Qty = g.Sum(x => (decimal)(x.qty != null ? Convert.ToDecimal(x.qty) : 0m)),
                    Revenue = g.Sum(x =>
                    {
                        // This repeats the revenue rule from the line pass, so an item's revenue
                        // matches what its lines added to the job totals.
                        decimal qty = x.qty != null ? Convert.ToDecimal(x.qty) : 1m;
                        decimal rate = x.rate != null ? Convert.ToDecimal(x.rate) : 0m;
                        decimal discount = decimal.TryParse(Convert.ToString(x.fld2), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsedDiscount)
                            ? parsedDiscount
                            : 0m;
                        return decimal.TryParse(Convert.ToString(x.fld4), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsedAmount)
                            ? parsedAmount
                            : Math.Round(Math.Max(0m, qty * rate - discount), 2, MidpointRounding.AwayFromZero);
                    })
                })
                .OrderByDescending(x => x.Qty)
                .Take(25)
                .ToList();

            return result;
        }
    }
}
