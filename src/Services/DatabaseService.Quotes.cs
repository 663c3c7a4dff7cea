/*
 * Stores and reads sales quotes in the SQLite quotes table through Dapper. GenerateQuoteNumber
 * builds a number from today's local date plus a four-digit counter. SaveQuote inserts a
 * QuoteRecord with its line items serialized to JSON and returns the new row id. UpdateQuoteStatus
 * and SetQuoteSynced then change that row by its quote number, and GetQuotes reads rows back
 * through MapQuoteRow. Each method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Dapper;
using TelsaBex.Models;
using Newtonsoft.Json;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Takes the most recently inserted quote with today's prefix, ordered by id rather than by
        /// number, and adds one to its last dash-separated segment. If that quote ends in -0007,
        /// the result ends in -0008; with no quote today it ends in -0001. D4 is a minimum width,
        /// so counts past 9999 simply grow longer.
        /// </summary>
        public string GenerateQuoteNumber()
        {
            using var conn = GetConnection();
            string prefix = $"QT-{DateTime.Now:yyyyMMdd}-";
            string? last = conn.ExecuteScalar<string>(
                "SELECT quote_number FROM quotes WHERE quote_number LIKE @p ORDER BY id DESC LIMIT 1",
                new { p = prefix + "%" });
            int seq = 1;
            if (last != null)
            {
                var parts = last.Split('-');
                // If the last segment does not parse as an int, seq stays at 1.
                if (parts.Length >= 3 && int.TryParse(parts[parts.Length - 1], out int n))
                    seq = n + 1;
            }
            return $"{prefix}{seq:D4}";
        }

        public long SaveQuote(QuoteRecord q)
        {
            using var conn = GetConnection();
                
            // The decimal totals are passed as double, and both dates are written as round-trip O
            // strings.
            string itemsJson = JsonConvert.SerializeObject(q.Items);
            conn.Execute(@"
                INSERT INTO quotes
                    (quote_number, customer_name, customer_phone, customer_email,
                     subtotal, tax_total, discount_total, total_amount,
                     status, notes, items_json, created_at, valid_until,
                     cashier_name, branch_id, branch_name, cloud_id, sync_status)
                VALUES
                    (@QuoteNumber, @CustomerName, @CustomerPhone, @CustomerEmail,
                     @Subtotal, @TaxTotal, @DiscountTotal, @TotalAmount,
                     @Status, @Notes, @itemsJson, @CreatedAt, @ValidUntil,
                     @CashierName, @BranchId, @BranchName, @CloudId, @SyncStatus)",
                new
                {
                    q.QuoteNumber,
                    q.CustomerName,
                    q.CustomerPhone,
                    q.CustomerEmail,
                    Subtotal      = (double)q.Subtotal,
                    TaxTotal      = (double)q.TaxTotal,
                    DiscountTotal = (double)q.DiscountTotal,
                    TotalAmount   = (double)q.TotalAmount,
                    Status        = q.Status,
                    Notes         = q.Notes,
                    itemsJson,
                    CreatedAt     = q.CreatedAt.ToString("O"),
                    ValidUntil    = q.ValidUntil.ToString("O"),
                    q.CashierName,
                    q.BranchId,
                    q.BranchName,
                    q.CloudId,
                    q.SyncStatus
                });
                
            // last_insert_rowid is scoped to the connection, so it must run on this same
            // connection, right after the INSERT, to return this quote's id.
            return conn.ExecuteScalar<long>("SELECT last_insert_rowid()");
        }

        public void UpdateQuoteStatus(string quoteNumber, string status)
        {
            using var conn = GetConnection();
            conn.Execute("UPDATE quotes SET status = @status WHERE quote_number = @quoteNumber",
                new { status = status, quoteNumber = quoteNumber });
        }
        
        public void SetQuoteSynced(string quoteNumber, int cloudId)
        {
            using var conn = GetConnection();
            conn.Execute("UPDATE quotes SET sync_status = 'SYNCED', cloud_id = @cloudId WHERE quote_number = @quoteNumber",
                new { cloudId, quoteNumber = quoteNumber });
        }

        public List<QuoteRecord> GetQuotes(string? status = null, string? search = null, int limit = 100)
        {
            using var conn = GetConnection();
            string where = "1=1";
            if (!string.IsNullOrEmpty(status))  where += " AND status = @status";
            if (!string.IsNullOrEmpty(search))  where += " AND (quote_number LIKE @search OR customer_name LIKE @search OR customer_phone LIKE @search)";
            
            // The status and search conditions are added only for non-empty values, but all three
            // parameters are always bound. Search is wrapped in % so it matches anywhere in the
            // quote number, customer name or phone. Rows come back newest first, at most limit of
            // them.
            return conn.Query($"SELECT * FROM quotes WHERE {where} ORDER BY id DESC LIMIT @limit",
                new { status = status, search = "%" + search + "%", limit })
                .Select(r => MapQuoteRow(r))
                .Cast<QuoteRecord>()
                .ToList();
        }
    }
}
