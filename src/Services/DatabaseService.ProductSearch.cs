/*
 * Searches active products by name, SKU or barcode and returns them with their summed stock. Stock
 * is joined from inventory, filtered by location first or else by branch. If no returned product
 * has stock, the search reruns with stock totalled across all inventory. Rows are then mapped to
 * Product with defaults for nulls and deduplicated by SKU.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using TelsaBex.Models;
using System.Collections.Generic;
using System.Linq;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        public List<Product> SearchProducts(string query, int? locationId = null, int? branchId = null)
        {
            using (var conn = GetConnection())
            {
                // A null or empty query becomes "%", which matches any row whose name, SKU or
                // barcode is not null.
                var searchParam = string.IsNullOrEmpty(query) ? "%" : $"%{query}%";
                
                // A location filter takes priority over a branch filter, and ids of zero or less
                // count as absent; for example, locationId 0 with branchId 3 scopes stock to
                // branch 3.
                string stockJoin = locationId.HasValue && locationId > 0 
                    ? "LEFT JOIN inventory i ON i.product_id = p.id AND i.location_id = @locationId"
                    : (branchId.HasValue && branchId > 0 
                        ? "LEFT JOIN inventory i ON i.product_id = p.id AND i.branch_id = @branchId" 
                        : "LEFT JOIN inventory i ON i.product_id = p.id");

                var rows = conn.Query<dynamic>($@"
                SELECT p.*,
                       COALESCE(SUM(i.quantity_on_hand), 0) as stock_qty
                FROM products p
                {stockJoin}
                WHERE (p.is_active = 1 OR p.is_active IS NULL) AND (
                    p.name LIKE @q OR p.sku LIKE @q OR p.barcode LIKE @q
                )
                GROUP BY p.id
                ORDER BY p.name LIMIT 100", new { q = searchParam, locationId = locationId ?? 0, branchId = branchId ?? 0 });

                
                // An empty result also takes this branch, because All returns true when there are
                // no rows.
                if (rows.All(r => (decimal)(r.stock_qty ?? 0m) == 0))
                {
                    rows = conn.Query<dynamic>(@"
                    SELECT p.*,
                           COALESCE(SUM(i.quantity_on_hand), 0) as stock_qty
                    FROM products p
                    LEFT JOIN inventory i ON i.product_id = p.id
                    WHERE (p.is_active = 1 OR p.is_active IS NULL) AND (
                        p.name LIKE @q OR p.sku LIKE @q OR p.barcode LIKE @q
                    )
                    GROUP BY p.id
                    ORDER BY p.name LIMIT 100", new { q = searchParam });
                }

                return rows.Select(r => new Product
                {
                    Id = (int)r.id,
                    Sku = r.sku ?? "",
                    Name = r.name ?? "",
                    Price = r.price != null ? (decimal)r.price : 0m,
                    CostPrice = r.cost_price != null ? (decimal)r.cost_price : 0m,
                    TaxRate = r.tax_rate != null ? (decimal)r.tax_rate : 16m,
                    TaxMethod = r.tax_method ?? "inclusive",
                    Barcode = r.barcode ?? "",
                    Category = r.category ?? "",
                    Brand = r.brand ?? "",
                    IsActive = r.is_active == 1,
                    StockQty = r.stock_qty != null ? (decimal)r.stock_qty : 0m
                }).GroupBy(p => (p.Sku, p.Sku == "" ? p.Id : 0)).Select(g => g.First()).ToList();
            }
        }
    }
}
