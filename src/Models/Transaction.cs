/*
 * Sale or return header with its line items, as stored locally and sent to the server. SyncService
 * picks rows by sync and fiscal state, keys every update by OfflineId, and fills the Etims fields
 * from server replies.
 */
using System.Collections.Generic;

namespace TelsaBex.Models
{
    public class Transaction
    {
        public int BranchId { get; set; }
        public int LocationId { get; set; }
        public int RegisterId { get; set; }
        public int CashierId { get; set; }
        public int? CustomerId { get; set; }
        public DateTime TransactionDate { get; set; }
        public decimal Subtotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal AmountTendered { get; set; }
        public decimal ChangeDue { get; set; }
        public bool IsReturn { get; set; }
        public int CloudId { get; set; }
        public bool CreatedOffline { get; set; }
        /// <summary>
        /// True only for the exact upper-case text FISCALIZED; FAILED or empty both read false.
        /// </summary>
        public bool IsFiscalized => EtimsStatus == "FISCALIZED";
        public string? MpesaReceiptNumber { get; set; }
        public string? MpesaPhone { get; set; }
        public int LoyaltyPointsEarned { get; set; }
        public int LoyaltyPointsBefore { get; set; }
        public int LoyaltyPointsAfter { get; set; }
        public int LoyaltyPointsRedeemed { get; set; }
        public decimal LoyaltyDiscountApplied { get; set; }

        /// <summary>
        /// The key passed to every mark-synced, mark-failed and fiscal-status update in
        /// SyncService.
        /// </summary>
        public string OfflineId { get; set; } = "";

        /// <summary>
        /// Sent together with OfflineId when asking the server to fiscalize a sale that has already
        /// synced.
        /// </summary>
        public string TransactionNumber { get; set; } = "";
        public string TenderType { get; set; } = "CASH";
        public string Status { get; set; } = "COMPLETED";
        /// <summary>
        /// New records start as PENDING; SyncService later marks each one synced or failed by
        /// OfflineId.
        /// </summary>
        public string SyncStatus { get; set; } = "PENDING";
        public string OriginalTransactionNumber { get; set; } = "";
        public string EtimsStatus { get; set; } = "";
        public string EtimsInvoiceNo { get; set; } = "";
        public string EtimsCuNo { get; set; } = "";
        public string EtimsScuId { get; set; } = "";
        public string EtimsQrCode { get; set; } = "";
        public string EtimsIntrlData { get; set; } = "";
        public string CustomerKraPin { get; set; } = "";
        public string CreditNoteNo { get; set; } = "";
        public string CustomerName { get; set; } = "";

        public List<TransactionItem> Items { get; set; } = new();
    }

    public class TransactionItem
    {
        public int ProductId { get; set; }
        public int LocationId { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TaxRate { get; set; }
        public int? BatchId { get; set; }

        public string ProductName { get; set; } = "";
        public string Sku { get; set; } = "";
        public string LocationName { get; set; } = "";
        public string EtimsTaxCode { get; set; } = "B";
        public string BatchNumber { get; set; } = "";

        /// <summary>
        /// Same precedence as the cart line for explicit codes and for rates 16 and 8, but any
        /// other rate, 0 included, falls back to B rather than A, e.g. code "" at rate 0 gives B.
        /// </summary>
        public string EffectiveTaxCode =>
            !string.IsNullOrEmpty(EtimsTaxCode) && EtimsTaxCode != "B" ? EtimsTaxCode
            : TaxRate == 16m ? "B"
            : TaxRate == 8m ? "E"
            : !string.IsNullOrEmpty(EtimsTaxCode) ? EtimsTaxCode
            : "B";

        public decimal CostPrice { get; set; }
        /// <summary>
        /// Stored rather than computed, unlike the cart line's LineTotal.
        /// </summary>
        public decimal LineTotal { get; set; }
    }
}
