/*
 * Builds and prints two shift reports from totals the caller has already worked out: an interim
 * X-report and a closing Z-report. Each public method resolves a printer name from the settings.
 * When IsGdiPrinter accepts that name, it passes all its arguments to a GDI drawing method and
 * returns. Otherwise it builds one list of control bytes and ASCII text, measuring layout in
 * characters against W, and sends the list in a single RawPrinterHelper call. The Z-report also
 * compares system and declared tender amounts and prints a variance for each tender and overall.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using TelsaBex.Helpers;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public partial class ReceiptService
    {
        // ── X-REPORT / INTERIM REPORT ─────────────────────────────────────────
        // Prints a mid-shift summary WITHOUT closing the shift or resetting counters.
        public void PrintXReport(AppSettings settings, string cashierName, Dictionary<string, decimal> tenders, int txCount, decimal totalSales, decimal totalTax, decimal totalDiscount, decimal totalReturns, int returnCount, decimal itemsSold, decimal openingFloat, DateTime? shiftOpenedAt)
        {
            // The printer is chosen before anything else, so the GDI branch returns early and none
            // of the byte buffer below is built for it.
            string printer = ResolvePrinter(settings);
            if (IsGdiPrinter(printer)) { PrintXReportGdi(settings, cashierName, tenders, txCount, totalSales, totalTax, totalDiscount, totalReturns, returnCount, itemsSold, openingFloat, shiftOpenedAt, printer); return; }

            // Bytes are only collected here and sent once at the end, so nothing reaches the
            // printer if building the report throws part way through.
            var bytes = new List<byte>();
            byte[] ESC_Init   = { 0x1B, 0x40 };
            byte[] ESC_Center = { 0x1B, 0x61, 0x01 };
            byte[] ESC_Left   = { 0x1B, 0x61, 0x00 };
            byte[] ESC_BoldOn  = { 0x1B, 0x45, 0x01 };
            byte[] ESC_BoldOff = { 0x1B, 0x45, 0x00 };
            byte[] ESC_BigOn  = { 0x1D, 0x21, 0x11 };
            byte[] ESC_BigOff = { 0x1D, 0x21, 0x01 };
            byte[] ESC_Normal = { 0x1D, 0x21, 0x00 };
            byte[] ESC_CutterPartial = { 0x1D, 0x56, 0x41, 0x03 };

            string separator = new string('-', W);
            string doubleLine = new string('=', W);

            // Both helpers encode text plus a newline as ASCII, so any non-ASCII character, such
            // as one in a business name, becomes '?' under Encoding.ASCII's default replacement.
            void AppendLine(string text) => bytes.AddRange(Encoding.ASCII.GetBytes(text + "\n"));
            void Append(string text) => bytes.AddRange(Encoding.ASCII.GetBytes(text + "\n"));
            // Writes a single newline byte, giving the same output as Append("").
            void Blank() => bytes.Add(0x0A);
            // Greedy word wrap on spaces only. For example, with W of 10, "12 Main Street Town"
            // prints "12 Main" and then "Street" and then "Town". Newline characters inside the
            // text are not treated as breaks here.
            void AppendWrapped(string text)
            {
                var line = new StringBuilder();
                foreach (var word in text.Split(' '))
                {
                    // The line.Length > 0 check means a single word longer than W is still emitted
                    // whole on its own line rather than split.
                    if (line.Length > 0 && line.Length + 1 + word.Length > W)
                    {
                        Append(line.ToString());
                        line.Clear();
                    }
                    if (line.Length > 0) line.Append(' ');
                    line.Append(word);
                }
                if (line.Length > 0)
                    Append(line.ToString());
            }
            // Pads on both sides, then prints the line in bold. For example, with W of 40 and
            // "OPENING FLOAT" (13 chars), PadLeft((40+13)/2 = 26) adds 13 leading spaces and
            // PadRight fills the line to 40.
            void AppendCentered(string text)
            {
                bytes.AddRange(ESC_BoldOn);
                AppendLine(text.PadLeft((W + text.Length) / 2).PadRight(W));
                bytes.AddRange(ESC_BoldOff);
            }
            void AppendFinancialLine(string label, string value, bool bold = false)
            {
                if (bold) bytes.AddRange(ESC_BoldOn);
                // Right-aligns the value by filling the space between label and value. For
                // example, with W of 40, "Cash Float:" (11) and "KES 1,500.00" (12) give a gap of
                // 17. Math.Max keeps at least one space, so an over-long pair runs past W instead
                // of touching.
                int gap = Math.Max(1, W - label.Length - value.Length);
                AppendLine(label + new string(' ', gap) + value);
                if (bold) bytes.AddRange(ESC_BoldOff);
            }

            bytes.AddRange(ESC_Init);
            bytes.AddRange(ESC_Center);
            bytes.AddRange(ESC_BigOn);
            // The fallback applies only when BusinessName is null; an empty name prints an empty
            // line.
            Append(settings.BusinessName ?? "RMS PLUS");
            bytes.AddRange(ESC_Normal);

            // The address and PIN lines are left out entirely when their settings are null or
            // empty.
            if (!string.IsNullOrEmpty(settings.BusinessAddress))
                AppendWrapped(settings.BusinessAddress);
            if (!string.IsNullOrEmpty(settings.BusinessKraPin))
                Append("PIN: " + settings.BusinessKraPin);

            bytes.AddRange(ESC_Left);
            AppendLine(separator);

            bytes.AddRange(ESC_Center);
            bytes.AddRange(ESC_BigOff);
            bytes.AddRange(ESC_BoldOn);
            Append("X - REPORT");
            bytes.AddRange(ESC_Normal);
            bytes.AddRange(ESC_BoldOff);
            Append("INTERIM REPORT  -  REGISTER STAYS OPEN");
            bytes.AddRange(ESC_Left);
            AppendLine(separator);

            AppendLine("Branch   : " + settings.BranchName);
            AppendLine("Register : " + settings.RegisterName);
            AppendLine("Cashier  : " + cashierName);
            // The printed time is read from the clock while the bytes are built. The shift-opened
            // line appears only when the caller supplied a value.
            AppendLine("Printed  : " + DateTime.Now.ToString("dd MMM yyyy   HH:mm:ss"));
            if (shiftOpenedAt.HasValue)
                AppendLine("Shift Opened: " + shiftOpenedAt.Value.ToString("dd MMM yyyy  HH:mm:ss"));
            AppendLine(doubleLine);

            // ── Opening float ─────────────────────────────────────
            AppendCentered("OPENING FLOAT");
            AppendFinancialLine("Cash Float:", "KES " + openingFloat.ToString("N2"), bold: true);
            Blank();

            // ── Sales summary ─────────────────────────────────────
            AppendCentered("SALES SUMMARY");
            AppendFinancialLine("No. of Transactions:", txCount.ToString());
            // The "0.##" format prints up to two decimals and drops trailing zeros, so 3.50 prints
            // as "3.5" and 12 prints as "12".
            AppendFinancialLine("Items Sold:", itemsSold.ToString("0.##"));
            // The txCount > 0 guard avoids a decimal DivideByZeroException on an empty shift. For
            // example, 12,000 over 8 transactions gives 1,500.00.
            AppendFinancialLine("Avg Ticket Value:", "KES " + (txCount > 0 ? totalSales / txCount : 0m).ToString("N2"));
            Blank();

            // ── Tender breakdown ──────────────────────────────────
            AppendCentered("PAYMENT METHODS");
            // Only tenders with a positive amount are listed, sorted by name with the default
            // string comparer. Zero and negative tenders are omitted from this section.
            foreach (var tender in tenders.Where(k => k.Value > 0).OrderBy(k => k.Key))
                AppendFinancialLine(tender.Key + ":", "KES " + tender.Value.ToString("N2"));
            Blank();

            // ── Financial summary ─────────────────────────────────
            AppendCentered("FINANCIAL SUMMARY");
            AppendFinancialLine("Gross Sales:", "KES " + totalSales.ToString("N2"));
            if (totalDiscount > 0)
                AppendFinancialLine("(-) Discounts:", "KES " + totalDiscount.ToString("N2"));
            // Net Sales subtracts discounts from totalSales, while Sales ex-VAT below subtracts
            // tax from the same totalSales rather than from net. For example, 10,000 gross, 500
            // discount and 1,380 tax give net 9,500 and ex-VAT 8,620.
            AppendFinancialLine("Net Sales:", "KES " + (totalSales - totalDiscount).ToString("N2"));
            Blank();
            AppendFinancialLine("VAT Collected:", "KES " + totalTax.ToString("N2"));
            AppendFinancialLine("Sales ex-VAT:", "KES " + (totalSales - totalTax).ToString("N2"));
            // The returns line depends only on returnCount, so a nonzero totalReturns with a zero
            // count is not printed.
            if (returnCount > 0)
            {
                Blank();
                AppendFinancialLine("Returns (" + returnCount + "):", "KES " + totalReturns.ToString("N2"));
            }
            AppendLine(doubleLine);

            // ── Total sales ───────────────────────────────────────
            bytes.AddRange(ESC_Center);
            bytes.AddRange(ESC_BigOff);
            bytes.AddRange(ESC_BoldOn);
            Append("TOTAL SALES");
            bytes.AddRange(ESC_Normal);
            bytes.AddRange(ESC_BoldOff);
            bytes.AddRange(ESC_Left);
            bytes.AddRange(ESC_BigOff);
            bytes.AddRange(ESC_BoldOn);
            // An empty label makes the gap W minus the value length, which pushes the amount to
            // the right edge. For example, with W of 40, "KES 12,000.00" gets 27 leading spaces.
            AppendFinancialLine("", "KES " + totalSales.ToString("N2"));
            bytes.AddRange(ESC_Normal);
            bytes.AddRange(ESC_BoldOff);
            AppendLine(doubleLine);

            // ── Cash position ─────────────────────────────────────
            AppendCentered("CASH POSITION");
            // Cash is found only under the key "CASH", matched with the dictionary's own comparer.
            // When the key is absent, cash sales count as zero.
            decimal cashSales = tenders.ContainsKey("CASH") ? tenders["CASH"] : 0m;
            AppendFinancialLine("Opening Float:",  "KES " + openingFloat.ToString("N2"));
            AppendFinancialLine("Cash Sales:",     "KES " + cashSales.ToString("N2"));
            AppendLine(separator);
            // Expected cash is the opening float plus cash-tender sales only; returns and other
            // tenders play no part. For example, 5,000 float plus 12,300 cash gives 17,300.00.
            AppendFinancialLine("Expected Closing Cash:", "KES " + (openingFloat + cashSales).ToString("N2"), bold: true);
            AppendLine(separator);
            Blank();

            // ── Not a closing report notice ───────────────────────
            bytes.AddRange(ESC_Center);
            bytes.AddRange(ESC_BoldOn);
            Append("*** NOT A CLOSING REPORT ***");
            bytes.AddRange(ESC_BoldOff);
            Append("Counters are NOT reset by X-Report");
            bytes.AddRange(ESC_Left);
            AppendLine(separator);

            // Three line feeds are written, and only then are the cut bytes appended, so the cut
            // is the last sequence in the buffer.
            Blank();
            Blank();
            Blank();

            bytes.AddRange(ESC_CutterPartial);
            // The whole report goes to the printer in this single call.
            RawPrinterHelper.SendBytesToPrinter(printer, bytes.ToArray());
        }

        /// <summary>
        /// Draws the same sections in the same order as the byte path, on one page inside a
        /// PrintPage handler. Labels and values sit in half-width columns, and the total sales
        /// amount is centered rather than right-aligned.
        /// </summary>
        void PrintXReportGdi(AppSettings settings, string cashierName, Dictionary<string, decimal> tenders, int txCount, decimal totalSales, decimal totalTax, decimal totalDiscount, decimal totalReturns, int returnCount, decimal itemsSold, decimal openingFloat, DateTime? shiftOpenedAt, string printerName)
        {
            var doc = new PrintDocument { PrinterSettings = { PrinterName = printerName }, DocumentName = "X-Report" };
            // PaperSize and Margins take hundredths of an inch, so the page is 3.02 by 16 inches
            // with 0.12-inch side margins and 0.10-inch top and bottom margins.
            doc.DefaultPageSettings.PaperSize = new PaperSize("Receipt", 302, 1600);
            doc.DefaultPageSettings.Margins = new Margins(12, 12, 10, 10);
            UsePrinterPageUnits(doc);
            // The handler runs when doc.Print is called. Every local drawing function reads and
            // advances the captured y, so drawing order is top-to-bottom order on the page.
            doc.PrintPage += (s, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                float x = e.MarginBounds.Left, w = e.MarginBounds.Width, y = e.MarginBounds.Top;
                var br = Brushes.Black;
                var pen = new Pen(Color.Black, 0.5f);
                var headFont   = new Font("Courier New", 10f, FontStyle.Bold);
                var sectionFont= new Font("Courier New",  8f, FontStyle.Bold);
                var normalFont = new Font("Courier New",7.5f, FontStyle.Bold);
                var smallFont  = new Font("Courier New",7.5f);
                var bigFont    = new Font("Courier New",  9f, FontStyle.Bold);
                var sfC = new StringFormat { Alignment = StringAlignment.Center };
                var sfL = new StringFormat { Alignment = StringAlignment.Near };
                var sfR = new StringFormat { Alignment = StringAlignment.Far  };

                // bfBefore and bfAfter are multiples of the font's line height. For example,
                // DrawText(bigFont, "X - REPORT", sfC, 2, 1) moves down two lines, draws, then
                // advances two more lines (one for the text, one extra).
                void DrawText(Font f, string line, StringFormat sf = null, float bfBefore = 0, float bfAfter = 0)
                {
                    float lineH = f.GetHeight(g);
                    if (bfBefore > 0) y += bfBefore * lineH;
                    g.DrawString(line, f, br, new RectangleF(x, y, w, 60), sf ?? sfL);
                    y += lineH + bfAfter * lineH;
                }
                // Leaves 3 units above and below the rule, so a single separator advances y by 6
                // and a double one by 8.
                void Sep(bool dbl = false)
                {
                    y += 3;
                    g.DrawLine(pen, x, y, x + w, y);
                    if (dbl)
                    {
                        y += 2;
                        g.DrawLine(pen, x, y, x + w, y);
                    }
                    y += 3;
                }
                // Unlike DrawText's spacing, Blk adds raw page units, not multiples of a line
                // height.
                void Blk(float h = 1) => y += h;

                // ── Header ────────────────────────────────────────────
                DrawText(headFont,   settings.BusinessName ?? "RMS PLUS", sfC, 0, 1);
                if (!string.IsNullOrEmpty(settings.BusinessAddress))
                    DrawText(smallFont, settings.BusinessAddress, sfC);
                if (!string.IsNullOrEmpty(settings.BusinessKraPin))
                    DrawText(smallFont, "PIN: " + settings.BusinessKraPin, sfC);
                Sep();
                DrawText(bigFont,   "X - REPORT", sfC, 2, 1);
                DrawText(smallFont, "INTERIM REPORT  -  REGISTER STAYS OPEN", sfC, 0, 2);
                Sep();
                DrawText(smallFont, "Branch   : " + settings.BranchName);
                DrawText(smallFont, "Register : " + settings.RegisterName);
                DrawText(smallFont, "Cashier  : " + cashierName);
                DrawText(smallFont, "Printed  : " + DateTime.Now.ToString("dd MMM yyyy   HH:mm:ss"));
                if (shiftOpenedAt.HasValue)
                    DrawText(smallFont, "Shift Opened: " + shiftOpenedAt.Value.ToString("dd MMM yyyy  HH:mm:ss"));
                Sep(true);

                // ── Opening float ─────────────────────────────────────
                Blk(2f); DrawText(sectionFont, "OPENING FLOAT", null, 2);
                Sep();
                // Splits the width at its midpoint: the label is left-aligned in the left half and
                // the value is right-aligned in the right half. Each box is 4 units narrower than
                // half, so values end 4 units before the right margin. y then advances one line
                // plus bfAfter lines.
                void Half(Font f, string l, string r, float bfAfter = 0)
                {
                    float mid = x + w / 2f;
                    g.DrawString(l, f, br, new RectangleF(x, y, w / 2f - 4, 60), sfL);
                    g.DrawString(r, f, br, new RectangleF(mid, y, w / 2f - 4, 60), sfR);
                    float lineH = f.GetHeight(g);
                    y += lineH + bfAfter * lineH;
                }
                Half(normalFont, "Cash Float:", "KES " + openingFloat.ToString("N2"));

                // ── Sales summary ─────────────────────────────────────
                Blk(4f); DrawText(sectionFont, "SALES SUMMARY", null, 2);
                Sep();
                Half(smallFont, "No. of Transactions:", txCount.ToString());
                Half(smallFont, "Items Sold:",          itemsSold.ToString("0.##"));
                Half(smallFont, "Avg Ticket Value:",    "KES " + (txCount > 0 ? totalSales / txCount : 0m).ToString("N2"));

                // ── Tender breakdown ──────────────────────────────────
                Blk(4f); DrawText(sectionFont, "PAYMENT METHODS", null, 2);
                Sep();
                // Uses the same filter and order as the byte path, so zero and negative tenders
                // are skipped here too.
                foreach (var tender in tenders.Where(k => k.Value > 0).OrderBy(k => k.Key))
                    Half(smallFont, tender.Key + ":", "KES " + tender.Value.ToString("N2"));

                // ── Financial summary ─────────────────────────────────
                Blk(4f); DrawText(sectionFont, "FINANCIAL SUMMARY", null, 2);
                Sep();
                Half(smallFont, "Gross Sales:",  "KES " + totalSales.ToString("N2"));
                if (totalDiscount > 0)
                    Half(smallFont, "(-) Discounts:", "KES " + totalDiscount.ToString("N2"));
                Half(normalFont, "Net Sales:", "KES " + (totalSales - totalDiscount).ToString("N2"));
                Blk(2f);
                Half(smallFont, "VAT Collected:", "KES " + totalTax.ToString("N2"));
                Half(smallFont, "Sales ex-VAT:",  "KES " + (totalSales - totalTax).ToString("N2"));
                if (returnCount > 0)
                {
                    Blk(2f);
                    Half(smallFont, "Returns (" + returnCount + "):", "KES " + totalReturns.ToString("N2"));
                }
                Sep(true);

                // ── Total sales ───────────────────────────────────────
                Blk(2f);
                // Three line heights of space go above the heading, then the amount is drawn
                // centered in the same big font.
                DrawText(bigFont, "TOTAL SALES", sfC, 3, 2);
                DrawText(bigFont, "KES " + totalSales.ToString("N2"), sfC, 0, 3);
                Sep(true);

                // ── Cash position ─────────────────────────────────────
                Blk(2f); DrawText(sectionFont, "CASH POSITION", null, 2);
                Sep();
                // The same "CASH" key rule as the byte path applies, with zero when the key is
                // missing.
                decimal cashSales = tenders.ContainsKey("CASH") ? tenders["CASH"] : 0m;
                Half(smallFont, "Opening Float:", "KES " + openingFloat.ToString("N2"));
                Half(smallFont, "Cash Sales:",    "KES " + cashSales.ToString("N2"));
                Sep();
                Half(normalFont, "Expected Closing Cash:", "KES " + (openingFloat + cashSales).ToString("N2"));
                Sep();
                Blk(4f);

                DrawText(normalFont, "*** NOT A CLOSING REPORT ***", sfC);
                DrawText(smallFont, "Counters are NOT reset by X-Report", sfC);
                Sep();
                Blk(2f);

                // HasMorePages is false, so the job ends after this one page. The fonts and pen
                // created above are disposed here, while Brushes.Black is a shared system brush
                // and is left alone.
                e.HasMorePages = false;
                headFont.Dispose(); sectionFont.Dispose(); normalFont.Dispose();
                smallFont.Dispose(); bigFont.Dispose(); pen.Dispose();
            };
            // Printing raises PrintPage, and that handler draws the entire report.
            doc.Print();
        }

        /// <summary>
        /// Prints the closing report. It lists every relevant tender with its system and declared
        /// amounts and a per-tender status, then both totals, then an overall OVER, SHORT or
        /// BALANCED line. The list is built from both dictionaries merged case-insensitively and
        /// sorted, keeping a tender found in only one dictionary only when its amount is nonzero.
        /// </summary>
        public void PrintZReport(AppSettings settings, string cashierName, int zNumber, Dictionary<string, decimal> systemTenders, Dictionary<string, decimal> declaredTenders, int txCount, decimal systemTotal, DateTime shiftStart, DateTime shiftEnd, ZReportDetail detail = null)
        {
            string printer = ResolvePrinter(settings);
            // The optional detail is forwarded, so the GDI output can use the same extra figures.
            if (IsGdiPrinter(printer)) { PrintZReportGdi(settings, cashierName, zNumber, systemTenders, declaredTenders, txCount, systemTotal, shiftStart, shiftEnd, printer, detail); return; }
            var bytes = new List<byte>();
            byte[] ESC_Init = { 0x1B, 0x40 }; byte[] ESC_Center = { 0x1B, 0x61, 0x01 }; byte[] ESC_Left = { 0x1B, 0x61, 0x00 };
            byte[] ESC_BoldOn = { 0x1B, 0x45, 0x01 }; byte[] ESC_BoldOff = { 0x1B, 0x45, 0x00 };
            byte[] ESC_BigOn = { 0x1D, 0x21, 0x11 }; byte[] ESC_BigOff = { 0x1D, 0x21, 0x01 }; byte[] ESC_Normal = { 0x1D, 0x21, 0x00 };
            byte[] ESC_CutterPartial = { 0x1D, 0x56, 0x41, 0x03 };

            string separator = new string('-', W);
            string doubleLine = new string('=', W);

            // Append and AppendLeft produce identical bytes; any alignment comes from the control
            // bytes added before them.
            void Append(string text) => bytes.AddRange(Encoding.ASCII.GetBytes(text + "\n"));
            void AppendLeft(string text) => bytes.AddRange(Encoding.ASCII.GetBytes(text + "\n"));
            void Blank() => bytes.Add(0x0A);
            // Builds the same right-aligned row as the X-report's financial line, but with no bold
            // handling of its own.
            void AppendRow(string label, string value)
            {
                int gap = Math.Max(1, W - label.Length - value.Length);
                AppendLeft(label + new string(' ', gap) + value);
            }

            // Full tender comparison sorted alphabetically
            var allTenders = systemTenders.Keys.Where(k => systemTenders[k] != 0 || declaredTenders.ContainsKey(k))
                .Union(declaredTenders.Keys.Where(k => declaredTenders[k] != 0 || systemTenders.ContainsKey(k)))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k).ToList();
            // Accumulates declared minus system for each listed tender, and it alone decides the
            // final OVER, SHORT or BALANCED line.
            decimal totalVariance = 0;

            // ── Header ──────────────────────────────────────────────
            bytes.AddRange(ESC_Init);
            bytes.AddRange(ESC_Center);
            bytes.AddRange(ESC_BigOn);
            Append(settings.BusinessName ?? "RMS PLUS");
            bytes.AddRange(ESC_Normal);

            // Wrap long address into lines of at most W characters
            if (!string.IsNullOrEmpty(settings.BusinessAddress))
            {
                // CRLF and lone CR are turned into LF first, so each line of a multi-line address
                // starts a new printed line before word wrapping is applied.
                var addrLines = settings.BusinessAddress.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                foreach (var aLine in addrLines)
                {
                    var trimA = aLine.Trim();
                    var words = trimA.Split(' ');
                    var lineBuf = new StringBuilder();
                    foreach (var word in words)
                    {
                        // Empty entries, produced by repeated spaces, are skipped so they don't
                        // add extra spaces.
                        if (string.IsNullOrEmpty(word)) continue;
                        var trial = lineBuf.Length == 0 ? word : (lineBuf.ToString() + " " + word);
                        // A word is moved to a new line only when adding it would exceed W and the
                        // buffer already holds text; a lone over-long word prints unsplit.
                        if (trial.Length > W && lineBuf.Length > 0)
                        {
                            AppendLeft(lineBuf.ToString().Trim());
                            lineBuf.Clear();
                        }
                        if (lineBuf.Length > 0) lineBuf.Append(' ');
                        lineBuf.Append(word);
                    }
                    if (lineBuf.Length > 0)
                        AppendLeft(lineBuf.ToString().Trim());
                }
            }

            if (!string.IsNullOrEmpty(settings.BusinessKraPin)) Append("PIN: " + settings.BusinessKraPin);
            bytes.AddRange(ESC_Left);
            AppendLeft(separator);

            bytes.AddRange(ESC_Center);
            bytes.AddRange(ESC_BigOff);
            bytes.AddRange(ESC_BoldOn);
            Append("Z - REPORT");
            bytes.AddRange(ESC_Normal);
            bytes.AddRange(ESC_BoldOff);
            Append("END OF SHIFT  -  CLOSING REPORT");
            bytes.AddRange(ESC_Left);

            AppendLeft(separator);

            bytes.AddRange(ESC_Center);
            bytes.AddRange(ESC_BigOn);
            bytes.AddRange(ESC_BoldOn);
            // The "D4" format zero-pads the number, so Z number 7 prints as "Z No: 0007".
            Append("Z No: " + zNumber.ToString("D4"));
            bytes.AddRange(ESC_Normal);
            bytes.AddRange(ESC_BoldOff);
            bytes.AddRange(ESC_Left);

            // ── Shift info ──────────────────────────────────────────
            AppendLeft(separator);
            AppendLeft("Branch    : " + settings.BranchName);
            AppendLeft("Register  : " + settings.RegisterName);
            AppendLeft("Cashier   : " + cashierName);
            AppendLeft("Shift Open : " + shiftStart.ToString("dd/MM/yyyy  HH:mm:ss"));
            AppendLeft("Shift Close: " + shiftEnd.ToString("dd/MM/yyyy  HH:mm:ss"));
            var duration = shiftEnd - shiftStart;
            // Shifts of an hour or more print whole hours and two-digit minutes, for example 2h 5m
            // printing as "2h 05m". Because TotalHours is used, 26 hours stays "26h" and is not
            // turned into days. Shorter shifts print minutes and seconds, such as "45m 07s".
            AppendLeft("Duration   : " + (duration.TotalHours >= 1 ? $"{(int)duration.TotalHours}h {duration.Minutes:D2}m" : $"{duration.Minutes}m {duration.Seconds:D2}s"));
            AppendLeft(separator);

            bytes.AddRange(ESC_BoldOn);
            AppendLeft("SALES SUMMARY");
            bytes.AddRange(ESC_BoldOff);
            AppendLeft(separator);
            // With detail, the section lists its figures and no transaction count. Without it,
            // only the count is printed.
            if (detail != null)
            {
                AppendRow("Opening Total", "KES " + detail.OpeningFloat.ToString("N2"));
                AppendRow("Sales", "KES " + detail.TotalSales.ToString("N2"));
                AppendRow("Returns", "KES " + detail.TotalReturns.ToString("N2"));
                AppendRow("Tax", "KES " + detail.TotalTax.ToString("N2"));
                AppendRow("Discounts", "KES " + detail.TotalDiscount.ToString("N2"));
                AppendLeft(separator);
                // This total is opening float plus sales only; returns, tax and discounts are
                // listed but not subtracted. For example, 5,000 plus 40,000 gives 45,000.00.
                AppendRow("Total", "KES " + (detail.OpeningFloat + detail.TotalSales).ToString("N2"));
                Blank();
            }
            else
            {
                AppendRow("Total Transactions:", txCount.ToString());
            }

            AppendLeft(doubleLine);

            bytes.AddRange(ESC_BoldOn);
            AppendLeft("TENDER RECONCILIATION");
            bytes.AddRange(ESC_BoldOff);
            AppendLeft(separator);

            // Column headers (12 + 14 + rest)
            int colT = 12, colS = 14;
            // The tender column takes 12 characters, the system column 14, and the declared column
            // takes whatever remains of W, right-aligned.
            int colV = W - colT - colS;
            bytes.AddRange(ESC_BoldOn);
            // PadRight never truncates, so a tender name of 12 or more characters pushes the later
            // columns to the right on that row.
            AppendLeft("TENDER".PadRight(colT) + "SYSTEM".PadRight(colS) + "DECLARED".PadLeft(colV));
            bytes.AddRange(ESC_BoldOff);
            AppendLeft(separator);

            foreach (string tender in allTenders)
            {
                decimal sysAmt = systemTenders.ContainsKey(tender) ? systemTenders[tender] : 0;
                decimal decAmt = declaredTenders.ContainsKey(tender) ? declaredTenders[tender] : 0;
                // Variance is declared minus system. For example, system 10,000 and declared 9,850
                // give -150.
                decimal variance = decAmt - sysAmt;
                totalVariance += variance;

                bytes.AddRange(ESC_BoldOn);
                AppendLeft(tender.PadRight(colT) + sysAmt.ToString("N2").PadRight(colS) + decAmt.ToString("N2").PadLeft(colV));
                bytes.AddRange(ESC_BoldOff);
                // Status line
                AppendLeft("  " + (variance == 0 ? "BALANCED" : variance > 0 ? $"OVER   +KES {variance:N2}" : $"SHORT   KES {Math.Abs(variance):N2}"));
                Blank();
            }

            AppendLeft(doubleLine);
            bytes.AddRange(ESC_BigOff);
            bytes.AddRange(ESC_BoldOn);
            // The system total printed here is the caller's systemTotal, not a sum of
            // systemTenders.
            AppendRow("SYSTEM TOTAL:", "KES " + systemTotal.ToString("N2"));
            bytes.AddRange(ESC_Normal);
            bytes.AddRange(ESC_BoldOff);

            // The declared total sums every value in declaredTenders, independent of the tender
            // list above.
            decimal totalDeclared = declaredTenders.Values.Sum();
            bytes.AddRange(ESC_BigOff);
            bytes.AddRange(ESC_BoldOn);
            AppendRow("DECLARED TOTAL:", "KES " + totalDeclared.ToString("N2"));
            bytes.AddRange(ESC_Normal);
            bytes.AddRange(ESC_BoldOff);

            AppendLeft(doubleLine);

            // The overall label follows the sign of totalVariance, and the amount is omitted when
            // it is exactly zero.
            string varianceLabel = totalVariance == 0 ? "BALANCED" : totalVariance > 0 ? "OVER" : "SHORT";
            string varianceText  = totalVariance == 0 ? "" : "  KES " + Math.Abs(totalVariance).ToString("N2");
            bytes.AddRange(ESC_Center);
            bytes.AddRange(ESC_BigOff);
            bytes.AddRange(ESC_BoldOn);
            Append(varianceLabel + varianceText);
            bytes.AddRange(ESC_Normal);
            bytes.AddRange(ESC_BoldOff);

            bytes.AddRange(ESC_Left);
            AppendLeft(doubleLine);
            Blank();
            AppendLeft("Cashier Signature: ______________________");
            Blank();
            AppendLeft("Manager Signature: ______________________");
            Blank();
            // This date and the "Printed" line below both come from shiftEnd, not the current
            // clock as in the X-report.
            AppendLeft("Date/Time: " + shiftEnd.ToString("dd/MM/yyyy  HH:mm"));
            AppendLeft(separator);

            bytes.AddRange(ESC_Center);
            bytes.AddRange(ESC_BoldOn);
            Append("** SHIFT CLOSED **");
            bytes.AddRange(ESC_BoldOff);
            Append("Z-" + zNumber.ToString("D4") + "  |  " + settings.RegisterName);
            Append("Printed: " + shiftEnd.ToString("dd/MM/yyyy  HH:mm:ss"));

            bytes.AddRange(ESC_Left);
            AppendLeft(separator);

            Blank();
            Blank();
            Blank();

            // The cut sequence goes last, after three line feeds, and the whole buffer is then
            // sent in one call.
            bytes.AddRange(ESC_CutterPartial);
            RawPrinterHelper.SendBytesToPrinter(printer, bytes.ToArray());
        }
    }
}
