/*
 * Prints a bill for the job card whose button was clicked. It reads that job's lines from the
 * company database by job number and order date. It then builds a flow document from them, sends
 * it to the printer the user picks and reports the outcome in the status text.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace JobCardPlugin.View
{
    public partial class JobCardConfigDashboard : Page
    {
        private void BtnPrintJobBill_Click(object sender, RoutedEventArgs e)
        {
            // The job row comes from the clicked element's Tag; if it is missing, the click is
            // ignored silently.
            JobCardDashRow selectedRow = (sender as FrameworkElement)?.Tag as JobCardDashRow;
            if (selectedRow == null)
                return;

            try
            {
                // First load job details
                string dbPath = ResolveCompanyDbPath();
                var itemLines = new List<(string ItemName, decimal Qty, decimal Rate, decimal Discount, decimal Amount)>();
                // If no database file is found, the list stays empty and a bill with no item lines
                // is still printed.
                if (!string.IsNullOrWhiteSpace(dbPath) && File.Exists(dbPath))
                {
                    var helper = new JobCardDbHelper(dbPath);
                    using (DbConnection conn = helper.GetNewConnection())
                    {
                        if (conn.State != ConnectionState.Open) conn.Open();

                        // DATE() on both sides matches by calendar day, so any time of day stored
                        // in ref_dt or the order date is ignored.
                        var rows = conn.Query<dynamic>(
                            "SELECT fld1, qty, rate, fld2, fld4 FROM Stock_register WHERE ref_no = @RefNo AND DATE(ref_dt) = DATE(@RefDt);",
                            new { RefNo = selectedRow.JobNo, RefDt = selectedRow.OrderDate }
                        ).ToList();

                        foreach (var r in rows)
                        {
                            // A null qty or rate counts as zero.
                            decimal q = (decimal)(r.qty != null ? Convert.ToDecimal(r.qty) : 0M);
                            decimal rt = (decimal)(r.rate != null ? Convert.ToDecimal(r.rate) : 0M);
                            // fld2 holds the line discount; text that does not parse gives 0.
                            decimal discount = decimal.TryParse(Convert.ToString(r.fld2), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsedDiscount) ? parsedDiscount : 0M;
                            decimal lineTotal = ComputeLineAmount(Convert.ToString(r.fld4), q, rt, Convert.ToString(r.fld2));
                            // A null fld1 falls back to the name "Item".
                            itemLines.Add((
                                (string)(r.fld1 != null ? Convert.ToString(r.fld1) : "Item"),
                                q,
                                rt,
                                discount,
                                lineTotal
                            ));
                        }
                    }
                }

                FlowDocument doc = BuildJobBillFlowDocument(selectedRow, itemLines);
                PrintDialog pd = new PrintDialog();
                // If the dialog is cancelled, nothing prints and the status text is left
                // unchanged.
                if (pd.ShowDialog() == true)
                {
                    doc.PageWidth = pd.PrintableAreaWidth;
                    doc.PagePadding = new Thickness(32);
                    // The width minus twice the 32-unit padding (64) keeps the text in one column
                    // that fills the printable width.
                    doc.ColumnWidth = pd.PrintableAreaWidth - 64;
                    pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "JobCard_" + selectedRow.JobNo + "_Bill");
                    TxtStatus.Text = "Printed bill for Job Card " + selectedRow.JobNo + ".";
                }
            }
            catch (Exception ex)
            {
                // Any failure in the database read, the document build or the printing ends up
                // here as a status message.
                TxtStatus.Text = "Could not print bill: " + ex.Message;
            }
        }
    }
}
