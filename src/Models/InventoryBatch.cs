/*
 * Stock batch with remaining quantity and optional dates, plus a one-line label for selection
 * lists.
 */
using System;

namespace TelsaBex.Models
{
    public class InventoryBatch
    {
        public int       Id                { get; set; }
        public string    BatchNumber       { get; set; } = "";
        public string    SupplierBatchRef  { get; set; } = "";
        public decimal   QuantityRemaining { get; set; }
        public DateTime? ExpiryDate        { get; set; }
        public DateTime? ManufactureDate   { get; set; }

        /// <summary>
        /// The expiry part is left out when ExpiryDate is null; quantity uses 0.##, so 12.50 shows
        /// as 12.5 and 3 as 3.
        /// </summary>
        public string DisplayLabel =>
            $"Batch {BatchNumber}" +
            (ExpiryDate.HasValue ? $"  |  Exp: {ExpiryDate.Value:dd MMM yyyy}" : "") +
            $"  |  Qty: {QuantityRemaining:0.##}";
    }
}
