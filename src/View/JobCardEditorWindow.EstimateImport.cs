/*
 * Imports a saved estimate into the job card. It checks that the company database file exists,
 * lists the branch's estimates in a modal picker built in code, then loads the chosen estimate's
 * lines over a second connection and replaces the current lines with them. It records the source
 * estimate number and the imported total, copies notes into an empty reported-fault box, sets the
 * customer name and refreshes the totals. Any exception after the file check is shown as an error
 * message and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using DevExpress.Xpf.Core;

using Button     = System.Windows.Controls.Button;

namespace JobCardPlugin.View
{
    public partial class JobCardEditorWindow : ThemedWindow
    {
        private void BtnImportEstimate_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently, with no message, when no path is set or the file is missing.
            if (string.IsNullOrWhiteSpace(_companyDbPath) || !File.Exists(_companyDbPath)) return;

            try
            {
                var sourceHelper = new EditorDbHelper(_companyDbPath);
                List<dynamic> estimates;
                using (DbConnection connection = sourceHelper.GetNewConnection())
                {
                    // The rows returned here are read below for BillNo, BillDate, CustomerName,
                    // TotalAmount and Notes.
                    estimates = QueryImportableEstimates(connection, _branchId);
                }

                if (estimates.Count == 0)
                {
                    MessageBox.Show("No Estimations found for this branch.", "Import Estimate", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var picker = new ThemedWindow
                {
                    Title = "Select Estimation to Import",
                    Width = 560,
                    Height = 360,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this
                };

                var list = new ListBox { Margin = new Thickness(10) };
                foreach (var estimate in estimates)
                {
                    // BillNo and BillDate are kept as strings for the line query, and Header keeps
                    // the whole row for notes and customer. A total of 1250 displays as
                    // "1,250.00".
                    list.Items.Add(new
                    {
                        BillNo = Convert.ToString(estimate.BillNo),
                        BillDate = Convert.ToString(estimate.BillDate) ?? string.Empty,
                        Header = estimate,
                        Display = $"#{estimate.BillNo} — {estimate.CustomerName} ({Convert.ToDecimal(estimate.TotalAmount):N2})"
                    });
                }
                list.DisplayMemberPath = "Display";

                var btn = new Button
                {
                    Content = "Import Selected",
                    Padding = new Thickness(14, 6, 14, 6),
                    Margin = new Thickness(10),
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // Only this button sets DialogResult to true, so closing the window any other way
                // makes the check below return.
                btn.Click += (_, __) =>
                {
                    picker.DialogResult = true;
                    picker.Close();
                };

                var panel = new DockPanel();
                // Dock is set before the button is added, and the list is added last so it fills
                // the remaining space.
                DockPanel.SetDock(btn, Dock.Bottom);
                panel.Children.Add(btn);
                panel.Children.Add(list);
                picker.Content = panel;

                // Pressing Import with nothing selected also leaves the job card unchanged.
                if (picker.ShowDialog() != true || list.SelectedItem == null) return;
                dynamic selectedEstimate = list.SelectedItem;
                var billNo = (string)selectedEstimate.BillNo;
                var billDate = (string)selectedEstimate.BillDate;

                List<dynamic> lines;
                using (DbConnection connection = sourceHelper.GetNewConnection())
                {
                    // The date filter is appended only when the estimate has a date, and it
                    // compares the date part only. A null quantity becomes 1, while rate, discount
                    // and tax become 0. Tax is VAT plus secondary tax. A line is a service when
                    // its group stock_type is 3 or 4, and a missing group counts as type 1, so it
                    // is not a service.
                    lines = connection.Query<dynamic>(@"
SELECT ed.Item_Id AS ItemId,
       IFNULL(i.name, 'Item') AS ItemName,
       IFNULL(ed.qty, 1) AS Qty,
       IFNULL(ed.rate, 0) AS Rate,
       IFNULL(ed.discount, 0) AS Discount,
       (IFNULL(ed.vat_per, 0) + IFNULL(ed.sec_tax_per, 0)) AS TaxPer,
       CASE WHEN IFNULL(g.stock_type, 1) IN (3, 4) THEN 1 ELSE 0 END AS IsService
FROM Estimation_details ed
LEFT JOIN Items i ON ed.Item_Id = i.Id
LEFT JOIN Item_groups g ON i.group_Id = g.Id
WHERE ed.Branch_Id = @BranchId
  AND ed.bill_no = @BillNo" + (string.IsNullOrWhiteSpace(billDate) ? ";" : " AND DATE(ed.bill_dt) = DATE(@BillDate);"),
                        new { BranchId = _branchId, BillNo = billNo, BillDate = billDate }).ToList();
                }

                _sourceEstimateNo = billNo;
                // Import replaces the existing lines instead of appending. A failure in the query
                // above leaves the old lines untouched.
                _lines.Clear();
                foreach (var line in lines)
                {
                    _lines.Add(new JobCardEditorLineRow
                    {
                        ItemId = Convert.ToInt64(line.ItemId),
                        ItemName = Convert.ToString(line.ItemName) ?? "Item",
                        Qty = Convert.ToDecimal(line.Qty),
                        Rate = Convert.ToDecimal(line.Rate),
                        Discount = Convert.ToDecimal(line.Discount),
                        TaxPer = Convert.ToDecimal(line.TaxPer),
                        IsService = Convert.ToInt32(line.IsService) == 1
                    });
                }

                // Sum of the imported line amounts, which is 0 for an estimate with no lines.
                _originalApprovedTotal = _lines.Sum(l => l.Amount);
                string fault = Convert.ToString(selectedEstimate.Header.Notes) ?? string.Empty;
                // Fault text the user has already entered is never overwritten.
                if (!string.IsNullOrWhiteSpace(fault) && string.IsNullOrWhiteSpace(TxtReportedFault.Text))
                    TxtReportedFault.Text = fault;
                // The customer is always overwritten, with an empty string when the estimate has
                // none.
                CmbCustomer.Text = Convert.ToString(selectedEstimate.Header.CustomerName) ?? string.Empty;
                // The clear above also took the sublet charges' lines; rebuilding them refreshes the
                // totals too.
                SyncSubletsToLines();
                MessageBox.Show($"Imported Estimate #{billNo} ({lines.Count} line(s)).", "Estimate Imported", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not import estimate: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
