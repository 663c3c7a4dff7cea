/*
 * Plain data classes carry results and records for sync, login, inventory, end-of-day reporting,
 * layaways, promotions and quotes between the rest of the program. They hold no behaviour beyond a
 * few read-only properties that derive totals, percentages, expiry and display status from the
 * stored fields. Those derived values are computed on every read, so they always reflect the
 * current stored values.
 */
namespace TelsaBex.Models;

public class SyncResult
{
    public bool   Success    { get; set; }
    public string Message    { get; set; } = "";
    public int    Synced     { get; set; }
    public int    Failed     { get; set; }
}

public class LoginResult
{
    public bool   Success   { get; set; }
    public string Message   { get; set; } = "";
    public User?  User      { get; set; }
    public bool   IsOffline { get; set; }
}

public class InventoryRecord
{
    public int     productId { get; set; }
    public int     locationId{ get; set; }
    public int     branchId  { get; set; }
    public decimal qty       { get; set; }
}

/// <summary>
/// Every dictionary here uses a case-insensitive comparer, so tender or department keys such as
/// "Cash" and "CASH" share one entry.
/// </summary>
public class ZReportDetail
{
    public Dictionary<string, decimal> TenderSales    { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int>     TenderCounts   { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, decimal> TenderDeclared { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, decimal> TenderShort    { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, decimal> DepartmentSales{ get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public decimal OpeningFloat    { get; set; }
    public decimal TotalSales      { get; set; }
    public decimal TotalReturns    { get; set; }
    public decimal TotalTax        { get; set; }
    public decimal TotalDiscount   { get; set; }
    public decimal TotalCostOfGoods{ get; set; }
    public int     TxCount         { get; set; }
    public int     ReturnCount     { get; set; }
    public int     CustomerCount   { get; set; }
    public decimal VatAmount       { get; set; }
    public decimal TaxExempt       { get; set; }
    /// <summary>
    /// Both NetSales and ClosingTotal return TotalSales minus TotalReturns; for example, sales 1000
    /// and returns 150 give 850.
    /// </summary>
    public decimal NetSales        => TotalSales - TotalReturns;
    public decimal ClosingTotal    => TotalSales - TotalReturns;
    /// <summary>
    /// Sums every declared tender and subtracts net sales; OpeningFloat is not part of this sum.
    /// For example, declared 800 plus 40 against net 850 gives -10, so a negative value is a
    /// shortfall. With no declarations, the result is minus the net sales.
    /// </summary>
    public decimal OverShort       => TenderDeclared.Values.Sum() - (TotalSales - TotalReturns);
}

public class LayawayRecord
{
    public int            Id             { get; set; }
    public string         LayawayNumber  { get; set; } = "";
    public string         CustomerName   { get; set; } = "";
    public string         CustomerPhone  { get; set; } = "";
    public decimal        TotalAmount    { get; set; }
    public decimal        DepositAmount  { get; set; }
    public decimal        AmountPaid     { get; set; }
    /// <summary>
    /// Balance is stored on its own; nothing in this class recalculates it from TotalAmount and
    /// AmountPaid.
    /// </summary>
    public decimal        Balance        { get; set; }
    public string         Status         { get; set; } = "ACTIVE";
    public string         DueDate        { get; set; } = "";
    public string         Notes          { get; set; } = "";
    /// <summary>
    /// A zero or negative TotalAmount yields 0 instead of dividing; for example, paid 250 of 1000
    /// gives 25. The result is not capped, so a payment above the total gives more than 100.
    /// </summary>
    public decimal        PercentPaid    => TotalAmount > 0
                            ? (AmountPaid / TotalAmount) * 100 : 0;
    public List<LayawayLineItem>    Items    { get; set; } = new();
    public List<LayawayPaymentRecord> Payments { get; set; } = new();
}

public class LayawayPaymentRecord
{
    public decimal Amount     { get; set; }
    public string  TenderType { get; set; } = "CASH";
    public string  Reference  { get; set; } = "";
    public string  PaidAt     { get; set; } = "";
}

public class Promotion
{
    public int    Id            { get; set; }
    public string Name          { get; set; } = "";
    public string DiscountType  { get; set; } = "PERCENT";
    public decimal DiscountValue{ get; set; }
    public string AppliesTo     { get; set; } = "ALL";
    public List<PromotionItem> Items { get; set; } = new();
}
/// <summary>
/// Either id may be null; nothing in this class requires one or both to be set.
/// </summary>
public class PromotionItem
{
    public int? ProductId  { get; set; }
    public int? CategoryId { get; set; }
}

public class LayawayLineItem
{
    public string  ProductName { get; set; } = "";
    public string  Sku         { get; set; } = "";
    public decimal Quantity    { get; set; }
    public decimal UnitPrice   { get; set; }
    public decimal LineTotal   { get; set; }
}

public class QuoteRecord
{
    public int      Id            { get; set; }
    public string   QuoteNumber   { get; set; } = "";
    public string   CustomerName  { get; set; } = "";
    public string   CustomerPhone { get; set; } = "";
    public string   CustomerEmail { get; set; } = "";
    public decimal  Subtotal      { get; set; }
    public decimal  TaxTotal      { get; set; }
    public decimal  DiscountTotal { get; set; }
    public decimal  TotalAmount   { get; set; }
    public string   Status        { get; set; } = "OPEN";
    public string   Notes         { get; set; } = "";
    public string   CashierName   { get; set; } = "";
    public int      BranchId      { get; set; }
    public string   BranchName    { get; set; } = "";
    public int      CloudId       { get; set; }
    public string   SyncStatus    { get; set; } = "PENDING";
    public DateTime CreatedAt     { get; set; }
    public DateTime ValidUntil    { get; set; }
    /// <summary>
    /// Compares calendar dates only, against the local DateTime.Today, so a quote valid until today
    /// stays unexpired until the date changes.
    /// </summary>
    public bool     IsExpired     => ValidUntil.Date < DateTime.Today;
    /// <summary>
    /// Only a quote whose Status is exactly "OPEN" (case-sensitive) is shown as "EXPIRED" once past
    /// its date; every other status is returned unchanged.
    /// </summary>
    public string   StatusDisplay => Status == "OPEN" && IsExpired ? "EXPIRED" : Status;
    public List<QuoteLineItem> Items { get; set; } = new();
}

public class QuoteLineItem
{
    public int     ProductId      { get; set; }
    public string  ProductName    { get; set; } = "";
    public string  Sku            { get; set; } = "";
    public decimal Quantity       { get; set; }
    public decimal UnitPrice      { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate        { get; set; }
    /// <summary>
    /// Holds a plain string defaulting to "inclusive"; nothing in this class checks it against a
    /// fixed set of values.
    /// </summary>
    public string  TaxMethod      { get; set; } = "inclusive";
    public decimal TaxAmount      { get; set; }
    public decimal LineTotal      { get; set; }
}
