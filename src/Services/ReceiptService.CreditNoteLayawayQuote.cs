/*
 * Prints three kinds of receipt. A credit note is drawn with GDI+ onto an 80mm-wide PrintDocument
 * page: it works out the control-unit id and the invoice references through a chain of fallbacks,
 * adds up refunds per tax class, groups the internal-data and signature strings, and draws a QR
 * code. Layaway and quote receipts first pick a printer, which is the configured one unless it is
 * "POS-80", else the first installed name matching a thermal keyword, else the system default.
 * They throw if that printer is not installed. Names matching document-writer or office-printer
 * keywords go to a GDI renderer; all others get a raw byte stream of command arrays and ASCII
 * lines, sent in one call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using QRCoder;
using TelsaBex.Helpers;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public partial class ReceiptService
    {
        /// <summary>
        /// Print Credit Note via GDI+ engine
        /// </summary>
        private void PrintCreditNoteGdi(
            AppSettings settings, string printerName,
            string originalTxNo, string cnNo, string cashierName, string customerName,
            List<(string Name, decimal Qty, decimal UnitPrice, decimal Total, string TaxClass)> items,
            decimal refundAmt, string invoiceNo, string cuNo, string scuId, string qrCode = "",
string originalInvoiceNo = "", string originalCuNo = "", string buyerPin = "", int tisReceiptNo = 0, string intrlData = "", string signature = "")
        {
            // The whole credit note is drawn inside one PrintPage handler, so it must fit one
            // page. pd.Print() runs it synchronously, and no try block surrounds it, so drawing or
            // spooler exceptions reach the caller.
            var pd = new PrintDocument();
            pd.PrinterSettings.PrinterName = printerName;
            pd.DocumentName = "Credit Note " + cnNo;

            // Page is 302 units wide (about 80mm) so content fits thermal paper
            float cnPaperW = 302f;

            // PaperSize takes hundredths of an inch, so this asks for roughly 3.02 by 18 inches.
            pd.DefaultPageSettings.PaperSize = new PaperSize("Receipt80mm", (int)cnPaperW, 1800); // Height doesn't matter for thermal, 1800 is large enough
            pd.DefaultPageSettings.Margins = new Margins(4, 4, 4, 4);

            UsePrinterPageUnits(pd);
            pd.PrintPage += (s, e) =>
            {
                var g = e.Graphics!;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // Every line advances the shared y cursor. The local helper functions at the end
                // of the handler capture x, y, w, g and br. Their call order is therefore the
                // top-to-bottom order on paper.
                float x = 8f;           // Left X position
                float rightX = cnPaperW - 8f; // Right X edge
                float y = 10f;
                // The body width is 302 - 8 - 8 = 286 units. All centred text, dividers and table
                // columns are laid out inside it.
                float w = rightX - x;   // body width
                var br = Brushes.Black;
                // The pen and all six fonts are disposed at the end of the handler, after the last
                // line that uses them.
                var pen = new Pen(Color.Black, 0.5f);

                Font fBold = new Font("Courier New", 10, FontStyle.Bold);
                Font fSmallBold = new Font("Courier New", 8, FontStyle.Bold);
                Font fTotalsBold = new Font("Courier New", 7.5f, FontStyle.Bold);
                Font fNormal = new Font("Courier New", 7.5f, FontStyle.Regular);
                Font fItemBold = new Font("Courier New", 10, FontStyle.Bold);
                Font fSmall = new Font("Courier New", 7f);

                // drawStr falls back to sfL when it gets a null alignment, so lines drawn without
                // an alignment come out left-aligned.
                var sfC = new StringFormat { Alignment = StringAlignment.Center };
                var sfL = new StringFormat { Alignment = StringAlignment.Near };
                var sfR = new StringFormat { Alignment = StringAlignment.Far };

                // ── BUSINESS HEADER ──
                drawLine(fBold, settings.BusinessName ?? "RMS PLUS", sfC, 0, lineSpacing: 1);
                if (!string.IsNullOrEmpty(settings.BusinessAddress))
                {
                    drawLine(fNormal, settings.BusinessAddress, sfC, 0);
                }
                if (!string.IsNullOrEmpty(settings.BusinessKraPin))
                {
                    drawLine(fTotalsBold, $"PIN: {settings.BusinessKraPin}", sfC, 0, lineSpacing: 1);
                }

                drawDivider();

                // ── INVOICE INFO (Matching Main Receipt Layout) ──
                string resolvedOriginalInvoiceNo = !string.IsNullOrEmpty(originalInvoiceNo) ? originalInvoiceNo : invoiceNo;
                // The SCU id is taken from the first non-empty source in this order: the scuId
                // argument, then the sdcId, cuSn or cisVsdcSn query value in the QR URL, then
                // settings.EtimsScuId, then "KRACU" plus cuNo. For example, an empty scuId with
                // qrCode "...?sdcId=ABC&x=1" gives "ABC".
                string scuIdMain = scuId;
                if (string.IsNullOrEmpty(scuIdMain) && !string.IsNullOrEmpty(qrCode))
                {
                    try
                    {
                        // If qrCode is not an absolute URI, the Uri constructor throws. The catch
                        // then falls back to a plain text search for "sdcId=".
                        var uri = new Uri(qrCode);
                        var q = System.Web.HttpUtility.ParseQueryString(uri.Query);
                        scuIdMain = q["sdcId"] ?? q["cuSn"] ?? q["cisVsdcSn"] ?? "";
                    }
                    catch
                    {
                        // idx + 6 skips the six characters of "sdcId=". The value runs to the next
                        // '&' or to the end of the string, so "v;sdcId=ABC&y=1" gives "ABC".
                        int idx = qrCode.IndexOf("sdcId=");
                        if (idx >= 0)
                        {
                            var remainder = qrCode.Substring(idx + 6);
                            int amp = remainder.IndexOf('&');
                            scuIdMain = amp >= 0 ? remainder.Substring(0, amp) : remainder;
                        }
                    }
                }
                if (string.IsNullOrEmpty(scuIdMain)) scuIdMain = settings.EtimsScuId ?? "";
                // This runs only when nothing above produced an id. With an empty cuNo, scuIdMain
                // stays empty.
                if (string.IsNullOrEmpty(scuIdMain) && !string.IsNullOrEmpty(cuNo)) scuIdMain = "KRACU" + cuNo;

                // A non-empty originalCuNo wins and gets the "KRACU" prefix. Otherwise the id
                // resolved above is reused. The later branches are reached only when scuIdMain is
                // empty, which means scuId, EtimsScuId and cuNo are all empty too, so the result
                // is then "".
                string originalCuId = !string.IsNullOrEmpty(originalCuNo) ? "KRACU" + originalCuNo : !string.IsNullOrEmpty(scuIdMain) ? scuIdMain : (!string.IsNullOrEmpty(scuId) ? scuId : (!string.IsNullOrEmpty(settings.EtimsScuId) ? settings.EtimsScuId : (!string.IsNullOrEmpty(cuNo) ? "KRACU" + cuNo : "")));

                // resolvedOriginalInvoiceNo falls back to invoiceNo, so this block prints whenever
                // either one is set. The printed reference has the form "<cu id>/<invoice no>".
                if (!string.IsNullOrEmpty(resolvedOriginalInvoiceNo))
                {
                    drawLine(fTotalsBold, "ORIGINAL CU INVOICE NO:", sfC, 0);
                    drawLine(fItemBold, $"{originalCuId}/{resolvedOriginalInvoiceNo}", sfC, 0, lineSpacing: 1);
                    drawDivider();
                }

                drawLine(fItemBold, "CREDIT NOTE", sfC, 2, lineSpacing: 1); // KRA title bold
                // The approval notice appears only when this credit note has its own invoiceNo.
                if (!string.IsNullOrEmpty(invoiceNo))
                {
                    drawLine(fSmall, "CREDIT NOTE IS APPROVED ONLY", sfC, 0);
                    drawLine(fSmall, "FOR ORIGINAL SALES RECEIPT", sfC, 0, lineSpacing: 1);
                }
                drawDivider();

                // ── BUYER & TRANSACTION INFO ──
                drawLine(fNormal, $"Buyer PIN: {(string.IsNullOrEmpty(buyerPin) ? "N/A" : buyerPin)}");
                drawLine(fNormal, $"Date: {DateTime.Now:dd/MM/yyyy}    Time: {DateTime.Now:HH:mm:ss}");
                // drawTwoCol pads the label so the value lines up at the right edge of the text
                // width.
                drawTwoCol(fTotalsBold, "CN Number:", cnNo);
                drawTwoCol(fNormal, "Orig. TX:", originalTxNo); // Original TX right-adjusted
                if (!string.IsNullOrEmpty(cashierName)) drawLine(fNormal, $"Cashier  : {cashierName}");
                if (!string.IsNullOrEmpty(customerName)) drawLine(fNormal, $"Customer : {customerName}");
                drawDivider();

                // ── ITEMS TABLE (Description | Unit Pr. | Qty | Total) ──
                float colName = w * 0.42f;
                float colPrice = w * 0.20f;
                float colQty = w * 0.12f;
                // The columns split the body 42/20/12 percent, with the remainder for Total. For w
                // = 286 that gives about 120.1, 57.2, 34.3 and 74.4 units. Taking the remainder
                // makes the four widths sum to w exactly.
                float colTotal = w - colName - colPrice - colQty;

                // The header cells are drawn straight with DrawString rather than through drawStr,
                // so y has to be advanced by hand afterwards.
                g.DrawString("Description", fTotalsBold, br, new RectangleF(x, y, colName, 14), sfL);
                g.DrawString("Unit Pr.", fTotalsBold, br, new RectangleF(x + colName, y, colPrice, 14), sfR);
                g.DrawString("Qty", fTotalsBold, br, new RectangleF(x + colName + colPrice, y, colQty, 14), sfR);
                g.DrawString("Total", fTotalsBold, br, new RectangleF(x + colName + colPrice + colQty, y, colTotal, 14), sfR);
                // The header row's height is the bold font height plus 2.5 units of spacing.
                y += fTotalsBold.GetHeight(g) + 2.5f;
                drawDivider();

                foreach (var item in items)
                {
                    // Names are cut to 28 characters. The 13-unit cell height also clips anything
                    // that would wrap to a second line.
                    string nm = item.Name.Length > 28 ? item.Name.Substring(0, 28) : item.Name;
                    g.DrawString(nm, fNormal, br, new RectangleF(x, y, colName, 13), sfL);
                    g.DrawString($"{item.UnitPrice:N2}", fNormal, br, new RectangleF(x + colName, y, colPrice, 13), sfR);
                    g.DrawString($"{item.Qty:0.##}", fNormal, br, new RectangleF(x + colName + colPrice, y, colQty, 13), sfR);
                    // An empty tax class is shown as "B". This is the same default the tax
                    // breakdown uses further down.
                    string taxClass = string.IsNullOrEmpty(item.TaxClass) ? "B" : item.TaxClass;
                    try { File.AppendAllText(@"C:\Temp\cn_debug.txt", $"{DateTime.Now:HH:mm:ss} CN GDI: name={item.Name} taxCode='{item.TaxClass}' _itc={taxClass}\n"); } catch { }
                    // The minus sign is added in the text, so item totals are expected as positive
                    // amounts. A total of 116 in class B prints "-116.00 B".
                    g.DrawString($"-{item.Total:N2} {taxClass}", fNormal, br, new RectangleF(x + colName + colPrice + colQty, y, colTotal, 13), sfR);
                    y += fNormal.GetHeight(g) + 3f;
                }
                // A thick divider uses '=' in an 8pt bold font. That font is created and disposed
                // inside each call.
                drawDivider(true); // Thick bold double line
                drawBlankLine(2f); // Added blank line below items before totals


                // ── COMPLETE KRA TAX BREAKDOWN ──
                decimal totalA = 0, totalB = 0, totalE = 0, taxB = 0, taxE = 0;
                // Amounts are treated as tax-inclusive. The tax part is extracted per line and
                // summed without rounding; rounding happens only when the value is formatted as
                // N2.
                foreach (var item in items)
                {
                    string tc = string.IsNullOrEmpty(item.TaxClass) ? "B" : item.TaxClass;
                    switch (tc)
                    {
                        // Classes A, C and D all go into the A-EX bucket, and no tax is computed
                        // for them.
                        case "A": case "C": case "D":
                            totalA += item.Total; break;
                        case "E":
                            totalE += item.Total;
                            // For 8% inclusive, the tax is Total × 8/108. A line of 108.00
                            // contributes 8.00 tax.
                            taxE += item.Total * 8m / 108m; break;
                        // Class B and any unrecognised class letter land here. For 16% inclusive,
                        // the tax is Total × 16/116, so 116.00 contributes 16.00.
                        default: // B
                            totalB += item.Total;
                            taxB += item.Total * 16m / 116m; break;
                    }
                }
                decimal cnTax = taxB + taxE;
                // TOTAL prints refundAmt rather than the sum of the item totals. The two agree
                // only if the caller passes matching values.
                drawTwoCol(fTotalsBold, "TOTAL:", "-KES " + refundAmt.ToString("N2"));
                // Bucket lines appear only for positive sums. TOTAL TAX is always printed, even
                // when it is 0.00.
                if (totalA > 0) drawTwoCol(fNormal, "TOTAL A-EX:", "-KES " + totalA.ToString("N2"));
                if (totalB > 0) drawTwoCol(fNormal, "TOTAL B-16%:", "-KES " + totalB.ToString("N2"));
                if (totalE > 0) drawTwoCol(fNormal, "TOTAL E-8%:", "-KES " + totalE.ToString("N2"));
                if (taxB > 0) drawTwoCol(fNormal, "TOTAL TAX B:", "-KES " + taxB.ToString("N2"));
                if (taxE > 0) drawTwoCol(fNormal, "TOTAL TAX E:", "-KES " + taxE.ToString("N2"));
                drawTwoCol(fTotalsBold, "TOTAL TAX:", "-KES " + cnTax.ToString("N2"));
                drawDivider();
                drawBlankLine(2f); // Blank line separation

                // CASH = total refund. No percentages, no change.
                drawTwoCol(fNormal, "CASH:", "-KES " + refundAmt.ToString("N2"));
                // This counts item lines, not quantities, so one line with Qty 3 counts as 1.
                drawTwoCol(fNormal, "ITEMS NUMBER:", items.Count.ToString());
                drawDivider();
                drawBlankLine(2f); // Blank line separation

                // ── SCU INFORMATION ──
                if (!string.IsNullOrEmpty(invoiceNo))
                {
                    // The same chain as originalCuId, minus the originalCuNo step. In practice
                    // this is scuIdMain, or "" when that is empty.
                    string acuInfo = !string.IsNullOrEmpty(scuIdMain) ? scuIdMain : (!string.IsNullOrEmpty(scuId) ? scuId : (!string.IsNullOrEmpty(settings.EtimsScuId) ? settings.EtimsScuId : (!string.IsNullOrEmpty(cuNo) ? "KRACU" + cuNo : "")));
                    // Passing null as the alignment makes the line left-aligned. The 2 adds two
                    // units of space above it.
                    drawLine(fSmallBold, "SCU INFORMATION", null, 2);
                    drawDivider();
                    drawLine(fNormal, $"Date: {DateTime.Now:dd/MM/yyyy}    Time: {DateTime.Now:HH:mm:ss}");
                    drawLine(fNormal, $"CU ID: {acuInfo}");
                    drawLine(fTotalsBold, $"Invoice No.: {acuInfo}/{invoiceNo}");
                    // Hyphens are stripped so the value can be regrouped into blocks of four
                    // below.
                    string intrlDataClean = !string.IsNullOrEmpty(intrlData) ? intrlData.Replace("-", "") : "";
                    // With no intrlData, the value after "Data=" in the QR text is used, up to the
                    // next '&'.
                    if (string.IsNullOrEmpty(intrlDataClean) && !string.IsNullOrEmpty(qrCode) && qrCode.Contains("Data="))
                    {
                        // The + 5 skips the five characters of "Data=".
                        intrlDataClean = qrCode.Substring(qrCode.IndexOf("Data=") + 5);
                        if (intrlDataClean.Contains("&")) intrlDataClean = intrlDataClean.Substring(0, intrlDataClean.IndexOf("&"));
                    }
                    string intrlDataFormatted = intrlDataClean;
                    // Values longer than four characters are split into hyphen-joined groups of
                    // four, so "ABCDEFGHIJ" becomes "ABCD-EFGH-IJ". Values of four or fewer
                    // characters print unchanged.
                    if (intrlDataClean.Length > 4)
                    {
                        var sb = new StringBuilder();
                        for (int i = 0; i < intrlDataClean.Length; i += 4)
                        {
                            if (i > 0) sb.Append("-");
                            sb.Append(intrlDataClean.Substring(i, Math.Min(4, intrlDataClean.Length - i)));
                        }
                        intrlDataFormatted = sb.ToString();
                    }
                    // The signature shown is taken from the QR text's "Data=" value, not from
                    // another source.
                    string sign16 = "";
                    if (!string.IsNullOrEmpty(qrCode) && qrCode.Contains("Data="))
                    {
                        sign16 = qrCode.Substring(qrCode.IndexOf("Data=") + 5);
                        if (sign16.Contains("&")) sign16 = sign16.Substring(0, sign16.IndexOf("&"));
                        // Only the last 16 characters are kept. A 20-character value keeps
                        // characters 5 to 20, and anything shorter than 16 gives "", which
                        // triggers the fallback below.
                        sign16 = sign16.Length >= 16 ? sign16.Substring(sign16.Length - 16) : "";
                    }
                    string sigFormatted = "";
                    if (!string.IsNullOrEmpty(sign16))
                    {
                        var sigGrouped = new StringBuilder();
                        // 16 characters always yield four groups: xxxx-xxxx-xxxx-xxxx.
                        for (int i = 0; i < sign16.Length; i += 4)
                        {
                            if (i > 0) sigGrouped.Append("-");
                            sigGrouped.Append(sign16.Substring(i, Math.Min(4, sign16.Length - i)));
                        }
                        sigFormatted = sigGrouped.ToString();
                    }
                    drawLine(fNormal, "Internal Data:");
                    // If no data was found, the "<cu id>/<invoice no>" reference is printed in its
                    // place. The signature line below uses the same fallback.
                    drawLine(fSmall, string.IsNullOrEmpty(intrlDataFormatted) ? $"{acuInfo}/{invoiceNo}" : intrlDataFormatted);
                    drawLine(fNormal, "Receipt Signature:");
                    drawLine(fSmall, string.IsNullOrEmpty(sigFormatted) ? $"{acuInfo}/{invoiceNo}" : sigFormatted);
                    drawDivider();
                    drawBlankLine(2f);
                }

                // ── QR CODE ──
                if (!string.IsNullOrEmpty(qrCode))
                {
                    Bitmap? qrImg = null;
                    // Any exception while building the QR image is swallowed. The section then
                    // leaves only the 4-unit gap below.
                    try { qrImg = BuildQrBitmap(qrCode, 180); } catch { }
                    if (qrImg != null)
                    {
                        drawBlankLine(4f);
                        drawLine(fSmall, "Scan to verify at etims.kra.go.ke", sfC);
                        drawBlankLine(3f);
                        // With w = 286, qrSize = min(266, 170) = 170. The image is then centred at
                        // qrX = 8 + (286 - 170) / 2 = 66.
                        float qrSize = Math.Min(w - 20f, 170f);
                        float qrX = x + (w - qrSize) / 2f;
                        // The frame sits 2 units outside the image on every side.
                        g.DrawRectangle(pen, qrX - 2, y - 2, qrSize + 4, qrSize + 4);
                        g.DrawImage(qrImg, qrX, y, qrSize, qrSize);
                        y += qrSize + 8f;
                        // The bitmap belongs to this method and is released as soon as it has been
                        // drawn.
                        qrImg.Dispose();
                    }
                    drawBlankLine(4f);
                }

                drawLine(fSmallBold, "THANK YOU", sfC, 2, lineSpacing: 2);
                drawDivider();

                // ── CLEAN BOTTOM BORDER (No Feeding Tail) ──
                y += 6f;
                g.DrawLine(pen, x, y, x + w, y);
                y += 2f;
                g.DrawLine(pen, x, y, x + w, y);
                drawBlankLine(2f);

                // Everything above is drawn on one page, so no second PrintPage call is requested.
                e.HasMorePages = false;
                // The fonts are disposed only after the last drawing call. The divider's thick
                // font is separate and is released inside drawDivider.
                fBold.Dispose();
                fSmallBold.Dispose();
                fTotalsBold.Dispose();
                fNormal.Dispose();
                fItemBold.Dispose();
                fSmall.Dispose();
                pen.Dispose();
                     // ── LOCAL HELPER CLOSURES ──
                void drawLine(Font f, string text, StringFormat? align = null, float blanks = 0, float lineSpacing = 0.0f)
                    => drawStr(f, text, align, blanks, lineSpacing);
                // Builds one monospaced line: the label padded with spaces to W minus the value's
                // length, then the value, cut to W characters. For example, if W is 32, "TOTAL:"
                // with "-KES 100.00" (11 characters) pads the label to 21. If the label is already
                // longer, it stays whole and the cut drops the end of the value.
                void drawTwoCol(Font f, string left, string right)
                {
                    string merged = PadRight(left, W - right.Length) + right;
                    if (merged.Length > W) merged = merged.Substring(0, W);
                    drawStr(f, merged, null, 0, 0);
                }
                // Adds vertical space only; nothing is drawn.
                void drawBlankLine(float spacing) => y += spacing;
                void drawDivider(bool thick = false)
                {
                    // A using declaration on a null value is allowed. The bold font exists only
                    // for thick dividers and is disposed when the function returns.
                    using var fThick = thick ? new Font("Courier New", 8, FontStyle.Bold) : null;
                    drawLine(fThick ?? fSmall, new string(thick ? '=' : '-', W));
                }
                // The optional blanks go above the text. The text is drawn in a box one font
                // height plus 4 tall, and the cursor then moves down one font height plus 2 plus
                // lineSpacing.
                void drawStr(Font f, string text, StringFormat? align = null, float blanks = 0, float lineSpacing = 0.0f)
                {
                    if (blanks > 0) y += blanks;
                    g.DrawString(text, f, br, new RectangleF(x, y, w, f.GetHeight(g) + 4f), align ?? sfL);
                    y += f.GetHeight(g) + 2f + lineSpacing;
                }
            };
            pd.Print();
        }

        /// <summary>
        /// Pads only when n is greater than the length. A smaller or negative n returns s unchanged
        /// instead of passing it to string.PadRight, which throws on a negative width.
        /// </summary>
        private static string PadRight(string s, int n) => n > s.Length ? s.PadRight(n) : s;

        /// <summary>
        /// Detect the thermal receipt printer name (POS, thermal etc.)
        /// </summary>
        private string GetThermalPrinterName()
        {
            // The first installed printer whose lowercased name contains any keyword is returned.
            // Short keys such as "pos" or "rp" match anywhere in a name, so the enumeration order
            // decides between several matches. If none match, the system default printer's name is
            // returned.
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                var lower = printer.ToLower();
                if (lower.Contains("thermal") || lower.Contains("receipt") ||
                    lower.Contains("pos") || lower.Contains("epson") ||
                    lower.Contains("xprinter") || lower.Contains("xp-") ||
                    lower.Contains("star") || lower.Contains("80mm") ||
                    lower.Contains("tmt") || lower.Contains("rp") ||
                    lower.Contains("btp") || lower.Contains("citizen") ||
                    lower.Contains("rongta") || lower.Contains("sewoo") ||
                    lower.Contains("sam4s") || lower.Contains("tysso") ||
                    lower.Contains("custom") || lower.Contains("58mm") ||
                    lower.Contains("76mm") || lower.Contains("cashino") ||
                    lower.Contains("kp-"))
                {
                    return printer;
                }
            }
            // Fallback to default printer
            return new PrinterSettings().PrinterName;
        }
        // ───────────────────────────────────────────
        // LAYAWAY RECEIPT PRINTER
        // ───────────────────────────────────────────
        public void PrintLayawayReceipt(LayawayRecord lw, AppSettings settings, string cashierName)
        {
            // A configured name of "POS-80" is treated as unset and triggers automatic detection.
            string printer = !string.IsNullOrEmpty(settings.PrinterName) && settings.PrinterName != "POS-80"
                ? settings.PrinterName : GetThermalPrinterName();
            if (string.IsNullOrEmpty(printer)) printer = new PrinterSettings().PrinterName;

            bool printerFound = false;
            // The name comparison ignores case. The "not found" exception is thrown outside the
            // try block below, so it reaches the caller without the "Layaway receipt print error"
            // prefix.
            foreach (string p in PrinterSettings.InstalledPrinters)
                if (string.Equals(p, printer, StringComparison.OrdinalIgnoreCase)) { printerFound = true; break; }
            if (!printerFound) throw new Exception("Printer '" + printer + "' not found.");

            string pnl = printer.ToLowerInvariant();
            // Any name containing one of these keywords goes to the GDI renderer. Because matching
            // is by substring, "hp" matches every name containing those two letters.
            bool isNonThermal = pnl.Contains("pdf") || pnl.Contains("xps") || pnl.Contains("onenote")
                || pnl.Contains("fax") || pnl.Contains("microsoft") || pnl.Contains("adobe")
                || pnl.Contains("nitro") || pnl.Contains("bullzip") || pnl.Contains("cutepdf")
                || pnl.Contains("laser") || pnl.Contains("hp") || pnl.Contains("canon")
                || pnl.Contains("epson lx") || pnl.Contains("brother hl");

            if (isNonThermal) { PrintLayawayGdi(lw, settings, cashierName, printer); return; }

            // Any failure while building or sending is rethrown with a prefix, and the original is
            // kept as the inner exception.
            try
            {
                // The receipt is built fully in memory and sent only at the end. AppendBytes and
                // WriteAsciiLine, declared at the bottom, both write into this list.
                var bytes = new List<byte>();
                var INIT = new byte[] { 0x1B, 0x40 };
                var CENTER = new byte[] { 0x1B, 0x61, 0x01 };
                var LEFT = new byte[] { 0x1B, 0x61, 0x00 };
                var BIG = new byte[] { 0x1D, 0x21, 0x11 };
                var NORM = new byte[] { 0x1D, 0x21, 0x00 };
                var BOLD = new byte[] { 0x1B, 0x45, 0x01 };
                var NOBOLD = new byte[] { 0x1B, 0x45, 0x00 };
                var CUT = new byte[] { 0x1D, 0x56, 0x41, 0x03 };
                // The divider is W '-' characters, and the address wrapping below uses the same W
                // limit.
                string dash = new string('-', W);

                AppendBytes(INIT);
                AppendBytes(CENTER);
                AppendBytes(BIG);
                WriteAsciiLine(settings.BusinessName ?? "RMS Plus");
                AppendBytes(NORM);
                if (!string.IsNullOrEmpty(settings.BusinessAddress))
                {
                    // CRLF and lone CR are normalised to LF, so every address line is split and
                    // wrapped on its own.
                    var lines = settings.BusinessAddress.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                    foreach (var rawLine in lines)
                    {
                        // This is greedy word wrapping. The current line is flushed when adding
                        // the next word would make it longer than W. A single word longer than W
                        // is still written whole on its own line. Repeated spaces produce empty
                        // words, which are skipped.
                        var words = rawLine.Trim().Split(' ');
                        var current = new StringBuilder();
                        foreach (var word in words)
                        {
                            if (string.IsNullOrEmpty(word)) continue;
                            var trial = current.Length == 0 ? word : current + " " + word;
                            // The current.Length > 0 test stops an empty line from being written
                            // before an oversized first word.
                            if (trial.Length > W && current.Length > 0) { WriteAsciiLine(current.ToString().Trim()); current.Clear(); }
                            if (current.Length > 0) current.Append(' ');
                            current.Append(word);
                        }
                        if (current.Length > 0) WriteAsciiLine(current.ToString().Trim());
                    }
                }
                if (!string.IsNullOrEmpty(settings.BusinessKraPin))
                    WriteAsciiLine("PIN: " + settings.BusinessKraPin);

                WriteAsciiLine(dash);
                AppendBytes(BOLD);
                WriteAsciiLine(Center("LAYAWAY RECEIPT / LIPA POLEPOLE"));
                AppendBytes(NOBOLD);
                WriteAsciiLine(dash);
                AppendBytes(LEFT);

                // These strings are written through Encoding.ASCII, so non-ASCII characters in
                // names or phones come out as '?'.
                WriteAsciiLine("Layaway # : " + lw.LayawayNumber);
                WriteAsciiLine("Customer  : " + lw.CustomerName);
                if (!string.IsNullOrEmpty(lw.CustomerPhone))
                    WriteAsciiLine("Phone     : " + lw.CustomerPhone);
                WriteAsciiLine("Status    : " + lw.Status);
                if (!string.IsNullOrEmpty(lw.DueDate))
                    WriteAsciiLine("Due Date  : " + lw.DueDate);
                WriteAsciiLine($"Date      : {DateTime.Now:dd MMM yyyy HH:mm}");
                WriteAsciiLine("Cashier   : " + cashierName);
                WriteAsciiLine(dash);

                WriteAsciiLine("RESERVED ITEMS:");
                foreach (var item in lw.Items)
                {
                    WriteAsciiLine("  " + item.ProductName);
                    WriteAsciiLine(ColRight($"  {item.Quantity:0.##} x {item.UnitPrice:N2}", $"{item.LineTotal:N2}"));
                }

                WriteAsciiLine(dash);
                WriteAsciiLine(ColRight("Total Amount:", $"KES {lw.TotalAmount:N2}"));
                WriteAsciiLine(ColRight("Amount Paid: ", $"KES {lw.AmountPaid:N2}"));
                AppendBytes(BOLD);
                WriteAsciiLine(ColRight("Balance Due: ", $"KES {lw.Balance:N2}"));
                AppendBytes(NOBOLD);
                WriteAsciiLine(dash);

                // Progress bar
                int filled = (int)Math.Min(100, lw.PercentPaid);
                // PercentPaid is capped at 100 and truncated, then scaled to 32 cells. 45.7% gives
                // filled = 45 and bars = (int)14.4 = 14, so 14 '#' and 18 '.'.
                int bars = (int)(filled / 100.0 * 32);
                WriteAsciiLine($"[{new string('#', bars)}{new string('.', 32 - bars)}] {filled}%");

                // The payment history section, with its divider, is printed only when at least one
                // payment exists.
                if (lw.Payments.Count > 0)
                {
                    WriteAsciiLine(dash);
                    WriteAsciiLine("PAYMENT HISTORY:");
                    foreach (var p in lw.Payments)
                        WriteAsciiLine(ColRight($"  {p.PaidAt} {p.TenderType}", $"KES {p.Amount:N2}"));
                }

                WriteAsciiLine(dash);
                AppendBytes(CENTER);
                WriteAsciiLine(Center("Thank you!"));
                WriteAsciiLine(Center("Items reserved until fully paid."));
                // Three line feeds advance the paper before the CUT command is appended.
                bytes.Add(0x0A); bytes.Add(0x0A); bytes.Add(0x0A);
                AppendBytes(CUT);

                // The whole byte buffer goes to the printer in a single call.
                RawPrinterHelper.SendBytesToPrinter(printer, bytes.ToArray());

                void AppendBytes(byte[] data) => bytes.AddRange(data);
                // Every line ends with a bare LF.
                void WriteAsciiLine(string text) => bytes.AddRange(Encoding.ASCII.GetBytes(text + "\n"));
            }
            catch (Exception ex) { throw new Exception("Layaway receipt print error: " + ex.Message, ex); }
        }

        // ──────────────────────────────────────────────
        // QUOTE RECEIPT PRINTER
        // ──────────────────────────────────────────────
        public void PrintQuoteReceipt(QuoteRecord quote, AppSettings settings, string cashierName)
        {
            // Printer selection, the install check and the non-thermal redirect work exactly as in
            // PrintLayawayReceipt.
            string printer = !string.IsNullOrEmpty(settings.PrinterName) && settings.PrinterName != "POS-80"
                ? settings.PrinterName : GetThermalPrinterName();
            if (string.IsNullOrEmpty(printer)) printer = new PrinterSettings().PrinterName;

            bool printerFound = false;
            foreach (string p in PrinterSettings.InstalledPrinters)
                if (string.Equals(p, printer, StringComparison.OrdinalIgnoreCase)) { printerFound = true; break; }
            if (!printerFound) throw new Exception("Printer '" + printer + "' not found.");

            string pnl = printer.ToLowerInvariant();
            bool isNonThermal = pnl.Contains("pdf") || pnl.Contains("xps") || pnl.Contains("onenote")
                || pnl.Contains("fax") || pnl.Contains("microsoft") || pnl.Contains("adobe")
                || pnl.Contains("nitro") || pnl.Contains("bullzip") || pnl.Contains("cutepdf")
                || pnl.Contains("laser") || pnl.Contains("hp") || pnl.Contains("canon")
                || pnl.Contains("epson lx") || pnl.Contains("brother hl");

            // Names with document-writer or office-printer keywords are handed to the GDI quote
            // renderer, and the raw stream is skipped.
            if (isNonThermal) { PrintQuoteGdi(quote, settings, cashierName, printer); return; }

            // As with the layaway receipt, errors from here on are rethrown with a "Quote receipt
            // print error" prefix and the original as the inner exception.
            try
            {
                var bytes = new List<byte>();
                var INIT = new byte[] { 0x1B, 0x40 };
                var CENTER = new byte[] { 0x1B, 0x61, 0x01 };
                var LEFT = new byte[] { 0x1B, 0x61, 0x00 };
                var BIG = new byte[] { 0x1D, 0x21, 0x11 };
                var NORM = new byte[] { 0x1D, 0x21, 0x00 };
                var BOLD = new byte[] { 0x1B, 0x45, 0x01 };
                var NOBOLD = new byte[] { 0x1B, 0x45, 0x00 };
                var CUT = new byte[] { 0x1D, 0x56, 0x41, 0x03 };
                string dash = new string('-', W);

                AppendBytes(INIT);
                AppendBytes(CENTER);
                AppendBytes(BIG);
                WriteAsciiLine(settings.BusinessName ?? "RMS Plus");
                AppendBytes(NORM);
                // The address is wrapped with the same greedy rule as the layaway receipt,
                // flushing before a word would exceed W.
                if (!string.IsNullOrEmpty(settings.BusinessAddress))
                {
                    var lines = settings.BusinessAddress.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                    foreach (var rawLine in lines)
                    {
                        var words = rawLine.Trim().Split(' ');
                        var current = new StringBuilder();
                        foreach (var word in words)
                        {
                            if (string.IsNullOrEmpty(word)) continue;
                            var trial = current.Length == 0 ? word : current + " " + word;
                            if (trial.Length > W && current.Length > 0) { WriteAsciiLine(current.ToString().Trim()); current.Clear(); }
                            if (current.Length > 0) current.Append(' ');
                            current.Append(word);
                        }
                        if (current.Length > 0) WriteAsciiLine(current.ToString().Trim());
                    }
                }
                if (!string.IsNullOrEmpty(settings.BusinessKraPin))
                    WriteAsciiLine("PIN: " + settings.BusinessKraPin);

                WriteAsciiLine(dash);
                AppendBytes(BOLD);
                // Both banner lines stay bold until NOBOLD.
                WriteAsciiLine(Center("*** QUOTATION ***"));
                WriteAsciiLine(Center("*** NOT A TAX INVOICE ***"));
                AppendBytes(NOBOLD);
                WriteAsciiLine(dash);
                AppendBytes(LEFT);

                WriteAsciiLine("Quote No  : " + quote.QuoteNumber);
                WriteAsciiLine($"Date      : {quote.CreatedAt:dd/MM/yyyy HH:mm}");
                WriteAsciiLine($"Valid Until: {quote.ValidUntil:dd/MM/yyyy}");
                WriteAsciiLine("Cashier   : " + cashierName);
                if (!string.IsNullOrEmpty(quote.BranchName))
                    WriteAsciiLine("Branch    : " + quote.BranchName);
                if (!string.IsNullOrEmpty(quote.CustomerName))
                    WriteAsciiLine("Customer  : " + quote.CustomerName);
                if (!string.IsNullOrEmpty(quote.CustomerPhone))
                    WriteAsciiLine("Phone     : " + quote.CustomerPhone);

                WriteAsciiLine(dash);
                WriteAsciiLine(ColRight("ITEM / QTY", "TOTAL"));
                WriteAsciiLine(new string('-', W));
                // A null Items list is treated as empty, so only the totals print.
                foreach (var item in quote.Items ?? new List<QuoteLineItem>())
                {
                    // Names are cut to 24 characters, which leaves room for the total on the same
                    // ColRight line.
                    string nm = item.ProductName.Length > 24 ? item.ProductName.Substring(0, 24) : item.ProductName;
                    WriteAsciiLine(ColRight($"  {nm}", $"{item.LineTotal:N2}"));
                    // Quantity and unit price go on a second line under the name. "0.##" drops
                    // trailing zeros, so 2.50 prints as "2.5".
                    WriteAsciiLine($"  {item.Quantity:0.##} x {item.UnitPrice:N2}");
                    // The per-line discount row appears only for positive discounts. The
                    // quote-level discount row below follows the same rule.
                    if (item.DiscountAmount > 0)
                        WriteAsciiLine(ColRight($"  Discount:", $"-{item.DiscountAmount:N2}"));
                }
                WriteAsciiLine(dash);
                if (quote.DiscountTotal > 0)
                    WriteAsciiLine(ColRight("Discount:", $"-{quote.DiscountTotal:N2}"));
                // Subtotal, VAT and TOTAL are printed as stored on the quote, not recalculated
                // from the items.
                WriteAsciiLine(ColRight("Subtotal:", $"{quote.Subtotal:N2}"));
                WriteAsciiLine(ColRight("VAT:", $"{quote.TaxTotal:N2}"));
                AppendBytes(BOLD);
                WriteAsciiLine(ColRight("TOTAL:", $"{quote.TotalAmount:N2}"));
                AppendBytes(NOBOLD);
                WriteAsciiLine(dash);

                // Notes are written as one line with no wrapping.
                if (!string.IsNullOrEmpty(quote.Notes))
                {
                    WriteAsciiLine("Notes: " + quote.Notes);
                    WriteAsciiLine(dash);
                }

                AppendBytes(CENTER);
                // "dd MMMM yyyy" writes the full month name.
                WriteAsciiLine(Center($"Valid until {quote.ValidUntil:dd MMMM yyyy}"));
                WriteAsciiLine(Center("Prices subject to change without notice."));
                WriteAsciiLine(Center("Thank you for your enquiry!"));
                bytes.Add(0x0A); bytes.Add(0x0A); bytes.Add(0x0A);
                AppendBytes(CUT);

                // The buffer is sent in one call once the CUT command has been added.
                RawPrinterHelper.SendBytesToPrinter(printer, bytes.ToArray());

                void AppendBytes(byte[] data) => bytes.AddRange(data);
                void WriteAsciiLine(string text) => bytes.AddRange(Encoding.ASCII.GetBytes(text + "\n"));
            }
            catch (Exception ex) { throw new Exception("Quote receipt print error: " + ex.Message, ex); }
        }

    }  // end ReceiptService class
}  // end TelsaBex.Services namespace
