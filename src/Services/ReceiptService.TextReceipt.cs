/*
 * Builds a sales receipt as fixed-width text lines in the shared _lines buffer, and prints
 * receipts either as raw text sent to a named printer or by drawing with GDI+. BuildReceipt clears
 * _lines and fills it in order with the header, items, totals, tender, a per-rate tax table, the
 * loyalty block and the fiscal SCU details, using Add, Center, ColRight and ColThree, which all
 * pad against W. The text printers take a finished string and do not read _lines themselves.
 * Printer choice follows one chain: the saved PrinterName unless it is empty or "POS-80", then
 * GetThermalPrinterName, then the system default. PrintReceiptGdi draws straight from the
 * Transaction and spreads items over pages through an item index that its PrintPage handler keeps
 * between calls.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using TelsaBex.Helpers;
using TelsaBex.Models;
using TelsaBex.Services;
using QRCoder;
using System.Linq;

namespace TelsaBex.Services
{
    public partial class ReceiptService
    {
        /// <summary>
        /// tx, settings and tx.Items are dereferenced without checks. cashier may be null, which
        /// prints an empty name. customer may be null, in which case the buyer PIN comes from
        /// tx.CustomerKraPin.
        /// </summary>
        private void BuildReceipt(Transaction tx, AppSettings settings, User cashier, Customer customer)
        {
            // Clearing first keeps lines from a previous receipt from ending up ahead of this one.
            _lines.Clear();
            // The separator is exactly W dashes, so it spans the same width that Center and
            // ColRight pad to.
            string line = new string('-', W);

            // ── Business header ───────────────────────────────────────────
            Add(Center(!string.IsNullOrEmpty(settings.BusinessName) ? settings.BusinessName : "RMS Plus"));
            // Every newline style becomes "\n" before splitting, so "\r\n", a lone "\r" and "\n"
            // all end an address line. Each line is then word-wrapped to W and centred.
            if (!string.IsNullOrEmpty(settings.BusinessAddress))
            {
                string[] addrLines = settings.BusinessAddress.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                foreach (var addrLine in addrLines)
                {
                    string trimmed = addrLine.Trim();
                    if (string.IsNullOrEmpty(trimmed)) continue;
                    // Runs of spaces produce empty entries here. Those are skipped below, so
                    // several spaces collapse to one.
                    string[] words = trimmed.Split(' ');
                    var sb = new StringBuilder();
                    foreach (string word in words)
                    {
                        if (string.IsNullOrEmpty(word)) continue;
                        // candidate is the line as it would be with this word added. With W at 10,
                        // "Main Street Plaza" flushes "Main" when "Main Street" reaches 11, then
                        // flushes "Street", and ends with "Plaza": three centred lines.
                        string candidate = sb.Length == 0 ? word : (sb.ToString() + " " + word);
                        // A single word longer than W is never split. With sb empty it is appended
                        // whole, and Center returns it unpadded.
                        if (candidate.Length > W && sb.Length > 0) { Add(Center(sb.ToString().Trim())); sb.Clear(); }
                        if (sb.Length > 0) sb.Append(' ');
                        sb.Append(word);
                    }
                    // Flushes the last partial line of each address line.
                    if (sb.Length > 0) Add(Center(sb.ToString().Trim()));
                }
            }
            if (!string.IsNullOrEmpty(settings.BusinessKraPin)) Add(Center("PIN: " + settings.BusinessKraPin));
            Add(line);

            // ── Receipt / doc type ────────────────────────────────────────
            Add(Center("TAX INVOICE"));
            Add(line);

            // ── Buyer PIN ─────────────────────────────────────────────────
            if (customer != null && !string.IsNullOrEmpty(customer.KraPin))
                Add(Center("Buyer PIN: " + customer.KraPin));
            else if (!string.IsNullOrEmpty(tx.CustomerKraPin))
                Add(Center("Buyer PIN: " + tx.CustomerKraPin));

            Add(line);
            Add("Date:    " + tx.TransactionDate.ToString("dd/MM/yyyy  HH:mm:ss"));
            // cashier?.FullName makes a null cashier print "Cashier: " with nothing after it.
            Add("Cashier: " + cashier?.FullName);
            Add("Receipt: " + tx.TransactionNumber);
            // tx.CustomerName is not used here. It appears only in the loyalty block.
            if (customer != null && !string.IsNullOrEmpty(customer.FullName))
                Add("Cust:    " + customer.FullName);
            Add(line);

            // ── Items ─────────────────────────────────────────────────────
            decimal grandBefore = 0m;
            // grandDisc adds only positive item discounts, while grandBefore adds every item's
            // UnitPrice × Quantity.
            decimal grandDisc = 0m;
            foreach (var item in tx.Items)
            {
                // The code letter is appended straight after the line total, for example
                // "230.00B", and the same letter drives the tax table below.
                string taxCode = GetItemTaxCode(item);
                // Names longer than W are cut rather than wrapped.
                string name = item.ProductName.Length > W ? item.ProductName.Substring(0, W) : item.ProductName;
                Add(name);
                // "0.##" drops trailing zeros, so quantity 2 prints "2x" and 1.5 prints "1.5x".
                string qtyPrice = item.Quantity.ToString("0.##") + "x";
                string unitP = item.UnitPrice.ToString("N2");
                string totalStr = item.LineTotal.ToString("N2") + taxCode;
                // Each item takes two lines: the name, then quantity and unit price on the left
                // with the coded line total on the right.
                Add(ColRight(qtyPrice + "  " + unitP, totalStr));
                if (item.DiscountAmount > 0)
                {
                    // The discount is shown as a percent of the gross line value, rounded to a
                    // whole number. UnitPrice 200, Quantity 3 and DiscountAmount 60 give 60/600 ×
                    // 100 = 10%. A zero unit price prints 0%.
                    decimal pct = item.UnitPrice > 0
                        ? Math.Round(item.DiscountAmount / (item.UnitPrice * item.Quantity) * 100, 0)
                        : 0;
                    Add(ColRight($"  Discount narration and value: {pct:0}%", $"({item.DiscountAmount:N2})"));
                    grandDisc += item.DiscountAmount;
                }
                // This runs for every item, discounted or not, so TOTAL BEFORE DISCOUNT is the
                // gross sum.
                grandBefore += item.UnitPrice * item.Quantity;
            }

            Add(line);

            // ── Totals ────────────────────────────────────────────────────
            if (grandDisc > 0)
            {
                // These two lines appear only when at least one item carried a discount.
                Add(ColRight("TOTAL BEFORE DISCOUNT", grandBefore.ToString("N2")));
                Add(ColRight("TOTAL DISCOUNT AWARDED", $"({grandDisc:N2})"));
            }

            // The subtotal comes from the transaction totals, not from the items, so SUB TOTAL +
            // VAT always equals TOTAL. TotalAmount 1,160.00 with TaxTotal 160.00 prints SUB TOTAL
            // 1,000.00.
            decimal taxableTotal = tx.TotalAmount - tx.TaxTotal;
            decimal grandTotal = tx.TotalAmount;
            Add(ColRight("SUB TOTAL", taxableTotal.ToString("N2")));
            Add(ColRight("VAT", tx.TaxTotal.ToString("N2")));
            Add(ColRight("TOTAL", grandTotal.ToString("N2")));
            Add(line);

            // ── Tender ────────────────────────────────────────────────────
            Add(ColRight(tx.TenderType ?? "CASH", tx.AmountTendered.ToString("N2")));
            if (tx.ChangeDue > 0)
                Add(ColRight("Change:", tx.ChangeDue.ToString("N2")));
            if (!string.IsNullOrEmpty(tx.MpesaReceiptNumber))
                Add("M-Pesa: " + tx.MpesaReceiptNumber);

            // ── Items Number ──────────────────────────────────────────────
            Add(ColRight("ITEMS NUMBER", tx.Items.Count.ToString()));
            Add(line);

            // ── Tax Summary (per code) ────────────────────────────────────
            // Columns: Rate | Taxable Amount | VAT
            var taxGroups = tx.Items
                .GroupBy(i => GetItemTaxCode(i) switch
                {
                    "A" => "A-EX",
                    "B" => "16%",
                    "C" => "0%",
                    "D" => "Non-VAT",
                    "E" => "8%",
                    _ => "A-EX"
                })
                .ToDictionary(g => g.Key, g => new
                {
                    Taxable = g.Sum(i => i.LineTotal - i.TaxAmount),
                    Tax = g.Sum(i => i.TaxAmount)
                });

            // Items are grouped by tax code: A maps to A-EX, B to 16%, C to 0%, D to Non-VAT and E
            // to 8%, and any other code folds into A-EX. For each group, the taxable amount is the
            // sum of line totals minus tax.
            Add(ColThree("Rate", "Taxable Amount", "VAT"));
            Add(line);

            // Rows follow this fixed order, and every rate gets a row even if no item used it
            // (printed as 0.00), so the table always has five rows.
            foreach (var k in new[] { "A-EX", "16%", "0%", "Non-VAT", "8%" })
            {
                if (taxGroups.TryGetValue(k, out var v))
                    Add(ColThree(k, v.Taxable.ToString("N2"), v.Tax.ToString("N2")));
                else
                    Add(ColThree(k, "0.00", "0.00"));
            }

            Add(line);

            // ── Loyalty points ────────────────────────────────────────────
            if (tx.LoyaltyPointsEarned > 0 || tx.LoyaltyPointsRedeemed > 0)
            {
                // This block appears only when points were earned or redeemed.
                Add(Center("** LOYALTY POINTS **"));
                if (!string.IsNullOrEmpty(tx.CustomerName))
                    Add(ColRight("Customer:", tx.CustomerName));
                if (tx.LoyaltyPointsRedeemed > 0)
                {
                    Add(ColRight("Points redeemed:", $"-{tx.LoyaltyPointsRedeemed} pts"));
                    Add(ColRight("Discount applied:", $"KES {tx.LoyaltyDiscountApplied:N2}"));
                }
                // Balances are printed as stored on the transaction, not recomputed from earned
                // and redeemed points.
                Add(ColRight("Previous balance:", $"{tx.LoyaltyPointsBefore} pts"));
                if (tx.LoyaltyPointsEarned > 0)
                    Add(ColRight("Points earned:", $"+{tx.LoyaltyPointsEarned} pts"));
                Add(ColRight("New balance:", $"{tx.LoyaltyPointsAfter} pts"));
                Add(line);
            }

            // ── Footer ────────────────────────────────────────────────────
            Add(Center("*** Thank You ***"));
            Add(line);

            // ── SCU Information & QR Code ─────────────────────────────────
            if (!string.IsNullOrEmpty(tx.EtimsInvoiceNo))
            {
                // The SCU block is printed only once there is an eTIMS invoice number. Otherwise
                // the else branch prints a pending notice instead.
                Add(Center("SCU INFORMATION"));
                Add("");
                Add($"Date: {tx.TransactionDate:dd/MM/yyyy}    Time: {tx.TransactionDate:HH:mm:ss}");
                // The SCU ID comes from the transaction, then from settings, and otherwise is
                // "KRACU" followed by tx.EtimsCuNo.
                string scuId = !string.IsNullOrEmpty(tx.EtimsScuId) ? tx.EtimsScuId : (!string.IsNullOrEmpty(settings.EtimsScuId) ? settings.EtimsScuId : "KRACU" + tx.EtimsCuNo);
                Add($"SCU ID: {scuId}");
                Add($"CU INVOICE NO: {scuId}/{tx.EtimsInvoiceNo}");

                // Internal data and the signature are printed only when a QR string is present.
                if (!string.IsNullOrEmpty(tx.EtimsQrCode))
                {
                    // Display Internal Data formatted
                    string intrlData = !string.IsNullOrEmpty(tx.EtimsIntrlData) ? tx.EtimsIntrlData : "";
                    // Internal data of 8 characters or fewer is not printed. At most the first 32
                    // characters are used, in groups of four joined by dashes: 12 characters give
                    // three groups, and 40 characters give eight groups with the last eight
                    // characters dropped. Dashes already in the value are kept as characters.
                    if (intrlData.Length > 8)
                    {
                        Add("Internal Data:");
                        var sb = new StringBuilder();
                        // The Math.Min in the Substring length lets the last group be shorter than
                        // four instead of reading past the end.
                        for (int i = 0; i < Math.Min(intrlData.Length, 32); i += 4)
                        {
                            if (i > 0) sb.Append("-");
                            sb.Append(intrlData.Substring(i, Math.Min(4, intrlData.Length - i)));
                        }
                        Add(sb.ToString());
                    }

                    // Display Receipt Signature (last 16 chars of Data= field from QR URL)
                    if (tx.EtimsQrCode.Contains("Data="))
                    {
                        // The signature is the value after "Data=", cut at the next "&", keeping
                        // only its last 16 characters. A value shorter than 16 yields no signature
                        // at all.
                        string sig = "";
                        if (!string.IsNullOrEmpty(tx.EtimsQrCode) && tx.EtimsQrCode.Contains("Data="))
                        {
                            sig = tx.EtimsQrCode.Substring(tx.EtimsQrCode.IndexOf("Data=") + 5);
                            if (sig.Contains("&")) sig = sig.Substring(0, sig.IndexOf("&"));
                            sig = sig.Length >= 16 ? sig.Substring(sig.Length - 16) : "";
                        }
                        if (!string.IsNullOrEmpty(sig))
                        {
                            var sigGrouped = new StringBuilder();
                            // A 16-character signature always splits into exactly four dash-joined
                            // groups.
                            for (int i = 0; i < sig.Length; i += 4)
                            {
                                if (i > 0) sigGrouped.Append("-");
                                sigGrouped.Append(sig.Substring(i, Math.Min(4, sig.Length - i)));
                            }
                            Add("Receipt Signature:");
                            Add(sigGrouped.ToString());
                        }
                    }
                }
                Add(line);
            }
            else
            {
                // Unfiscalized receipts repeat the local transaction number under the pending
                // notice.
                Add(Center("eTIMS: Pending Fiscalization"));
                Add(Center("Receipt No: " + tx.TransactionNumber));
            }

            // Two blank lines end the receipt.
            Add("");
            Add("");
        }

        // ── Three-column row: left | centre | right ──────────────────────
        private string ColThree(string c1, string c2, string c3)
        {
            // Col1=9 chars (Rate), Col3=10 chars (VAT, right), Col2 takes the rest (Taxable)
            int col1W = 9;
            int col3W = 10;
            // The middle column gets whatever W leaves after 9 and 10. Values wider than their
            // column are not cut, so PadRight adds nothing and the later columns shift right.
            int col2W = W - col1W - col3W;
            return c1.PadRight(col1W) + c2.PadRight(col2W) + c3.PadLeft(col3W);
        }
        /// <summary>
        /// Every receipt line in this file enters _lines through this method.
        /// </summary>
        private void Add(string line) => _lines.Add(line);
        private string Center(string text)
        {
            // Text of length W or more is returned as is, not truncated.
            if (text.Length >= W) return text;
            // Only left padding is added, with an odd leftover dropped: with W 10 and 7
            // characters, the pad is (10-7)/2 = 1.
            int pad = (W - text.Length) / 2;
            return new string(' ', pad) + text;
        }
        private string ColRight(string left, string right)
        {
            // When both parts fit, the right part ends exactly at column W. With W 10, "TOTAL" and
            // "1.00" get 1 space. If they don't fit, a single space still separates them and the
            // line runs past W.
            int pad = W - left.Length - right.Length;
            if (pad < 1) pad = 1;
            return left + new string(' ', pad) + right;
        }
        private string Col(string c1, string c2, string c3)
        {
            // Widths are fixed at 22, 8 and 12, 42 characters in all, and do not depend on W.
            return c1.PadRight(22) + c2.PadRight(8) + c3.PadLeft(12);
        }

        // Print via ESC/POS RAW bytes directly to a named printer
        public bool TryEscPosPrintWithSettings(string text, AppSettings settings)
        {
            try
            {
                // A saved name of "POS-80" is treated like no saved name, so thermal detection
                // runs instead.
                string printerName = !string.IsNullOrEmpty(settings.PrinterName) && settings.PrinterName != "POS-80"
                    ? settings.PrinterName
                    : GetThermalPrinterName();
                // The last fallback is the name from a fresh PrinterSettings, which is the system
                // default printer.
                if (string.IsNullOrEmpty(printerName))
                    printerName = new PrinterSettings().PrinterName;

                // Any exception, including one from printer lookup, returns false instead of
                // propagating.
                return RawPrinterHelper.SendStringToPrinter(printerName, text);
            }
            catch { return false; }
        }

        private bool TryEscPosPrint(string text)
        {
            try
            {
                // Same lookup as above, but the saved printer setting is ignored.
                string printerName = GetThermalPrinterName();
                if (string.IsNullOrEmpty(printerName)) printerName = new PrinterSettings().PrinterName;
                return RawPrinterHelper.SendStringToPrinter(printerName, text);
            }
            catch { return false; }
        }

        // Windows/GDI print on a specific named printer
        private void PrintViaWindowsOnPrinter(string text, string printerName)
        {
            var pd = new PrintDocument();
            pd.PrinterSettings.PrinterName = printerName;
            // PaperSize is in hundredths of an inch, so this page is 3.02 in wide and 10 in tall.
            pd.DefaultPageSettings.PaperSize = new PaperSize("Receipt", 302, 1000);
            // Only Environment.NewLine splits lines, so a bare "\n" stays inside one entry.
            string[] lines = text.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            // lineIdx lives outside the handler, so each PrintPage call resumes where the previous
            // page stopped.
            int lineIdx = 0;
            UsePrinterPageUnits(pd);
            pd.PrintPage += (s, e) =>
            {
                float yPos = e.MarginBounds.Top;
                using var font = new Font("Courier New", 8.5f);
                float lineH = font.GetHeight(e.Graphics);
                // A line is drawn only if its full height fits above the bottom margin. Any lines
                // left over set HasMorePages for the next call.
                while (lineIdx < lines.Length && yPos + lineH <= e.MarginBounds.Bottom)
                {
                    e.Graphics.DrawString(lines[lineIdx++], font, Brushes.Black,
                        e.MarginBounds.Left, yPos);
                    yPos += lineH;
                }
                e.HasMorePages = lineIdx < lines.Length;
            };
            // Print errors are swallowed, so the caller gets no signal when printing fails.
            try { pd.Print(); }
            catch (Exception) { /* non-blocking: silent fallback */ }
        }
        /// <summary>
        /// Unlike the method above, this uses fixed offsets and page bounds rather than margins,
        /// and asks the user to pick a printer. Nothing prints if the dialog is cancelled.
        /// </summary>
        private void PrintViaWindows(string text)
        {
            var pd = new PrintDocument();
            pd.DefaultPageSettings.PaperSize = new PaperSize("Receipt", 302, 1000);
            string[] lines = text.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            int lineIdx = 0;
            UsePrinterPageUnits(pd);
            pd.PrintPage += (sender, e) =>
            {
                float yPos = 10f;
                using var font = new Font("Courier New", 8f);
                var g = e.Graphics;
                while (lineIdx < lines.Length)
                {
                    g.DrawString(lines[lineIdx], font, Brushes.Black, 5f, yPos);
                    yPos += font.GetHeight(g) + 1f;
                    // The line that crossed the limit has already been drawn, so lineIdx is
                    // advanced before returning, and the next page starts with the line after it.
                    if (yPos > e.PageBounds.Height - 20) { e.HasMorePages = true; lineIdx++; return; }
                    lineIdx++;
                }
                e.HasMorePages = false;
            };
            var dlg = new PrintDialog { Document = pd, UseEXDialog = true };
            if (dlg.ShowDialog() == DialogResult.OK)
                pd.Print();
        }

        // ═══════════════════════════════════════════════════════════════════
        // GDI PrintPage — works with any Windows printer.
        // Generates a QR code bitmap and embeds it in the receipt.
        // ═══════════════════════════════════════════════════════════════════
        public void PrintReceiptGdi(Transaction tx, AppSettings settings, User cashier, Customer customer)
        {
            // Same three-step printer resolution as TryEscPosPrintWithSettings.
            string printerName = !string.IsNullOrEmpty(settings.PrinterName) && settings.PrinterName != "POS-80"
                ? settings.PrinterName
                : GetThermalPrinterName();
            if (string.IsNullOrEmpty(printerName))
                printerName = new PrinterSettings().PrinterName;

            // Generate real QR bitmap
            Bitmap? qrBmp = BuildQrBitmap(tx.EtimsQrCode, 200);

            // Receipt paper size
            var pd = new PrintDocument
            {
                PrinterSettings = { PrinterName = printerName },
                DefaultPageSettings = { PaperSize = new PaperSize("Receipt", 283, 1100), Margins = new Margins(10, 10, 5, 5) }
            };

            // next is captured by the handler, so when a page breaks inside the item list, the
            // following page resumes at the first item not yet drawn.
            int next = 0; // index of the first item the next page prints
            UsePrinterPageUnits(pd);
            pd.PrintPage += (s, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                float x = e.MarginBounds.Left;
                float y = e.MarginBounds.Top;
                float w = e.MarginBounds.Width;

                // Fonts, pen and formats are created and disposed within each handler call, once
                // per page.
                using var fReg = new Font("Courier New", 8f, FontStyle.Bold);
                using var fSm = new Font("Courier New", 7.5f);
                using var fXsm = new Font("Courier New", 7f);
                using var fBig = new Font("Courier New", 9f, FontStyle.Bold);
                var brush = Brushes.Black;
                using var pen = new Pen(Color.Black, 0.5f);
                using var sfCenter = new StringFormat { Alignment = StringAlignment.Center };
                using var sfRight = new StringFormat { Alignment = StringAlignment.Far };
                using var sfLeft = new StringFormat { Alignment = StringAlignment.Near };

                // ── Header ──────────────────────────────────────────────
                DrawCentered(g, settings.BusinessName ?? "RMS PLUS", fBig, ref y, x, w);
                // The address goes to DrawCentered as one string, not split into lines as in the
                // text receipt.
                if (!string.IsNullOrEmpty(settings.BusinessAddress))
                    DrawCentered(g, settings.BusinessAddress, fSm, ref y, x, w);
                if (!string.IsNullOrEmpty(settings.BusinessKraPin))
                    DrawCentered(g, "PIN: " + settings.BusinessKraPin, fSm, ref y, x, w);
                DrawRule(g, pen, ref y, x, w);

                // ── Date/cashier ─────────────────────────────────────────
                g.DrawString($"Date:     {tx.TransactionDate:dd MMM yyyy HH:mm}", fSm, brush, x, y);
                y += 13;
                // This shows Username, while the text receipt shows FullName.
                g.DrawString("Cashier:  " + cashier?.Username, fSm, brush, x, y);
                y += 13;
                g.DrawString("Receipt:  " + tx.TransactionNumber, fSm, brush, x, y);
                y += 13;
                g.DrawLine(pen, x, y, x + w, y);
                y += 5;

                // ── Items ────────────────────────────────────────────────
                g.DrawString("Item", fReg, brush, x, y);
                g.DrawString("Qty", fReg, brush, x + 150f, y);
                g.DrawString("Amount", fReg, brush, new RectangleF(x, y, w, 14), sfRight);
                y += 13;
                g.DrawLine(pen, x, y, x + w, y);
                y += 4;

                // The header and date rows above are redrawn on every page, because the handler
                // always starts at the top margin.
                foreach (var item in tx.Items.Skip(next))
                {
                    // An item needs 26 units, or 38 with its location row. If it doesn't fit, the
                    // page ends before it and next is left unchanged, so that item comes first on
                    // the next page.
                    if (y + (string.IsNullOrEmpty(item.LocationName) ? 26 : 38) > e.MarginBounds.Bottom) { e.HasMorePages = true; return; }
                    // next is raised only for items actually drawn on this page.
                    next++;
                    g.DrawString(item.ProductName ?? "", fSm, brush, x, y);
                    y += 13;
                    g.DrawString($"  {item.Quantity} x {item.UnitPrice:N2}", fSm, brush, x, y);
                    g.DrawString($"KES {item.LineTotal:N2}", fSm, brush, new RectangleF(x, y, w, 13), sfRight);
                    y += 13;
                    if (!string.IsNullOrEmpty(item.LocationName))
                    {
                        g.DrawString("  Loc: " + item.LocationName, fXsm, brush, x, y);
                        y += 12;
                    }
                }
                // The totals and the SCU block with its QR below take up to 390: else they start a new page
                if (y + 390 > e.MarginBounds.Bottom) { e.HasMorePages = true; return; }
                g.DrawLine(pen, x, y, x + w, y);
                y += 5;

                // ── Totals ───────────────────────────────────────────────
                decimal sub = tx.Items.Sum(i => i.LineTotal - i.TaxAmount);
                decimal vat = tx.Items.Sum(i => i.TaxAmount);
                g.DrawString("Subtotal (Excl. VAT):", fSm, brush, x, y);
                g.DrawString($"KES {sub:N2}", fSm, brush, new RectangleF(x, y, w, 13), sfRight);
                y += 13;
                // The label always says 16%, whatever mix of rates the items carry.
                g.DrawString("VAT (16%):", fSm, brush, x, y);
                g.DrawString($"KES {vat:N2}", fSm, brush, new RectangleF(x, y, w, 13), sfRight);
                y += 13;
                g.DrawLine(pen, x, y, x + w, y);
                y += 4;

                g.DrawString("TOTAL:", fReg, brush, x, y);
                g.DrawString($"KES {tx.TotalAmount:N2}", fReg, brush, new RectangleF(x, y, w, 14), sfRight);
                y += 16;
                g.DrawLine(pen, x, y, x + w, y);
                y += 4;

                // A null TenderType leaves the label as "Tender: " with no CASH fallback.
                g.DrawString("Tender: " + tx.TenderType, fSm, brush, x, y);
                g.DrawString($"KES {tx.AmountTendered:N2}", fSm, brush, new RectangleF(x, y, w, 13), sfRight);
                y += 13;
                g.DrawLine(pen, x, y, x + w, y);
                y += 8;

                g.DrawString("Thank you for shopping with us!", fSm, brush,
                    new RectangleF(x, y, w, 14), sfCenter);
                y += 14;
                g.DrawString("*** Thank You ***", fReg, brush,
                    new RectangleF(x, y, w, 14), sfCenter);
                y += 18;
                g.DrawLine(pen, x, y, x + w, y);
                y += 8;

                // ── SCU Info + QR (only when fiscalized) ─────────────────
                if (!string.IsNullOrEmpty(tx.EtimsInvoiceNo))
                {
                    string scuId = !string.IsNullOrEmpty(tx.EtimsScuId) ? tx.EtimsScuId :
                        (!string.IsNullOrEmpty(settings.EtimsScuId) ? settings.EtimsScuId : "KRACU" + tx.EtimsCuNo);

                    g.DrawString("SCU INFORMATION", fReg, brush, new RectangleF(x, y, w, 14), sfCenter);
                    y += 16;
                    g.DrawString($"Date/Time: {tx.TransactionDate:yyyy-MM-dd HH:mm:ss}", fXsm, brush, x, y);
                    y += 12;
                    g.DrawString("SCU ID: " + scuId, fXsm, brush, x, y);
                    y += 12;
                    g.DrawString("CU INVOICE NO: " + scuId + "/" + tx.EtimsInvoiceNo, fXsm, brush, x, y);
                    y += 12;

                    if (!string.IsNullOrEmpty(tx.EtimsQrCode))
                    {
                        // Internal Data formatted (every 4 chars with dash)
                        string iData = (tx.EtimsIntrlData ?? "").Replace("-", "");
                        // Existing dashes are removed before regrouping. All characters are used
                        // here, with no 32-character cap.
                        if (iData.Length > 8)
                        {
                            g.DrawString("Internal Data:", fXsm, brush, x, y); y += 12;
                            var intrlGrouped = new StringBuilder();
                            for (int i = 0; i < iData.Length; i += 4)
                            {
                                if (i > 0) intrlGrouped.Append("-");
                                intrlGrouped.Append(iData.Substring(i, Math.Min(4, iData.Length - i)));
                            }
                            g.DrawString(intrlGrouped.ToString(), fXsm, brush, x, y); y += 12;
                        }

                        // Receipt Signature (last 16 chars of Data= param from QR URL)
                        string sig = "";
                        // The same rule as the text receipt: the last 16 characters of the Data=
                        // value, or nothing if it is shorter.
                        if (!string.IsNullOrEmpty(tx.EtimsQrCode) && tx.EtimsQrCode.Contains("Data="))
                        {
                            sig = tx.EtimsQrCode.Substring(tx.EtimsQrCode.IndexOf("Data=") + 5);
                            if (sig.Contains("&")) sig = sig.Substring(0, sig.IndexOf("&"));
                            sig = sig.Length >= 16 ? sig.Substring(sig.Length - 16) : "";
                        }
                        if (!string.IsNullOrEmpty(sig))
                        {
                            var sigGrouped = new StringBuilder();
                            for (int i = 0; i < sig.Length; i += 4)
                            {
                                if (i > 0) sigGrouped.Append("-");
                                sigGrouped.Append(sig.Substring(i, Math.Min(4, sig.Length - i)));
                            }
                            g.DrawString("Receipt Signature:", fXsm, brush, x, y); y += 12;
                            g.DrawString(sigGrouped.ToString(), fXsm, brush, x, y); y += 14;
                        }
                    }

                    // Real QR code image
                    if (qrBmp != null)
                    {
                        // The bitmap was built at 200 and is scaled by DrawImage to a centred
                        // 140-unit square.
                        int qrPx = 140;
                        float qrX = x + (w - qrPx) / 2f;
                        g.DrawImage(qrBmp, qrX, y, qrPx, qrPx);
                        y += qrPx + 5;
                    }

                    g.DrawLine(pen, x, y, x + w, y);
                    y += 5;
                    g.DrawString("End of Legal Receipt", fReg, brush, new RectangleF(x, y, w, 14), sfCenter);
                }

                // Reaching this point means the rest of the receipt fit, so this is the final
                // page.
                e.HasMorePages = false;
                // The bitmap is disposed only on the final page. Pages that returned early still
                // need it for the next call.
                qrBmp?.Dispose();
            };

            // Unlike the other print methods, exceptions from Print reach the caller here.
            pd.Print();
        }

        private bool IsGdiPrinter(string printerName)
        {
            // Matching is by lowercase substring, so a name containing any listed fragment
            // anywhere returns true. A non-null name is required.
            string lower = printerName.ToLowerInvariant();
            return lower.Contains("pdf") || lower.Contains("xps") || lower.Contains("onenote")
                || lower.Contains("fax") || lower.Contains("microsoft") || lower.Contains("adobe")
                || lower.Contains("nitro") || lower.Contains("bullzip") || lower.Contains("cutepdf")
                || lower.Contains("laser") || lower.Contains("hp") || lower.Contains("canon")
                || lower.Contains("epson lx") || lower.Contains("brother hl");
        }

        private string ResolvePrinter(AppSettings settings)
        {
            // Same resolution chain as the print methods: the saved name unless empty or "POS-80",
            // then thermal detection, then the system default.
            string name = !string.IsNullOrEmpty(settings.PrinterName) && settings.PrinterName != "POS-80"
                ? settings.PrinterName : GetThermalPrinterName();
            if (!string.IsNullOrEmpty(name)) return name;
            return new PrinterSettings().PrinterName;
        }

        private static float GdiRow(Graphics g, Font f, Brush br, float x, float y, float w,
            string lbl, string val, StringFormat sfL, StringFormat sfR)
        {
            // The label box is 60% of the width so it stays left of the right-aligned value. A
            // font height of 12 gives lineH 13.5, and the row advance returned is 14.5.
            float lineH = f.GetHeight(g) + 1.5f;
            g.DrawString(lbl, f, br, new RectangleF(x, y, w * 0.6f, lineH + 2), sfL);
            g.DrawString(val, f, br, new RectangleF(x, y, w, lineH + 2), sfR);
            return lineH + 1f;
        }
        private static float GdiRule(Graphics g, Pen pen, float x, float y, float w, bool dbl = false)
        {
            g.DrawLine(pen, x, y, x + w, y);
            if (dbl) { y += 2; g.DrawLine(pen, x, y, x + w, y); }
            return dbl ? 10 : 6;
        }
        private static void DrawCentered(Graphics g, string text, Font f, ref float y, float x, float w)
        {
            // x is a parameter copy, so DrawParagraph changing it by ref leaves the caller's x
            // untouched, while y is passed through to the caller.
            DrawParagraph(text, f, Brushes.Black, ref x, ref y, w, g, new StringFormat { Alignment = StringAlignment.Center });
        }
        private static void DrawRule(Graphics g, Pen pen, ref float y, float x, float w)
        {
            // With the default single rule, y moves down 6.
            y += GdiRule(g, pen, x, y, w);
        }
    }
}
