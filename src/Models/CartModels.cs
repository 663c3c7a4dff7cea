/*
 * Defines a cart line that works out its net total, tax and tax code from price, quantity,
 * discount and rate, plus a holder for the fiscal result of a sale.
 */
namespace TelsaBex.Models
{
    public class CartItem
    {
        public int ProductId { get; set; }
        public string Sku { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal UnitPrice { get; set; }
        public decimal Quantity { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal DiscountAmount { get; set; }
        public bool DiscountIsAmount { get; set; }
        public decimal TaxRate { get; set; }
        public string EtimsTaxCode { get; set; } = "B";

        /// <summary>
        /// An explicit code other than B wins; otherwise the rate decides, e.g. rate 8 gives E,
        /// rate 0 gives A, and rate 16 or any other rate such as 5 gives B.
        /// </summary>
        public string EffectiveTaxCode =>
            !string.IsNullOrEmpty(EtimsTaxCode) && EtimsTaxCode != "B" ? EtimsTaxCode
            : (string.IsNullOrEmpty(EtimsTaxCode) || EtimsTaxCode == "B") && TaxRate != 16m
                ? (TaxRate == 8m ? "E" : TaxRate == 0m ? "A" : "B")
            : "B";

        public bool IsReturn { get; set; }
        public string TaxMethod { get; set; } = "inclusive";
        public int LocationId { get; set; }
        public string LocationName { get; set; } = "";
        public string LocationCode { get; set; } = "";
        public int? BatchId { get; set; }
        public string BatchNumber { get; set; } = "";

        /// <summary>
        /// Only DiscountAmount is subtracted, e.g. 50 × 3 − 10 = 140; DiscountPercent does not
        /// enter this figure.
        /// </summary>
        public decimal LineTotal => (UnitPrice * Quantity) - DiscountAmount;

        public decimal TaxAmount
        {
            get
            {
                // Any TaxMethod other than exactly "inclusive" adds tax on top: for a 116 line at
                // 16%, inclusive gives 116 − 116/1.16 = 16, otherwise 116 × 0.16 = 18.56.
                if (TaxMethod == "inclusive")
                    return LineTotal - (LineTotal / (1 + TaxRate / 100));
                return LineTotal * (TaxRate / 100);
            }
        }
    }

    public class EtimsInfo
    {
        public bool IsFiscalized => Status == "FISCALIZED";
        public string Status { get; set; } = "";
        public string InvoiceNo { get; set; } = "";
        public string CuNo { get; set; } = "";
        public string QrCode { get; set; } = "";
        public string Error { get; set; } = "";
    }
}
