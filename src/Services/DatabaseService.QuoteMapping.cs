using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using TelsaBex.Models;

namespace TelsaBex.Services;

public partial class DatabaseService
{
    // =========================================================
    // QUOTES — Multi-branch quote system
    // =========================================================

    private static QuoteRecord MapQuoteRow(dynamic r) => new()
    {
        Id              = (int)r.id,
        QuoteNumber     = r.quote_number ?? "",
        CustomerName    = r.customer_name ?? "",
        CustomerPhone   = r.customer_phone ?? "",
        CustomerEmail   = r.customer_email ?? "",
        Subtotal        = (decimal)(double)(r.subtotal ?? 0.0),
        TaxTotal        = (decimal)(double)(r.tax_total ?? 0.0),
        DiscountTotal   = (decimal)(double)(r.discount_total ?? 0.0),
        TotalAmount     = (decimal)(double)(r.total_amount ?? 0.0),
        Status          = r.status ?? "OPEN",
        Notes           = r.notes ?? "",
        CashierName     = r.cashier_name ?? "",
        BranchId        = r.branch_id == null ? 0 : (int)r.branch_id,
        BranchName      = r.branch_name ?? "",
        CloudId         = r.cloud_id == null ? 0 : (int)r.cloud_id,
        SyncStatus      = r.sync_status ?? "PENDING",
        CreatedAt       = DateTime.TryParse((string?)r.created_at, out var createdAt) ? createdAt : default,
        ValidUntil      = DateTime.TryParse((string?)r.valid_until, out var validUntil) ? validUntil : default,
        Items           = JsonConvert.DeserializeObject<List<QuoteLineItem>>((string?)r.items_json ?? "[]") ?? new()
    };
}
