/*
 * Builds shift summaries for the Z-report from the transactions table, where the shift is every
 * transaction after the time returned by GetLastZReportTime, or after midnight today when that
 * time is empty. GetShiftTenderBreakdown totals completed non-return sales per tender type.
 * GetShiftFullDetail repeats that query and adds tax, discount, refunds, item quantity and
 * register opening data. Both methods seed the tender dictionary from AllTenderTypes so known
 * tenders appear even at zero. A counter kept in app settings hands out sequential Z-report
 * numbers.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Dapper;
using QRCoder;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using TelsaBex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        public (Dictionary<string, decimal> TenderBreakdown, int TransactionCount, decimal TotalSales) GetShiftTenderBreakdown()
        {
            using var cn = GetConnection();

            // Get shift start = last Z-report timestamp, or today's start
            string lastZ  = GetLastZReportTime();
            // The SQL uses a strict greater-than, so a sale stamped exactly at the last Z-report
            // time falls outside the new shift.
            string shiftSince = string.IsNullOrEmpty(lastZ) ? DateTime.Today.ToString("O") : lastZ;

            var rows = cn.Query(
                @"SELECT tender_type, total_amount FROM transactions 
                  WHERE transaction_date > @since 
                  AND status = 'COMPLETED'
                  AND (is_return IS NULL OR is_return = 0)",
                new { since = shiftSince }).ToList();

            // Keys ignore case, and tenders are also upper-cased below, so "card" and "CARD" land
            // in one bucket.
            var breakdown = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // Seed with ALL known tender types = ZERO so they always appear in Z-report
            foreach (var t in AllTenderTypes) breakdown[t] = 0m;

            decimal totalSales = 0;
            // The count is every completed non-return row, including rows whose amount is null and
            // add zero.
            int txCount = rows.Count;
            foreach (var r in rows)
            {
                decimal amt = (decimal)(r.total_amount ?? 0);
                // A null tender is counted as CASH, so such sales still reach the totals.
                string tender = ((string)(r.tender_type ?? "CASH")).ToUpper();
                if (!breakdown.ContainsKey(tender)) breakdown[tender] = 0m;
                breakdown[tender] += amt;
                totalSales    += amt;
            }

            // Also catch any tender types stored in DB that aren't in AllTenderTypes
            var dbTenderTypes = cn.Query(
                "SELECT DISTINCT tender_type FROM transactions WHERE tender_type IS NOT NULL AND tender_type != ''")
                .Select(r => ((string)(r.tender_type ?? "")).ToUpper()).ToList();
            // This DISTINCT query has no date filter, so tender types seen on any past day are
            // added at zero; totals are unaffected.
            foreach (var t in dbTenderTypes)
                if (!breakdown.ContainsKey(t)) breakdown[t] = 0m;

            return (breakdown, txCount, totalSales);
        }

        public (
            Dictionary<string, decimal> TenderBreakdown,
            int TransactionCount,
            decimal TotalSales,
            decimal TotalTax,
            decimal TotalDiscount,
            decimal TotalRefunds,
            int RefundCount,
            (decimal ItemsSold, decimal StartingFloat, DateTime? OpenedAt) RegisterState
        ) GetShiftFullDetail()
        {
            using var cn = GetConnection();

            string lastZ = GetLastZReportTime();
            string shiftSince = string.IsNullOrEmpty(lastZ) ? DateTime.Today.ToString("O") : lastZ;

            var sales = cn.Query(
                @"SELECT tender_type, total_amount, tax_total, discount_total
                  FROM transactions 
                  WHERE transaction_date > @since 
                  AND status = 'COMPLETED'
                  AND (is_return IS NULL OR is_return = 0)",
                new { since = shiftSince }).ToList();

            // Refunds are summed on their own and are not subtracted from TotalSales, so net sales
            // is TotalSales minus TotalRefunds.
            var refunds = cn.Query(
                @"SELECT total_amount FROM transactions
                  WHERE transaction_date > @since
                  AND status = 'COMPLETED'
                  AND is_return = 1",
                new { since = shiftSince }).ToList();

            // Per-item quantity — deserialize items_json per transaction for accurate Qty
            var itemRows = cn.Query(
                @"SELECT items_json FROM transactions
                  WHERE transaction_date > @since AND status = 'COMPLETED'
                  AND (is_return IS NULL OR is_return = 0)
                  AND items_json IS NOT NULL AND items_json != '[]'",
                new { since = shiftSince }).ToList();

            decimal totalSales    = 0;
            decimal totalTax      = 0;
            decimal totalDiscount = 0;
            decimal totalRefunds  = 0;
            // Only rows with a non-empty items_json feed the quantity total, so TransactionCount
            // and ItemsSold come from different row sets.
            int txCount     = sales.Count;
            int refundCount = refunds.Count;

            decimal totalQty = 0;
            var breakdown = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in AllTenderTypes) breakdown[t] = 0m;

            foreach (var r in sales)
            {
                decimal amt  = (decimal)(r.total_amount    ?? 0);
                decimal tax  = (decimal)(r.tax_total       ?? 0);
                decimal disc = (decimal)(r.discount_total  ?? 0);
                string tender = ((string)(r.tender_type ?? "CASH")).ToUpper();
                if (!breakdown.ContainsKey(tender)) breakdown[tender] = 0m;
                breakdown[tender] += amt;
                totalSales    += amt;
                totalTax      += tax;
                totalDiscount += disc;
            }

            foreach (var r in refunds)
                totalRefunds += (decimal)(r.total_amount ?? 0);

            // Sum actual item quantities from all sales transactions
            foreach (var row in itemRows)
            {
                // A row whose JSON cannot be parsed adds one item, so a bad row still counts
                // toward ItemsSold.
                try
                {
                    var items = JsonConvert.DeserializeObject<List<dynamic>>(
                        (string)(row.items_json ?? "[]")) ?? new List<dynamic>();
                    foreach (var item in items)
                    {
                        // Either Quantity or quantity is read; with items of quantity 2 and 3 the
                        // row adds 5, and an item whose value cannot be cast to decimal adds 1.
                        try { totalQty += (decimal)(item.Quantity ?? item.quantity ?? 0); }
                        catch { totalQty += 1m; }
                    }
                }
                catch { totalQty += 1m; }
            }

            // Get register state
            var reg = cn.QueryFirstOrDefault(
                "SELECT cash_balance, is_open, opened_at FROM register_state WHERE id = 1");
            // Both values stay at their defaults when register_state has no row with id 1.
            decimal startingFloat = 0;
            DateTime? openedAt = null;
            if (reg != null)
            {
                // Starting float comes from the stored opening float setting
                decimal.TryParse(cn.ExecuteScalar<string>(
                    "SELECT value FROM app_settings WHERE key = 'opening_float'") ?? "", out startingFloat);
                // An opened_at that is missing or unparsable leaves OpenedAt null instead of
                // throwing.
                if (DateTime.TryParse((string)(reg.opened_at ?? ""), out DateTime opened))
                    openedAt = opened;
            }

            return (breakdown, txCount, totalSales, totalTax, totalDiscount, totalRefunds, refundCount,
                    (totalQty, startingFloat, openedAt));
        }

        // ── Z-Report counter ─────────────────────────────────────────────────────
        // Returns a persistent sequential number starting from 1.
        public int GetNextZReportNumber()
        {
            // A missing or non-numeric setting reads as 0, so the first number issued is 1.
            int current = int.TryParse(GetSetting("z_report_sequence", "0"), out int v) ? v : 0;
            int next = current + 1;
            // Each call stores the new value, so two calls use up two numbers;
            // GetLastZReportNumber reads the current value without advancing it.
            SetSetting("z_report_sequence", next.ToString());
            return next;
        }

        public int GetLastZReportNumber()
        {
            // Returns 0 before any Z-report number has been issued.
            return int.TryParse(GetSetting("z_report_sequence", "0"), out int v) ? v : 0;
        }
    }
}
