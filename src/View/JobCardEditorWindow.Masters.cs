/*
 * Fills the job card editor's pick lists from the company SQLite database named by _companyDbPath,
 * all over one connection. The lists are customers, technicians, locations, catalog items, sublet
 * products and vendors, and settlement modes. Each list is built in memory, given any fixed
 * default entries, then bound to its combo box or grid column editor. A missing database file
 * skips loading entirely. An error in Customer_Master or Payment_mode only degrades that list,
 * while any other error stops loading and shows a warning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Dapper;
using DevExpress.Xpf.Editors.Settings;

namespace JobCardPlugin.View
{
    public partial class JobCardEditorWindow
    {
        /// <summary>
        /// Loads every combo box in one pass. Lists bound before an exception stay populated, and
        /// later lists keep whatever they held before.
        /// </summary>
        private void LoadMasters()
        {
            try
            {
                // With no path or no file on disk, it returns silently, so no list is filled and
                // no warning is shown.
                if (string.IsNullOrWhiteSpace(_companyDbPath) || !File.Exists(_companyDbPath))
                    return;

                var helper = new EditorDbHelper(_companyDbPath);
                using (DbConnection conn = helper.GetNewConnection())
                {
                    // Opens the connection only when the helper has not already opened it. The
                    // using block disposes it after the last query.
                    if (conn.State != ConnectionState.Open)
                        conn.Open();

                    // The walk-in entry has both ids at zero and sits first, so index 0 below
                    // always selects it.
                    var customers = new List<JobCardCustomerOption>
                    {
                        new JobCardCustomerOption
                        {
                            CustomerId = 0,
                            CashCustId = 0,
                            Name = "Walk-in Customer",
                            DisplayName = "Cash (Walk-in)"
                        }
                    };

                    // Heads rows set only CustomerId and leave CashCustId at its default. A head
                    // named "North Yard" with phone "555" shows as "North Yard (555)".
                    foreach (var row in conn.Query(
                        "SELECT Head_Id, name, phone FROM Heads WHERE IFNULL(is_deleted, 0) = 0 AND Group_Id IN (19, 25, 26) ORDER BY name;"))
                    {
                        // Rows with blank names are skipped rather than shown as empty choices.
                        var headName = Convert.ToString(row.name) ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(headName))
                            continue;

                        var phone = Convert.ToString(row.phone) ?? string.Empty;
                        customers.Add(new JobCardCustomerOption
                        {
                            CustomerId = Convert.ToInt64(row.Head_Id),
                            Name = headName.Trim(),
                            DisplayName = string.IsNullOrWhiteSpace(phone) ? headName.Trim() : headName.Trim() + " (" + phone.Trim() + ")"
                        });
                    }

                    // CNC Customer_Master entries.
                    try
                    {
                        // Customer_Master rows set CashCustId instead of CustomerId. The " [CNC]"
                        // suffix keeps them apart from Heads entries with the same name.
                        foreach (var customerRow in conn.Query(
                            "SELECT Cust_Id, Name, Phone FROM Customer_Master ORDER BY Name;"))
                        {
                            var customerName = Convert.ToString(customerRow.Name) ?? string.Empty;
                            if (string.IsNullOrWhiteSpace(customerName))
                                continue;

                            var customerPhone = Convert.ToString(customerRow.Phone) ?? string.Empty;
                            customers.Add(new JobCardCustomerOption
                            {
                                CashCustId = Convert.ToInt64(customerRow.Cust_Id),
                                Name = customerName.Trim(),
                                DisplayName = string.IsNullOrWhiteSpace(customerPhone) ? customerName.Trim() + " [CNC]" : customerName.Trim() + " (" + customerPhone.Trim() + ") [CNC]"
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed Customer_Master query only traces a warning. The walk-in and
                        // Heads customers are still bound below.
                        Trace.TraceWarning("JobCardEditorWindow.LoadMasters CNC load warning: " + ex.Message);
                    }

                    CmbCustomer.ItemsSource = customers;
                    CmbCustomer.SelectedIndex = 0;

                    var technicians = new List<JobCardLookupOption>
                    {
                        new JobCardLookupOption { Id = 0, Name = "Unassigned" }
                    };

                    foreach (var row in conn.Query(
                        "SELECT Id, name FROM Brokerage WHERE IFNULL(is_deleted, 0) = 0 ORDER BY name;"))
                    {
                        var workerName = Convert.ToString(row.name);
                        if (string.IsNullOrWhiteSpace(workerName))
                            continue;

                        technicians.Add(new JobCardLookupOption
                        {
                            Id = Convert.ToInt64(row.Id),
                            Name = workerName.Trim()
                        });
                    }

                    CmbTechnician.ItemsSource = technicians;
                    // This is a long literal, matching the Int64 ids from Brokerage. A boxed int 0
                    // would not compare equal to a boxed long 0.
                    CmbTechnician.SelectedValue = 0L;

                    var locations = new List<JobCardLookupOption>();
                    foreach (var row in conn.Query(
                        "SELECT Id, name FROM Locations WHERE IFNULL(is_deleted, 0) = 0 ORDER BY Id;"))
                    {
                        locations.Add(new JobCardLookupOption
                        {
                            Id = Convert.ToInt64(row.Id),
                            Name = row.name != null ? Convert.ToString(row.name) : string.Format("Location {0}", row.Id)
                        });
                    }

                    // Guarantees at least one location, so SelectedIndex 0 always has an item to
                    // select.
                    if (locations.Count == 0)
                        locations.Add(new JobCardLookupOption { Id = 1, Name = "Main Location" });

                    CmbLocation.ItemsSource = locations;
                    CmbLocation.SelectedIndex = 0;

                    var catalogItems = QueryCatalogItems(conn);
                    CmbCatalogItem.ItemsSource = catalogItems;

                    // Sublet product list: only items configured as sublet, falling back to services
                    // or the full catalog.
                    var subletEdit = ColSubletProduct?.EditSettings as ComboBoxEditSettings;
                    if (subletEdit != null)
                    {
                        // Choice order is sublet items first, then service items, then the whole
                        // catalog. For example, a catalog with no sublet items but three services
                        // offers those three.
                        var subletItems = catalogItems.Where(i => i.IsSublet).ToList();
                        var serviceItems = catalogItems.Where(i => i.IsService).ToList();
                        subletEdit.ItemsSource = subletItems.Count > 0 ? subletItems
                            : serviceItems.Count > 0 ? serviceItems : catalogItems;
                    }

                    // Sublet vendor list: merge configured default vendors with vendors from Heads
                    // (Group_Id 18, 25, 26, 44).
                    var vendorSet = new HashSet<string>(_config.SubletVendors ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                    // The set is seeded with configured vendors and compares case-insensitively. A
                    // database "abc motors" is dropped when "ABC Motors" is already configured, so
                    // the configured spelling wins. Heads in groups 25 and 26 appear both here and
                    // in the customer list.
                    foreach (var row in conn.Query(
                        "SELECT name FROM Heads WHERE IFNULL(is_deleted, 0) = 0 AND Group_Id IN (18, 25, 26, 44) ORDER BY name;"))
                    {
                        var vendorName = Convert.ToString(row.name)?.Trim();
                        if (!string.IsNullOrWhiteSpace(vendorName))
                            vendorSet.Add(vendorName);
                    }

                    var subletVendorEdit = ColSubletVendor.EditSettings as ComboBoxEditSettings;
                    if (subletVendorEdit != null)
                        subletVendorEdit.ItemsSource = vendorSet.OrderBy(v => v).ToList();

                    var modes = new List<string>();
                    try
                    {
                        foreach (var row in conn.Query(
                            "SELECT description FROM Payment_mode WHERE IFNULL(is_deleted, 0) = 0 ORDER BY Id;"))
                        {
                            var mode = Convert.ToString(row.description)?.Trim();
                            // Removes duplicates case-insensitively and keeps the first spelling.
                            // The rows "Cash", "cash", "Card" give "Cash", "Card".
                            if (!string.IsNullOrWhiteSpace(mode) && !modes.Any(x => string.Equals(x, mode, StringComparison.OrdinalIgnoreCase)))
                                modes.Add(mode);
                        }
                    }
                    catch
                    {
                        // ignore and fallback below
                    }

                    // Applies both when the table yields nothing and when its query threw.
                    if (modes.Count == 0)
                        modes.AddRange(new[] { "Cash", "Card", "UPI" });

                    // "Credit" is always offered, appended last unless already present in any
                    // casing. An empty table ends as Cash, Card, UPI, Credit.
                    if (!modes.Any(x => string.Equals(x, "Credit", StringComparison.OrdinalIgnoreCase)))
                        modes.Add("Credit");

                    CmbSettlementMode.ItemsSource = modes;
                    // The guard is always true here because at least "Credit" is present.
                    if (CmbSettlementMode.Items.Count > 0)
                        CmbSettlementMode.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // This covers a failed connection or any query other than Customer_Master and
                // Payment_mode.
                MessageBox.Show("Could not load masters: " + ex.Message, "Job Card Editor",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
