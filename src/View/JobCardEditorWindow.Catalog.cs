/*
 * Runs one catalogue query on the caller's connection and maps each dynamic row into a
 * JobCardCatalogOption, deciding the sublet and service flags in C# after reading.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;

namespace JobCardPlugin.View
{
    public partial class JobCardEditorWindow : DevExpress.Xpf.Core.ThemedWindow
    {
        public static List<JobCardCatalogOption> QueryCatalogItems(IDbConnection conn)
        {
            var rows = new List<JobCardCatalogOption>();
            // The subquery takes the rate with the lowest price_Id, and COALESCE gives 0 when an
            // item has none; the LEFT JOIN keeps ungrouped items, whose stock_type defaults to 1.
            foreach (dynamic row in conn.Query<dynamic>(
                @"SELECT i.Id, i.name, IFNULL(i.packing, '') AS packing,
                         COALESCE((SELECT r.rate FROM Item_rates r WHERE r.item_Id = i.Id ORDER BY r.price_Id LIMIT 1), 0) AS rate,
                         IFNULL(g.stock_type, 1) AS stock_type, IFNULL(g.group_name, '') AS group_name,
                         IFNULL(g.packing_label, '') AS packing_label
                  FROM Items i LEFT JOIN Item_groups g ON i.Group_Id = g.Id
                  WHERE IFNULL(i.is_deleted, 0) = 0 ORDER BY i.name LIMIT 1000;"))
            {
                // The ?? fallbacks keep the Trim calls below from failing on null.
                string group = Convert.ToString(row.group_name) ?? string.Empty;
                string packingLabel = Convert.ToString(row.packing_label) ?? string.Empty;
                string packing = Convert.ToString(row.packing) ?? string.Empty;
                // A trimmed, case-insensitive "Sublet" in any one of the three fields counts, so "
                // sublet " in packing is enough.
                bool isSublet = string.Equals(group.Trim(), "Sublet", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(packingLabel.Trim(), "Sublet", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(packing.Trim(), "Sublet", StringComparison.OrdinalIgnoreCase);
                // Stock type 2 with sublet packing gives IsService and IsSublet true, while stock
                // type 4 alone gives IsService true and IsSublet false.
                rows.Add(new JobCardCatalogOption { Id = Convert.ToInt64(row.Id), Name = Convert.ToString(row.name) ?? string.Empty, Rate = row.rate == null ? 0m : Convert.ToDecimal(row.rate), IsService = Convert.ToInt32(row.stock_type) == 3 || Convert.ToInt32(row.stock_type) == 4 || isSublet, IsSublet = isSublet });
            }
            // Empty when no active items exist.
            return rows;
        }
    }
}
