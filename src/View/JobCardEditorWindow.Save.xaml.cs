/*
 * Saves the job card that the editor shows. BtnSaveJob_Click stops a running work timer, then
 * checks the asset key, the required custom fields, the stage move and the target stage's
 * guards, each failure ending in a message box. The header, its notes payload and the lines are
 * written on one connection in one transaction: a new job takes the next number from
 * GenerateNextJobNo, and an existing one is refused when someone saved it after it was opened.
 * After the commit the stage change goes to the audit trail, pending photos are written, the job
 * prints when the config says so and the dialog closes as saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Dapper;
using DevExpress.Xpf.Core;
using JobCardPlugin.Data;
using Newtonsoft.Json;

namespace JobCardPlugin.View
{
    public partial class JobCardEditorWindow : ThemedWindow
    {
        private void BtnSaveJob_Click(object sender, RoutedEventArgs e)
        {
            // A running session is logged first, so its minutes are in the payload saved below.
            StopActiveTimerIfRunning();

            // The key is trimmed before the check and saved in trimmed form, so a value made only
            // of spaces counts as empty.
            string assetKey = TxtAssetKey.Text.Trim();
            if (string.IsNullOrWhiteSpace(assetKey))
            {
                MessageBox.Show($"Enter the {_config.AssetLabel} before saving.", "Job Card", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // When the config has no custom field list, this set is empty and no field is
            // required. Keys are compared ignoring case, so a config key "Plate" matches an editor
            // field "plate".
            var requiredKeys = new HashSet<string>((_config.CustomFields ?? new List<JobCardCustomField>()).Where(f => f.Required).Select(f => f.Key), StringComparer.OrdinalIgnoreCase);
            // A value made only of whitespace counts as missing. Only the first missing field is
            // reported, so several blank fields come up one per Save attempt.
            var missingField = _customFields.FirstOrDefault(f => requiredKeys.Contains(f.Key) && string.IsNullOrWhiteSpace(f.Value));
            if (missingField != null)
            {
                MessageBox.Show($"'{missingField.Label}' is required.", "Job Card", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With nothing selected, Convert.ToString gives an empty string rather than null.
            string status = Convert.ToString(CmbStatus.SelectedValue);
            var targetStage = JobCardFieldMap.ResolveStage(status, _config.WorkflowStages);
            var loadedStage = JobCardFieldMap.ResolveStage(_loadedStatus, _config.WorkflowStages);
            if (!JobCardFieldMap.CanTransition(_loadedStatus, status, _config.WorkflowStages))
            {
                // Either stage can fail to resolve. The message then shows the raw status text in
                // place of the stage label.
                MessageBox.Show($"The job card cannot move from '{loadedStage?.Label ?? _loadedStatus}' to '{targetStage?.Label ?? status}'.", "Workflow", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A null result means the move passes these rules. Any text is the message shown to
            // the user.
            string ruleError = ValidateWorkflowTransition(status, _salesBillNo, _sublets, _config.WorkflowStages);
            if (ruleError != null)
            {
                MessageBox.Show(ruleError, "Workflow", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With no technician selected, the id is 0. The header then stores an empty technician
            // name.
            long technicianId = CmbTechnician.SelectedValue != null ? Convert.ToInt64(CmbTechnician.SelectedValue) : 0L;
            // Both sides are trimmed and compared ignoring case, so "Intake" and " intake" count
            // as the same stage. In that case the guards and the audit entry are skipped.
            bool stageChanged = !string.Equals(_loadedStatus.Trim(), status.Trim(), StringComparison.OrdinalIgnoreCase);
            if (stageChanged)
            {
                // The guards belong to entering a stage, so re-saving in the same stage skips them.
                string guard = JobCardFieldMap.EvaluateStageGuards(targetStage, technicianId, _photos.Count,
                    !string.IsNullOrWhiteSpace(_approvedAt), _checklist.All(c => c.IsChecked));
                if (guard != null)
                {
                    MessageBox.Show(guard, "Workflow", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // The database file must exist on disk before a connection is opened.
            if (string.IsNullOrWhiteSpace(_companyDbPath) || !File.Exists(_companyDbPath))
            {
                MessageBox.Show("Company database not connected.", "Job Card", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // A blank job number marks a new job. This decides insert or update, number
                // generation and whether the concurrency check runs.
                bool isNew = string.IsNullOrWhiteSpace(_jobNo);
                // The stored date is parsed with the invariant culture and its time part is
                // dropped. Empty or unparseable text falls back to today.
                DateTime orderDate = DateTime.TryParse(_orderDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedOrder) ? parsedOrder.Date : DateTime.Today;
                string orderDateText = orderDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string jobNo = _jobNo;
                // One timestamp is shared by the history entry, modifiedOn, the received and
                // finish dates and the next expected value. That is what lets the next Save's
                // concurrency check match exactly.
                string savedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                List<JobCardHistoryEntry> history;
                (long UserId, string UserName) user;

                using (var conn = new EditorDbHelper(_companyDbPath).GetNewConnection())
                {
                    if (conn.State != ConnectionState.Open) conn.Open();
                    using (var tx = conn.BeginTransaction())
                    {
                        if (isNew)
                        {
                            // The number is generated on the same connection and transaction, so
                            // the number read and the header insert commit together.
                            jobNo = GenerateNextJobNo(conn, tx, _branchId, orderDate);
                        }
                        else
                        {
                            // Compared in the same normalised form that LoadExistingJob stored.
                            string storedModifiedOn = conn.ExecuteScalar<string>(
                                "SELECT modifiedOn FROM WorkOrder_header WHERE fld1 = @Marker AND Branch_Id = @BranchId AND ref_no = @JobNo AND DATE(ref_dt) = DATE(@OrderDate) LIMIT 1;",
                                new { Marker = JobCardFieldMap.JobCardMarker, BranchId = _branchId, JobNo = jobNo, OrderDate = orderDateText }, tx);
                            // A null or unparseable stored value becomes an empty string, which
                            // matches only an empty expected value.
                            string current = DateTime.TryParse(storedModifiedOn, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime storedAt)
                                ? storedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                : string.Empty;
                            // The ordinal comparison needs both strings in the same format. A
                            // stored time one second later than the one loaded fails the check.
                            if (!string.Equals(current, _expectedUpdatedAt, StringComparison.Ordinal))
                            {
                                MessageBox.Show("This job card was saved by someone else after you opened it. Close it and open it again to see the latest version.",
                                    "Job Card", MessageBoxButton.OK, MessageBoxImage.Warning);
                                // Nothing has been written yet. The transaction is disposed
                                // without a commit and the editor stays open.
                                return;
                            }
                        }

                        user = ResolveCurrentUser(conn, tx);
                        // The new entry goes into a copy. _history itself is replaced only after
                        // the commit, so a failed save leaves it unchanged.
                        history = new List<JobCardHistoryEntry>(_history)
                        {
                            new JobCardHistoryEntry { ChangedAt = savedAt, ChangedBy = user.UserName, Stage = status }
                        };

                        // Customer text typed without choosing a list entry is saved as the name,
                        // with both customer ids set to 0.
                        var customer = CmbCustomer.SelectedItem as JobCardCustomerOption;
                        string role = JobCardFieldMap.ResolveSystemRole(status, _config.WorkflowStages);
                        // The advance is parsed with the current culture, and unparseable text
                        // saves as 0. Without a promised date, DueDate is null. The finish date is
                        // set only when the target stage's role is the delivered role.
                        var header = new
                        {
                            BranchId = _branchId,
                            LedgerType = WorkOrderLedgerType,
                            Marker = JobCardFieldMap.JobCardMarker,
                            JobNo = jobNo,
                            OrderDate = orderDateText,
                            Stage = status,
                            AssetKey = assetKey,
                            TechnicianName = technicianId > 0 ? (CmbTechnician.SelectedItem as JobCardLookupOption)?.Name ?? string.Empty : string.Empty,
                            Bay = CmbBay.Text.Trim(),
                            CustomerName = customer?.Name ?? CmbCustomer.Text.Trim(),
                            CustomerId = customer?.CustomerId ?? 0L,
                            CashCustId = customer?.CashCustId ?? 0L,
                            TechnicianId = technicianId,
                            LocationId = CmbLocation.SelectedValue != null ? Convert.ToInt64(CmbLocation.SelectedValue) : 0L,
                            DueDate = DpPromisedAt.EditValue is DateTime promised ? promised.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
                            Advance = decimal.TryParse(TxtAdvanceAmount.Text, out decimal advance) ? advance : 0m,
                            Notes = JsonConvert.SerializeObject(BuildPayload(history)),
                            FinishedAt = string.Equals(role, JobCardFieldMap.RoleDelivered, StringComparison.OrdinalIgnoreCase) ? savedAt : null,
                            StatusCode = JobCardFieldMap.ToWorkOrderStatusCode(status, _config.WorkflowStages),
                            ModifiedOn = savedAt
                        };

                        // The row to update is found by marker, branch, job number and order date
                        // compared as dates only. The update never changes those key columns.
                        // COALESCE keeps an earlier finish date when the stage is no longer the
                        // delivered role.
                        conn.Execute(isNew
                            ? @"INSERT INTO WorkOrder_header (Branch_Id, ledger_type, ref_no, ref_dt, fld1, fld2, fld3, fld4, fld5, particular, customer_id, Cash_Cust_Id, assembled_by, Loc_Id, due_dt, Add_other, notes, wo_received_dt, wo_finish_dt, status, modifiedOn)
                                VALUES (@BranchId, @LedgerType, @JobNo, @OrderDate, @Marker, @Stage, @AssetKey, @TechnicianName, @Bay, @CustomerName, @CustomerId, @CashCustId, @TechnicianId, @LocationId, @DueDate, @Advance, @Notes, @ModifiedOn, @FinishedAt, @StatusCode, @ModifiedOn);"
                            : @"UPDATE WorkOrder_header SET fld2 = @Stage, fld3 = @AssetKey, fld4 = @TechnicianName, fld5 = @Bay, particular = @CustomerName, customer_id = @CustomerId, Cash_Cust_Id = @CashCustId,
                                assembled_by = @TechnicianId, Loc_Id = @LocationId, due_dt = @DueDate, Add_other = @Advance, notes = @Notes, wo_finish_dt = COALESCE(@FinishedAt, wo_finish_dt), status = @StatusCode, modifiedOn = @ModifiedOn
                                WHERE fld1 = @Marker AND Branch_Id = @BranchId AND ref_no = @JobNo AND DATE(ref_dt) = DATE(@OrderDate);",
                            header, tx);

                        // The lines are replaced as a whole, in the form LoadExistingJob reads back.
                        conn.Execute("DELETE FROM Stock_register WHERE Branch_Id = @BranchId AND ref_no = @JobNo AND DATE(ref_dt) = DATE(@OrderDate) AND ledger_type = @LedgerType;",
                            new { BranchId = _branchId, JobNo = jobNo, OrderDate = orderDateText, LedgerType = WorkOrderLedgerType }, tx);
                        // Dapper runs this insert once per list element, so an empty line list
                        // leaves the job with no lines. A customer-supplied line stores its marker
                        // in place of a sublet id. The type code puts production ("I") ahead of
                        // service ("S"), and anything else is "P".
                        conn.Execute(@"INSERT INTO Stock_register (Branch_Id, ledger_type, ref_no, ref_dt, Item_Id, fld1, qty, rate, fld2, fld3, fld4, fld5, type)
                                       VALUES (@BranchId, @LedgerType, @JobNo, @OrderDate, @ItemId, @ItemName, @Qty, @Rate, @Discount, @TaxPer, @Amount, @Supply, @Type);",
                            _lines.Select(l => new
                            {
                                BranchId = _branchId,
                                LedgerType = WorkOrderLedgerType,
                                JobNo = jobNo,
                                OrderDate = orderDateText,
                                l.ItemId,
                                l.ItemName,
                                l.Qty,
                                l.Rate,
                                Discount = l.Discount.ToString(CultureInfo.InvariantCulture),
                                TaxPer = l.TaxPer.ToString(CultureInfo.InvariantCulture),
                                Amount = l.Amount.ToString(CultureInfo.InvariantCulture),
                                Supply = l.IsCustomerSupplied ? "CUST_SUPPLIED" : l.SubletId ?? string.Empty,
                                Type = l.IsProduction ? "I" : l.IsService ? "S" : "P"
                            }).ToList(), tx);

                        // Without this commit, disposing the transaction discards the header, the
                        // deleted lines and the inserted lines together.
                        tx.Commit();
                    }

                    // The job now exists, so a failure below must not let the next Save insert it
                    // again.
                    string previousStatus = _loadedStatus;
                    _jobNo = jobNo;
                    _orderDate = orderDateText;
                    _history = history;
                    // The next Save from this window compares the stored modifiedOn with this
                    // value. It matches unless someone else saves in between.
                    _expectedUpdatedAt = savedAt;
                    // Later saves measure a stage change from the status just saved, not from the
                    // one first loaded.
                    _loadedStatus = status;

                    // The audit insert runs without the transaction, so it follows the commit.
                    if (isNew || stageChanged)
                    {
                        // A new job is logged even when its stage did not change. If this call
                        // throws, the catch shows the error although the job is already committed.
                        JobCardStatusAuditService.RecordTransition(conn, _branchId, jobNo, orderDate, previousStatus, status,
                            loadedStage?.Label, targetStage?.Label, null, user.UserId, user.UserName);
                    }
                }

                // Photos are written only now, after the job number and order date fields are
                // updated. A draft photo therefore lands in the folder for the new number.
                foreach (var photo in _photos.Where(p => p.PendingSave).ToList())
                    SavePhotoToDisk(photo);

                // Printing uses the updated fields, so a new job prints under its generated
                // number.
                SavedSuccessfully = true;
                if (_config.AutoPrintOnSave)
                    JobCardService.Instance?.RequestPrintWorkOrder(_jobNo, _orderDate);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Every failure in the try block, including the photo writes and the print
                // request, ends here. The dialog stays open so the user can try again.
                MessageBox.Show("Could not save the Job Card: " + ex.Message, "Job Card", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Collects everything LoadExistingJob reads from the notes: the controls' values and the
        /// approval, estimate, signature, time-log and follow-up fields, with the given history.
        /// </summary>
        private JobCardEditorPayload BuildPayload(List<JobCardHistoryEntry> history)
        {
            // A blank or unparseable next odometer is stored as null, while the warranty days
            // become 0. Labour hours and the insurance amounts are parsed with the invariant
            // culture, while warranty days use the current culture. With no next service date, an
            // empty string is stored.
            var payload = new JobCardEditorPayload
            {
                ReportedFault = TxtReportedFault.Text.Trim(),
                NextServiceDate = DpNextServiceDate.EditValue is DateTime next ? next.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty,
                NextOdometer = int.TryParse(TxtNextOdometer.Text.Trim(), out int odometer) ? odometer : (int?)null,
                WarrantyDays = int.TryParse(TxtWarrantyDays.Text.Trim(), out int warrantyDays) ? warrantyDays : 0,
                LaborHours = decimal.TryParse(TxtLaborHours.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal laborHours) ? laborHours : 0m,
                IsWarrantyRework = ChkWarrantyRework.IsChecked == true,
                WarrantySourceJobNo = TxtWarrantySourceJobNo.Text.Trim(),
                Sublets = _sublets.ToList(),
                History = history,
                ApprovedAt = _approvedAt,
                ApprovedBy = _approvedBy,
                ApprovalMethod = _approvalMethod,
                OriginalApprovedTotal = _originalApprovedTotal,
                SourceEstimateNo = _sourceEstimateNo,
                IntakeSignatureFile = _intakeSigFile,
                IntakeSignerName = _intakeSigner,
                IntakeSignedAt = _intakeSignedAt,
                DeliverySignatureFile = _deliverySigFile,
                DeliverySignerName = _deliverySigner,
                DeliverySignedAt = _deliverySignedAt,
                TimeLogs = _timeLogs,
                FollowUpStatus = _followUpStatus,
                FollowUpSnoozeUntil = _followUpSnoozeUntil,
                Insurance = new JobCardInsuranceDetails
                {
                    CompanyName = TxtInsCompany.Text.Trim(),
                    PolicyNo = TxtInsPolicy.Text.Trim(),
                    ClaimNo = TxtInsClaim.Text.Trim(),
                    SurveyorName = TxtInsSurveyor.Text.Trim(),
                    SurveyorPhone = TxtInsSurveyorPhone.Text.Trim(),
                    ApprovedAmount = decimal.TryParse(TxtInsApproved.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal approved) ? approved : 0m,
                    CustomerExcess = decimal.TryParse(TxtInsExcess.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal excess) ? excess : 0m
                }
            };
            // A null field value is stored as an empty string. If two fields share a key, the
            // later one overwrites the earlier.
            foreach (var field in _customFields)
                payload.CustomFields[field.Key] = field.Value ?? string.Empty;
            // Checklist items are keyed by their key. A repeated key keeps the last item's state.
            foreach (var item in _checklist)
                payload.Checklist[item.Key] = item.IsChecked;
            return payload;
        }
    }
}
