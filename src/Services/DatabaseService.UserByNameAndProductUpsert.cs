/*
 * Reads and writes local SQLite rows for users and products through Dapper, each method opening
 * its own connection from GetConnection and disposing it when the method returns. The username
 * lookup maps a dynamic row onto a User, and the product upsert flattens a Product into column
 * parameters and overwrites any conflicting row.
 */
using System;
using Dapper;
using Microsoft.Data.Sqlite;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    /// <summary>
    /// Database service for local SQLite operations
    /// Handles POS sales, customers, products, and offline transactions
    /// </summary>
    public partial class DatabaseService
    {
        // User CRUD operations for local authentication
        /// <summary>
        /// Gets user by username for local authentication
        /// </summary>
        public User? GetUserByUsername(string username)
        {
            using var connection = GetConnection();
            // Only active users match, so unknown and deactivated names both give null; if several
            // rows match, the first one returned is used.
            var userRow = connection.QueryFirstOrDefault(
                "SELECT * FROM users WHERE username = @username AND is_active = 1",
                new { username });

            if (userRow == null)
                return null;

            // SQLite integers arrive as 64-bit values, so id and branch_id are cast to int, and a
            // NULL branch_id would throw here. NULL text columns become empty strings, and
            // IsActive is always true because of the query filter.
            return new User
            {
                Id = (int)userRow.id,
                Username = userRow.username,
                Email = userRow.email ?? "",
                FirstName = userRow.first_name ?? "",
                LastName = userRow.last_name ?? "",
                Role = userRow.role ?? "",
                BranchId = (int)userRow.branch_id,
                PasswordHash = userRow.password_hash ?? "",
                IsActive = userRow.is_active == 1
            };
        }

        /// <summary>
        /// Adds or updates a product in the database
        /// </summary>
        public void UpsertProduct(Product product, string productJson = "")
        {
            using var connection = GetConnection();

            // INSERT OR REPLACE deletes any row that conflicts on a primary key or unique
            // constraint and inserts a fresh one, so every column is rewritten from these values.
            var sql = @"
                INSERT OR REPLACE INTO products
                (id, sku, name, price, cost_price, tax_rate, tax_method, barcode, category, brand, is_active, product_data, last_updated, etims_item_code, etims_tax_code, etims_item_class, purchase_limit_enabled, max_qty_per_transaction)
                VALUES (@Id, @Sku, @Name, @Price, @CostPrice, @TaxRate, @TaxMethod, @Barcode, @Category, @Brand, @IsActive, @ProductData, @LastUpdated, @EtimsItemCode, @EtimsTaxCode, @EtimsItemClass, @PurchaseLimitEnabled, @MaxQtyPerTransaction)";

            // Booleans are stored as 1 or 0 and the timestamp as an ISO 8601 round-trip UTC
            // string. Null eTIMS item code and class are stored as empty strings, while a null tax
            // code becomes "B".
            connection.Execute(sql, new
            {
                product.Id,
                product.Sku,
                product.Name,
                product.Price,
                product.CostPrice,
                product.TaxRate,
                product.TaxMethod,
                product.Barcode,
                product.Category,
                product.Brand,
                IsActive = product.IsActive ? 1 : 0,
                ProductData = productJson,
                LastUpdated = DateTime.UtcNow.ToString("O"),
                EtimsItemCode = product.EtimsItemCode ?? "",
                EtimsTaxCode = product.EtimsTaxCode ?? "B",
                EtimsItemClass = product.EtimsItemClass ?? "",
                PurchaseLimitEnabled = product.PurchaseLimitEnabled ? 1 : 0,
                product.MaxQtyPerTransaction
            });
        }

    }
}
