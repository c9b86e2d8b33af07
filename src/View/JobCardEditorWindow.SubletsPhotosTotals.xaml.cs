/*
 * Implements the job card editor's sublet, photo and totals handlers, plus a branch query listing
 * estimates that can be imported. Sublet rows live in _sublets and are mirrored into billable
 * service lines in _lines by SyncSubletsToLines, which pairs each row with its line through a
 * shared SubletId. Photos are shrunk in memory to a JPEG of at most about 80 KB, then written
 * under a directory built from branch, order date and job number; on a draft with no job number
 * they are only held in memory and marked PendingSave. Any change to lines, advance or insurance
 * figures feeds UpdateTotalsDisplay, which always ends by refreshing the insurer/customer split.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Business.Data.Common;
using Dapper;
using DevExpress.Xpf.Core;
using JobCardPlugin.Data;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Editors.Settings;
using WinImage = System.Drawing.Image;
using WinBitmap = System.Drawing.Bitmap;
using WinGraphics = System.Drawing.Graphics;
using WinImageFormat = System.Drawing.Imaging.ImageFormat;
using WinCodec = System.Drawing.Imaging.ImageCodecInfo;
using WinEncoder = System.Drawing.Imaging.Encoder;
using WinEncoderParameters = System.Drawing.Imaging.EncoderParameters;
using WinEncoderParameter = System.Drawing.Imaging.EncoderParameter;
using WinInterpolation = System.Drawing.Drawing2D.InterpolationMode;
using WinSmoothing = System.Drawing.Drawing2D.SmoothingMode;

namespace JobCardPlugin.View
{
    public partial class JobCardEditorWindow : ThemedWindow
    {
        /// <summary>
        /// Returns at most 50 estimates for one branch, newest bill date first and ties broken by
        /// higher bill number. Each row is a dynamic object whose properties carry the SQL aliases
        /// (BillNo, CustomerName, TotalAmount and so on). The customer name falls back from the
        /// customer master name to the head name to a fixed walk-in label, and NULLIF makes an
        /// empty name count as missing. Null cash customer, notes and amount come back as 0, empty
        /// text and 0 rather than null.
        /// </summary>
        public static List<dynamic> QueryImportableEstimates(IDbConnection conn, long branchId)
        {
            if (conn == null) throw new ArgumentNullException(nameof(conn));
            return conn.Query<dynamic>(@"SELECT
    eh.bill_no                                          AS BillNo,
    eh.bill_dt                                          AS BillDate,
    eh.Head_Id                                          AS CustomerId,
    IFNULL(eh.Cash_Cust_Id, 0)                          AS CashCustId,
    COALESCE(NULLIF(c.Name, ''), NULLIF(h.name, ''), 'Walk-in Customer') AS CustomerName,
    IFNULL(eh.particular, '')                           AS Notes,
    IFNULL(eh.net_amount, 0)                            AS TotalAmount
FROM Estimation_header eh
LEFT JOIN Heads h          ON eh.Head_Id       = h.Head_Id
LEFT JOIN Customer_Master c ON eh.Cash_Cust_Id = c.Cust_Id
WHERE eh.Branch_Id = @BranchId
ORDER BY eh.bill_dt DESC, eh.bill_no DESC
LIMIT 50;", new { BranchId = branchId }).ToList();
        }

        /// <summary>
        /// Adds a billable sublet row with a default item taken from the sublet column's combo
        /// options: the first option flagged IsSublet, or else the first option of any kind.
        /// </summary>
        private void BtnAddSublet_Click(object sender, RoutedEventArgs e)
        {
            // If the combo has no options, ItemId stays 0, and SyncSubletsToLines skips rows with
            // ItemId 0, so the new row produces no line until an item is chosen.
            long defId = 0;
            string defName = string.Empty;

            var cboSublet = ColSubletProduct?.EditSettings as ComboBoxEditSettings;
            if (cboSublet?.ItemsSource is System.Collections.Generic.IEnumerable<JobCardCatalogOption> srcOptions)
            {
                var match = srcOptions.FirstOrDefault(o => o.IsSublet) ?? srcOptions.FirstOrDefault();
                if (match != null)
                {
                    defId = match.Id;
                    defName = match.Name;
                }
            }

            _sublets.Add(new JobCardEditorSubletRow { ItemId = defId, ItemName = defName, IsBillable = true });
        }

        /// <summary>
        /// Keeps bill amount and item name consistent with the edited cell, then resyncs the lines
        /// on every edit, whatever column changed.
        /// </summary>
        private void EditorSubletsView_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            if (e.Row is JobCardEditorSubletRow row)
            {
                if (string.Equals(e.Column?.FieldName, "Cost", StringComparison.OrdinalIgnoreCase))
                {
                    // Cost is copied into BillAmount only until the user edits BillAmount
                    // directly. After that the flag makes later cost edits leave the billed price
                    // alone. For example, setting cost to 200 sets bill amount to 200; typing 250
                    // into bill amount then fixes it at 250.
                    if (!row.BillAmountEdited)
                        row.BillAmount = row.Cost;
                }
                else if (string.Equals(e.Column?.FieldName, "BillAmount", StringComparison.OrdinalIgnoreCase))
                {
                    row.BillAmountEdited = true;
                }
                else if (string.Equals(e.Column?.FieldName, "ItemId", StringComparison.OrdinalIgnoreCase))
                {
                    var cboSublet = ColSubletProduct?.EditSettings as ComboBoxEditSettings;
                    if (cboSublet?.ItemsSource is System.Collections.Generic.IEnumerable<JobCardCatalogOption> srcOptions)
                    {
                        // If the chosen id is not among the options, the previous ItemName is
                        // kept.
                        var match = srcOptions.FirstOrDefault(o => o.Id == row.ItemId);
                        if (match != null) row.ItemName = match.Name;
                    }
                }
            }
            SyncSubletsToLines();
        }

        /// <summary>
        /// Rebuilds the sublet-derived lines in _lines from _sublets. A sublet gets exactly one
        /// service line (quantity 1, rate equal to BillAmount) only while it is billable, has a
        /// positive bill amount and has an item. Lines whose sublet no longer qualifies, or no
        /// longer exists, are removed. Lines without a SubletId are never touched. Ends by
        /// refreshing the totals.
        /// </summary>
        public void SyncSubletsToLines()
        {
            var activeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var sub in _sublets)
            {
                // The id is assigned lazily and then kept, so it stays the stable link between a
                // sublet row and its line across repeated syncs.
                if (string.IsNullOrWhiteSpace(sub.SubletId))
                    sub.SubletId = Guid.NewGuid().ToString("N").Substring(0, 8);

                // Rows failing the filter are not added to activeIds, so any line they produced
                // earlier is removed as stale below.
                if (!(sub.IsBillable && sub.BillAmount > 0 && sub.ItemId > 0)) continue;

                activeIds.Add(sub.SubletId);

                var serviceItemName = string.IsNullOrWhiteSpace(sub.ItemName) ? (_config?.SubletServiceItemName ?? "Outsourced / Sublet Service") : sub.ItemName.Trim();
                // Vendor and description are joined with ": " after dropping blank parts. For
                // example, item "Painting", vendor "VendorA" and description "door" give the line
                // name "Painting — VendorA: door", while a blank vendor and description leave just
                // "Painting".
                var notes = string.Join(": ", new[] { sub.VendorName?.Trim(), sub.Description?.Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)));
                var combinedName = string.IsNullOrWhiteSpace(notes) ? serviceItemName : $"{serviceItemName} — {notes}";

                // An existing line is updated in place rather than replaced, so it keeps its
                // position in the grid.
                var existingLine = _lines.FirstOrDefault(l => string.Equals(l.SubletId, sub.SubletId, StringComparison.OrdinalIgnoreCase));

                if (existingLine != null)
                {
                    existingLine.ItemId = sub.ItemId;
                    existingLine.ItemName = combinedName;
                    existingLine.Qty = 1m;
                    existingLine.Rate = sub.BillAmount;
                    existingLine.IsService = true;
                    existingLine.IsProduction = false;
                    existingLine.NotifyTotals();
                }
                else
                {
                    _lines.Add(new JobCardEditorLineRow
                    {
                        ItemId = sub.ItemId,
                        ItemName = combinedName,
                        Qty = 1m,
                        Rate = sub.BillAmount,
                        IsService = true,
                        IsProduction = false,
                        SubletId = sub.SubletId
                    });
                }
            }

            // Remove orphaned sublet lines
            var stale = _lines.Where(l => !string.IsNullOrWhiteSpace(l.SubletId) && !activeIds.Contains(l.SubletId)).ToList();
            // The stale list is materialised with ToList first because removing items while
            // enumerating _lines directly would break the enumeration.
            foreach (var s in stale)
                _lines.Remove(s);

            UpdateTotalsDisplay();
        }

        /// <summary>
        /// The button's Tag carries the sublet row. The prompt names the row by description, or by
        /// vendor when the description is blank, and defaults to No.
        /// </summary>
        private void BtnDeleteSublet_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.Tag as JobCardEditorSubletRow;
            if (row == null) return;
            
            var result = MessageBox.Show(
                $"Delete sublet entry '{(string.IsNullOrWhiteSpace(row.Description) ? row.VendorName : row.Description)}'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            
            if (result == MessageBoxResult.Yes)
            {
                _sublets.Remove(row);
                // Resyncing after removal drops the deleted sublet's line, because its SubletId is
                // no longer active.
                SyncSubletsToLines();
            }
        }

        // ── Photo handlers ────────────────────────────────────────────────────

        private void BtnUploadBeforePhoto_Click(object sender, RoutedEventArgs e) => PickPhoto("before");
        /// <summary>
        /// The stage string "before" or "after" becomes part of the stored file name, which
        /// LoadSavedPhotos later uses to recover the stage.
        /// </summary>
        private void BtnUploadAfterPhoto_Click(object sender, RoutedEventArgs e) => PickPhoto("after");

        /// <summary>
        /// Lets the user pick an image, compresses it, and adds it to the photo list. It is written
        /// to disk at once when a job number exists; otherwise it stays in memory with PendingSave
        /// set.
        /// </summary>
        private void PickPhoto(string stage)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp",
                Title = "Select " + stage + " photo"
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            // File.ReadAllBytes throws if the file cannot be read. Nothing here catches it, so the
            // exception leaves the handler.
            var rawSource = File.ReadAllBytes(dlg.FileName);

            // In-memory compressor: never writes to disk
            var bytes = CompressPhotoToTargetSize(rawSource);

            var sourceName = Path.GetFileNameWithoutExtension(dlg.FileName);
            var jobSeg = JobCardFieldMap.SanitizePathSegment(string.IsNullOrWhiteSpace(_jobNo) ? "DRAFT" : _jobNo);
            // The name is built from the sanitized job number, stage, time of day and original
            // base name. For example, job "JC12", stage "after", time 14:30:05 and source "IMG1"
            // give "JC12_after_143005_IMG1.jpg".
            var uniqueFileName = $"{jobSeg}_{stage}_{DateTime.Now:HHmmss}_{sourceName}.jpg";

            var photoRow = new JobCardPhotoRow
            {
                FileName = uniqueFileName,
                Stage = stage,
                ImageBytes = bytes,
                Thumbnail = LoadBitmap(bytes),
                PendingSave = string.IsNullOrWhiteSpace(_jobNo)
            };

            if (!string.IsNullOrWhiteSpace(_jobNo))
                SavePhotoToDisk(photoRow);

            _photos.Add(photoRow);
        }

        /// <summary>
        /// Automatic in-memory photo compressor for Job Card attachments.
        ///
        /// Goal
        ///   Output ≤ targetMaxBytes (default 80 KB) while preserving as much visual
        ///   sharpness as possible:
        ///     1. Resize to a max edge of maxDim (default 1280 px)
        ///     2. SmoothingMode = HighQuality  + InterpolationMode = HighQualityBicubic
        ///     3. PixelOffsetMode = HighQuality
        ///     4. JPEG encode with a quality ladder 82 → 42 + dimension ladder
        ///        (1280 → 960 → 768) until size fits, falling back to the
        ///        last encode when no rung fits.
        ///
        /// JPEG bytes are produced directly via
        /// System.Drawing.Bitmap.Save(MemoryStream, jpegCodec, encoderParams).
        /// </summary>
        public static byte[] CompressPhotoToTargetSize(byte[] sourceBytes,
            int targetMaxBytes = 80 * 1024, int maxDim = 1280)
        {
            if (sourceBytes == null || sourceBytes.Length == 0)
                return Array.Empty<byte>();

            // The source stream stays open for as long as the image is in use, because a GDI+
            // image loaded from a stream needs that stream while it is used. FromStream throws on
            // data that is not a readable image.
            using (var srcMs = new MemoryStream(sourceBytes))
            using (var src = WinImage.FromStream(srcMs))
            {
                WinCodec jpegCodec = WinCodec.GetImageEncoders()
                    .FirstOrDefault(c => c.FormatID == WinImageFormat.Jpeg.Guid);
                // If no JPEG encoder is installed, the input bytes are returned unchanged,
                // whatever their format and size.
                if (jpegCodec == null)
                    return sourceBytes;

                // With the default 1280 the rungs are 1280, 960 and 768. A smaller maxDim repeats
                // rungs; for example, 800 gives 800, 800 and 768.
                int[]  dimLadder    = { maxDim, Math.Min(maxDim, 960), Math.Min(maxDim, 768) };
                long[] qualityLadder = { 82L, 72L, 62L, 52L, 42L };

                byte[] best = sourceBytes;

                foreach (var dim in dimLadder)
                {
                    int w = src.Width, h = src.Height;
                    if (w > dim || h > dim)
                    {
                        // Scales so the longer edge fits the rung while keeping the aspect ratio,
                        // and never enlarges. For example, a 4000x3000 image at rung 1280 gives
                        // scale min(0.32, 0.4267) = 0.32, so 1280x960. An image already within the
                        // rung keeps its size, so its rungs repeat the same encodes.
                        double scale = Math.Min((double)dim / w, (double)dim / h);
                        w = Math.Max(1, (int)Math.Round(w * scale));
                        h = Math.Max(1, (int)Math.Round(h * scale));
                    }

                    using (var resized = new WinBitmap(w, h))
                    using (var g = WinGraphics.FromImage(resized))
                    {
                        g.InterpolationMode  = WinInterpolation.HighQualityBicubic;
                        g.SmoothingMode      = WinSmoothing.HighQuality;
                        g.PixelOffsetMode    = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.DrawImage(src, 0, 0, w, h);

                        // Tries up to five qualities per size, so up to fifteen encodes in all. It
                        // returns the first one at or under the target; otherwise best ends as the
                        // 768-rung, quality-42 encode.
                        foreach (var q in qualityLadder)
                        {
                            using (var encParams = new WinEncoderParameters(1))
                            using (var ms = new MemoryStream())
                            {
                                encParams.Param[0] = new WinEncoderParameter(WinEncoder.Quality, q);
                                resized.Save(ms, jpegCodec, encParams);
                                best = ms.ToArray();

                                if (best.Length <= targetMaxBytes)
                                    return best;
                            }
                        }
                    }
                }

                // Could not fit even at the smallest dim/quality — keep last encode.
                return best;
            }
        }

        /// <summary>
        /// Opens a modal, themed preview owned by this window, showing the photo scaled uniformly
        /// to fit. Photos without image bytes are ignored.
        /// </summary>
        private void BtnPreviewPhoto_Click(object sender, RoutedEventArgs e)
        {
            var photo = (sender as FrameworkElement)?.Tag as JobCardPhotoRow;
            if (photo == null || photo.ImageBytes == null) return;

            var preview = new ThemedWindow
            {
                Title = photo.StageLabel + " — " + photo.FileName,
                Width = 720, Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Content = new System.Windows.Controls.Image
                {
                    Source = LoadBitmap(photo.ImageBytes),
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(8)
                }
            };
            ThemeManager.SetThemeName(preview, GlobalProperty.Instance?.MyTheme);
            preview.ShowDialog();
        }

        private void BtnDeletePhoto_Click(object sender, RoutedEventArgs e)
        {
            var photo = (sender as FrameworkElement)?.Tag as JobCardPhotoRow;
            if (photo == null) return;

            var result = MessageBox.Show(
                $"Delete photo '{photo.FileName}'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result != MessageBoxResult.Yes) return;

            // The path comes from the current job number and order date, so a pending draft photo
            // has no file there and is only removed from the list.
            var dir = ResolveAttachmentDir();
            var filePath = System.IO.Path.Combine(dir, photo.FileName);
            if (System.IO.File.Exists(filePath))
                System.IO.File.Delete(filePath);
            _photos.Remove(photo);
        }

        /// <summary>
        /// Builds &lt;config dir&gt;/JobCardAttachments/&lt;branch
        /// id&gt;/&lt;yyyyMMdd&gt;_&lt;sanitized job no&gt;. The branch id uses invariant culture
        /// so the folder name does not depend on locale. An order date that does not parse falls
        /// back to today, so the folder then depends on the day the call is made.
        /// </summary>
        private string ResolveAttachmentDir()
        {
            var configDir = JobCardConfigService.ResolveConfigDirectory(_companyDbPath);
            string dirDate;
            if (DateTime.TryParse(_orderDate, out var parsedDate))
                dirDate = parsedDate.ToString("yyyyMMdd");
            else
                dirDate = DateTime.Today.ToString("yyyyMMdd");

            var sanitizedJobNo = JobCardFieldMap.SanitizePathSegment(string.IsNullOrWhiteSpace(_jobNo) ? "DRAFT" : _jobNo);
            return System.IO.Path.Combine(configDir, "JobCardAttachments",
                _branchId.ToString(CultureInfo.InvariantCulture), dirDate + "_" + sanitizedJobNo);
        }

        private void SavePhotoToDisk(JobCardPhotoRow row)
        {
            var dir = ResolveAttachmentDir();
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllBytes(System.IO.Path.Combine(dir, row.FileName), row.ImageBytes);
            // Clearing PendingSave marks the in-memory row as matching a file on disk.
            row.PendingSave = false;
        }

        /// <summary>
        /// Replaces the photo list with every file in the attachment directory. Files are read
        /// fully and are not filtered by extension.
        /// </summary>
        private void LoadSavedPhotos()
        {
            _photos.Clear();
            var dir = ResolveAttachmentDir();
            if (!Directory.Exists(dir)) return;

            foreach (var file in Directory.GetFiles(dir))
            {
                var fileName = System.IO.Path.GetFileName(file);
                var bytes = File.ReadAllBytes(file);
                // Stored names look like "<job>_after_<time>_<name>.jpg", so the "_after_" test
                // recovers the stage. Any name matching neither pattern is treated as "before".
                _photos.Add(new JobCardPhotoRow
                {
                    FileName = fileName,
                    Stage = fileName.StartsWith("after_", StringComparison.OrdinalIgnoreCase) || fileName.IndexOf("_after_", StringComparison.OrdinalIgnoreCase) >= 0 ? "after" : "before",
                    ImageBytes = bytes,
                    Thumbnail = LoadBitmap(bytes)
                });
            }
        }

        /// <summary>
        /// OnLoad decodes the whole image during EndInit, so the stream can be disposed right
        /// after. Freezing makes the bitmap read-only and usable from any thread.
        /// </summary>
        private static BitmapImage LoadBitmap(byte[] bytes)
        {
            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
            }
            bmp.Freeze();
            return bmp;
        }

        private void TxtAdvanceAmount_TextChanged(object sender, TextChangedEventArgs e) => UpdateTotalsDisplay();
        private void TxtInsuranceAmt_TextChanged(object sender, TextChangedEventArgs e) => UpdateInsuranceSplit();

        /// <summary>
        /// Splits the line total between insurer and customer. The insurer pays the approved amount,
        /// capped at the total, less the excess, which is the customer's share of the claim; the
        /// customer pays the rest. Negative or unparseable inputs count as 0. For example, total
        /// 1000, approved 800 and excess 100 give insurer 700 and customer 300.
        /// </summary>
        private void UpdateInsuranceSplit()
        {
            if (TxtInsuranceSplit == null) return;
            decimal total = _lines.Sum(l => l.Amount);
            decimal insApproved = decimal.TryParse(TxtInsApproved?.Text, out decimal a) ? Math.Max(0, a) : 0m;
            decimal insExcess = decimal.TryParse(TxtInsExcess?.Text, out decimal x) ? Math.Max(0, x) : 0m;

            decimal insurerPayable = Math.Max(0, Math.Min(total, insApproved) - insExcess);
            decimal customerPayable = total - insurerPayable;

            TxtInsuranceSplit.Text = $"Insurer Payable: {insurerPayable:N2} | Customer Payable: {customerPayable:N2}";
        }

        /// <summary>
        /// Shows the total, the balance or refund, the overrun and the insurance split. Each
        /// handler returns early while its text blocks are still null. For example, total 500 with
        /// advance 600 gives balance -100 and shows "Refund Due: 100.00". An unparseable advance
        /// counts as 0.
        /// </summary>
        private void UpdateTotalsDisplay()
        {
            if (TxtEstimatedTotal == null || TxtBalanceDue == null) return;
            decimal total = _lines.Sum(l => l.Amount);
            decimal advance = decimal.TryParse(TxtAdvanceAmount.Text, out decimal ad) ? ad : 0m;
            decimal balance = total - advance;

            TxtEstimatedTotal.Text = $"Estimated Total: {total:N2}";
            TxtBalanceDue.Text = balance >= 0 ? $"Balance Due: {balance:N2}" : $"Refund Due: {(-balance):N2}";

            if (TxtEstimateVariance != null)
            {
                // The overrun line appears only when an approved total above 0 exists and the
                // current total exceeds it. For example, approved 1000 and total 1150 show "Over
                // Estimate by +150.00".
                if (_originalApprovedTotal > 0 && total > _originalApprovedTotal)
                {
                    TxtEstimateVariance.Text = $"Over Estimate by +{(total - _originalApprovedTotal):N2}";
                    TxtEstimateVariance.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    TxtEstimateVariance.Visibility = System.Windows.Visibility.Collapsed;
                }
            }

            UpdateInsuranceSplit();
        }
    }
}
