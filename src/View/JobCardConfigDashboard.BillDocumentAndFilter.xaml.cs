/*
 * Builds a printable WPF FlowDocument bill for one job, and filters the dashboard job grid by
 * workflow stage and search text. The static bill builder uses only its arguments and lays out a
 * header, a details paragraph, a five-column table of lines and a summary of total, advance and
 * balance. The status combo box is rebuilt from the enabled workflow stages, placed between fixed
 * "AllOpen" and "All" entries. That selection and the search box feed ApplyDashboardFilter, which
 * swaps the grid's ItemsSource for a filtered copy of _allJobs. Until the combo is populated,
 * filtering falls back to the "AllOpen" tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using JobCardPlugin.Data;

namespace JobCardPlugin.View
{
    public partial class JobCardConfigDashboard : Page
    {
        // ── Bill Format Logic ──────────────────────────────────────────────────

        public static FlowDocument BuildJobBillFlowDocument(
            JobCardDashRow job,
            List<(string Item, decimal Qty, decimal Rate, decimal Disc, decimal Amount)> lines)
        {
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12
            };

            // The title uses tax invoice wording once a sales bill number exists; a null, empty or
            // whitespace number keeps the job card title.
            var header = new Paragraph(new Run(string.IsNullOrWhiteSpace(job.SalesBillNo)
                ? $"JOB CARD BILL — #{job.JobNo}"
                : $"TAX INVOICE #{job.SalesBillNo} (Job #{job.JobNo})"))
            {
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            doc.Blocks.Add(header);

            var statusLine = new Paragraph(new Run(
                $"Date: {job.OrderDate}   |   Status: {job.Status}\n" +
                $"Customer: {job.CustomerName}   |   Asset: {job.AssetKey}\n" +
                $"Technician: {job.TechnicianName}   |   Bay: {job.Bay}"))
            {
                Margin = new Thickness(0, 0, 0, 12)
            };
            doc.Blocks.Add(statusLine);

            // Parts and Services
            var table = new Table { CellSpacing = 0 };
            // The fixed column widths total 560 device-independent units, so the columns line up
            // whatever the text length.
            table.Columns.Add(new TableColumn { Width = new GridLength(260) });
            table.Columns.Add(new TableColumn { Width = new GridLength(60) });
            table.Columns.Add(new TableColumn { Width = new GridLength(80) });
            table.Columns.Add(new TableColumn { Width = new GridLength(70) });
            table.Columns.Add(new TableColumn { Width = new GridLength(90) });

            var rowGroup = new TableRowGroup();
            var hdr = new TableRow { FontWeight = FontWeights.Bold };
            foreach (var h in new[] { "Item / Service", "Qty", "Rate", "Disc", "Amount" })
                hdr.Cells.Add(new TableCell(new Paragraph(new Run(h))) { Padding = new Thickness(4) });
            rowGroup.Rows.Add(hdr);

            // The total sums each line's Amount as given; Qty, Rate and Disc are only displayed.
            // For example, amounts 100 and 250.50 give 350.50.
            decimal grossTotal = 0;
            foreach (var l in lines)
            {
                grossTotal += l.Amount;
                var row = new TableRow();
                row.Cells.Add(new TableCell(new Paragraph(new Run(l.Item))) { Padding = new Thickness(4) });
                row.Cells.Add(new TableCell(new Paragraph(new Run(l.Qty.ToString("N2")))) { Padding = new Thickness(4) });
                row.Cells.Add(new TableCell(new Paragraph(new Run(l.Rate.ToString("N2")))) { Padding = new Thickness(4) });
                row.Cells.Add(new TableCell(new Paragraph(new Run(l.Disc.ToString("N2")))) { Padding = new Thickness(4) });
                row.Cells.Add(new TableCell(new Paragraph(new Run(l.Amount.ToString("N2")))) { Padding = new Thickness(4) });
                rowGroup.Rows.Add(row);
            }

            // With no lines, the table still shows its header row, and the total comes from the
            // job instead.
            if (lines.Count == 0)
            {
                // Fallback to the job amount when no itemized lines are given
                grossTotal = job.Amount;
            }

            table.RowGroups.Add(rowGroup);
            doc.Blocks.Add(table);

            // Balance is total minus advance and can be negative. For example, a total of 500 with
            // 600 paid shows -100.00.
            var summary = new Paragraph(new Run(
                $"\nTotal Amount: {grossTotal:N2}\n" +
                $"Advance Paid: {job.AdvanceAmount:N2}\n" +
                $"Balance Due: {(grossTotal - job.AdvanceAmount):N2}"))
            {
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 0)
            };
            doc.Blocks.Add(summary);

            return doc;
        }

        // ── Dashboard Status Filter ────────────────────────────────────────────

        private bool IsClosed(string status)
        {
            // The status text is mapped to a system role through the configured stages; with no
            // config, null stages are passed.
            string role = JobCardFieldMap.ResolveSystemRole(status, _config?.WorkflowStages);
            return JobCardFieldMap.IsTerminalRole(role);
        }

        private void PopulateDashboardStatusFilter()
        {
            if (CmbDashStatus == null) return;
            // The current tag is saved before the items are cleared, so the user's choice survives
            // the rebuild; with nothing selected it defaults to AllOpen.
            string prevTag = (CmbDashStatus.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "AllOpen";

            CmbDashStatus.Items.Clear();
            CmbDashStatus.Items.Add(new ComboBoxItem { Content = "All Open Jobs", Tag = "AllOpen" });

            // Disabled or null stages are left out and the rest follow their Order value, so the
            // menu tracks the workflow sequence.
            var stages = (_config?.WorkflowStages ?? new List<JobCardWorkflowStage>())
                .Where(s => s != null && s.Enabled)
                .OrderBy(s => s.Order);

            foreach (var s in stages)
            {
                CmbDashStatus.Items.Add(new ComboBoxItem { Content = s.Label, Tag = s.Key });
            }

            CmbDashStatus.Items.Add(new ComboBoxItem { Content = "All Jobs (History)", Tag = "All" });

            // The tag is matched case-insensitively. If the earlier stage is now disabled or gone,
            // the selection falls back to the first item, "All Open Jobs".
            var prev = CmbDashStatus.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), prevTag, StringComparison.OrdinalIgnoreCase));
            CmbDashStatus.SelectedItem = prev ?? CmbDashStatus.Items.OfType<ComboBoxItem>().FirstOrDefault();
        }

        private void ApplyDashboardFilter()
        {
            if (GridDashJobs == null) return;

            string statusTag = (CmbDashStatus?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "AllOpen";
            // Two forms of the search are kept: the normalized one is compared only against
            // normalized asset keys, and the trimmed raw one against job number and customer name.
            string search = JobCardFieldMap.NormalizeAssetKey(TxtDashSearch?.Text ?? string.Empty);
            string rawSearch = (TxtDashSearch?.Text ?? string.Empty).Trim();

            var list = _allJobs.Where(j => 
            {
                // AllOpen hides jobs whose status maps to a terminal role, All keeps every status,
                // and any other tag is a stage key that must equal the job status, ignoring case.
                if (statusTag == "AllOpen" && IsClosed(j.Status)) return false;
                if (statusTag != "AllOpen" && statusTag != "All" && 
                    !string.Equals(j.Status, statusTag, StringComparison.OrdinalIgnoreCase)) return false;

                // A blank search keeps every job that passed the status test.
                if (string.IsNullOrWhiteSpace(rawSearch)) return true;
                
                // A match in any one of the three fields keeps the job. Matching is a
                // case-insensitive substring test.
                return j.JobNo.IndexOf(rawSearch, StringComparison.OrdinalIgnoreCase) >= 0 ||
                       j.CustomerName.IndexOf(rawSearch, StringComparison.OrdinalIgnoreCase) >= 0 ||
                       JobCardFieldMap.NormalizeAssetKey(j.AssetKey).Contains(search);
            }).ToList();

            // A fresh list is assigned each time, so the grid always reloads with the current
            // result.
            GridDashJobs.ItemsSource = list;
        }

        private void DashFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyDashboardFilter();
        private void TxtDashSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyDashboardFilter();
        private void BtnRefreshReports_Click(object sender, RoutedEventArgs e)
        {
            // The status message is set only after the reload call returns.
            LoadReportsAnalytics();
            TxtStatus.Text = "Reports refreshed.";
        }
    }
}
