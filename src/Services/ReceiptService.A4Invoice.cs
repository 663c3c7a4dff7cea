/*
 * Lays out and prints a one-transaction tax invoice on A4, plus a plain-text receipt accessor.
 * PrintA4Invoice configures a PrintDocument and puts all drawing in one PrintPage handler, which
 * redraws the header and info block on every page. The handler shares the captured counter next
 * across pages: each call re-sums every item for the VAT totals but draws only items not yet
 * printed, then asks for another page when rows or the 500-unit closing block will not fit.
 * DrawParagraph and DrawTotalsRow draw one line each and advance the shared y by reference.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public partial class ReceiptService
    {
        /// <summary>
        /// Falls back to the default PrinterSettings printer name when no A4 printer is configured.
        /// The QR bitmap is built once, before printing, and is reused and disposed inside the page
        /// handler.
        /// </summary>
        public void PrintA4Invoice(Transaction tx, AppSettings settings, User cashier, Customer customer, string customerPin = null)
        {
            string printer = !string.IsNullOrEmpty(settings.A4PrinterName) ? settings.A4PrinterName : new PrinterSettings().PrinterName;
            var qrBmp = BuildQrBitmap(tx.EtimsQrCode, 220);

            // PaperSize and Margins are in hundredths of an inch, so 827 x 1169 is A4 and the
            // printable area is 747 wide after the 40-unit side margins.
            using var pd = new PrintDocument
            {
                PrinterSettings = { PrinterName = printer },
                DefaultPageSettings = { PaperSize = new PaperSize("A4", 827, 1169), Margins = new Margins(40, 40, 36, 36) }
            };
            // Captured by the handler and kept across its calls. It grows by one for each item
            // drawn, so a later page skips the rows already printed.
            int next = 0; // index of the first item the next page prints
            UsePrinterPageUnits(pd);
            // Runs once per page until HasMorePages is left false. Every call restarts y at the
            // top margin and redraws the full header, so each page carries the business and info
            // block.
            pd.PrintPage += (s, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // x and w stay at the margin values throughout. Only y moves down the page as each
                // block is drawn.
                float x = e.MarginBounds.Left, y = e.MarginBounds.Top, w = e.MarginBounds.Width;

                // --- Colors ---
                var navy = Color.FromArgb(15, 32, 64);
                var red = Color.FromArgb(192, 0, 0);
                var gray = Color.FromArgb(80, 80, 80);
                var lgray = Color.FromArgb(200, 200, 200);
                var lbg = Color.FromArgb(245, 247, 250);
                var grn = Color.FromArgb(0, 112, 60);
                var gold = Color.FromArgb(160, 100, 0);

                // --- Fonts ---
                using var fTitle  = new Font("Arial", 18, FontStyle.Bold);
                using var fHead   = new Font("Arial", 13, FontStyle.Bold);
                using var fSub    = new Font("Arial", 10, FontStyle.Bold);
                using var fN      = new Font("Arial", 9);
                using var fB      = new Font("Arial", 9, FontStyle.Bold);
                using var fSmall  = new Font("Arial", 7.5f);
                using var fSmallB = new Font("Arial", 7.5f, FontStyle.Bold);
                using var fMono   = new Font("Courier New", 8f);

                using var bNavy   = new SolidBrush(navy);
                using var bRed    = new SolidBrush(red);
                using var bGray   = new SolidBrush(gray);
                // Stock brushes are shared, so unlike the brushes created above they are not put
                // in using declarations.
                var bBlack  = Brushes.Black;
                var bWhite  = Brushes.White;
                using var bGreen  = new SolidBrush(grn);
                using var bGold   = new SolidBrush(gold);
                using var penN    = new Pen(navy, 1.5f);
                using var penL    = new Pen(lgray, 0.5f);
                using var penR    = new Pen(red, 3f);

                var sfR = new StringFormat { Alignment = StringAlignment.Far };
                var sfC = new StringFormat { Alignment = StringAlignment.Center };
                var sfL = new StringFormat { Alignment = StringAlignment.Near };

                // ----------------------------------------------------------
                // HEADER BAND
                // ----------------------------------------------------------
                g.FillRectangle(bNavy, e.PageBounds.Left, e.PageBounds.Top, e.PageBounds.Width, 6);
                y += 6;
                y += 12;

                DrawParagraph(settings.BusinessName ?? "RMS PLUS", fTitle, bNavy, ref x, ref y, w, g, sfC);
                // Split by keyword boundaries if the address has no line breaks
                string[] addrLines = new string[0];
                // The address is shown as centred lines. Explicit line breaks win; otherwise it is
                // split at ". " before a capital letter or before "email", and if that yields one
                // piece it is word-wrapped instead.
                if (!string.IsNullOrEmpty(settings.BusinessAddress))
                {
                    var rawAddr = settings.BusinessAddress.Trim();
                    if (rawAddr.Contains('\n'))
                        addrLines = rawAddr.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                    else
                    {
                        // Split at sentence ends followed by city/phone/email keywords
                        var parts = System.Text.RegularExpressions.Regex.Split(rawAddr,
                            @"(?<=\.)\s+(?=[A-Z])|(?<=\.)\s+(?=Phone)|(?<=\.)\s+(?=email)|(?<=\.)\s+(?=Tel)")
                            .Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
                        // Example: "Main St. Town. email x" splits into "Main St.", "Town." and
                        // "email x". An address with no such break stays as one part and falls
                        // through to width wrapping.
                        if (parts.Length == 1)
                        {
                            // Fallback: wrap to the printable width
                            var words = rawAddr.Split(' ');
                            var chunk = new StringBuilder();
                            var wrapped = new List<string>();
                            foreach (var word in words)
                            {
                                if (string.IsNullOrEmpty(word)) continue;
                                // Greedy wrap: a word is tried on the current chunk, and if the
                                // result is wider than w - 20 in fN the chunk is flushed first. A
                                // single word wider than the limit still goes on its own line,
                                // because the chunk is empty then.
                                var test = chunk.Length > 0 ? chunk + " " + word : word;
                                var size = g.MeasureString(test, fN);
                                if (size.Width > w - 20 && chunk.Length > 0) { wrapped.Add(chunk.ToString().Trim()); chunk.Clear(); }
                                if (chunk.Length > 0) chunk.Append(' ');
                                chunk.Append(word);
                            }
                            if (chunk.Length > 0) wrapped.Add(chunk.ToString().Trim());
                            parts = wrapped.ToArray();
                        }
                        addrLines = parts;
                    }
                    foreach (var line in addrLines)
                        if (!string.IsNullOrWhiteSpace(line)) DrawParagraph(line.Trim(), fN, bGray, ref x, ref y, w, g, sfC);
                }
                if (!string.IsNullOrEmpty(settings.BusinessKraPin))
                {
                    y += 2;
                    DrawParagraph("PIN: " + settings.BusinessKraPin, fB, bNavy, ref x, ref y, w, g, sfC);
                }
                DrawParagraph("TAX INVOICE", fHead, bRed, ref x, ref y, w, g, sfC);

                // Prefers the transaction's SCU id, then the configured one, then "KRACU" followed
                // by the CU number. It is used only in the eTIMS block.
                var scuId = !string.IsNullOrEmpty(tx.EtimsScuId) ? tx.EtimsScuId
                          : !string.IsNullOrEmpty(settings.EtimsScuId) ? settings.EtimsScuId
                          : "KRACU" + tx.EtimsCuNo;

                // Double rule below the header block
                y += 6;
                g.DrawLine(penN, x, y, x + w, y);
                y += 2;
                g.DrawLine(penN, x, y, x + w, y);
                y += 8;

                // Info block with light bg
                float infoY = y;
                float midX = x + w / 2f;
                // The fixed 48-unit background fits three 16-unit rows: date, cashier and the
                // optional customer row.
                g.FillRectangle(new SolidBrush(lbg), x - 2, infoY - 4, w + 4, 48);

                g.DrawString("Date:", fSmallB, bGray, x + 4, infoY);
                g.DrawString(tx.TransactionDate.ToString("dd MMM yyyy  HH:mm:ss"), fN, bBlack, x + 52, infoY);
                g.DrawString("Receipt:", fSmallB, bGray, midX, infoY);
                g.DrawString(tx.TransactionNumber, fB, bNavy, midX + 56, infoY);
                infoY += 16;

                g.DrawString("Cashier:", fSmallB, bGray, x + 4, infoY);
                // Shows the full name, else the username, else blank when there is no cashier.
                g.DrawString(cashier?.FullName ?? cashier?.Username ?? "", fN, bBlack, x + 52, infoY);
                g.DrawString("Payment:", fSmallB, bGray, midX, infoY);
                g.DrawString(tx.TenderType ?? "", fB, bBlack, midX + 56, infoY);
                infoY += 16;

                if (customer != null && !string.IsNullOrEmpty(customer.FirstName))
                {
                    g.DrawString("Customer:", fSmallB, bGray, x + 4, infoY);
                    g.DrawString($"{customer.FirstName} {customer.LastName}  |  PIN: {customer.KraPin ?? "N/A"}", fN, bBlack, x + 60, infoY);
                    infoY += 16;
                }
                y = infoY + 6;
                g.DrawLine(penL, x, y, x + w, y);
                y += 10;

                // ----------------------------------------------------------
                // ITEMS TABLE
                // ----------------------------------------------------------
                float cDesc = x + 4, cQty = x + 390, cPrice = x + 460;

                // Header bar
                g.FillRectangle(bNavy, x - 2, y - 2, w + 4, 18);
                g.DrawString("ITEM",   fSmallB, bWhite, cDesc, y);
                g.DrawString("QTY",    fSmallB, bWhite, cQty, y);
                g.DrawString("PRICE",  fSmallB, bWhite, cPrice, y);
                g.DrawString("AMOUNT", fSmallB, bWhite, new RectangleF(x, y, w - 4, 14), sfR);
                y += 20;

                // VAT accumulators
                var vatTotals = new Dictionary<string, (decimal taxable, decimal tax)>
                {
                    ["16%"]    = (0m, 0m),
                    ["8%"]     = (0m, 0m),
                    ["EX"]     = (0m, 0m),
                    ["0%"]     = (0m, 0m),
                    ["Non-VAT"] = (0m, 0m)
                };
                decimal runningVat = 0m, runningTotal = 0m;
                bool alt = false;
                int row = 0;

                foreach (var ln in tx.Items)
                {
                    var tc = GetItemTaxCode(ln);
                    // Tax code B maps to 16%, E to 8%, C to 0% and D to Non-VAT. Any other code,
                    // including empty, counts as exempt (EX).
                    var key = tc == "B" ? "16%" : tc == "E" ? "8%" : tc == "C" ? "0%" : tc == "D" ? "Non-VAT" : "EX";
                    decimal gross = ln.LineTotal;
                    // LineTotal is treated as tax-inclusive. A 1,160.00 line with 160.00 tax adds
                    // 1,000.00 taxable to its rate.
                    decimal taxable = gross - ln.TaxAmount;
                    runningTotal += gross;
                    runningVat += ln.TaxAmount;
                    if (vatTotals.ContainsKey(key))
                        vatTotals[key] = (vatTotals[key].taxable + taxable, vatTotals[key].tax + ln.TaxAmount);
                    // Summing happens before this skip so that skipped rows still count. On page 2
                    // with next = 30, rows 0 to 29 are summed but not drawn.
                    if (row++ < next) continue; // summed above, drawn on an earlier page
                    // A row needs 20 units, or 34 with its discount line. When it would cross the
                    // bottom margin the page ends here and next is left at this row, so the next
                    // page starts with it.
                    if (y + (ln.DiscountAmount > 0 ? 34 : 20) > e.MarginBounds.Bottom) { e.HasMorePages = true; return; }
                    next++;

                    // Alternating row fill
                    if (alt) using (var bAlt = new SolidBrush(Color.FromArgb(248, 250, 252))) g.FillRectangle(bAlt, x, y, w, 20);
                    alt = !alt;

                    // The tax code is appended to the amount, so 1,160.00 with code B prints as
                    // "1,160.00B".
                    string amount = $"{gross:N2}{tc}";
                    g.DrawString(ln.ProductName ?? "", fN, bBlack, cDesc, y + 3);
                    g.DrawString(ln.Quantity.ToString("0.##"), fN, bBlack, cQty, y + 3);
                    g.DrawString($"{ln.UnitPrice:N2}", fN, bBlack, cPrice, y + 3);
                    g.DrawString(amount, fN, bBlack, new RectangleF(x, y + 3, w - 4, 14), sfR);
                    y += 20;

                    if (ln.DiscountAmount > 0)
                    {
                        g.DrawString($"  Discount: -{ln.DiscountAmount:N2}", fSmall, bGray, cDesc, y);
                        y += 14;
                    }
                }
                // The totals, VAT table, loyalty, eTIMS block and footer below take up to 500: else they start a new page
                if (y + 500 > e.MarginBounds.Bottom) { e.HasMorePages = true; return; }

                g.DrawLine(penN, x, y, x + w, y);
                y += 6;

                // ----------------------------------------------------------
                // TOTALS
                // ----------------------------------------------------------
                float tL = x + w * 0.55f;
                float tV = x + w;

                // VAT is taken from the items to keep the totals consistent
                decimal grandTotal = tx.TotalAmount;              // grand total (includes tax)
                decimal totalVat = runningVat;
                // Sub Total is derived as TotalAmount minus the item VAT, e.g. 1,160.00 - 160.00 =
                // 1,000.00. This makes Sub Total + VAT equal the printed TOTAL.
                decimal subTotal = grandTotal - totalVat;
                decimal discAmt = tx.DiscountTotal;

                // Discount line (above subtotal) when a discount was applied
                if (discAmt > 0) DrawTotalsRow("Discount:", $"-{discAmt:N2}", fN, bRed, ref x, ref y, w, g, tL, tV, sfR);

                // Sub Total = Total - VAT (so it reconciles with VAT and Grand Total)
                DrawTotalsRow("Sub Total:", $"{subTotal:N2}", fN, bBlack, ref x, ref y, w, g, tL, tV, sfR);
                DrawTotalsRow("VAT:", $"{totalVat:N2}", fN, bBlack, ref x, ref y, w, g, tL, tV, sfR);

                // Total bar
                g.FillRectangle(bNavy, x - 2, y - 2, w + 4, 20);
                g.DrawString("TOTAL", fSub, bWhite, tL, y);
                g.DrawString($"KES {grandTotal:N2}", fSub, bWhite, new RectangleF(tL, y, tV - tL - 4, 16), sfR);
                y += 22;

                // Tendered + Change
                if (!string.IsNullOrEmpty(tx.TenderType))
                {
                    g.DrawString(tx.TenderType + ":", fB, bBlack, tL, y);
                    g.DrawString($"{tx.AmountTendered:N2}", fB, bBlack, new RectangleF(tL, y, tV - tL - 2, 15), sfR);
                    y += 15;
                    if (tx.ChangeDue > 0)
                    {
                        g.DrawString("Change:", fN, bGray, tL, y);
                        g.DrawString($"{tx.ChangeDue:N2}", fN, bGray, new RectangleF(tL, y, tV - tL - 2, 15), sfR);
                        y += 15;
                    }
                }

                y += 6;
                g.DrawLine(penL, x, y, x + w, y);
                y += 8;

                // ----------------------------------------------------------
                // VAT BREAKDOWN TABLE
                // ----------------------------------------------------------
                g.FillRectangle(bNavy, x - 2, y - 2, w + 4, 16);
                g.DrawString("Rate", fSmallB, bWhite, x + 4, y);
                g.DrawString("Taxable Amount", fSmallB, bWhite, x + 80, y);
                g.DrawString("VAT", fSmallB, bWhite, new RectangleF(x, y, w - 4, 12), sfR);
                y += 18;

                // labels and vatKeys are parallel arrays, so entry ki prints the label for key ki.
                // All five rates are always listed, zeros included; "A-EX" is the label for the EX
                // sums.
                string[] labels = new[] { "A-EX", "16%", "0%", "Non-VAT", "8%" };
                string[] vatKeys = new[] { "EX", "16%", "0%", "Non-VAT", "8%" };
                for (int ki = 0; ki < labels.Length; ki++)
                {
                    var (taxableAmt, vatAmt) = vatTotals.ContainsKey(vatKeys[ki]) ? vatTotals[vatKeys[ki]] : (0m, 0m);
                    g.DrawString(labels[ki], fSmall, bBlack, x + 4, y);
                    g.DrawString($"{taxableAmt:N2}", fSmall, bBlack, x + 80, y);
                    g.DrawString($"{vatAmt:N2}", fSmall, bBlack, new RectangleF(x, y, w - 4, 13), sfR);
                    y += 13;
                }
                g.DrawLine(penL, x, y, x + w, y);
                y += 8;

                // ----------------------------------------------------------
                // LOYALTY POINTS (if earned or redeemed in this transaction)
                // ----------------------------------------------------------
                if (tx.LoyaltyPointsEarned > 0 || tx.LoyaltyPointsRedeemed > 0)
                {
                    // The box height is computed ahead of drawing from the same conditions as the
                    // rows below: 14 title, 13 customer, 26 for the two redeemed rows, 13 earned
                    // and 18 balance. A row added below needs a matching term here.
                    float loyH = 14 + (!string.IsNullOrEmpty(tx.CustomerName)?13:0) +
                                 (tx.LoyaltyPointsRedeemed>0?26:0) +
                                 (tx.LoyaltyPointsEarned>0?13:0) + 18;
                    g.FillRectangle(new SolidBrush(Color.FromArgb(255, 252, 235)), x-2, y-2, w+4, loyH);
                    g.DrawString("★ LOYALTY POINTS", fB, bGold, x+4, y);
                    y+=14;
                    if (!string.IsNullOrEmpty(tx.CustomerName))
                    { g.DrawString("Customer: "+tx.CustomerName, fN, bBlack, x+4, y); y+=13; }
                    if (tx.LoyaltyPointsRedeemed > 0)
                    {
                        g.DrawString("Points redeemed:", fN, bBlack, x+4, y);
                        g.DrawString($"-{tx.LoyaltyPointsRedeemed} pts", fB,
                            new SolidBrush(Color.FromArgb(220,38,38)),
                            new RectangleF(x,y,w-4,13), sfR);
                        y+=13;
                        g.DrawString("Discount applied:", fN, bBlack, x+4, y);
                        g.DrawString($"KES {tx.LoyaltyDiscountApplied:N2}", fB,
                            new SolidBrush(Color.FromArgb(220,38,38)),
                            new RectangleF(x,y,w-4,13), sfR);
                        y+=13;
                    }
                    if (tx.LoyaltyPointsEarned > 0)
                    {
                        g.DrawString("Points earned:", fN, bBlack, x+4, y);
                        g.DrawString($"+{tx.LoyaltyPointsEarned} pts", fB,
                            bGreen,
                            new RectangleF(x,y,w-4,13), sfR);
                        y+=13;
                    }
                    g.DrawString("New balance:", fB, bBlack, x+4, y);
                    g.DrawString($"{tx.LoyaltyPointsAfter} pts", fB,
                        bGreen,
                        new RectangleF(x,y,w-4,15), sfR);
                    y+=18;
                    g.DrawLine(penL, x, y, x+w, y);
                    y+=8;
                }

                // ----------------------------------------------------------
                // eTIMS SECTION
                // ----------------------------------------------------------
                if (!string.IsNullOrEmpty(tx.EtimsInvoiceNo))
                {
                    g.DrawString("SCU INFORMATION", fSub, bGreen, x, y);
                    y += 16;
                    g.DrawString($"Date: {tx.TransactionDate:dd-MM-yyyy}", fN, bBlack, x, y);
                    g.DrawString($"Time: {tx.TransactionDate:HH:mm:ss}", fN, bBlack, x + 200, y);
                    y += 14;
                    g.DrawString("SCU ID: " + scuId, fMono, bBlack, x, y);
                    y += 14;
                    // The CU invoice number is printed as the SCU id and the eTIMS invoice number
                    // joined by "/".
                    g.DrawString("CU INVOICE NO.: " + scuId + "/" + tx.EtimsInvoiceNo, fMono, bBlack, x, y);
                    y += 14;
                    // The internal-data and signature lines are derived only when a QR payload
                    // exists.
                    if (!string.IsNullOrEmpty(tx.EtimsQrCode))
                    {
                        // Format Internal Data in groups of four: XXXX-XXXX-...
                        string intrlData = (tx.EtimsIntrlData ?? "");
                        intrlData = intrlData.Replace("-", "");
                        StringBuilder intrlGrouped = new StringBuilder();
                        // Dashes are stripped and the rest is regrouped in fours. "ABCDEFGHIJ"
                        // prints as "ABCD-EFGH-IJ"; values of 8 characters or fewer are not
                        // printed.
                        if (intrlData.Length > 8) {
                            for (int i = 0; i < intrlData.Length; i += 4) {
                                if (i > 0) intrlGrouped.Append("-");
                                intrlGrouped.Append(intrlData.Substring(i, Math.Min(4, intrlData.Length - i)));
                            }
                            g.DrawString("Internal Data: " + intrlGrouped.ToString(), fSmall, bGray, x, y);
                            y += 13;
                        }
                        // Format Receipt Signature: extract Data= from QR URL then format
                        string rcptSig = "";
                        // The signature is taken from the text after "Data=" up to the next "&".
                        // Only its last 16 characters are kept, and a shorter value suppresses the
                        // line.
                        if (!string.IsNullOrEmpty(tx.EtimsQrCode) && tx.EtimsQrCode.Contains("Data="))
                        {
                            string dataPart = tx.EtimsQrCode.Substring(tx.EtimsQrCode.IndexOf("Data=") + 5);
                            if (dataPart.Contains("&")) dataPart = dataPart.Substring(0, dataPart.IndexOf("&"));
                            // Keep the last 16 chars of the Data= value; format as XXXX-XXXX-XXXX-XXXX
                            rcptSig = (dataPart.Length >= 16) ? dataPart.Substring(dataPart.Length - 16) : "";
                        }
                        if (!string.IsNullOrEmpty(rcptSig))
                        {
                            StringBuilder sigGrouped = new StringBuilder();
                            // Sixteen characters give exactly four groups of four joined by
                            // dashes.
                            for (int i = 0; i < rcptSig.Length; i += 4) {
                                if (i > 0) sigGrouped.Append("-");
                                sigGrouped.Append(rcptSig.Substring(i, Math.Min(4, rcptSig.Length - i)));
                            }
                            g.DrawString("Receipt Signature: " + sigGrouped.ToString(), fSmall, bGray, x, y);
                            y += 13;
                        }
                    }
                    // The 120-unit code sits against the right margin and starts 70 units above
                    // the current y, beside the SCU text lines. When that would fall above the
                    // page origin it starts at y instead.
                    if (qrBmp != null)
                    {
                        float qs = 120;
                        float qx = x + w - qs;
                        float qy = y - 70;
                        if (qy < 0) qy = y;
                        g.DrawRectangle(penL, qx - 4, qy - 4, qs + 8, qs + 8);
                        g.DrawImage(qrBmp, qx, qy, qs, qs);
                        g.DrawString("Scan to verify", fSmall, bGray, new RectangleF(qx - 4, qy + qs + 4, qs + 8, 13), sfC);
                        // qs + 21 covers the 4-unit gap, the 13-unit caption and 4 units more, so
                        // the rules below clear the QR code's caption.
                        y = Math.Max(y, qy + qs + 21); // the rules and footer go below the code and its caption
                        // The bitmap is released once drawn. This block is reached on only the
                        // final page, because earlier pages return before it.
                        qrBmp.Dispose();
                    }
                    g.DrawLine(penL, x, y, x + w, y);
                    y += 8;
                    g.DrawLine(penN, x, y, x + w, y);
                    y += 10;
                }

                // ----------------------------------------------------------
                // FOOTER
                // ----------------------------------------------------------
                g.DrawString("THANK YOU FOR YOUR BUSINESS", fSub, bNavy,
                    new RectangleF(x, y, w, 18), sfC);
                y += 20;
                // Red accent at very bottom
                g.FillRectangle(bRed, x - 40, y, w + 80, 4);
            };
            pd.Print();
        }

        // Centred paragraph across the width; advances y
        private static void DrawParagraph(string t, Font f, Brush br, ref float x, ref float y, float w, Graphics g, StringFormat sf)
        {
            // Measures with wrapping at the given width, so a long text grows in height. y
            // advances by that height plus 2, letting the next paragraph follow directly.
            var sz = g.MeasureString(t, f, (int)w, sf);
            g.DrawString(t, f, br, new RectangleF(x, y, w, sz.Height + 2), sf);
            y += sz.Height + 2;
        }

        // Totals row: label at tL, value right-aligned at tV; advances y
        private static void DrawTotalsRow(string lbl, string val, Font f, Brush br, ref float x, ref float y, float w, Graphics g, float tL, float tV, StringFormat sfR)
        {
            // The value box ends 2 units short of tV. Its right-aligned format puts the figure
            // flush against the right margin, and each row is 15 units tall.
            g.DrawString(lbl, f, br, tL, y);
            g.DrawString(val, f, br, new RectangleF(tL, y, tV - tL - 2, 15), sfR);
            y += 15;
        }

        public string GetReceiptText(Transaction tx, AppSettings settings, User cashier, Customer customer)
        {
            // BuildReceipt must run first, because it fills _lines. The result is those lines
            // joined with the platform newline.
            BuildReceipt(tx, settings, cashier, customer);
            return string.Join(Environment.NewLine, _lines);
        }
    }
}
