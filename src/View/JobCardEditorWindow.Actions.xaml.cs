/*
 * Drives a job-card editor window's buttons, using the fields _jobNo, _orderDate, _lines and
 * _salesBillNo that are set elsewhere in the class. A blank _jobNo means the job is unsaved: print
 * then builds a draft bill locally, while generate-bill does nothing. Customer search hands its
 * result back through a callback, which finds or adds a matching option in the customer combo. Two
 * static helpers run on the caller's connection and transaction, so they see that transaction's
 * uncommitted rows: one returns the next job number for a branch and year, the other returns the
 * current user's id and name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using DevExpress.Xpf.Core;
using InvPlusDBProvider;

namespace JobCardPlugin.View
{
    public partial class JobCardEditorWindow : ThemedWindow
    {
        private sealed class EditorDbHelper : DBHelperInvPlus
        {
            /// <summary>
            /// Only stores the given path in DBCompanyNamePath; all other behaviour comes from the
            /// base class.
            /// </summary>
            public EditorDbHelper(string dbPath) => DBCompanyNamePath = dbPath;
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_jobNo))
            {
                // A saved job is printed by the service, which is given only the job number and
                // order date.
                JobCardService.Instance?.RequestPrintWorkOrder(_jobNo, _orderDate);
            }
            else
            {
                // In this branch _jobNo is blank, so JobNo is always "DRAFT"; an advance that does
                // not parse as a decimal prints as 0.
                JobCardDashRow draftRow = new JobCardDashRow
                {
                    JobNo = string.IsNullOrWhiteSpace(_jobNo) ? "DRAFT" : _jobNo,
                    OrderDate = _orderDate,
                    Status = CmbStatus.SelectedValue?.ToString() ?? "Intake",
                    AssetKey = TxtAssetKey.Text.Trim(),
                    CustomerName = CmbCustomer.Text,
                    TechnicianName = (CmbTechnician.SelectedItem as JobCardLookupOption)?.Name ?? string.Empty,
                    Bay = CmbBay.Text,
                    SalesBillNo = _salesBillNo,
                    Amount = _lines.Sum(l => l.Amount),
                    AdvanceAmount = decimal.TryParse(TxtAdvanceAmount.Text, out var adv) ? adv : 0
                };

                // Flattens the editor lines into the tuple shape that BuildJobBillFlowDocument
                // takes, keeping line order.
                List<(string description, decimal qty, decimal rate, decimal disc, decimal netTotal)> lineData = _lines
                    .Select(l => (l.ItemName, l.Qty, l.Rate, l.Discount, l.Amount))
                    .ToList();

                System.Windows.Documents.FlowDocument fd = JobCardConfigDashboard.BuildJobBillFlowDocument(draftRow, lineData);
                PrintDialog pd = new PrintDialog();
                if (pd.ShowDialog() == true)
                {
                    // ColumnWidth is the printable width minus both 32-unit paddings, so the
                    // FlowDocument lays out one column across the page instead of its default
                    // columns.
                    fd.PageWidth = pd.PrintableAreaWidth;
                    fd.PagePadding = new Thickness(32);
                    fd.ColumnWidth = pd.PrintableAreaWidth - 64;
                    pd.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)fd).DocumentPaginator, $"JobCard_{draftRow.JobNo}");
                }
            }
        }

        private void BtnNotifyReady_Click(object sender, RoutedEventArgs e)
        {
            JobCardCustomerOption selectedCustomer = CmbCustomer.SelectedItem as JobCardCustomerOption;
            // Falls back from the selected option's name to the typed combo text and then to
            // "Customer", so the message always has a name.
            string customerName = selectedCustomer?.Name ?? (string.IsNullOrWhiteSpace(CmbCustomer.Text) ? "Customer" : CmbCustomer.Text.Trim());
            string vehicle = string.IsNullOrWhiteSpace(TxtAssetKey.Text) ? "vehicle" : TxtAssetKey.Text.Trim();
            decimal amount = _lines.Sum(l => l.Amount);

            // The total is the sum of line amounts, formatted N2 in the current culture, so 1234.5
            // prints as "1,234.50" under an English culture.
            string msg = $"Hello {customerName}, your {vehicle} (Job #{_jobNo}) is READY for pickup. Estimated Total: {amount:N2}.";

            try
            {
                // The link holds only escaped text and no phone number; a failure to launch it is
                // shown as a warning and not rethrown.
                Process.Start(new ProcessStartInfo($"https://wa.me/?text={Uri.EscapeDataString(msg)}") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open WhatsApp: " + ex.Message, "Notify Ready", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnGenerateBill_Click(object sender, RoutedEventArgs e)
        {
            // An unsaved job has no number to hand to sales import, so the click does nothing.
            if (string.IsNullOrWhiteSpace(_jobNo)) return;

            // Open Sales Import window with this work order pre-selected
            JobCardService.Instance?.RequestOpenSalesImportWorkOrder(_jobNo, null);
            DialogResult = true;
            Close();
        }

        private void BtnCustomerSearch_Click(object sender, RoutedEventArgs e)
        {
            JobCardCustomerOption selectedCustomer = CmbCustomer.SelectedItem as JobCardCustomerOption;
            // With nothing selected, both ids go to the search as 0.
            long currentHeadId = selectedCustomer?.CustomerId ?? 0;
            long currentCashCustId = selectedCustomer?.CashCustId ?? 0;

            JobCardService.Instance?.RequestOpenSalesCustomerSearch(currentHeadId, currentCashCustId, (headId, cashCustId, name, phone) =>
            {
                // The callback reaches the window's controls only through Dispatcher.Invoke, so
                // those controls are always touched on the window's own thread, whatever thread
                // runs the callback.
                Dispatcher.Invoke(() =>
                {
                    ApplySelectedCustomerFromSearch(headId, cashCustId, name, phone);
                });
            });
        }

        private void ApplySelectedCustomerFromSearch(long headId, long cashCustId, string name, string phone)
        {
            // Works on a copy of the bound options, so a newly added customer appears only after
            // the copy is bound back below.
            List<JobCardCustomerOption> customers = (CmbCustomer.ItemsSource as IEnumerable<JobCardCustomerOption>)?.ToList() ?? new List<JobCardCustomerOption>();
            JobCardCustomerOption selected = ResolveOrAddCustomerOption(customers, headId, cashCustId, name, phone);

            CmbCustomer.ItemsSource = null;
            CmbCustomer.ItemsSource = customers;
            CmbCustomer.SelectedItem = selected;
        }

        /// <summary>
        /// A positive cashCustId wins over headId. For example, (headId 5, cashCustId 9) matches or
        /// adds an option with CashCustId 9, and headId is ignored. The caller's list is changed in
        /// place when no match exists. When neither id is positive, it returns the option with both
        /// ids 0, else the first item, else null if the list is empty.
        /// </summary>
        public static JobCardCustomerOption ResolveOrAddCustomerOption(IList<JobCardCustomerOption> customers, long headId, long cashCustId, string name, string phone)
        {
            if (customers == null) throw new ArgumentNullException(nameof(customers));

            if (cashCustId > 0)
            {
                JobCardCustomerOption existing = customers.FirstOrDefault(c => c.CashCustId == cashCustId);
                if (existing != null) return existing;

                string displayName = string.IsNullOrWhiteSpace(name) ? $"Walk-in #{cashCustId}" : name.Trim();
                string displayExtra = phone?.Trim() ?? string.Empty;
                JobCardCustomerOption walkin = new JobCardCustomerOption
                {
                    CustomerId = 0,
                    CashCustId = cashCustId,
                    Name = displayName,
                    DisplayName = string.IsNullOrWhiteSpace(displayExtra) ? $"{displayName} [CNC]" : $"{displayName} ({displayExtra}) [CNC]"
                };
                customers.Add(walkin);
                return walkin;
            }
            else if (headId > 0)
            {
                JobCardCustomerOption existing = customers.FirstOrDefault(c => c.CustomerId == headId && c.CashCustId == 0);
                if (existing != null) return existing;

                // A credit pick whose name is "Cash" (case-insensitive) reuses the existing option
                // with both ids 0 instead of adding a duplicate.
                if (string.Equals(name?.Trim(), "Cash", StringComparison.OrdinalIgnoreCase))
                {
                    JobCardCustomerOption cash = customers.FirstOrDefault(c => c.CustomerId == 0 && c.CashCustId == 0);
                    if (cash != null) return cash;
                }

                string displayName = string.IsNullOrWhiteSpace(name) ? $"Customer #{headId}" : name.Trim();
                string displayExtra = phone?.Trim() ?? string.Empty;
                JobCardCustomerOption creditCustomer = new JobCardCustomerOption
                {
                    CustomerId = headId,
                    CashCustId = 0,
                    Name = displayName,
                    DisplayName = string.IsNullOrWhiteSpace(displayExtra) ? displayName : $"{displayName} ({displayExtra})"
                };
                customers.Add(creditCustomer);
                return creditCustomer;
            }

            return customers.FirstOrDefault(c => c.CustomerId == 0 && c.CashCustId == 0) ?? customers.FirstOrDefault();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        public static string GenerateNextJobNo(IDbConnection conn, IDbTransaction tx, long branchId, DateTime orderDate)
        {
            string prefix = $"JC-{orderDate:yy}-";
            // The LIKE filter narrows rows in SQL, and the loop below checks the prefix again and
            // parses only the suffix after it.
            IEnumerable<string> refs = conn.Query<string>(
                "SELECT ref_no FROM WorkOrder_header WHERE Branch_Id = @BranchId AND ledger_type = @LedgerType AND fld1 = 'JOBCARD' AND ref_no LIKE @Prefix;",
                new { BranchId = branchId, LedgerType = WorkOrderLedgerType, Prefix = prefix + "%" }, tx);
            long maxSeq = 0;
            foreach (string refNo in refs ?? Enumerable.Empty<string>())
            {
                // Blank refs, and suffixes that are not whole numbers such as "0012A", are
                // skipped, so they never affect the sequence.
                if (string.IsNullOrWhiteSpace(refNo) || !refNo.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (long.TryParse(refNo.Substring(prefix.Length), out long seq) && seq > maxSeq) maxSeq = seq;
            }
            // With existing suffixes 0007 and 0012, this returns the prefix plus "0013"; with
            // none, it returns the prefix plus "0001". Past 9999 the number simply gets wider, and
            // it still parses on the next call.
            return prefix + (maxSeq + 1).ToString("D4");
        }

        private static (long UserId, string UserName) ResolveCurrentUser(IDbConnection conn, IDbTransaction tx)
        {
            string currentUser = Thread.CurrentPrincipal?.Identity?.Name?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(currentUser))
            {
                try
                {
                    // Matches the username case-insensitively and ignores rows flagged as deleted.
                    long? id = conn.ExecuteScalar<long?>("SELECT Id FROM Users WHERE UPPER(Username) = UPPER(@Uname) AND IFNULL(is_deleted, 0) = 0 LIMIT 1;", new { Uname = currentUser }, tx);
                    if (id.HasValue && id.Value > 0) return (id.Value, currentUser);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning($"ResolveCurrentUser warning: {ex.Message}");
                }

                // When a name exists but no usable id is found or the query throws, the id is 1
                // and the principal's name is kept.
                return (1, currentUser);
            }
            // With no principal name, the result is id 1 and the name "System".
            return (1, "System");
        }
    }
}
