using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using Dapper;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Each row's NULL columns get fixed defaults: branch, location and register 1, cashier 0,
        /// amounts 0, tender CASH, status COMPLETED, sync PENDING. An empty transaction_number
        /// falls back to offline_id.
        /// </summary>
        private List<Transaction> MapTransactions(IEnumerable<dynamic> rows)
        {
            // A NULL transaction_date becomes the current time. A date text that DateTime.Parse
            // rejects throws, and the whole list fails, not just that row. NULL items_json gives
            // an empty item list.
            return rows.Select(r => new Transaction
            {
                OfflineId = (string)r.offline_id ?? "",
                TransactionNumber = string.IsNullOrEmpty((string)r.transaction_number) 
                    ? (string)r.offline_id ?? "" 
                    : (string)r.transaction_number,
                BranchId = (int)(r.branch_id ?? 1),
                LocationId = (int)(r.location_id ?? 1),
                RegisterId = (int)(r.register_id ?? 1),
                CashierId = (int)(r.cashier_id ?? 0),
                CustomerId = r.customer_id != null ? (int?)r.customer_id : null,
                TransactionDate = DateTime.Parse(r.transaction_date ?? DateTime.Now.ToString("O")),
                Subtotal = (decimal)(r.subtotal ?? 0),
                TaxTotal = (decimal)(r.tax_total ?? 0),
                DiscountTotal = (decimal)(r.discount_total ?? 0),
                TotalAmount = (decimal)(r.total_amount ?? 0),
                TenderType = r.tender_type ?? "CASH",
                AmountTendered = (decimal)(r.amount_tendered ?? 0),
                ChangeDue = (decimal)(r.change_due ?? 0),
                Status = r.status ?? "COMPLETED",
                SyncStatus = r.sync_status ?? "PENDING",
                IsReturn = r.is_return != null && (int)r.is_return == 1,
                OriginalTransactionNumber = r.original_transaction_number ?? "",
                CreatedOffline = (r.created_offline ?? 0) == 1,
                MpesaReceiptNumber = (string)r.mpesa_receipt_number,
                MpesaPhone = (string)r.mpesa_phone,
                CustomerKraPin = r.customer_kra_pin ?? "",
                CreditNoteNo = r.credit_note_no ?? "",
                EtimsStatus = r.etims_status ?? "",
                EtimsInvoiceNo = r.etims_invoice_no ?? "",
                EtimsCuNo = r.etims_cu_no ?? "",
                EtimsScuId = r.etims_scu_id ?? "",
                EtimsQrCode = r.etims_qr_code ?? "",
                EtimsIntrlData = r.etims_intrl_data ?? "",
                Items = Newtonsoft.Json.JsonConvert.DeserializeObject<List<TransactionItem>>(r.items_json ?? "[]") ?? new List<TransactionItem>()
            }).ToList();
        }
    }
}
