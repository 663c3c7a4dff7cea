/*
 * Loads promotions and their product and category links from SQLite through Dapper. A second query
 * runs for each promotion on the same connection to fill its Items list.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        public List<Promotion> GetActivePromotions()
        {
            using var conn = GetConnection();
            // Every row of promotions is read. A null name becomes an empty string, a null
            // discount_type becomes PERCENT and a null applies_to becomes ALL, while id and
            // discount_value are cast directly.
            var promotions = conn.Query("SELECT id, name, discount_type, discount_value, applies_to FROM promotions")
                                .Select(r => new Promotion
                                {
                                    Id = (int)r.id,
                                    Name = r.name ?? "",
                                    DiscountType = r.discount_type ?? "PERCENT",
                                    DiscountValue = (decimal)r.discount_value,
                                    AppliesTo = r.applies_to ?? "ALL"
                                }).ToList();

            // Fetch items for each promotion (eager fetching).
            foreach (var p in promotions)
            {
                // A link row may name a product, a category or neither, so a database null stays
                // null instead of reaching the int cast.
                p.Items = conn.Query("SELECT product_id, category_id FROM promotion_items WHERE promotion_id = @Id", new { p.Id })
                             .Select(r => new PromotionItem
                             {
                                 ProductId   = r.product_id == null ? (int?)null : (int)r.product_id,
                                 CategoryId  = r.category_id == null ? (int?)null : (int)r.category_id
                             }).ToList();
            }
            
            return promotions;
        }
    }
}
