/*
 * Reads unsynced transactions from the local SQLite store and rebuilds them as Transaction
 * objects, filling defaults for missing columns.
 */
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using TelsaBex.Models;

namespace TelsaBex.Services;

public partial class DatabaseService
{
    /// <summary>
    /// Returns up to 200 rows whose sync_status is PENDING or FAILED, oldest created_at first, so
    /// failed rows keep coming back until their status changes.
    /// </summary>
    public List<Transaction> GetPendingTransactions()
    {
        // The connection is disposed on return; the closing ToList materializes every row inside
        // that scope.
        using var conn = GetConnection();
        // Null columns get defaults: integer IDs become 0 except CustomerId, which stays null; an
        // empty transaction_number falls back to offline_id; flags are true only when stored as 1,
        // so 2 reads false; null items_json yields an empty list.
        return conn.Query("SELECT * FROM transactions WHERE sync_status IN ('PENDING', 'FAILED') ORDER BY created_at LIMIT 200").Select(r => new Transaction
        {
            OfflineId = r.offline_id ?? "",
            TransactionNumber = string.IsNullOrEmpty((string)r.transaction_number) ? r.offline_id ?? "" : (string)r.transaction_number,
            BranchId = r.branch_id is not null ? (int)r.branch_id : 0,
            LocationId = r.location_id is not null ? (int)r.location_id : 0,
            RegisterId = r.register_id is not null ? (int)r.register_id : 0,
            CashierId = r.cashier_id is not null ? (int)r.cashier_id : 0,
            CustomerId = r.customer_id is not null ? (int)r.customer_id : null,
            TransactionDate = r.transaction_date is not null ? DateTime.Parse((string)r.transaction_date) : DateTime.UtcNow,
            Subtotal = Convert.ToDecimal(r.subtotal ?? 0),
            TaxTotal = Convert.ToDecimal(r.tax_total ?? 0),
            DiscountTotal = Convert.ToDecimal(r.discount_total ?? 0),
            TotalAmount = Convert.ToDecimal(r.total_amount ?? 0),
            TenderType = r.tender_type ?? "CASH",
            AmountTendered = Convert.ToDecimal(r.amount_tendered ?? 0),
            ChangeDue = Convert.ToDecimal(r.change_due ?? 0),
            Status = r.status ?? "COMPLETED",
            SyncStatus = r.sync_status ?? "PENDING",
            IsReturn = r.is_return is not null && Convert.ToInt32(r.is_return) == 1,
            OriginalTransactionNumber = r.original_transaction_number ?? "",
            CreatedOffline = r.created_offline is not null && Convert.ToInt32(r.created_offline) == 1,
            MpesaReceiptNumber = r.mpesa_receipt_number,
            MpesaPhone = r.mpesa_phone,
            Items = JsonConvert.DeserializeObject<List<TransactionItem>>((string)(r.items_json ?? "[]")) ?? new()
        }).ToList();
    }
}
