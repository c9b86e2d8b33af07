/*
 * Records customer approval, captures signatures in a code-built dialog, times technician work
 * sessions and checks workflow status changes for the job card window. A sealed signature is a
 * PNG in the job's attachment folder under Signatures; the dialog shows it instead of the ink
 * canvas when its type is chosen again. Approval stores the current
 * line total and signer in fields that are only kept once the card is saved. The timer and
 * StopActiveTimerIfRunning share _activeTimerStart: start sets it, a one-second DispatcherTimer
 * shows the elapsed time while it is set, and stop turns the span into a time-log entry and
 * recomputes labor hours from every logged session. ValidateWorkflowTransition returns an error
 * message, or null when the change is allowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JobCardPlugin.Data;
using DevExpress.Xpf.Core;

using WpfMessageBox = System.Windows.MessageBox;

namespace JobCardPlugin.View
{
    public partial class JobCardEditorWindow : ThemedWindow
    {
        private void BtnApproveJob_Click(object sender, RoutedEventArgs e)
        {
            // The total is computed once, so the amount in the prompt is the same amount stored as
            // the approved total.
            var total = _lines.Sum(l => l.Amount);
            if (MessageBox.Show($"Record customer approval for {total:N2}?", "Customer Approval", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The invariant culture keeps the stored timestamp format the same on every
                // machine locale.
                _approvedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // A blank customer box falls back to the literal "Customer", so the approver name
                // is never empty.
                _approvedBy = string.IsNullOrWhiteSpace(CmbCustomer.Text) ? "Customer" : CmbCustomer.Text.Trim();
                _approvalMethod = "In-Person";
                // Later edits to the lines do not change this value, which stays at the amount the
                // customer agreed to.
                _originalApprovedTotal = total;
                UpdateTotalsDisplay();
                MessageBox.Show($"Customer approval recorded for {total:N2}. Save the Job Card to persist.", "Approved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnSignatures_Click(object sender, RoutedEventArgs e)
        {
            // Owner plus CenterOwner centres the dialog on this window, and ShowDialog at the end
            // blocks until it closes.
            var dlg = new ThemedWindow
            {
                Title = "Customer Signatures (Intake & Delivery)",
                Width = 540,
                Height = 440,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };

            var panel = new StackPanel { Margin = new Thickness(12) };
            // This lets DevExpress theming style the standard WPF controls placed inside the
            // panel.
            LightweightThemeManager.SetAllowStandardControlsTheming(panel, true);

            var cmbType = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
            // Tag holds the signature key and Content holds the visible label; intake is selected
            // by default.
            cmbType.Items.Add(new ComboBoxItem { Content = "Intake Signature", Tag = "intake", IsSelected = true });
            cmbType.Items.Add(new ComboBoxItem { Content = "Delivery Signature", Tag = "delivery" });

            var txtSigner = new TextBox { Text = string.IsNullOrWhiteSpace(CmbCustomer.Text) ? "Customer" : CmbCustomer.Text.Trim(), Margin = new Thickness(0, 0, 0, 8) };
            var txtSealedInfo = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed };

            var ink = new InkCanvas { Height = 200, Background = Brushes.White };
            ink.DefaultDrawingAttributes.Color = Colors.Black;
            ink.DefaultDrawingAttributes.Width = 2.2;
            ink.DefaultDrawingAttributes.Height = 2.2;

            // The ink canvas and the image share one Grid cell. The image starts collapsed, so
            // drawing is what shows first.
            var imgSealed = new System.Windows.Controls.Image { Height = 200, Stretch = System.Windows.Media.Stretch.Uniform, Visibility = Visibility.Collapsed };
            var imageGrid = new Grid();
            imageGrid.Children.Add(ink);
            imageGrid.Children.Add(imgSealed);

            var signatureBorder = new Border
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = imageGrid,
                Background = Brushes.White,
                Margin = new Thickness(0, 0, 0, 10)
            };

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnClear = new Button { Content = "Clear", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
            var btnSaveSig = new Button { Content = "Save & Seal Signature", Padding = new Thickness(12, 6, 12, 6) };
            var btnCloseDlg = new Button { Content = "Close", Padding = new Thickness(12, 6, 12, 6), Visibility = Visibility.Collapsed };

            // The Close button starts collapsed, so only Clear and Save show until something makes
            // it visible.
            btnCloseDlg.Click += (s, ev) => dlg.Close();

            cmbType.SelectionChanged += CmbType_SelectionChanged;
            btnClear.Click += (s, ev) => ink.Strokes.Clear();
            btnSaveSig.Click += BtnSaveSig_Click;

            btnRow.Children.Add(btnClear);
            btnRow.Children.Add(btnSaveSig);
            btnRow.Children.Add(btnCloseDlg);

            panel.Children.Add(new TextBlock { Text = "Signature Type:" });
            panel.Children.Add(cmbType);
            panel.Children.Add(new TextBlock { Text = "Signer Name:" });
            panel.Children.Add(txtSigner);
            panel.Children.Add(txtSealedInfo);
            panel.Children.Add(signatureBorder);
            panel.Children.Add(btnRow);

            dlg.Content = panel;
            // This runs before ShowDialog because ShowDialog does not return until the dialog is
            // closed.
            RefreshSignatureViewer();
            dlg.ShowDialog();

            // The combo's Tag names the signature: "intake" or "delivery".
            bool IsDeliverySelected() => string.Equals((cmbType.SelectedItem as ComboBoxItem)?.Tag?.ToString(), "delivery", StringComparison.OrdinalIgnoreCase);

            // A sealed signature of the chosen type is shown as its saved image with signer and
            // time, and only Close is offered; otherwise the empty ink canvas waits for a signature.
            void RefreshSignatureViewer()
            {
                bool delivery = IsDeliverySelected();
                string file = delivery ? _deliverySigFile : _intakeSigFile;
                string path = string.IsNullOrWhiteSpace(file) ? null : Path.Combine(ResolveAttachmentDir(), "Signatures", file);
                bool isSealed = path != null && File.Exists(path);

                imgSealed.Source = isSealed ? LoadBitmap(File.ReadAllBytes(path)) : null;
                if (isSealed)
                {
                    txtSigner.Text = delivery ? _deliverySigner : _intakeSigner;
                    txtSealedInfo.Text = $"Sealed by {txtSigner.Text} on {(delivery ? _deliverySignedAt : _intakeSignedAt)}";
                }
                imgSealed.Visibility = isSealed ? Visibility.Visible : Visibility.Collapsed;
                txtSealedInfo.Visibility = imgSealed.Visibility;
                btnCloseDlg.Visibility = imgSealed.Visibility;
                ink.Visibility = isSealed ? Visibility.Collapsed : Visibility.Visible;
                btnClear.Visibility = ink.Visibility;
                btnSaveSig.Visibility = ink.Visibility;
                txtSigner.IsEnabled = !isSealed;
            }

            void CmbType_SelectionChanged(object s, SelectionChangedEventArgs ev)
            {
                ink.Strokes.Clear();
                RefreshSignatureViewer();
            }

            // Renders the ink to a PNG in the job's attachment folder, under Signatures so the
            // photo list does not pick it up, and records file, signer and time for the payload.
            void BtnSaveSig_Click(object s, RoutedEventArgs ev)
            {
                if (string.IsNullOrWhiteSpace(_jobNo))
                {
                    WpfMessageBox.Show("Save the Job Card first, then capture signatures.", "Signatures", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (ink.Strokes.Count == 0)
                {
                    WpfMessageBox.Show("Please sign in the box before sealing.", "Signatures", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                try
                {
                    bool delivery = IsDeliverySelected();
                    string dir = Path.Combine(ResolveAttachmentDir(), "Signatures");
                    Directory.CreateDirectory(dir);
                    string fileName = $"{JobCardFieldMap.SanitizePathSegment(_jobNo)}_{(delivery ? "delivery" : "intake")}_{DateTime.Now:yyyyMMddHHmmss}.png";

                    var bitmap = new RenderTargetBitmap(Math.Max(1, (int)ink.ActualWidth), Math.Max(1, (int)ink.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(ink);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using (var stream = File.Create(Path.Combine(dir, fileName)))
                        encoder.Save(stream);

                    string signer = string.IsNullOrWhiteSpace(txtSigner.Text) ? "Customer" : txtSigner.Text.Trim();
                    string signedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    if (delivery)
                    {
                        _deliverySigFile = fileName;
                        _deliverySigner = signer;
                        _deliverySignedAt = signedAt;
                    }
                    else
                    {
                        _intakeSigFile = fileName;
                        _intakeSigner = signer;
                        _intakeSignedAt = signedAt;
                    }
                    RefreshSignatureViewer();
                }
                catch (Exception ex)
                {
                    WpfMessageBox.Show("Could not save signature: " + ex.Message, "Signatures", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnTimerStart_Click(object sender, RoutedEventArgs e)
        {
            // A second Start click would otherwise reset the start time and lose the session's
            // elapsed time.
            if (_activeTimerStart.HasValue) return;
            _activeTimerStart = DateTime.Now;
            BtnTimerStart.IsEnabled = false;
            BtnTimerPause.IsEnabled = true;

            // The timer and its Tick handler are created only once and reused, so repeated starts
            // never attach extra handlers.
            if (_workTimer == null)
            {
                _workTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _workTimer.Tick += (_, __) =>
                {
                    if (_activeTimerStart.HasValue)
                    {
                        var span = DateTime.Now - _activeTimerStart.Value;
                        // The hh format shows only the hours part of the TimeSpan, so a 25-hour
                        // session displays as 01:00:00.
                        TxtTimerElapsed.Text = span.ToString(@"hh\:mm\:ss");
                    }
                };
            }
            _workTimer.Start();
        }

        private void BtnTimerStop_Click(object sender, RoutedEventArgs e)
        {
            StopActiveTimerIfRunning();
        }

        private void StopActiveTimerIfRunning()
        {
            // Nothing happens when no session is running, so callers can call this without
            // checking first.
            if (!_activeTimerStart.HasValue) return;
            _workTimer?.Stop();
            var end = DateTime.Now;
            // Minutes are rounded to two places with a floor of 0.1. A 3-second session (0.05 min)
            // is logged as 0.1, and 90 seconds is logged as 1.5.
            var mins = Math.Max(0.1m, Math.Round((decimal)(end - _activeTimerStart.Value).TotalMinutes, 2));
            // When no technician is selected, the session is logged with id 0 and the name
            // "Unassigned".
            var techId = CmbTechnician?.SelectedValue != null ? Convert.ToInt64(CmbTechnician.SelectedValue) : 0L;
            var techName = (CmbTechnician?.SelectedItem as JobCardLookupOption)?.Name ?? "Unassigned";
            _timeLogs.Add(new JobCardTimeLogEntry
            {
                TechId = techId,
                TechName = techName,
                StartedAt = _activeTimerStart.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                EndedAt = end.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                DurationMinutes = mins
            });
            // Clearing the start marks the session as over, which also stops any pending Tick from
            // updating the display.
            _activeTimerStart = null;
            if (BtnTimerStart != null) BtnTimerStart.IsEnabled = true;
            if (BtnTimerPause != null) BtnTimerPause.IsEnabled = false;
            if (TxtTimerElapsed != null) TxtTimerElapsed.Text = "00:00:00";
            if (TxtTimerSessions != null) TxtTimerSessions.Text = $"Logged Sessions: {_timeLogs.Count}";
            // Hours are recomputed from all sessions. For example, 45 + 30.5 = 75.5 minutes, /60 =
            // 1.2583, which rounds to 1.26; 90 minutes gives 1.5, shown as "1.5" by the 0.##
            // format.
            var totalHrs = Math.Round(_timeLogs.Sum(t => t.DurationMinutes) / 60m, 2);
            if (TxtLaborHours != null) TxtLaborHours.Text = totalHrs.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Guards Ready and Delivered transitions.
        /// Uses <see cref="JobCardFieldMap.ResolveSystemRole"/> so labels map back to Ready/Delivered roles.
        /// </summary>
        public static string ValidateWorkflowTransition(string status, string salesBillNo, IEnumerable<JobCardEditorSubletRow> sublets)
            => ValidateWorkflowTransition(status, salesBillNo, sublets, null);

        /// <summary>
        /// Overload that consults the given workflow stages to resolve labels to system roles.
        /// </summary>
        public static string ValidateWorkflowTransition(string status, string salesBillNo, IEnumerable<JobCardEditorSubletRow> sublets, IEnumerable<JobCardWorkflowStage> stages)
        {
            // The status label is mapped to a system role, so a renamed stage is still checked as
            // Ready or Delivered.
            var role = JobCardFieldMap.ResolveSystemRole(status, stages);
            // A bill number that is blank or only whitespace counts as missing. This check runs
            // first, so a Delivered status without a bill reports the bill message.
            if (string.Equals(role, "Delivered", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(salesBillNo))
            {
                return "Cannot mark job Delivered until the Sales Bill is generated. Set status to Ready and click Generate Bill.";
            }
            // Applies to both Ready and Delivered. A null sublet list skips the check, and any
            // single row with a blank ReceivedDate blocks the change.
            if ((string.Equals(role, "Ready", StringComparison.OrdinalIgnoreCase) || string.Equals(role, "Delivered", StringComparison.OrdinalIgnoreCase)) && sublets != null && sublets.Any(s => string.IsNullOrWhiteSpace(s.ReceivedDate)))
            {
                return "Cannot mark job Ready while outsourced/sublet work is still pending receipt (missing Received Date).";
            }
            // Null means the transition is allowed; any non-null string is the message to show the
            // user.
            return null;
        }
    }
}
