/*
 * Opens job cards from the hub page. New Job Card, a job row's Open and Deliver buttons and a
 * reminder's Book button all show JobCardEditorWindow modally over the page's window, with the
 * page's company database, configuration and branch; Book prefills the reminder's asset and
 * customer. When the editor saves or hands the job to billing, the dashboard, reports and
 * reminders reload. A job row's Generate Bill button asks the host to open its sales import and
 * reloads the dashboard once the host closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Business.Data.Common;

namespace JobCardPlugin.View
{
    public partial class JobCardConfigDashboard : Page
    {
        /// <summary>
        /// Shows the editor for an existing job (jobNo and orderDate) or a new one, and reloads the
        /// page's lists when it was saved or handed to sales import.
        /// </summary>
        private void OpenJobEditor(string jobNo = null, string orderDate = null, string prefillAssetKey = null, string prefillCustomerName = null)
        {
            // The branch falls back to 1 exactly as LoadReminders does.
            var branchId = GlobalProperty.Instance?.BranchId > 0 ? GlobalProperty.Instance.BranchId : 1L;
            var editor = new JobCardEditorWindow(ResolveCompanyDbPath(), _config, jobNo, orderDate, branchId, prefillAssetKey, prefillCustomerName)
            {
                Owner = Window.GetWindow(this)
            };
            // The editor's Generate Bill also closes it with true, without a save, so that the
            // row loses its Generate Bill button.
            if (editor.ShowDialog() != true && !editor.SavedSuccessfully) return;

            LoadDashboardJobs();
            LoadReportsAnalytics();
            LoadReminders();
        }

        private void BtnNewJobCard_Click(object sender, RoutedEventArgs e) => OpenJobEditor();

        private void BtnOpenJob_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is JobCardDashRow row)
                OpenJobEditor(row.JobNo, row.OrderDate);
        }

        /// <summary>
        /// Delivery itself (the Delivered stage, the delivery signature, the bill and sublet
        /// checks) happens in the editor, so Deliver opens the job there.
        /// </summary>
        private void BtnDeliverJob_Click(object sender, RoutedEventArgs e) => BtnOpenJob_Click(sender, e);

        private void BtnGenerateJobBill_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.Tag is JobCardDashRow row)) return;
            // The host may call back from another thread, so the reload is queued on the page's
            // dispatcher.
            JobCardService.Instance?.RequestOpenSalesImportWorkOrder(row.JobNo,
                () => Dispatcher.BeginInvoke(new Action(LoadDashboardJobs)));
        }

        private void BtnBookReminder_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is JobCardReminderItem reminder)
                OpenJobEditor(prefillAssetKey: reminder.AssetKey, prefillCustomerName: reminder.CustomerName);
        }
    }
}
