/*
 * Stand-in for the InventoryPlus host helpers the plug-in reaches: the company database helper
 * (a real SQLite connection on DBCompanyNamePath through Microsoft.Data.Sqlite), the process-wide
 * GlobalProperty with the current branch and theme, the page wrapper the host uses to show pages
 * in a window, and the host's DBHelper that the plug-in finds by reflection.
 */
using System.Data.Common;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Data.Sqlite;

namespace InvPlusDBProvider
{
    /// <summary>Opens connections on the company database file.</summary>
    public class DBHelperInvPlus
    {
        public string DBCompanyNamePath { get; set; }

        /// <summary>Returns a new, open connection on DBCompanyNamePath; the caller disposes it.</summary>
        public DbConnection GetNewConnection()
        {
            var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DBCompanyNamePath }.ToString());
            conn.Open();
            return conn;
        }
    }
}

namespace Business.Data.Common
{
    /// <summary>Session-wide values the host sets after login.</summary>
    public class GlobalProperty
    {
        public static GlobalProperty Instance { get; set; }
        public long BranchId { get; set; }
        public string MyTheme { get; set; }
    }
}

namespace InventoryPlus.Clients.Helper
{
    /// <summary>Lets a host page be shown as a window's content.</summary>
    public static class HostNavCompat
    {
        public static Frame Wrap(Page page) => new Frame { Content = page, NavigationUIVisibility = NavigationUIVisibility.Hidden };
    }
}

namespace InventoryPlus
{
    /// <summary>The host's current company database, read by JobCardService through reflection.</summary>
    public class DBHelper
    {
        public static DBHelper Instance { get; set; }
        public string DBCompanyNamePath { get; set; }
        public string ConnectionString { get; set; }
    }
}
