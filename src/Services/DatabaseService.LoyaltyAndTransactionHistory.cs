/*
 * Reads and writes the SQLite tables behind sales history, loyalty points and a receipt counter,
 * with each method opening its own connection through GetConnection and disposing it on return.
 * Loyalty balances live on the customers row, while loyalty_sync_queue holds pending point
 * changes: callers queue entries, read them back ordered by id, and delete each by its row id once
 * handled. Transaction lists pass through MapTransactions, and the daily summary totals completed
 * non-return sales by tender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Dapper;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Returns null for a null or empty number or when no row matches; only the number and the
        /// eTIMS and KRA fields are filled, with NULL columns becoming empty strings.
        /// </summary>
        public Transaction? GetTransactionByNumber(string txNumber)
        {
            if (string.IsNullOrEmpty(txNumber)) return null;
            using var conn = GetConnection();
            var row = conn.Query("SELECT * FROM transactions WHERE transaction_number = @n LIMIT 1", new { n = txNumber }).FirstOrDefault();
            if (row == null) return null;
            
            return new Transaction
            {
                TransactionNumber = (string)(row.transaction_number ?? ""),
                EtimsInvoiceNo = (string)(row.etims_invoice_no ?? ""),
                EtimsCuNo = (string)(row.etims_cu_no ?? ""),
                EtimsQrCode = (string)(row.etims_qr_code ?? ""),
                EtimsScuId = (string)(row.etims_scu_id ?? ""),
                CustomerKraPin = (string)(row.customer_kra_pin ?? "")
            };
        }

        /// <summary>
        /// A missing setting or an unparsable value counts as 0, so the first call stores and
        /// returns 1; if the stored value is "41", then "42" is written back and 42 returned.
        /// </summary>
        public int GetNextTisReceiptNumber()
        {
            using var conn = GetConnection();
            var valStr = conn.QueryFirstOrDefault<string>("SELECT value FROM app_settings WHERE key = 'tis_receipt_counter'");
            
            int current = 0;
            if (int.TryParse(valStr ?? "0", out int parsed))
            {
                current = parsed;
            }
            
            int next = current + 1;
            // The upsert creates the setting row on first use and overwrites its value afterwards.
            conn.Execute(@"INSERT INTO app_settings (key, value) VALUES ('tis_receipt_counter', @v)
                           ON CONFLICT(key) DO UPDATE SET value = @v", new { v = next.ToString() });
                           
            return next;
        }

        public int GetCustomerLoyaltyPointsLocal(int customerId)
        {
            using var conn = GetConnection();
            // NULL points read as 0, and an unknown customer also yields 0 because
            // QueryFirstOrDefault<int> returns default(int) when no row comes back.
            return conn.QueryFirstOrDefault<int>(
                "SELECT COALESCE(loyalty_points, 0) FROM customers WHERE id = @id",
                new { id = customerId }
            );
        }

        public void SetCustomerLoyaltyPointsLocal(int customerId, int points)
        {
            using var conn = GetConnection();
            // Overwrites the stored balance outright; an unknown id changes no row.
            conn.Execute("UPDATE customers SET loyalty_points = @p WHERE id = @id", new { p = points, id = customerId });
        }

        public void UpdateCustomerLoyaltyPointsLocal(int customerId, int pointsToAdd)
        {
            using var conn = GetConnection();
            // Adding inside SQL lets a NULL balance start from 0; a negative pointsToAdd deducts
            // points.
            conn.Execute("UPDATE customers SET loyalty_points = COALESCE(loyalty_points, 0) + @p WHERE id = @id", new { p = pointsToAdd, id = customerId });
        }

        public void QueueLoyaltySync(int customerId, int points, string txRef)
        {
            using var conn = GetConnection();
            conn.Execute("INSERT INTO loyalty_sync_queue (customer_id, points, tx_ref) VALUES (@c, @p, @t)",
                         new { c = customerId, p = points, t = txRef });
        }

        /// <summary>
        /// The id in the last tuple slot is the queue row id that DeleteQueuedLoyaltySync expects,
        /// not the customer id.
        /// </summary>
        public List<(int customerId, int points, string txRef, int id)> GetQueuedLoyaltySync()
        {
            using var conn = GetConnection();
            var rows = conn.Query("SELECT id, customer_id, points, tx_ref FROM loyalty_sync_queue ORDER BY id");
            return rows.Select(r => (
                (int)r.customer_id,
                (int)r.points,
                (string)(r.tx_ref ?? ""),
                (int)r.id
            )).ToList();
        }

        public void DeleteQueuedLoyaltySync(int rowId)
        {
            using var conn = GetConnection();
            conn.Execute("DELETE FROM loyalty_sync_queue WHERE id = @id", new { id = rowId });
        }

        public List<Transaction> GetAllTransactions(int limit = 100)
        {
            using var conn = GetConnection();
            // Newest first by created_at, returning at most limit rows.
            var transactions = conn.Query("SELECT * FROM transactions ORDER BY created_at DESC LIMIT @limit", new { limit }).ToList();
            return MapTransactions(transactions);
        }

        public List<Transaction> GetTransactionsByDate(DateTime date)
        {
            using var conn = GetConnection();
            // Rows match when SQLite's date() of transaction_date equals this yyyy-MM-dd string,
            // so any time of day in date is ignored.
            string dateStr = date.ToString("yyyy-MM-dd");
            var transactions = conn.Query(
                "SELECT * FROM transactions WHERE date(transaction_date) = @dateStr ORDER BY created_at DESC",
                new { dateStr }
            ).ToList();
            return MapTransactions(transactions);
        }

        public (decimal cash, decimal mpesa, decimal card, int count) GetDailySummary(DateTime date)
        {
            using var conn = GetConnection();
            string dateStr = date.ToString("yyyy-MM-dd");
            
            // Only COMPLETED sales count, and a NULL is_return is treated as not a return.
            var txns = conn.Query(
                "SELECT tender_type, total_amount FROM transactions WHERE date(transaction_date) = @dateStr AND status = 'COMPLETED' AND (is_return IS NULL OR is_return = 0)",
                new { dateStr }
            ).ToList();

            decimal cash = 0, mpesa = 0, card = 0;
            int count = txns.Count;

            foreach (var t in txns)
            {
                decimal txnTotal = (decimal)t.total_amount;
                // A NULL tender counts as cash, and any tender other than CASH or MPESA is added
                // to card; for example, sales of 100 CASH, 50 MPESA and 30 under a third type give
                // (100, 50, 30, 3).
                string tender = (string)(t.tender_type ?? "CASH");
                
                if (tender == "CASH") cash += txnTotal;
                else if (tender == "MPESA") mpesa += txnTotal;
                else card += txnTotal;
            }

            return (cash, mpesa, card, count);
        }
    }
}
