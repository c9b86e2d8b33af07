/*
 * Fills an empty job card's line grid with one service-charge row. AttachDefaultServiceItemIfNew
 * checks the existing lines and the company database file, opens a connection through
 * EditorDbHelper and passes it to the static ResolveDefaultServiceLine. That method runs up to
 * three item queries in order and keeps the first hit. Each query takes the item's rate from the
 * Item_rates row with the lowest price_Id, or 0 when there is none.
 */
using Dapper;
using DevExpress.Xpf.Core;
using JobCardPlugin.Data;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace JobCardPlugin.View
{
    /// <summary>
    /// Job card editor window — header fields + line items grid.
    /// </summary>
    public partial class JobCardEditorWindow : ThemedWindow
    {
        /// <summary>Builds a line row for the configured service charge item, looked up in the DB.</summary>
        public static JobCardEditorLineRow ResolveDefaultServiceLine(IDbConnection conn, JobCardConfig config)
        {
            // A null connection gives null, the same result as no match.
            if (conn is null)
                return null;
            if (conn.State != ConnectionState.Open)
                conn.Open();

            // 1. Try the ID the user explicitly configured for this shop
            dynamic match = null;
            // A zero or negative configured ID skips straight to the name lookup.
            if (config is not null && config.ServiceChargeItemId > 0)
            {
                match = conn.QueryFirstOrDefault<dynamic>(
                    @"SELECT i.Id, i.name, COALESCE((SELECT r.rate FROM Item_rates r WHERE r.item_Id = i.Id ORDER BY r.price_Id LIMIT 1), 0) AS rate
                      FROM Items i WHERE i.Id = @Id AND IFNULL(i.is_deleted, 0) = 0 LIMIT 1;",
                    new { Id = config.ServiceChargeItemId });
            }

            // 2. Not found — search by the configured name, or "Service charge"
            if (match is null)
            {
                var itemName = !string.IsNullOrWhiteSpace(config?.ServiceChargeItemName)
                    ? config.ServiceChargeItemName.Trim()
                    : "Service charge";
                // The name comparison is exact but case-insensitive, and among duplicate names the
                // lowest Id wins.
                match = conn.QueryFirstOrDefault<dynamic>(
                    @"SELECT i.Id, i.name, COALESCE((SELECT r.rate FROM Item_rates r WHERE r.item_Id = i.Id ORDER BY r.price_Id LIMIT 1), 0) AS rate
                      FROM Items i WHERE LOWER(i.name) = LOWER(@Name) AND IFNULL(i.is_deleted, 0) = 0 ORDER BY i.Id LIMIT 1;",
                    new { Name = itemName });
            }

            // 3. Still nothing — try the first item of a group with stock type 4
            if (match is null)
            {
                // Items flagged deleted are excluded here as in the other lookups, and the lowest
                // Id in any stock_type 4 group is taken.
                match = conn.QueryFirstOrDefault<dynamic>(
                    @"SELECT i.Id, i.name, COALESCE((SELECT r.rate FROM Item_rates r WHERE r.item_Id = i.Id ORDER BY r.price_Id LIMIT 1), 0) AS rate
                      FROM Items i INNER JOIN Item_groups g ON i.Group_Id = g.Id
                      WHERE g.stock_type = 4 AND IFNULL(i.is_deleted, 0) = 0 ORDER BY i.Id LIMIT 1;");
            }

            // 4. Nothing found — return null rather than guessing a random item!
            if (match is null)
                return null;

            // Use the shop default charge when configured, otherwise the matched item's rate (from Item_rates)
            decimal rate = match.rate != null ? Convert.ToDecimal(match.rate) : 0m;
            // Example: DefaultServiceCharge 250 with an item rate of 180 gives 250, while
            // DefaultServiceCharge 0 gives 180.
            var charge = config is not null && config.DefaultServiceCharge > 0 ? config.DefaultServiceCharge : rate;

            return new JobCardEditorLineRow
            {
                ItemId = Convert.ToInt64(match.Id),
                ItemName = Convert.ToString(match.name) ?? "Service charge",
                Qty = 1m,
                Rate = charge,
                IsService = true,
                IsProduction = true,
            };
        }

        private void AttachDefaultServiceItemIfNew()
        {
            try
            {
                // Any existing service or production line counts as already having one, so
                // repeated calls add nothing.
                if (_lines.Any(l => l.IsService || l.IsProduction))
                    return;
                if (string.IsNullOrWhiteSpace(_companyDbPath) || !File.Exists(_companyDbPath))
                    return;
                var helper = new EditorDbHelper(_companyDbPath);
                // ResolveDefaultServiceLine opens the connection if needed, and it is disposed
                // when the try block ends.
                using var conn = helper.GetNewConnection();
                var svcLine = ResolveDefaultServiceLine(conn, _config);
                // A row for the same ItemId already in the grid also blocks the add.
                if (svcLine != null && !_lines.Any(l => l.ItemId == svcLine.ItemId))
                {
                    _lines.Add(svcLine);
                }
            }
            catch (Exception ex)
            {
                // Failures are only written to debug output, so the window carries on without the
                // default line.
                Debug.WriteLine("JobCardEditorWindow.AttachDefaultServiceItemIfNew: " + ex.Message);
            }
        }
    }
}
