/*
 * Acts as the plug-in the host discovers through MEF. It turns a connection string into a company
 * database file path, supplies a configuration dashboard bound to itself, and raises requests to
 * the host. The constructor records the newest instance in a static property and starts the shared
 * tray icon, and Dispose stops that tray. Path resolution runs from the Connection setter or
 * EnsureConnectionString into ExtractFilePath, and GetView calls EnsureConnectionString before it
 * builds the dashboard. Each Request method packs an Action name and its arguments into an
 * ExpandoObject and raises RaisePluginEvent for the host to act on. Func takes the tray's
 * commands: it reloads the last hub page or raises an OpenHub request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Data.Common;
using System.Dynamic;
using System.IO;
using System.Reflection;
using InventoryPlusPlugIn;
using JobCardPlugin.View;

namespace JobCardPlugin
{
    [Export(typeof(IVisualPlugin))]
    public class JobCardService : INotifyPropertyChanged, IVisualPlugin, IDisposable
    {
        private string _connection;
        private byte[] _imageBytes;
        private TrayIconManager _trayManager;
        /// <summary>The hub page GetView built last; the tray's RefreshJobs reloads it.</summary>
        private JobCardConfigDashboard _hubPage;

        public static JobCardService Instance { get; private set; }

        public string Connection
        {
            get => _connection;
            // Stores the raw string first, then derives CompanyDbPath from it. If ExtractFilePath
            // returns nothing, the raw value itself is used as the path. A null or empty value
            // leaves CompanyDbPath unchanged.
            set
            {
                _connection = value;
                if (!string.IsNullOrEmpty(value))
                {
                    string path = ExtractFilePath(value);
                    CompanyDbPath = !string.IsNullOrEmpty(path) ? path : value;
                }
            }
        }

        public string ImagePath { get; set; }

        /// <summary>Embedded PNG for hub menu/header.</summary>
        public byte[] image => _imageBytes ?? (_imageBytes = LoadEmbeddedResourceBytes("JobCardPlugin.Images.JobCard32x32.png"));

        /// <summary>
        /// Reads the named manifest resource from this assembly into a byte array, and returns null
        /// when the resource is missing or anything fails. The image getter caches only through ??,
        /// so a null result is not kept and the next access tries the load again.
        /// </summary>
        private static byte[] LoadEmbeddedResourceBytes(string resourceName)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch { }
            return null;
        }

        public List<PluginType> Extention => new List<PluginType>() { PluginType.JobCard };
        public event PropertyChangedEventHandler PropertyChanged;
        public string Name { get; set; } = "Job Card Management";
        public event EventHandler<PluginEventArgs> RaisePluginEvent;

        /// <summary>Company database file path resolved from the connection.</summary>
        public string CompanyDbPath { get; private set; } = string.Empty;
        public object param { get; set; }
        public int Permission => 3;

        public JobCardService()
        {
            // The static Instance always points at the most recently constructed service, and the
            // tray menu reaches the service through it.
            Instance = this;
            // A tray start failure is only traced, so loading the plug-in still succeeds.
            try
            {
                _trayManager = TrayIconManager.EnsureStarted();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "JobCardService tray init warning: " + ex.Message);
            }
        }

        public void Proc() { }

        public void Dispose()
        {
            // Disposing the tray clears its static instance, so a later EnsureStarted call builds
            // a new one.
            _trayManager?.Dispose();
            _trayManager = null;
        }

        public object GetView()
        {
            // The path has to be resolved first because the dashboard receives it as a constructor
            // argument.
            EnsureConnectionString();
            return _hubPage = new JobCardConfigDashboard(CompanyDbPath) { DataContext = this };
        }

        /// <summary>Resolves the company database path from the host's DBHelper when not yet known.</summary>
        public void EnsureConnectionString()
        {
            // Returns at once when a known path points at an existing file; a stale or missing
            // file triggers a fresh lookup.
            if (!string.IsNullOrWhiteSpace(CompanyDbPath) && File.Exists(CompanyDbPath))
                return;

            try
            {
                // Scans every loaded assembly for the host helper under either type name, then
                // reads its static Instance (public or not), its path and its connection string.
                // The path property wins over the connection string, and the first assembly that
                // yields a non-blank path ends the scan.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var helperType = asm.GetType("InventoryPlus.DBHelper", false)
                        ?? asm.GetType("InventoryPlus.Clients.Library.DBHelper", false);
                    if (helperType == null) continue;
                    var instance = helperType.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                        ?.GetValue(null);
                    if (instance == null) continue;
                    var path = helperType.GetProperty("DBCompanyNamePath")
                        ?.GetValue(instance) as string;
                    var cs = helperType.GetProperty("ConnectionString")
                        ?.GetValue(instance) as string;
                    var resolved = !string.IsNullOrWhiteSpace(path) ? ExtractFilePath(path) : ExtractFilePath(cs);
                    if (!string.IsNullOrWhiteSpace(resolved))
                    {
                        CompanyDbPath = resolved;
                        // Writes the field directly, so the Connection setter does not run again.
                        // The field is filled only when empty, which keeps a connection the host
                        // already set.
                        if (string.IsNullOrWhiteSpace(_connection))
                            _connection = !string.IsNullOrWhiteSpace(cs) ? cs : resolved;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection failure stops the whole scan and leaves CompanyDbPath as it was.
                System.Diagnostics.Trace.TraceWarning(
                    "JobCardService.EnsureConnectionString: " + ex.Message);
            }
        }

        public object GetView(object paramIn)
        {
            param = paramIn;
            return GetView();
        }

        /// <summary>
        /// Runs a command from the tray: "RefreshJobs" reloads the hub page, and "OpenHub" asks the
        /// host to bring the plug-in's view forward. Anything else is ignored.
        /// </summary>
        public void Func(object paramIn)
        {
            string command = (paramIn as PluginCommand<string>)?.Value;
            if (string.Equals(command, "RefreshJobs", StringComparison.OrdinalIgnoreCase))
            {
                RefreshHubPage();
            }
            else if (string.Equals(command, "OpenHub", StringComparison.OrdinalIgnoreCase))
            {
                dynamic p = new ExpandoObject();
                p.Action = "OpenHub";

                RaisePluginEvent?.Invoke(this, new PluginEventArgs
                {
                    pluginType = PluginType.JobCard,
                    param = p
                });
            }
        }

        /// <summary>
        /// The tray calls from its own thread, so the reload is queued on the page's dispatcher,
        /// the same reload as the page's Refresh button. Kept apart from Func so that Func never
        /// touches a WPF type itself.
        /// </summary>
        private void RefreshHubPage()
        {
            var page = _hubPage;
            page?.Dispatcher.BeginInvoke(new Action(() => page.BtnRefreshDashboard_Click(page, new System.Windows.RoutedEventArgs())));
        }

        /// <summary>Asks the host to open the imported work order with the given number.</summary>
        public void RequestOpenSalesImportWorkOrder(string workOrderNo, Action onClosed = null)
        {
            // A blank number is ignored, so the host never receives an empty request; OnClosed may
            // be null.
            if (string.IsNullOrWhiteSpace(workOrderNo))
                return;

            // The host tells requests apart by the Action member of this dynamic bag. When no
            // handler is attached to RaisePluginEvent, nothing happens.
            dynamic p = new ExpandoObject();
            p.Action = "OpenSalesImportWorkOrder";
            p.WorkOrderNo = workOrderNo.Trim();
            p.OnClosed = onClosed;

            RaisePluginEvent?.Invoke(this, new PluginEventArgs
            {
                pluginType = PluginType.JobCard,
                param = p
            });
        }

        /// <summary>Asks the host to open its customer search.</summary>
        public void RequestOpenSalesCustomerSearch(long customerId, long cashCustId, Action<long, long, string, string> onSelected)
        {
            // Unlike the other requests this one has no input check, so both ids and the callback
            // are passed through as given.
            dynamic p = new ExpandoObject();
            p.Action = "OpenSalesCustomerSearch";
            p.CustomerId = customerId;
            p.CashCustId = cashCustId;
            p.OnSelected = onSelected;

            RaisePluginEvent?.Invoke(this, new PluginEventArgs
            {
                pluginType = PluginType.JobCard,
                param = p
            });
        }

        /// <summary>Asks the host to print the work order.</summary>
        public void RequestPrintWorkOrder(string jobNo, string orderDate)
        {
            if (string.IsNullOrWhiteSpace(jobNo))
                return;

            dynamic p = new ExpandoObject();
            p.Action = "PrintWorkOrder";
            p.WorkOrderNo = jobNo.Trim();
            // A null date is sent as an empty string.
            p.OrderDate = orderDate ?? string.Empty;

            RaisePluginEvent?.Invoke(this, new PluginEventArgs
            {
                pluginType = PluginType.JobCard,
                param = p
            });
        }

        /// <summary>Extracts the file path from a connection string.</summary>
        public static string ExtractFilePath(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                return string.Empty;

            // Surrounding whitespace and quotes are stripped first. A string containing '=' is
            // parsed as key/value pairs, and its Data Source entry, if present, replaces the
            // value. A string without '=' is treated as a path already.
            string value = connectionString.Trim().Trim('"', '\'');
            try
            {
                if (value.IndexOf('=') >= 0)
                {
                    var builder = new DbConnectionStringBuilder { ConnectionString = value };
                    if (builder.TryGetValue("Data Source", out object ds) && ds != null)
                        value = ds.ToString().Trim().Trim('"', '\'');
                }
            }
            catch (Exception ex)
            {
                // A malformed connection string is only traced, and the trimmed input carries on
                // to the file: prefix handling below.
                System.Diagnostics.Trace.TraceWarning(
                    "JobCardService.ExtractFilePath: " + ex.Message);
            }

            if (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(5);
                if (value.StartsWith("///", StringComparison.Ordinal))
                    value = value.Substring(3);
                else if (value.StartsWith("/", StringComparison.Ordinal) && value.Length >= 3 && value[2] == ':')
                    value = value.Substring(1);

                value = value.Replace('/', '\\');
            }

            return value;
        }
    }
}
