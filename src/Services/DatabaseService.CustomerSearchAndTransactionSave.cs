/*
 * Searches customers and saves sales transactions in a SQLite database through Dapper.
 * SearchCustomers filters customers by a substring typed by the user and turns each dynamic row
 * into a Customer, filling gaps with defaults. SaveTransaction writes one transaction as a single
 * row, storing booleans as 0 or 1, times as round-trip ISO 8601 text and line items as JSON. Each
 * method gets its own connection from GetConnection and disposes it when it returns, so no state
 * is shared between calls.
 */
using Microsoft.Data.Sqlite;
using Dapper;
using Newtonsoft.Json;
using System.Windows;
using TelsaBex.Models;

namespace TelsaBex.Services;

public partial class DatabaseService
{
    // customer search
    public List<Customer> SearchCustomers(string query)
    {
        using var conn = GetConnection();
        // A null or empty query returns the first 50 customers by first name. Any other text, even
        // spaces only, is wrapped as %text% and matched anywhere in five columns, capped at 30
        // rows; for example "07" matches phone "0712…".
        var rows = string.IsNullOrEmpty(query)
            ? conn.Query("SELECT * FROM customers ORDER BY first_name LIMIT 50")
            : conn.Query(@"
                    SELECT * FROM customers
                    WHERE first_name LIKE @q OR last_name LIKE @q 
                       OR phone LIKE @q OR loyalty_card LIKE @q OR email LIKE @q
                    ORDER BY first_name LIMIT 30", new { q = $"%{query}%" });

        // Null columns become empty strings, zero or "CASH" payment terms. ToList builds the list
        // before the connection is disposed.
        return rows.Select(r => new Customer
        {
            Id = (int)r.id,
            FirstName = r.first_name ?? "",
            LastName = r.last_name ?? "",
            Phone = r.phone ?? "",
            Email = r.email ?? "",
            LoyaltyCard = r.loyalty_card ?? "",
            LoyaltyPoints = (int)(r.loyalty_points ?? 0),
            Balance = (decimal)(r.balance ?? 0),
            CreditLimit = (decimal)(r.credit_limit ?? 0),
            PaymentTerms = r.payment_terms ?? "CASH"
        }).ToList();
    }

    // transaction saving
    public void SaveTransaction(Transaction tx)
    {
        // The connection lives only for this one statement.
        using var conn = GetConnection();
        // INSERT OR REPLACE overwrites any existing row that clashes on a unique constraint
        // instead of failing, so saving again replaces the row and resets created_at to the
        // current UTC time.
        conn.Execute(@"
                INSERT OR REPLACE INTO transactions
                (offline_id, transaction_number, is_return, original_transaction_number, branch_id, location_id, register_id, cashier_id,
                 customer_id, transaction_date, subtotal, tax_total, discount_total, total_amount,
                 tender_type, amount_tendered, change_due, status, sync_status, created_offline,
                 mpesa_receipt_number, mpesa_phone, customer_kra_pin, credit_note_no, items_json, created_at,
                 etims_status, etims_invoice_no, etims_cu_no, etims_qr_code, etims_scu_id, etims_intrl_data)
                VALUES
                (@OfflineId, @TransactionNumber, @IsReturn, @OriginalTransactionNumber, @BranchId, @LocationId, @RegisterId, @CashierId,
                 @CustomerId, @TransactionDate, @Subtotal, @TaxTotal, @DiscountTotal, @TotalAmount,
                 @TenderType, @AmountTendered, @ChangeDue, @Status, @SyncStatus, @CreatedOffline,
                 @MpesaReceiptNumber, @MpesaPhone, @CustomerKraPin, @CreditNoteNo, @ItemsJson, @CreatedAt,
                 @EtimsStatus, @EtimsInvoiceNo, @EtimsCuNo, @EtimsQrCode, @EtimsScuId, @EtimsIntrlData)",
            new
            {
                tx.OfflineId,
                tx.TransactionNumber,
                IsReturn = tx.IsReturn ? 1 : 0,
                OriginalTransactionNumber = tx.OriginalTransactionNumber ?? "",
                tx.BranchId,
                tx.LocationId,
                tx.RegisterId,
                tx.CashierId,
                tx.CustomerId,
                TransactionDate = tx.TransactionDate.ToString("O"),
                tx.Subtotal,
                tx.TaxTotal,
                tx.DiscountTotal,
                tx.TotalAmount,
                tx.TenderType,
                tx.AmountTendered,
                tx.ChangeDue,
                tx.Status,
                tx.SyncStatus,
                CreatedOffline = tx.CreatedOffline ? 1 : 0,
                tx.MpesaReceiptNumber,
                tx.MpesaPhone,
                CustomerKraPin = tx.CustomerKraPin ?? "",
                CreditNoteNo = tx.CreditNoteNo ?? "",
                ItemsJson = JsonConvert.SerializeObject(tx.Items),
                CreatedAt = DateTime.UtcNow.ToString("O"),
                tx.EtimsStatus,
                tx.EtimsInvoiceNo,
                tx.EtimsCuNo,
                tx.EtimsQrCode,
                tx.EtimsScuId,
                tx.EtimsIntrlData
            });
    }
}
