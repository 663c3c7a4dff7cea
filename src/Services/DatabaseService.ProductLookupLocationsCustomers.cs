/*
 * Reads and writes products, locations and customers in the local SQLite store through Dapper,
 * opening and disposing a connection on each call. Product reads and counts treat rows with
 * is_active 1 or NULL as active. Location reads drop fuel, car wash and hotel types and fall back
 * to all branches when one branch has none. Both upserts stamp last_updated with the current UTC
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        #region Cart Operations
        public Product GetProductByBarcode(string barcode)
        {
            using var connection = GetConnection();
            // One input is matched against both barcode and sku; with several matches, the first
            // row SQLite returns is used, as there is no ORDER BY.
            var row = connection.QueryFirstOrDefault(
                "SELECT * FROM products WHERE (barcode = @barcode OR sku = @barcode) AND (is_active = 1 OR is_active IS NULL)",
                new { barcode = barcode });
            if (row == null) return null;

            // Null columns become defaults, so a missing tax_rate yields 16 and a missing
            // tax_method yields "inclusive".
            return new Product
            {
                Id = (int)row.id,
                Sku = (string)(row.sku ?? ""),
                Name = (string)(row.name ?? ""),
                Price = row.price != null ? (decimal)row.price : 0m,
                CostPrice = row.cost_price != null ? (decimal)row.cost_price : 0m,
                TaxRate = row.tax_rate != null ? (decimal)row.tax_rate : 16m,
                TaxMethod = (string)(row.tax_method ?? "inclusive"),
                Barcode = (string)(row.barcode ?? "")
            };
        }

        public int GetProductCount()
        {
            using var connection = GetConnection();
            return connection.ExecuteScalar<int>("SELECT COUNT(*) FROM products WHERE (is_active = 1 OR is_active IS NULL)");
        }
        #endregion

        #region Location Operations

        public void UpsertLocation(Location location)
        {
            using var connection = GetConnection();
            // INSERT OR REPLACE removes any row with the same key before inserting, so unlisted
            // columns revert to defaults, and is_active is written as 1, reactivating the
            // location.
            connection.Execute(@"
                INSERT OR REPLACE INTO locations
                (id, location_code, location_name, location_type, branch_id, is_active, last_updated)
                VALUES (@Id, @LocationCode, @LocationName, @LocationType, @BranchId, 1, @LastUpdated)",
                new
                {
                    location.Id,
                    location.LocationCode,
                    location.LocationName,
                    location.LocationType,
                    location.BranchId,
                    LastUpdated = DateTime.UtcNow.ToString("O")
                });
        }

        // SQL filter to exclude fuel/carwash/hotel locations
        private static string RetailLocationFilter =>
            "AND (location_type NOT IN ('FUEL','CARWASH','HOTEL') OR location_type IS NULL)";

        public List<Location> GetLocations(int branchId)
        {
            using var connection = GetConnection();
            // RetailLocationFilter starts with AND and must follow a WHERE; its IS NULL branch
            // keeps untyped locations, which NOT IN alone drops because comparing NULL yields
            // NULL.
            var rows = connection.Query(
                "SELECT * FROM locations WHERE branch_id = @branchId AND (is_active = 1 OR is_active IS NULL) " + RetailLocationFilter,
                new { branchId = branchId }).ToList();

            if (!rows.Any())
            {
                // A branch with no retail locations gets every active retail location from all
                // branches, so the list is empty only if none exist anywhere.
                rows = connection.Query(
                    "SELECT * FROM locations WHERE (is_active = 1 OR is_active IS NULL) " + RetailLocationFilter).ToList();
            }

            // A null branch_id maps to 1 and null text columns to empty strings.
            return rows.Select(r => new Location
            {
                Id = (int)r.id,
                LocationCode = (string)(r.location_code ?? ""),
                LocationName = (string)(r.location_name ?? ""),
                LocationType = (string)(r.location_type ?? ""),
                BranchId = (int)(r.branch_id ?? 1)
            }).ToList();
        }
        #endregion

        #region Customer Operations

        public void UpsertCustomer(Customer customer)
        {
            using var connection = GetConnection();
            // Every column is overwritten from the object, so unset Customer properties replace
            // stored values.
            connection.Execute(@"
                INSERT OR REPLACE INTO customers
                (id, first_name, last_name, phone, email, loyalty_card, loyalty_points, balance, credit_limit, payment_terms, last_updated)
                VALUES (@Id, @FirstName, @LastName, @Phone, @Email, @LoyaltyCard, @LoyaltyPoints, @Balance, @CreditLimit, @PaymentTerms, @LastUpdated)",
                new
                {
                    customer.Id,
                    customer.FirstName,
                    customer.LastName,
                    customer.Phone,
                    customer.Email,
                    customer.LoyaltyCard,
                    customer.LoyaltyPoints,
                    customer.Balance,
                    customer.CreditLimit,
                    customer.PaymentTerms,
                    LastUpdated = DateTime.UtcNow.ToString("O")
                });
        }

        #endregion
    }
}
