/*
 * Tests of JobCardService, the MEF entry point, and of the tray's user-manual lookup: discovery,
 * the company database path it takes from the host, the requests it raises to the host and the
 * commands the tray sends it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using InventoryPlusPlugIn;
using Xunit;

namespace JobCardPlugin.Tests
{
    /// <summary>
    /// Checks JobCardService as the host sees it: MEF discovery, the company database path taken
    /// from Connection or from the host's DBHelper, and the requests it raises through
    /// RaisePluginEvent. Each request carries the JobCard plug-in type and a dictionary of values
    /// whose Action entry names it, and requests without a job number or an unknown command raise
    /// nothing. Func accepts PluginCommand objects, not plain strings. The last case checks where
    /// TrayIconManager looks for the user manual.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Collects every event the service raises, in order, so a test can inspect the parameter
        /// bags afterwards.
        /// </summary>
        private static List<PluginEventArgs> Capture(JobCardService service)
        {
            var raised = new List<PluginEventArgs>();
            service.RaisePluginEvent += (s, e) => raised.Add(e);
            return raised;
        }

        [Fact]
        public void MefComposesTheServiceAsTheVisualPlugin()
        {
            // A TypeCatalog, because an AssemblyCatalog would load the WPF views.
            using var container = new CompositionContainer(new TypeCatalog(typeof(JobCardService)));

            // The export resolves through the IVisualPlugin contract and must be the
            // JobCardService type itself.
            var plugin = Assert.IsType<JobCardService>(container.GetExportedValue<IVisualPlugin>());

            Assert.Equal("Job Card Management", plugin.Name);
            Assert.Equal(new[] { PluginType.JobCard }, plugin.Extention);
            // The image must begin with the PNG file signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, plugin.image.Take(4));
        }

        [Fact]
        public void ConnectionGivesTheCompanyDatabasePath()
        {
            var service = new JobCardService();

            // The path is taken from the quoted Data Source value, ignoring the keys after it.
            service.Connection = "Data Source=\"C:\\Shop\\company.db\";Mode=ReadWrite";
            Assert.Equal(@"C:\Shop\company.db", service.CompanyDbPath);
            // A file URI is turned into a local Windows path.
            service.Connection = "file:///C:/Shop/other.db";
            Assert.Equal(@"C:\Shop\other.db", service.CompanyDbPath);
            service.Connection = null;
            // Setting Connection to null keeps the last known path.
            Assert.Equal(@"C:\Shop\other.db", service.CompanyDbPath);
            Assert.Equal(string.Empty, JobCardService.ExtractFilePath(" "));
        }

        [Fact]
        public void MissingPathIsTakenFromTheHostsDbHelper()
        {
            string dbPath = TestDb.Create();
            // DBHelper.Instance is static, so the finally block resets it to keep other tests from
            // seeing this database.
            InventoryPlus.DBHelper.Instance = new InventoryPlus.DBHelper { DBCompanyNamePath = dbPath, ConnectionString = "Data Source=" + dbPath };
            try
            {
                var service = new JobCardService();
                service.EnsureConnectionString();

                Assert.Equal(dbPath, service.CompanyDbPath);
                Assert.Equal("Data Source=" + dbPath, service.Connection);
            }
            finally
            {
                InventoryPlus.DBHelper.Instance = null;
            }
        }

        [Fact]
        public void RequestsReachTheHostWithTheirValues()
        {
            var service = new JobCardService();
            var raised = Capture(service);
            Action onClosed = () => { };
            Action<long, long, string, string> onSelected = (a, b, c, d) => { };

            // The job number is trimmed, and the callback passes through as the same delegate
            // instance.
            service.RequestOpenSalesImportWorkOrder(" JC-26-0001 ", onClosed);
            service.RequestOpenSalesCustomerSearch(5, 9, onSelected);
            // A null order date is sent as an empty string.
            service.RequestPrintWorkOrder("JC-26-0001", null);

            Assert.All(raised, e => Assert.Equal(PluginType.JobCard, e.pluginType));
            var import = (IDictionary<string, object>)raised[0].param;
            var search = (IDictionary<string, object>)raised[1].param;
            var print = (IDictionary<string, object>)raised[2].param;
            Assert.Equal(("OpenSalesImportWorkOrder", "JC-26-0001", (object)onClosed), (import["Action"], import["WorkOrderNo"], import["OnClosed"]));
            // Customer ids arrive as long values.
            Assert.Equal(("OpenSalesCustomerSearch", 5L, 9L, (object)onSelected), (search["Action"], search["CustomerId"], search["CashCustId"], search["OnSelected"]));
            Assert.Equal(("PrintWorkOrder", "JC-26-0001", ""), (print["Action"], print["WorkOrderNo"], print["OrderDate"]));
        }

        [Fact]
        public void RequestsWithoutAJobNumberAreNotSent()
        {
            var service = new JobCardService();
            var raised = Capture(service);

            service.RequestOpenSalesImportWorkOrder("  ");
            service.RequestPrintWorkOrder(null, "2026-03-01");
            // An unknown command name raises nothing.
            service.Func(new PluginCommand<string>("Unknown"));
            // A plain string is not a command, so even OpenHub passed this way is ignored.
            service.Func("OpenHub");

            Assert.Empty(raised);
        }

        [Fact]
        public void OpenHubCommandAsksTheHostToShowThePlugin()
        {
            var service = new JobCardService();
            var raised = Capture(service);

            // Sent as a PluginCommand, OpenHub raises exactly one request.
            service.Func(new PluginCommand<string>("OpenHub"));

            var request = Assert.Single(raised);
            Assert.Equal(PluginType.JobCard, request.pluginType);
            Assert.Equal("OpenHub", ((IDictionary<string, object>)request.param)["Action"]);
        }

        [Fact]
        public void UserManualIsTheFirstCandidateThatExists()
        {
            string asmDir = Directory.CreateTempSubdirectory("jobcard").FullName;
            string appDir = Directory.CreateTempSubdirectory("jobcard").FullName;
            Directory.CreateDirectory(Path.Combine(appDir, "Plugin"));
            string inPlugin = Path.Combine(appDir, "Plugin", "JobCard_UserManual.html");
            string inApp = Path.Combine(appDir, "JobCard_UserManual.html");

            // Without arguments, the lookup resolves to the manual file beside the assembly that
            // holds TrayIconManager.
            string shipped = Path.Combine(Path.GetDirectoryName(typeof(TrayIconManager).Assembly.Location), "JobCard_UserManual.html");
            Assert.Equal(shipped, TrayIconManager.ResolveUserManualPath());
            // With no candidate file on disk, the result is null.
            Assert.Null(TrayIconManager.ResolveUserManualPath(asmDir, appDir));
            File.WriteAllText(inApp, "manual");
            Assert.Equal(inApp, TrayIconManager.ResolveUserManualPath(asmDir, appDir));
            File.WriteAllText(inPlugin, "manual");
            // The Plugin subfolder of the application directory wins over the application
            // directory itself.
            Assert.Equal(inPlugin, TrayIconManager.ResolveUserManualPath(asmDir, appDir));
            File.WriteAllText(Path.Combine(asmDir, "JobCard_UserManual.html"), "manual");
            // The assembly directory is checked first and wins over both application locations.
            Assert.Equal(Path.Combine(asmDir, "JobCard_UserManual.html"), TrayIconManager.ResolveUserManualPath(asmDir, appDir));
        }
    }
}
