/*
 * Does the InventoryPlus host's part for the Job Card plug-in, and no more: it opens (or creates
 * from the stand-in schema) the company database named by the first argument, sets the host's
 * global properties and DBHelper, composes JobCardPlugin.dll with MEF, hands the plug-in its
 * connection, shows the view it returns and answers its requests: PrintWorkOrder says which job
 * would print, OpenSalesImportWorkOrder stamps the next sales bill number on the job,
 * OpenSalesCustomerSearch picks the first customer head, and OpenHub brings the window forward.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Windows;
using Business.Data.Common;
using Dapper;
using InventoryPlusPlugIn;
using InvPlusDBProvider;

namespace JobCardPlugin.HostDemo
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: HostDemo <company database file>");
                return 2;
            }

            string dbPath = Path.GetFullPath(args[0]);
            var db = new DBHelperInvPlus { DBCompanyNamePath = dbPath };
            if (!File.Exists(dbPath))
            {
                using (var conn = db.GetNewConnection())
                    conn.Execute(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CompanySchema.sql")));
            }

            // The application exists before the plug-in is composed, because its tray captures the
            // application's dispatcher.
            var app = new Application();
            GlobalProperty.Instance = new GlobalProperty { BranchId = 1 };
            InventoryPlus.DBHelper.Instance = new InventoryPlus.DBHelper { DBCompanyNamePath = dbPath, ConnectionString = "Data Source=" + dbPath };

            using (var container = new CompositionContainer(new AssemblyCatalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JobCardPlugin.dll"))))
            {
                var plugin = container.GetExportedValue<IVisualPlugin>();
                plugin.Connection = "Data Source=" + dbPath;

                var window = new Window { Title = plugin.Name, Width = 1280, Height = 800 };
                plugin.RaisePluginEvent += (sender, e) => window.Dispatcher.Invoke(() => AnswerRequest(db, window, (IDictionary<string, object>)e.param));
                window.Content = plugin.GetView();
                app.Exit += (sender, e) => (plugin as IDisposable)?.Dispose();
                return app.Run(window);
            }
        }

        private static void AnswerRequest(DBHelperInvPlus db, Window window, IDictionary<string, object> request)
        {
            request.TryGetValue("WorkOrderNo", out object workOrderNo);
            switch (request["Action"] as string)
            {
                case "PrintWorkOrder":
                    MessageBox.Show(window, $"Job card {workOrderNo} of {request["OrderDate"]} would print now.", "Print Work Order");
                    break;

                case "OpenSalesImportWorkOrder":
                    using (var conn = db.GetNewConnection())
                    {
                        long billed = conn.ExecuteScalar<long>("SELECT COUNT(*) FROM WorkOrder_header WHERE IFNULL(sales_bill_no, '') <> '';");
                        conn.Execute("UPDATE WorkOrder_header SET sales_bill_no = @BillNo WHERE fld1 = @Marker AND ref_no = @JobNo;",
                            new { BillNo = "SB-" + (billed + 1).ToString("D4"), Marker = "JOBCARD", JobNo = workOrderNo as string });
                    }
                    (request["OnClosed"] as Action)?.Invoke();
                    break;

                case "OpenSalesCustomerSearch":
                    using (var conn = db.GetNewConnection())
                    {
                        var head = conn.QueryFirstOrDefault("SELECT Head_Id, name, phone FROM Heads WHERE IFNULL(is_deleted, 0) = 0 ORDER BY Head_Id LIMIT 1;");
                        if (head == null)
                            MessageBox.Show(window, "There is no customer in the Heads table.", "Customer Search");
                        else
                            (request["OnSelected"] as Action<long, long, string, string>)?.Invoke((long)head.Head_Id, 0L, (string)head.name, (string)head.phone);
                    }
                    break;

                case "OpenHub":
                    window.Activate();
                    break;
            }
        }
    }
}
