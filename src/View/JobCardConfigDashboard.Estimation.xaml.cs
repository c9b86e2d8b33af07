/*
 * Finds the host's estimation page by reflection in the main window's assembly, creates it and
 * shows it in a modal themed window owned by that main window and sized to the work area. If there
 * is no main window or no matching type, an information message gives the menu path instead. Any
 * exception is shown as a warning. A static helper returns a line amount rounded to two places,
 * preferring the stored value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using InventoryPlus.Clients.Helper;

namespace JobCardPlugin.View
{
    public partial class JobCardConfigDashboard : Page
    {
        private void BtnOpenEstimation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without a main window there is no assembly to search, so control falls through
                // to the help message.
                var mw = Application.Current?.MainWindow;
                if (mw != null)
                {
                    // Search known Estimation page classes in main app
                    var asm = mw.GetType().Assembly;
                    // The second type name is tried only when the first is absent.
                    var t = asm.GetType("InventoryPlus.Views.Estimation")
                         ?? asm.GetType("InventoryPlus.Clients.Views.Estimation.Estimation");
                    if (t != null)
                    {
                        // If the type cannot be constructed, the exception is caught below.
                        var page = Activator.CreateInstance(t);
                        object hostContent = page is Page p ? HostNavCompat.Wrap(p) : page;

                        double screenW = SystemParameters.WorkArea.Width;
                        double screenH = SystemParameters.WorkArea.Height;
                        // With a 1920-wide work area, the width is min(1824, 1380) = 1380. Work
                        // areas 1366 wide or less open maximized.
                        var win = new ThemedWindow
                        {
                            Title = "Estimation",
                            Content = hostContent,
                            Width  = Math.Min(screenW * 0.95, 1380),
                            Height = Math.Min(screenH * 0.92, 840),
                            MinWidth = 1024,
                            MinHeight = 640,
                            WindowState = screenW <= 1366 ? WindowState.Maximized : WindowState.Normal,
                            WindowStartupLocation = WindowStartupLocation.CenterScreen,
                            Owner = mw
                        };
                        win.ShowDialog();
                        // Skips the fallback message once the dialog has closed.
                        return;
                    }
                }
                MessageBox.Show("Open Estimation from the main InventoryPlus Sales menu, then use 'Import Estimate' inside any New Job Card.",
                    "Estimation", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open Estimation screen: {ex.Message}", "Estimation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static decimal ComputeLineAmount(string fld4, decimal qty, decimal rate, string fld2)
        {
            // Amount = FLD4 stored on the row when present.
            if (decimal.TryParse(fld4, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                return Math.Round(v, 2, MidpointRounding.AwayFromZero);
            // When fld4 does not parse, the amount is qty × rate minus fld2, or minus 0 if fld2
            // does not parse, floored at zero. For example, 3 × 2.505 − 1 = 6.515, which rounds to
            // 6.52.
            decimal disc = decimal.TryParse(fld2, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
            return Math.Round(Math.Max(0m, qty * rate - disc), 2, MidpointRounding.AwayFromZero);
        }
    }
}
