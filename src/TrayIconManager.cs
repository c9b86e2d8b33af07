/*
 * Keeps one notification-area icon with a context menu for the whole process. The icon lives on
 * its own background STA thread, which runs a WinForms message loop. EnsureStarted hands out the
 * single live instance under a lock and creates a new one once the previous one has been disposed.
 * Menu clicks and double-clicks arrive on the tray thread, so work that touches WPF windows is
 * queued onto the dispatcher captured at construction. The icon comes from the plug-in's embedded
 * PNG, with the standard application icon as a fallback, and Dispose has the tray thread hide and
 * release the icon, the menu and the loaded image, then leave its message loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Windows = System.Windows;
using System.Windows.Forms;

namespace JobCardPlugin
{
    /// <summary>
    /// TrayIconManager — tray integration for the InventoryPlus Job Card Management plugin.
    /// The icon is derived from the plugin's embedded PNG.
    /// </summary>
    public class TrayIconManager : IDisposable
    {
        /// <summary>Singleton instance.</summary>
        public static TrayIconManager Instance { get; private set; }

        private NotifyIcon _notifyIcon;
        private ContextMenuStrip _contextMenu;
        private Thread _trayThread;
        /// <summary>
        /// The tray thread's context, set once its icon is built. The icon and the menu belong to
        /// that thread, so Dispose releases them through it.
        /// </summary>
        private SynchronizationContext _trayContext;

        // Keep reference to loaded icon to dispose it properly
        private System.Drawing.Icon _currentCustomIcon;
        /// <summary>
        /// Set once under _initLock. After that, further Dispose calls return at once and
        /// EnsureStarted replaces this instance.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Captured on the constructing thread: the application's dispatcher when a WPF application
        /// exists, otherwise that thread's own dispatcher.
        /// </summary>
        private readonly Windows.Threading.Dispatcher _wpfDispatcher;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Private, so instances come only from EnsureStarted. The tray thread is a background
        /// thread, so its message loop does not keep the process alive at exit, even before
        /// Dispose ends it.
        /// </summary>
        private TrayIconManager()
        {
            _wpfDispatcher = Windows.Application.Current?.Dispatcher
                ?? Windows.Threading.Dispatcher.CurrentDispatcher;

            // Start dedicated STA thread for WinForms NotifyIcon
            _trayThread = new Thread(RunTrayLoop)
            {
                IsBackground = true
            };
            // WinForms controls need a single-threaded apartment, and the apartment state can only
            // be set before Start.
            _trayThread.SetApartmentState(ApartmentState.STA);
            _trayThread.Start();

            // Dispose also runs at process exit so the icon leaves the tray. Repeated calls are
            // harmless because of the _disposed check, and Dispose removes the handler, so a
            // disposed instance is not kept alive until exit.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        }

        private void OnProcessExit(object sender, EventArgs e) => Dispose();

        private static readonly object _initLock = new object();

        /// <summary>Returns the running tray manager, creating it when none is active.</summary>
        public static TrayIconManager EnsureStarted()
        {
            // The check and the creation happen under one lock, so concurrent callers share one
            // instance instead of starting two tray threads.
            lock (_initLock)
            {
                if (Instance != null && !Instance._disposed)
                    return Instance;

                Instance = new TrayIconManager();
                return Instance;
            }
        }

        /// <summary>Runs the tray NotifyIcon loop on a dedicated STA thread.</summary>
        private void RunTrayLoop()
        {
            try
            {
                // The menu and the icon are created here on the tray thread, so their events are
                // handled by the message loop this thread runs. They are built under the lock that
                // Dispose takes, so a Dispose that comes first leaves no icon behind, and one that
                // comes later finds the context to release them through.
                lock (_initLock)
                {
                    if (_disposed) return;
                    _contextMenu = new ContextMenuStrip();
                    _contextMenu.Items.Add("Open Job Card Hub", null, (s, e) => OpenJobCardHub());
                    _contextMenu.Items.Add(new ToolStripSeparator());
                    _contextMenu.Items.Add("Refresh Dashboard", null, (s, e) =>
                    {
                        JobCardService.Instance?.Func(new PluginCommand<string>("RefreshJobs"));
                    });
                    _contextMenu.Items.Add("📖 Open User Manual", null, (s, e) => OpenUserManual());
                    _notifyIcon = new NotifyIcon
                    {
                        Text = "InventoryPlus Job Card Management",
                        ContextMenuStrip = _contextMenu,
                        Icon = LoadTrayIcon(),
                        Visible = true
                    };
                    _notifyIcon.DoubleClick += (s, e) => OpenJobCardHub();
                    _trayContext = new WindowsFormsSynchronizationContext();
                }
                // Application.Run without a form pumps messages for this thread until Dispose ends
                // it with ExitThread, which keeps the icon responsive. Any failure while building
                // the tray is swallowed and leaves no icon.
                Application.Run();
            }
            catch { }
        }

        /// <summary>Picks the first existing JobCard_UserManual.html path.</summary>
        public static string ResolveUserManualPath(string asmDir = null, string baseDir = null)
        {
            // Null arguments fall back to this assembly's folder and the application base folder.
            // Passing them points the lookup at other folders.
            string asm = asmDir ?? (System.IO.Path.GetDirectoryName(typeof(TrayIconManager).Assembly.Location) ?? string.Empty);
            string app = baseDir ?? AppDomain.CurrentDomain.BaseDirectory;
            string plugin = System.IO.Path.Combine(app, "Plugin");

            string[] candidates =
            {
                System.IO.Path.Combine(asm, "JobCard_UserManual.html"),
                System.IO.Path.Combine(plugin, "JobCard_UserManual.html"),
                System.IO.Path.Combine(app, "JobCard_UserManual.html"),
                System.IO.Path.Combine(plugin, "JobCardPlugin", "JobCard_UserManual.html"),
                @"D:\Software Developements\InventoryPlus\Source\Main\InventoryPlus\Plugin\JobCardPlugin\JobCard_UserManual.html",
            };

            // Candidates are tried in array order and the first existing file wins; null means
            // none was found.
            foreach (var c in candidates)
            {
                if (!string.IsNullOrWhiteSpace(c) && System.IO.File.Exists(c))
                    return c;
            }

            return null;
        }

        /// <summary>Opens the Job Card Management user manual with its default handler.</summary>
        public static void OpenUserManual()
        {
            try
            {
                string docPath = ResolveUserManualPath();
                if (!string.IsNullOrWhiteSpace(docPath))
                {
                    // Shell execution opens the HTML file with whatever program is associated with
                    // it.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = docPath,
                        UseShellExecute = true
                    });
                    return;
                }
                // Shown on the calling thread, which for the tray menu is the tray thread.
                MessageBox.Show("Job Card Management User Manual (JobCard_UserManual.html) not found.", "User Manual", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("JobCardPlugin.OpenUserManual error: " + ex.Message);
            }
        }

        public void OpenJobCardHub()
        {
            // BeginInvoke queues the work on the WPF thread because the tray thread cannot touch
            // WPF windows. The call returns at once, and errors inside the queued work are
            // swallowed.
            if (_wpfDispatcher == null) return;

            _wpfDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var mainWindow = Windows.Application.Current?.MainWindow;
                    if (mainWindow != null)
                    {
                        // A minimized main window is restored before it is activated and focused,
                        // and only then is the service asked to open the hub.
                        if (mainWindow.WindowState == Windows.WindowState.Minimized)
                            mainWindow.WindowState = Windows.WindowState.Normal;
                        mainWindow.Activate();
                        mainWindow.Focus();
                    }

                    JobCardService.Instance?.Func(new PluginCommand<string>("OpenHub"));
                }
                catch { }
            }));
        }

        /// <summary>Loads the plugin's 32×32 PNG as the tray icon.</summary>
        private System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream("JobCardPlugin.Images.JobCard32x32.png"))
                {
                    if (stream != null)
                    {
                        using (var bitmap = new System.Drawing.Bitmap(stream))
                        {
                            // GetHicon creates an unmanaged handle that Icon.FromHandle does not
                            // take ownership of. The clone owns its own copy, so the original
                            // handle can be destroyed in finally without affecting the returned
                            // icon.
                            IntPtr hIcon = bitmap.GetHicon();
                            try
                            {
                                var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
                                // Kept so Dispose can release it.
                                _currentCustomIcon = icon;
                                return icon;
                            }
                            finally
                            {
                                DestroyIcon(hIcon);
                            }
                        }
                    }
                }
            }
            catch { }

            // The shared system icon is returned when the resource is missing or loading fails. It
            // is not stored, so Dispose leaves it alone.
            return System.Drawing.SystemIcons.Application;
        }

        public void Dispose()
        {
            // The flag and the static reference change under the same lock as EnsureStarted.
            // ReferenceEquals stops an older instance from clearing a newer one.
            lock (_initLock)
            {
                if (_disposed) return;
                _disposed = true;
                if (ReferenceEquals(Instance, this))
                    Instance = null;
            }
            AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;

            try
            {
                // Send runs the release on the tray thread and waits for it, so the icon is gone
                // when Dispose returns; ExitThread then ends that thread's message loop.
                _trayContext?.Send(_ =>
                {
                    if (_notifyIcon != null)
                    {
                        // Hiding the icon before disposing takes it out of the notification area
                        // straight away; any failure during release is swallowed.
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                        _notifyIcon = null;
                    }
                    _contextMenu?.Dispose();
                    _contextMenu = null;
                    _currentCustomIcon?.Dispose();
                    _currentCustomIcon = null;
                    Application.ExitThread();
                }, null);
            }
            catch { }
        }
    }
}
