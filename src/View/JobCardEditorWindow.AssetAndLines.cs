/*
 * Handles the editor's events for job cards. While a new card is being typed in, the asset key is
 * normalized and matched against recent job card headers in the company database. A match is kept
 * in _returningMatch and shown in a banner, and the banner's button copies that match's customer
 * into the customer box. Catalog items and package items are appended to the shared _lines
 * collection, and lines are removed after a Yes/No prompt. Every change to _lines ends with
 * UpdateTotalsDisplay, so the shown totals follow the list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JobCardPlugin.Data;
using Dapper;

namespace JobCardPlugin.View
{
    public partial class JobCardEditorWindow : DevExpress.Xpf.Core.ThemedWindow
    {
        private void TxtAssetKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A card that already has a job number skips the lookup, so the banner only appears
            // while a new card is being created.
            if (!string.IsNullOrWhiteSpace(_jobNo)) return;

            string norm = JobCardFieldMap.NormalizeAssetKey(TxtAssetKey.Text);
            // A normalized key shorter than three characters, or a missing database file, hides
            // the banner and clears the match, so the auto-fill button then does nothing.
            if (norm.Length < 3 || string.IsNullOrWhiteSpace(_companyDbPath) || !File.Exists(_companyDbPath))
            {
                BorderReturningAsset.Visibility = Visibility.Collapsed;
                _returningMatch = null;
                return;
            }

            try
            {
                DateTime refDate = default(DateTime);
                var db = new EditorDbHelper(_companyDbPath);
                using (var conn = db.GetNewConnection())
                {
                    if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                    // Only the 200 newest job card headers are scanned, so an older visit of the
                    // same asset is not found.
                    var rows = conn.Query("SELECT ref_no, ref_dt, fld3, particular FROM WorkOrder_header WHERE fld1 = 'JOBCARD' ORDER BY ref_dt DESC LIMIT 200;");
                    // Both sides are normalized before comparing, and the descending date order
                    // makes FirstOrDefault pick the most recent visit.
                    var match = rows.FirstOrDefault(r => JobCardFieldMap.NormalizeAssetKey(Convert.ToString(r.fld3)) == norm);
                    if (match != null)
                    {
                        _returningMatch = new JobCardDashRow
                        {
                            JobNo = Convert.ToString(match.ref_no) ?? string.Empty,
                            OrderDate = DateTime.TryParse(Convert.ToString(match.ref_dt), out refDate) ? refDate.ToString("yyyy-MM-dd") : string.Empty,
                            CustomerName = Convert.ToString(match.particular) ?? string.Empty,
                            AssetKey = match.fld3 != null ? Convert.ToString(match.fld3) : string.Empty
                        };
                        TxtReturningAsset.Text = "Returning " + _config.AssetLabel + " found: last serviced on " + _returningMatch.OrderDate + " (" + _returningMatch.CustomerName + ").";
                        BorderReturningAsset.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        BorderReturningAsset.Visibility = Visibility.Collapsed;
                        _returningMatch = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are traced and, as with no match, hide the banner and clear the match, so
                // an earlier asset's customer cannot be auto-filled.
                Trace.TraceWarning("JobCardEditorWindow.TxtAssetKey_TextChanged warning: " + ex.Message);
                BorderReturningAsset.Visibility = Visibility.Collapsed;
                _returningMatch = null;
            }
        }

        private void BtnAutoFillReturning_Click(object sender, RoutedEventArgs e)
        {
            if (_returningMatch == null) return;
            // Only the customer name text is copied, and _returningMatch stays set after the
            // banner is hidden.
            CmbCustomer.Text = _returningMatch.CustomerName;
            BorderReturningAsset.Visibility = Visibility.Collapsed;
        }

        private void BtnAddCatalogItem_Click(object sender, RoutedEventArgs e)
        {
            var selected = CmbCatalogItem.SelectedItem as JobCardCatalogOption;
            if (selected == null) return;

            // Each click appends a new line with quantity 1, even if the same item is already
            // listed.
            _lines.Add(new JobCardEditorLineRow
            {
                ItemId = selected.Id,
                ItemName = selected.Name,
                Qty = 1m,
                Rate = selected.Rate,
                IsService = selected.IsService
            });
            UpdateTotalsDisplay();
        }

        private void BtnApplyPackage_Click(object sender, RoutedEventArgs e)
        {
            var pkg = CmbServicePackage.SelectedItem as JobCardServicePackage;
            if (pkg == null) return;

            // A package with a null Items list adds nothing, and every package line is marked as
            // not a service.
            foreach (var item in pkg.Items ?? new System.Collections.Generic.List<JobCardServicePackageItem>())
            {
                _lines.Add(new JobCardEditorLineRow
                {
                    ItemId = item.ItemId,
                    ItemName = item.ItemName,
                    Qty = item.Qty,
                    Rate = item.Rate,
                    IsService = false
                });
            }
            UpdateTotalsDisplay();
        }

        private void BtnDeleteLine_Click(object sender, RoutedEventArgs e)
        {
            // The line to delete comes from the Tag of the clicked element.
            var row = (sender as FrameworkElement)?.Tag as JobCardEditorLineRow;
            if (row == null) return;

            // No is the default result, so only an explicit Yes removes the line.
            var result = MessageBox.Show($"Delete '{row.ItemName}' from Parts & Labor?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result == MessageBoxResult.Yes)
            {
                _lines.Remove(row);
                UpdateTotalsDisplay();
            }
        }

        private void EditorLinesView_CellValueChanged(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            var row = e.Row as JobCardEditorLineRow;
            // Rows of another type skip the row notification, but the window totals are still
            // refreshed.
            if (row != null) row.NotifyTotals();
            UpdateTotalsDisplay();
        }
    }
}
