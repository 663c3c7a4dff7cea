/*
 * Looks up one product row by id with Dapper and maps the dynamic result into a Product, filling
 * defaults for null columns.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using TelsaBex.Models;

namespace TelsaBex.Services;

public partial class DatabaseService
{
    public Product? GetProductById(int id)
    {
        using var conn = GetConnection();
        // QueryFirstOrDefault yields null instead of throwing when no row matches the
        // parameterised id.
        var r = conn.QueryFirstOrDefault("SELECT * FROM products WHERE id = @id", new { id });
        if (r == null) return null;
        // StockQty is always 0 here; tax code defaults to "B", and the purchase limit counts as
        // enabled only when the column equals 1.
        return new Product
        {
            Id = (int)r.id,
            Name = r.name ?? "",
            Sku = r.sku ?? "",
            Price = r.price != null ? (decimal)r.price : 0,
            StockQty = 0,
            EtimsItemCode = r.etims_item_code ?? "",
            EtimsTaxCode = r.etims_tax_code ?? "B",
            EtimsItemClass = r.etims_item_class ?? "",
            PurchaseLimitEnabled = (r.purchase_limit_enabled != null && (int)r.purchase_limit_enabled == 1),
            MaxQtyPerTransaction = r.max_qty_per_transaction != null ? (int)r.max_qty_per_transaction : 0
        };
    }
}
