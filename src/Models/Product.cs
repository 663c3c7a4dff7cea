/*
 * Catalogue item as downloaded and cached, carrying price, tax settings, fiscal codes, stock and
 * an optional per-sale quantity limit.
 */
namespace TelsaBex.Models;

public class Product
{
    public int Id { get; set; }
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public decimal CostPrice { get; set; }
    /// <summary>
    /// The defaults of 16% and inclusive match the B code and the inclusive tax branch used for
    /// cart lines.
    /// </summary>
    public decimal TaxRate { get; set; } = 16.0m;
    public string TaxMethod { get; set; } = "inclusive";
    public string Barcode { get; set; } = "";
    public string Category { get; set; } = "";
    public string Brand { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public string EtimsItemCode { get; set; } = "";
    public string EtimsTaxCode { get; set; } = "B";
    public string EtimsItemClass { get; set; } = "";
    public decimal QuantityOnHand { get; set; }

    /// <summary>
    /// Preload writes this value into local inventory at location 0 when it is above zero.
    /// </summary>
    public decimal StockQty { get; set; }
    public bool IsReturn { get; set; }
    /// <summary>
    /// Zero or negative StockQty shows "-"; 4.50 shows "4.5".
    /// </summary>
    public string StockDisplay => StockQty > 0 ? StockQty.ToString("0.##") : "-";

    public bool PurchaseLimitEnabled { get; set; }
    public int MaxQtyPerTransaction { get; set; }
}
