/*
 * Builds the end-of-day Z-report from completed transactions recorded after the previous Z-report,
 * and reads and writes app configuration as key/value rows. GetZReportDetail totals sales, tax,
 * discounts, returns, cost of goods, per-tender sales and per-product-name sales, then compares
 * each tender's expected takings with the amounts the cashier declared. GetSetting and SetSetting
 * are the only code here that touches the app_settings table, and each call opens its own
 * connection. LoadSettings, SaveSettings and the default-location helpers are built on those two.
 * SavePromotions replaces the stored promotions and their item links with the given list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Dapper;
using Newtonsoft.Json;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        // ==========================================================================
        // ===== Z-REPORT =====
        // ==========================================================================

        public ZReportDetail GetZReportDetail(Dictionary<string, decimal> declaredTenders, decimal openingFloat)
        {
            // Both queries below run on this one connection.
            using (var conn = GetConnection())
            {
                /*
                 * Z-Report summary since the last Z-Report timestamp.
                 */
                string lastZ = GetLastZReportTime();
                // With no previous Z-report, the window starts at local midnight today as a
                // round-trip ISO 8601 string. The comparison is strictly greater-than, so a
                // transaction stamped exactly at the boundary is left out.
                string since = !string.IsNullOrEmpty(lastZ) ? lastZ : DateTime.Today.ToString("O");

                // A NULL is_return counts as a sale. Returns are fetched separately so their
                // amounts never enter the sales, tax or tender totals.
                var txRows = conn.Query<dynamic>(@"
                SELECT tender_type, total_amount, tax_total, discount_total, customer_id, items_json
                FROM transactions
                WHERE transaction_date > @since AND status = 'COMPLETED'
                AND (is_return IS NULL OR is_return = 0)", new { since }).ToList();

                // Only total_amount is needed here; returns feed TotalReturns and ReturnCount and
                // nothing else.
                var retRows = conn.Query<dynamic>(@"
                SELECT total_amount FROM transactions
                WHERE transaction_date > @since AND status = 'COMPLETED'
                AND is_return = 1", new { since }).ToList();

                decimal totalSales = 0, totalReturns = 0, totalTax = 0, totalDiscount = 0, costOfGoods = 0;
                int txCount = txRows.Count, returnCount = retRows.Count;
                // Counts distinct non-null customer ids, so ids 7, 7, null and 9 give 2. Sales
                // with no customer are not counted.
                int customerCount = txRows.Where(r => r.customer_id != null).Select(r => (int)r.customer_id).Distinct().Count();

                // Case-insensitive keys make "cash" and "CASH" share one bucket.
                var tenderSales = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                var tenderCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Every known tender type is seeded with zero. Tenders with no sales still appear
                // in the report and in the declared-versus-expected comparison below.
                foreach (var t in AllTenderTypes) { tenderSales[t] = 0; tenderCounts[t] = 0; }

                var deptSales = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

                foreach (dynamic row in txRows)
                {
                    decimal amt = (decimal)(row.total_amount ?? 0);
                    decimal tax = (decimal)(row.tax_total ?? 0);
                    decimal disc = (decimal)(row.discount_total ?? 0);
                    // A missing tender type is treated as cash, and upper-casing keeps the keys
                    // uniform.
                    string tender = ((string)(row.tender_type ?? "CASH")).ToUpper();

                    totalSales += amt;
                    totalTax += tax;
                    totalDiscount += disc;

                    // A tender not in AllTenderTypes gets its own entry the first time it is seen,
                    // so its sales are kept.
                    if (!tenderSales.ContainsKey(tender)) { tenderSales[tender] = 0; tenderCounts[tender] = 0; }
                    tenderSales[tender] += amt;
                    tenderCounts[tender]++;

                    // Parse items for dept breakdown and COGS
                    try
                    {
                        // Items are stored as a JSON array, and a null column parses as an empty
                        // list. If a row's JSON fails to parse, the row still counts in the sales,
                        // tax and tender totals. It adds nothing to the department breakdown or to
                        // cost of goods.
                        var items = JsonConvert.DeserializeObject<List<TransactionItem>>((string)(row.items_json ?? "[]")) ?? new List<TransactionItem>();
                        foreach (var item in items)
                        {
                            // Lines are grouped by upper-cased product name, and blank names are
                            // pooled under GENERAL.
                            string dept = !string.IsNullOrEmpty(item.ProductName) ? item.ProductName.ToUpper() : "GENERAL";
                            if (!deptSales.ContainsKey(dept)) deptSales[dept] = 0;
                            deptSales[dept] += item.LineTotal;
                            /*
                             * COGS: purchase price × qty
                             */
                            costOfGoods += item.CostPrice * item.Quantity;
                        }
                    }
                    catch { /* ignore parse errors */ }
                }

                // Returns are summed as stored; nothing here subtracts them from TotalSales.
                foreach (dynamic row in retRows)
                    totalReturns += (decimal)(row.total_amount ?? 0);

                /*
                 * DECLARED TENDER MIX:
                 * expected = sales for that tender (+ opening float for CASH).
                 * short = declared - expected (negative = short)
                 */
                decimal vatAmount = totalTax;
                // VatAmount simply mirrors TotalTax, and TaxExempt is always reported as zero.
                decimal taxExempt = 0;

                var tenderShort = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in tenderSales)
                {
                    // A tender the cashier did not declare counts as declared zero, so its whole
                    // expected amount shows as short.
                    decimal declared = declaredTenders.ContainsKey(kv.Key) ? declaredTenders[kv.Key] : 0;
                    // Example: opening float 100, cash sales 500 and declared cash 550 give
                    // expected 600 and short -50. The float is added only for the exact key
                    // "CASH".
                    decimal expected = kv.Key == "CASH" ? openingFloat + kv.Value : kv.Value;
                    tenderShort[kv.Key] = declared - expected;
                }

                return new ZReportDetail
                {
                    OpeningFloat = openingFloat,
                    TotalSales = totalSales,
                    TotalReturns = totalReturns,
                    TotalTax = totalTax,
                    TotalDiscount = totalDiscount,
                    TotalCostOfGoods = costOfGoods,
                    TxCount = txCount,
                    ReturnCount = returnCount,
                    CustomerCount = customerCount,
                    VatAmount = vatAmount,
                    TaxExempt = taxExempt,
                    TenderSales = tenderSales,
                    TenderCounts = tenderCounts,
                    TenderDeclared = declaredTenders,
                    TenderShort = tenderShort,
                    DepartmentSales = deptSales
                };
            }
        }

        // ==========================================================================
        // ===== SETTINGS =====
        // ==========================================================================

        public string GetSetting(string key, string defaultValue = "")
        {
            using var conn = GetConnection();
            // Returns defaultValue both when the key has no row and when its stored value is NULL.
            return conn.QueryFirstOrDefault<string>("SELECT value FROM app_settings WHERE key = @key", new { key }) ?? defaultValue;
        }

        /// <summary>
        /// Every value is stored as text, so callers convert numbers and booleans themselves, as
        /// SaveSettings does.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            using var conn = GetConnection();
            conn.Execute(@"
                INSERT OR REPLACE INTO app_settings (key, value) VALUES (@key, @value)", new { key, value });
        }

        /// <summary>
        /// Reads each key with its own GetSetting call, and so its own connection. A numeric value
        /// that fails to parse falls back to a fixed number or to a fresh AppSettings instance's
        /// default. A boolean is true only for the exact lower-case text "true". The auto_print key
        /// feeds both PrintReceiptAutomatically and AutoPrintReceipt.
        /// </summary>
        public AppSettings LoadSettings()
        {
            return new AppSettings
            {
                CloudUrl = GetSetting("cloud_url", "http://203.0.113.10:5000"),
                BranchId = int.TryParse(GetSetting("branch_id", "1"), out int bid) ? bid : 1,
                RegisterId = int.TryParse(GetSetting("register_id", "1"), out int rid) ? rid : 1,
                BranchName = GetSetting("branch_name", "Main Branch"),
                RegisterName = GetSetting("register_name", "Register 1"),
                ReceiptHeader = GetSetting("receipt_header", "RMS Plus"),
                ReceiptFooter = GetSetting("receipt_footer", "Thank you for shopping with us!"),
                PrintReceiptAutomatically = GetSetting("auto_print", "true") == "true",
                SyncIntervalSeconds = int.TryParse(GetSetting("sync_interval", "30"), out int si) ? si : 30,
                DefaultLocationId = int.TryParse(GetSetting("default_location_id", "0"), out int loc) ? loc : 0,
                DefaultLocationName = GetSetting("default_location_name", ""),
                BusinessName = GetSetting("business_name", "RMS Plus"),
                BusinessAddress = GetSetting("business_address", ""),
                PrinterName = GetSetting("printer_name", "POS-80"),
                AutoPrintReceipt = GetSetting("auto_print", "true") == "true",
                BusinessKraPin = GetSetting("business_kra_pin", ""),
                A4PrinterName = GetSetting("a4_printer_name", ""),
                ReceiptType = GetSetting("receipt_type", "thermal"),
                MpesaStoreKey = GetSetting("mpesa_store_key", new AppSettings().MpesaStoreKey),
                MpesaShortcode = GetSetting("mpesa_shortcode", new AppSettings().MpesaShortcode),
                MpesaSharedSecret = GetSetting("mpesa_shared_secret", new AppSettings().MpesaSharedSecret),
                BatchTrackingEnabled = GetSetting("batch_tracking_enabled", "false") == "true",
                LoyaltyEnabled = GetSetting("loyalty_enabled", "false") == "true",
                LoyaltyKesPerPoint = decimal.TryParse(GetSetting("loyalty_kes_per_point", "100"), out decimal lkp) ? lkp : new AppSettings().LoyaltyKesPerPoint,
                LoyaltyRedemptionRate = decimal.TryParse(GetSetting("loyalty_redemption_rate", "1"), out decimal lrr) ? lrr : new AppSettings().LoyaltyRedemptionRate,
                LoyaltyMinRedeemPoints = int.TryParse(GetSetting("loyalty_min_redeem_points", "100"), out int lmrp) ? lmrp : new AppSettings().LoyaltyMinRedeemPoints,
                EtimsScuId = GetSetting("etims_scu_id", ""),
                RegisterLocked = GetSetting("register_locked", "false") == "true",
                RegisterLockKey = GetSetting("register_lock_key", "")
            };
        }

        /// <summary>
        /// Each key is a separate write outside any shared transaction. An exception partway
        /// through leaves the earlier keys already saved. Null strings are stored as empty text,
        /// except receipt_type, which falls back to "thermal".
        /// </summary>
        public void SaveSettings(AppSettings settings)
        {
            SetSetting("cloud_url", settings.CloudUrl);
            SetSetting("branch_id", settings.BranchId.ToString());
            SetSetting("register_id", settings.RegisterId.ToString());
            SetSetting("branch_name", settings.BranchName);
            SetSetting("register_name", settings.RegisterName);
            SetSetting("receipt_header", settings.ReceiptHeader);
            SetSetting("receipt_footer", settings.ReceiptFooter);
            // bool.ToString gives "True" or "False". Lowering it lets LoadSettings, which compares
            // against "true" exactly, read the value back.
            SetSetting("auto_print", settings.PrintReceiptAutomatically.ToString().ToLower());
            SetSetting("sync_interval", settings.SyncIntervalSeconds.ToString());
            SetSetting("default_location_id", settings.DefaultLocationId.ToString());
            SetSetting("default_location_name", settings.DefaultLocationName);
            SetSetting("printer_name", settings.PrinterName ?? "");
            SetSetting("a4_printer_name", settings.A4PrinterName ?? "");
            SetSetting("receipt_type", settings.ReceiptType ?? "thermal");
            SetSetting("business_name", settings.BusinessName ?? "");
            SetSetting("business_address", settings.BusinessAddress ?? "");
            SetSetting("business_kra_pin", settings.BusinessKraPin ?? "");
            SetSetting("mpesa_store_key", settings.MpesaStoreKey ?? "");
            SetSetting("mpesa_shortcode", settings.MpesaShortcode ?? "");
            SetSetting("mpesa_shared_secret", settings.MpesaSharedSecret ?? "");
            SetSetting("register_locked", settings.RegisterLocked ? "true" : "false");
            SetSetting("register_lock_key", settings.RegisterLockKey ?? "");
            SetSetting("batch_tracking_enabled", settings.BatchTrackingEnabled ? "true" : "false");
            SetSetting("loyalty_enabled", settings.LoyaltyEnabled ? "true" : "false");
            // Decimals are written with the current culture's ToString and read back by
            // decimal.TryParse, which also uses the current culture. The round trip holds while
            // the culture is unchanged.
            SetSetting("loyalty_kes_per_point", settings.LoyaltyKesPerPoint.ToString());
            SetSetting("loyalty_redemption_rate", settings.LoyaltyRedemptionRate.ToString());
            SetSetting("loyalty_min_redeem_points", settings.LoyaltyMinRedeemPoints.ToString());
            SetSetting("etims_scu_id", settings.EtimsScuId ?? "");
        }

        /// <summary>
        /// Writes the same two keys that LoadSettings and GetDefaultLocation read, so the next load
        /// sees this location.
        /// </summary>
        public void SetDefaultLocation(int locationId, string locationName)
        {
            SetSetting("default_location_id", locationId.ToString());
            SetSetting("default_location_name", locationName);
        }

        public (int id, string name) GetDefaultLocation()
        {
            string idStr = GetSetting("default_location_id", "0");
            string name = GetSetting("default_location_name", "");
            // A missing or non-numeric id yields 0, the same fallback LoadSettings uses.
            int id = int.TryParse(idStr, out int parsedId) ? parsedId : 0;
            return (id, name);
        }

        /// <summary>
        /// Both tables are emptied first, so the stored set becomes exactly the given list. An
        /// empty list leaves no promotions, and any promotion absent from the list is gone
        /// afterwards.
        /// </summary>
        public void SavePromotions(List<Promotion> promotions)
        {
            using var conn = GetConnection();
            conn.Execute("DELETE FROM promotion_items");
            conn.Execute("DELETE FROM promotions");
            
            foreach (var promo in promotions)
            {
                // last_updated is the current UTC time at save, in round-trip format, not a value
                // taken from the promotion.
                conn.Execute(@"
                    INSERT OR REPLACE INTO promotions
                    (id, name, discount_type, discount_value, applies_to, last_updated)
                    VALUES (@Id, @Name, @DiscountType, @DiscountValue, @AppliesTo, @LastUpdated)",
                    new { promo.Id, promo.Name, promo.DiscountType, promo.DiscountValue, promo.AppliesTo, LastUpdated = DateTime.UtcNow.ToString("O") });
                
                // Each item row is linked to its promotion through promo.Id, with ProductId and
                // CategoryId written as given.
                foreach (var item in promo.Items)
                {
                    conn.Execute(@"
                        INSERT INTO promotion_items (promotion_id, product_id, category_id)
                        VALUES (@PromoId, @ProductId, @CategoryId)",
                        new { PromoId = promo.Id, item.ProductId, item.CategoryId });
                }
            }
        }
    }
}
