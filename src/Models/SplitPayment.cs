/*
 * One tender's share of a split payment; Reference has no initializer, so it may be null.
 */
namespace TelsaBex.Models
{
    public class SplitPayment
    {
        public string TenderType { get; set; } = "CASH";
        public decimal Amount { get; set; }
        public string Reference { get; set; }
    }
}
