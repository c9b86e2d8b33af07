/*
 * Reloads a saved job card into the editor by reading its header row, unpacking the JSON notes and
 * rebuilding the line grid from stock rows, all on one connection. The header row feeds the
 * customer, technician, bay, location, due date, advance and stage-dependent button states. The
 * notes fill the mechanical, checklist, sublet, signature, time-log and insurance state. The
 * customer list, _customFields and _checklist must already be populated, because this code only
 * matches or updates entries that exist. Photos and totals are refreshed after the connection
 * closes, and any error other than a bad notes payload ends in a message box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using DevExpress.Xpf.Core;
using Dapper;
using JobCardPlugin.Data;
using Newtonsoft.Json;

namespace JobCardPlugin.View
{
    /// <summary>
    /// Interaction logic for JobCardEditorWindow.xaml
    /// </summary>
    public partial class JobCardEditorWindow : ThemedWindow
    {
        /// <summary>
        /// The job is found by job number plus the calendar date of _orderDate, so the time part of
        /// the order date never affects which header or stock rows match.
        /// </summary>
        private void LoadExistingJob()
        {
            try
            {
                // With no company database path, or a path whose file is missing, the method
                // returns silently and leaves every control as it was.
                if (string.IsNullOrWhiteSpace(_companyDbPath) || !File.Exists(_companyDbPath)) return;

                var dbHelper = new EditorDbHelper(_companyDbPath);
                using (var con = dbHelper.GetNewConnection())
                {
                    // The connection is opened only if the helper hands it back closed.
                    if (con.State != System.Data.ConnectionState.Open) con.Open();

                    // 1. Load Header
                    var header = con.QueryFirstOrDefault(@"
                        SELECT * FROM WorkOrder_header 
                        WHERE fld1 = 'JOBCARD' AND ref_no = @JobNo AND DATE(ref_dt) = DATE(@OrderDate) LIMIT 1;",
                        new { JobNo = _jobNo, OrderDate = _orderDate });

                    // Returning here happens before _lines is cleared, so a missing header leaves
                    // the existing grid rows untouched.
                    if (header == null) return;

                    TxtAssetKey.Text = Convert.ToString(header.fld3) ?? string.Empty;
                    // fld2 holds the saved workflow stage, and a null falls back to "Intake"; the
                    // status options are populated from it before the stage rules below use the
                    // same value.
                    string savedStage = Convert.ToString(header.fld2) ?? "Intake";
                    _loadedStatus = savedStage;
                    PopulateStatusOptions(savedStage);

                    // Select Customer
                    long custId = header.customer_id == null ? 0 : Convert.ToInt64(header.customer_id);
                    // A null id becomes 0, and the match below requires an id above 0, so a
                    // missing id can never match a customer.
                    long cashCustId = header.Cash_Cust_Id == null ? 0 : Convert.ToInt64(header.Cash_Cust_Id);
                    var savedCustName = Convert.ToString(header.particular) ?? string.Empty;
                    var customers = CmbCustomer.ItemsSource as List<JobCardCustomerOption>;
                    // The first customer whose cash-customer id or customer id matches wins. For
                    // example, custId 12 with cashCustId 0 selects the entry whose CustomerId is 12.
                    var matchedCustomer = customers == null
                        ? null
                        : customers.FirstOrDefault(c => (cashCustId > 0 && c.CashCustId == cashCustId) || (custId > 0 && c.CustomerId == custId));
                    // When no entry matches, or the ItemsSource is not a
                    // List<JobCardCustomerOption>, the saved particular name is shown as free text
                    // instead.
                    if (matchedCustomer != null)
                        CmbCustomer.SelectedItem = matchedCustomer;
                    else
                        CmbCustomer.Text = savedCustName;

                    // A null technician id selects the value 0L.
                    CmbTechnician.SelectedValue = header.assembled_by != null ? Convert.ToInt64(header.assembled_by) : 0L;
                    CmbBay.Text = Convert.ToString(header.fld5) ?? string.Empty;
                    if (header.Loc_Id != null)
                        CmbLocation.SelectedValue = Convert.ToInt64(header.Loc_Id);

                    // The promised date is set only when due_dt parses; otherwise the picker keeps
                    // its current value.
                    DateTime promisedAt = default(DateTime); if (DateTime.TryParse(Convert.ToString(header.due_dt), out promisedAt)) DpPromisedAt.EditValue = promisedAt;
                    // The advance is shown with up to two decimals in the current culture, so
                    // 150.50 displays as "150.5", and a null shows "0".
                    TxtAdvanceAmount.Text = header.Add_other != null ? Convert.ToDecimal(header.Add_other).ToString("0.##") : "0";
                    _salesBillNo = Convert.ToString(header.sales_bill_no) ?? string.Empty;
                    DateTime headerUpdatedAt = default(DateTime);
                    // The modifiedOn value is stored in invariant "yyyy-MM-dd HH:mm:ss" form, or
                    // as empty when it is null or does not parse.
                    _expectedUpdatedAt = header.modifiedOn != null &&
                        DateTime.TryParse(Convert.ToString(header.modifiedOn), CultureInfo.InvariantCulture, DateTimeStyles.None, out headerUpdatedAt)
                        ? headerUpdatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        : string.Empty;

                    // Lifecycle Button Visibility & ReadOnly Guard
                    var stageDef = JobCardFieldMap.ResolveStage(savedStage, _config?.WorkflowStages);
                    var currentRole = JobCardFieldMap.ResolveSystemRole(savedStage, _config?.WorkflowStages);
                    
                    // Billing is allowed when the stage definition sets AllowBilling or when the
                    // resolved system role is "Ready", compared case-insensitively.
                    bool allowBilling = stageDef?.AllowBilling == true || string.Equals(currentRole, "Ready", StringComparison.OrdinalIgnoreCase);
                    // Generate Bill appears only when billing is allowed, the role is not terminal
                    // and no sales bill number is stored. A Ready job that already has bill "S-10"
                    // keeps the button collapsed.
                    BtnGenerateBill.Visibility = allowBilling && !JobCardFieldMap.IsTerminalRole(currentRole) && string.IsNullOrWhiteSpace(_salesBillNo) ? Visibility.Visible : Visibility.Collapsed;

                    BtnNotifyReady.Visibility = string.Equals(currentRole, "Ready", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;

                    // A terminal role disables saving. The tooltip and title use the stage label,
                    // or the raw stage name when no stage definition resolves.
                    bool isReadOnly = JobCardFieldMap.IsTerminalRole(currentRole);
                    if (isReadOnly)
                    {
                        BtnSaveJob.IsEnabled = false;
                        BtnSaveJob.ToolTip = $"Job Card is {stageDef?.Label ?? savedStage} and cannot be modified.";
                        TxtHeaderTitle.Text = $"Job Card {_jobNo} ({stageDef?.Label ?? savedStage} — Read Only)";
                    }

                    // Load Mechanical Meta from Notes JSON
                    string notesJson = Convert.ToString(header.notes);
                    // Notes are optional; with empty notes, the mechanical, signature and
                    // insurance fields keep their current values.
                    if (!string.IsNullOrWhiteSpace(notesJson))
                    {
                        try
                        {
                            var payload = JsonConvert.DeserializeObject<JobCardEditorPayload>(notesJson);
                            if (payload != null)
                            {
                                TxtReportedFault.Text = payload.ReportedFault ?? string.Empty;
                                if (DateTime.TryParse(payload.NextServiceDate, out var nextSvc)) DpNextServiceDate.EditValue = nextSvc;
                                TxtNextOdometer.Text = payload.NextOdometer?.ToString() ?? string.Empty;
                                // Unlike labor hours and the insurance amounts, warranty days are
                                // formatted in the current culture.
                                TxtWarrantyDays.Text = payload.WarrantyDays.ToString();

                                TxtLaborHours.Text = payload.LaborHours.ToString("0.##", CultureInfo.InvariantCulture);
                                ChkWarrantyRework.IsChecked = payload.IsWarrantyRework;
                                TxtWarrantySourceJobNo.Text = payload.WarrantySourceJobNo ?? string.Empty;

                                // Only rows already in _customFields are updated. Payload keys
                                // with no matching row are ignored, and rows missing from the
                                // payload keep their values.
                                foreach (var row in _customFields)
                                {
                                    if (payload.CustomFields != null && payload.CustomFields.TryGetValue(row.Key, out var val))
                                        row.Value = val;
                                }
                                foreach (var row in _checklist)
                                {
                                    if (payload.Checklist != null && payload.Checklist.TryGetValue(row.Key, out var chk))
                                        row.IsChecked = chk;
                                }
                                // The sublet collection is cleared before refilling, so loading
                                // twice does not duplicate sublets.
                                _sublets.Clear();
                                foreach (var s in payload.Sublets ?? new List<JobCardEditorSubletRow>())
                                    _sublets.Add(s);

                                // History and time logs take the payload lists themselves, and a
                                // null becomes an empty list, so later code sees a non-null list.
                                _history = payload.History ?? new List<JobCardHistoryEntry>();
                                _approvedAt = payload.ApprovedAt ?? string.Empty;
                                _approvedBy = payload.ApprovedBy ?? string.Empty;
                                _approvalMethod = payload.ApprovalMethod ?? string.Empty;
                                _originalApprovedTotal = payload.OriginalApprovedTotal;
                                _sourceEstimateNo = payload.SourceEstimateNo ?? string.Empty;

                                // Signatures
                                _intakeSigFile = payload.IntakeSignatureFile ?? string.Empty;
                                _intakeSigner = payload.IntakeSignerName ?? string.Empty;
                                _intakeSignedAt = payload.IntakeSignedAt ?? string.Empty;
                                _deliverySigFile = payload.DeliverySignatureFile ?? string.Empty;
                                _deliverySigner = payload.DeliverySignerName ?? string.Empty;
                                _deliverySignedAt = payload.DeliverySignedAt ?? string.Empty;

                                _timeLogs = payload.TimeLogs ?? new List<JobCardTimeLogEntry>();
                                _followUpStatus = payload.FollowUpStatus ?? string.Empty;
                                _followUpSnoozeUntil = payload.FollowUpSnoozeUntil ?? string.Empty;
                                // The timer label is null-checked before its session count is set,
                                // as are the insurance text boxes below.
                                if (TxtTimerSessions != null) TxtTimerSessions.Text = "Logged Sessions: " + _timeLogs.Count;

                                // Without an Insurance object, the insurance boxes keep whatever
                                // they already showed.
                                if (payload.Insurance != null)
                                {
                                    if (TxtInsCompany != null) TxtInsCompany.Text = payload.Insurance.CompanyName ?? string.Empty;
                                    if (TxtInsPolicy != null) TxtInsPolicy.Text = payload.Insurance.PolicyNo ?? string.Empty;
                                    if (TxtInsClaim != null) TxtInsClaim.Text = payload.Insurance.ClaimNo ?? string.Empty;
                                    if (TxtInsSurveyor != null) TxtInsSurveyor.Text = payload.Insurance.SurveyorName ?? string.Empty;
                                    if (TxtInsSurveyorPhone != null) TxtInsSurveyorPhone.Text = payload.Insurance.SurveyorPhone ?? string.Empty;
                                    if (TxtInsApproved != null) TxtInsApproved.Text = payload.Insurance.ApprovedAmount.ToString("0.##", CultureInfo.InvariantCulture);
                                    if (TxtInsExcess != null) TxtInsExcess.Text = payload.Insurance.CustomerExcess.ToString("0.##", CultureInfo.InvariantCulture);
                                }
                            }
                        }
                        catch (Exception exJson)
                        {
                            // A notes payload that fails to parse only traces a warning. Fields
                            // assigned before the failing property keep their new values, and
                            // loading continues to the line items.
                            System.Diagnostics.Trace.TraceWarning("JobCardEditorWindow.LoadExistingJob notes load warning: " + exJson.Message);
                        }
                    }

                    // 2. Load Line Items
                    _lines.Clear();
                    // Stock rows are matched on the same job number and order date as the header,
                    // restricted to the work-order ledger type.
                    var stockRows = con.Query(@"
                        SELECT Item_Id, fld1, qty, rate, fld2, fld3, fld5, type FROM Stock_register 
                        WHERE ref_no = @JobNo AND DATE(ref_dt) = DATE(@OrderDate) AND ledger_type = @LedgerType;",
                        new { JobNo = _jobNo, OrderDate = _orderDate, LedgerType = WorkOrderLedgerType });

                    foreach (var line in stockRows)
                    {
                        // Discount (fld2) and tax percent (fld3) are parsed with the invariant
                        // culture, and any text that does not parse becomes 0.
                        decimal disc = 0M, tax = 0M;
                        // A null quantity becomes 1 and a null rate becomes 0. An fld5 of
                        // "CUST_SUPPLIED" marks the part as customer supplied and blanks SubletId,
                        // while any other fld5 value is kept as the sublet id. Type "I" sets both
                        // IsProduction and IsService, and "S" sets IsService only.
                        _lines.Add(new JobCardEditorLineRow
                        {
                            ItemId = Convert.ToInt64(line.Item_Id),
                            ItemName = Convert.ToString(line.fld1) ?? string.Empty,
                            Qty = line.qty == null ? 1M : Convert.ToDecimal(line.qty),
                            Rate = line.rate == null ? 0M : Convert.ToDecimal(line.rate),
                            Discount = decimal.TryParse(Convert.ToString(line.fld2), NumberStyles.Any, CultureInfo.InvariantCulture, out disc) ? disc : 0M,
                            TaxPer = decimal.TryParse(Convert.ToString(line.fld3), NumberStyles.Any, CultureInfo.InvariantCulture, out tax) ? tax : 0M,
                            SubletId = string.Equals(Convert.ToString(line.fld5), "CUST_SUPPLIED", StringComparison.OrdinalIgnoreCase) ? string.Empty : (Convert.ToString(line.fld5) ?? string.Empty),
                            IsCustomerSupplied = string.Equals(Convert.ToString(line.fld5), "CUST_SUPPLIED", StringComparison.OrdinalIgnoreCase),
                            IsProduction = string.Equals(Convert.ToString(line.type), "I", StringComparison.OrdinalIgnoreCase),
                            IsService = string.Equals(Convert.ToString(line.type), "S", StringComparison.OrdinalIgnoreCase) || string.Equals(Convert.ToString(line.type), "I", StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }

                // Photos and totals are refreshed after the using block has closed the connection.
                LoadSavedPhotos();
                UpdateTotalsDisplay();
            }
            catch (Exception ex)
            {
                // Any failure outside the notes parse, including database errors, is shown to the
                // user. Controls already filled stay filled, so the form may show a partly loaded
                // job.
                MessageBox.Show($"Could not load Job Card details: {ex.Message}", "Job Card Editor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
