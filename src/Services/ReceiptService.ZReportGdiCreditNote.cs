/*
 * Prints a shift-closing Z-report and a credit note for returned items. The Z-report path draws
 * one page with System.Drawing. Its PrintPage handler keeps a running y position, and local
 * helpers each draw and then move y down, so the order of the calls is the order on paper. The
 * credit-note path first settles the printer name. It hands off to PrintCreditNoteGdi when
 * IsGdiPrinter returns true. Otherwise it builds printer command bytes and ASCII text in a memory
 * stream and sends that buffer in one call at the end.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using TelsaBex.Helpers;
using TelsaBex.Models;

namespace TelsaBex.Services;

public partial class ReceiptService
{
    // ── Z-Report GDI: B&W details ──
    private void PrintZReportGdi(AppSettings settings, string cashierName, int zNumber,
        Dictionary<string, decimal> systemTenders, Dictionary<string, decimal> declaredTenders,
        int txCount, decimal systemTotal, DateTime shiftStart, DateTime shiftEnd,
        string printerName, ZReportDetail? detail = null)
    {
        // PaperSize and Margins take hundredths of an inch, so this page is about 3 inches wide
        // and 28 inches long. The handler sets HasMorePages to false, so everything must fit on
        // this one tall page.
        var pd = new PrintDocument();
        pd.PrinterSettings.PrinterName = printerName;
        pd.DocumentName = $"Z-Report Z-{zNumber:D4}";
        pd.DefaultPageSettings.PaperSize = new PaperSize("Receipt", 302, 2800);
        pd.DefaultPageSettings.Margins = new Margins(14, 14, 10, 10);

        UsePrinterPageUnits(pd);
        // Every helper below reads and advances the captured y. Moving a block here moves it on
        // paper, and a draw that does not advance y will overlap the next line.
        pd.PrintPage += (s, e) =>
        {
            var g = e.Graphics!;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            float x = e.MarginBounds.Left, w = e.MarginBounds.Width, y = e.MarginBounds.Top;
            var br = Brushes.Black;
            // This shared thin pen is used by Dbl for its second stroke. It is disposed only after
            // the last Dbl call.
            var pen = new Pen(Color.Black, 0.5f);

            // The fonts are created on each page call and disposed after the last draw, so no
            // helper may run after the dispose block.
            var fontTitle = new Font("Courier New", 9.5f, FontStyle.Bold);
            var fontBiz  = new Font("Courier New", 8f, FontStyle.Bold);
            var fontSub  = new Font("Courier New", 7.5f, FontStyle.Bold);
            var fontNorm = new Font("Courier New", 7.5f);
            var fontHead = new Font("Courier New", 10f, FontStyle.Bold);
            var fontSmall = new Font("Courier New", 7.5f, FontStyle.Italic);
            var sfC = new StringFormat { Alignment = StringAlignment.Center };
            var sfL = new StringFormat { Alignment = StringAlignment.Near };
            var sfR = new StringFormat { Alignment = StringAlignment.Far };

            // ── Header ──
            DrawText(fontTitle, settings.BusinessName ?? "RMS PLUS", sfC, 0, 1);
            if (!string.IsNullOrEmpty(settings.BusinessAddress)) DrawText(fontNorm, settings.BusinessAddress, sfC, 0, 0);
            if (!string.IsNullOrEmpty(settings.BusinessKraPin)) DrawText(fontNorm, "PIN: " + settings.BusinessKraPin, sfC, 0, 0);
            Ln();
            DrawText(fontHead, "Z - REPORT", sfC, 2, 1);
            DrawText(fontNorm, "END OF SHIFT  -  CLOSING REPORT", sfC, 0, 1);
            Ln();
            DrawText(fontHead, "Z No: " + zNumber.ToString("D4"), sfC, 2, 2);
            Dbl();
            Blank(2);
            DrawText(fontNorm, "Branch   : " + settings.BranchName, null, 0, 0);
            DrawText(fontNorm, "Register : " + settings.RegisterName, null, 0, 0);
            DrawText(fontNorm, "Cashier  : " + cashierName, null, 0, 0);
            DrawText(fontNorm, "Shift Open : " + shiftStart.ToString("dd/MM/yyyy  HH:mm:ss"), null, 0, 0);
            DrawText(fontNorm, "Shift Close: " + shiftEnd.ToString("dd/MM/yyyy  HH:mm:ss"), null, 0, 0);
            var dur = shiftEnd - shiftStart;
            // Shifts of an hour or more print hours and zero-padded minutes, so 2h 5m becomes "2h
            // 05m". Shorter shifts print minutes and seconds, so 45m 3s becomes "45m 03s".
            DrawText(fontNorm, "Duration : " + (dur.TotalHours >= 1 ? $"{(int)dur.TotalHours}h {dur.Minutes:D2}m" : $"{dur.Minutes}m {dur.Seconds:D2}s"), null, 0, 0);
            Ln();
            Blank(3);

            // ── Sales Summary ──
            // Extract figures from detail
            var openingTotal = detail?.OpeningFloat ?? 0m;
            // Without a detail object, Sales falls back to systemTotal and every other figure
            // prints as zero.
            var sales = detail?.TotalSales ?? systemTotal;
            var returns = detail?.TotalReturns ?? 0m;
            var taxAmt = detail?.TotalTax ?? 0m;
            var varDisc = detail?.TotalDiscount ?? 0m;
            var costOfGoods = detail?.TotalCostOfGoods ?? 0m;
            var custCount = detail?.CustomerCount ?? 0;

            // Row draws a thin rule across the width and moves down 2 units. It puts the label
            // left-aligned in the left 55% and the value right-aligned across the full width, then
            // moves down by the font height plus 4.
            Row("Opening Total", "Ksh" + openingTotal.ToString("N2"), fontNorm);
            Row("Sales", "Ksh" + sales.ToString("N2"), fontNorm);
            Row("Returns", "Ksh" + returns.ToString("N2"), fontNorm);
            Row("Tax", "Ksh" + taxAmt.ToString("N2"), fontNorm);
            Row("Shipping", "Ksh0.00", fontNorm);
            Row("Debit Surcharge", "Ksh0.00", fontNorm);
            Row("Cash Back Fee", "Ksh0.00", fontNorm);
            Row("Paid on Layaway", "Ksh0.00", fontNorm);
            Row("Paid to Account", "Ksh0.00", fontNorm);
            Row("Deposit Made", "Ksh0.00", fontNorm);
            Ln();
            // The gross total adds only the opening float and sales; returns and tax are not
            // subtracted. An opening of 1,000 plus sales of 24,500 gives 25,500.
            var grossTot = openingTotal + sales;
            Row("Total", "Ksh" + grossTot.ToString("N2"), fontSub);
            Blank(6);
            Row("Paid Out", "Ksh0.00", fontNorm);
            Row("Dropped", "Ksh0.00", fontNorm);
            Row("Layaway Closed", "Ksh0.00", fontNorm);
            Row("Paid on Account", "Ksh0.00", fontNorm);
            Row("Deposit Redeemed", "Ksh0.00", fontNorm);
            Row("Closing Total", "Ksh0.00", fontNorm);
            Ln();
            Row("Total", "Ksh0.00", fontSub);
            Blank(6);

            // Over/Short compares the sum of all declared tenders with the gross total, and a
            // shortfall prints in parentheses. Declared 25,300 against 25,500 gives -200, which
            // prints "(Ksh200.00)".
            var actualTotal = declaredTenders.Values.Sum();
            var overShort = actualTotal - grossTot;
            var overShortTxt = overShort == 0 ? "Ksh0.00" : overShort < 0 ? $"(Ksh{Math.Abs(overShort):N2})" : $"Ksh{overShort:N2}";
            Row("Over / Short", overShortTxt, fontSub);

            Blank(6);
            Row("Total Tendered", "Ksh" + actualTotal.ToString("N2"), fontNorm);
            Row("Total Change", "Ksh0.00", fontNorm);
            Row("Discounts", "Ksh" + varDisc.ToString("N2"), fontNorm);
            Row("Cost of Goods", "Ksh" + costOfGoods.ToString("N2"), fontNorm);
            Row("Commission", "Ksh0.00", fontNorm);
            Row("Customer Count", custCount.ToString(), fontNorm);
            Row("No Sales", "0", fontNorm);
            Row("Aborted Trans", "0", fontNorm);

            // ── Tax Collected (VAT breakdown) ──
            Blank(6);
            DrawText(fontSub, "Tax Collected:", null, 0, 1);
            var taxExempt = detail?.TaxExempt ?? 0m;
            // VAT falls back to the overall tax figure when the detail has no VatAmount.
            var vat16 = detail?.VatAmount ?? taxAmt;
            Row("Tax E", "Ksh" + taxExempt.ToString("N2"), fontNorm);
            Row("VAT", "Ksh" + vat16.ToString("N2"), fontNorm);

            // ── Payment Channels ──
            Blank(6);
            // Only keys of systemTenders are listed, and only when the system or declared amount
            // is positive. The ordering compares with "CASH" and "MPESA" exactly, and OrderBy is
            // stable. So keys CARD, MPESA, CASH print as CASH, MPESA, CARD.
            foreach (var tKey in systemTenders.Keys.Where(k => systemTenders[k] > 0 || (declaredTenders.ContainsKey(k) && declaredTenders[k] > 0))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k == "CASH" ? 0 : k == "MPESA" ? 1 : 2).ToList())
            {
                // The opening float is counted only against the CASH tender, whatever the key's
                // letter case.
                var ob = tKey.Equals("CASH", StringComparison.OrdinalIgnoreCase) ? openingTotal : 0m;
                var expected = systemTenders.ContainsKey(tKey) ? systemTenders[tKey] : 0m;
                var actual = declaredTenders.ContainsKey(tKey) ? declaredTenders[tKey] : 0m;
                // An opening of 1,000, an expected 5,000 and a declared 5,800 give a variance of
                // 5,800 - 6,000 = -200, which prints "(Ksh200.00)".
                var variance = actual - (ob + expected);
                // The count is 0 when there is no detail, no TenderCounts or no entry for this
                // key.
                var count = detail?.TenderCounts?.ContainsKey(tKey) == true ? detail.TenderCounts[tKey] : 0;
                var shortTxt = variance == 0 ? "Ksh0.00" : variance < 0 ? $"(Ksh{Math.Abs(variance):N2})" : $"Ksh{variance:N2}";

                // RowG draws a rule like Row. It puts the tender key in a column of 38% of the
                // width and the sub-label just after it in 70% of that column, then right-aligns
                // the value across the full width.
                RowG(tKey, "(open)", "Ksh" + ob.ToString("N2"), fontNorm);
                RowG(tKey, "(shift)", "Ksh" + expected.ToString("N2"), fontNorm);
                RowG(tKey, "(close)", "Ksh" + actual.ToString("N2"), fontNorm);
                RowG(tKey, "(short)", shortTxt, fontNorm);
                RowG(tKey, "(count)", count.ToString(), fontNorm);
                Blank(4);
            }

            // ── Department breakdown ──
            if (detail?.DepartmentSales != null && detail.DepartmentSales.Count > 0)
            {
                Blank(2);
                DrawText(fontSub, "Department Sales:", null, 0, 1);
                // Each department's percentage is taken from this sum, not from the sales figure
                // above.
                var deptTot = detail.DepartmentSales.Values.Sum();
                foreach (var kv in detail.DepartmentSales.OrderByDescending(k => k.Value))
                {
                    // Names are cut or padded to exactly 12 characters.
                    var dname = kv.Key.Length > 12 ? kv.Key.Substring(0, 12) : kv.Key.PadRight(12);
                    // Sales of 3,000 out of 4,000 give 75, and the "0" format rounds the
                    // percentage to a whole number. A zero sum prints 0% instead of dividing.
                    var pct = deptTot > 0 ? (kv.Value / deptTot) * 100 : 0;
                    // Name and amount each take 38% of the width, and the percentage is
                    // right-aligned over the full width. Unlike Row, these lines have no rule and
                    // move down by the normal font height plus 2.
                    var maxH = fontNorm.GetHeight(g) + 2;
                    g.DrawString(dname, fontNorm, br, new RectangleF(x, y, w * 0.38f, maxH + 2), sfL);
                    g.DrawString("Ksh" + kv.Value.ToString("N2"), fontNorm, br, new RectangleF(x + w * 0.38f, y, w * 0.38f, maxH + 2), sfL);
                    g.DrawString(pct.ToString("0") + "%", fontNorm, br, new RectangleF(x, y, w, maxH + 2), sfR);
                    y += maxH;
                }
                Blank(4);
            }

            // ── Staff block ──
            Dbl();
            Blank(4);
            DrawText(fontSmall, "Cashier Signature: ______________________", null, 2, 0);
            Blank(2);
            DrawText(fontSmall, "Manager Signature: ______________________", null, 0, 0);
            Blank(2);
            DrawText(fontSmall, "Date/Time: " + shiftEnd.ToString("dd/MM/yyyy  HH:mm"), null, 0, 0);
            Ln();
            Blank(2);

            DrawText(fontBiz, "** SHIFT CLOSED **", sfC, 2, 0);
            DrawText(fontNorm, "Z-" + zNumber.ToString("D4") + "  |  " + settings.RegisterName, sfC, 0, 0);
            DrawText(fontNorm, "Printed: " + shiftEnd.ToString("dd/MM/yyyy  HH:mm:ss"), sfC, 0, 0);
            Ln();
            Blank(2);

            // Disposal must stay after all drawing, because Dbl uses the shared pen and every
            // helper uses fontNorm to measure.
            e.HasMorePages = false;
            fontTitle.Dispose();
            fontBiz.Dispose();
            fontSub.Dispose();
            fontNorm.Dispose();
            fontHead.Dispose();
            fontSmall.Dispose();
            pen.Dispose();

            // ── Local helpers ──
            void DrawText(Font f, string txt, StringFormat? sf, int padBefore, int padAfter)
            {
                // The line height comes from fontNorm whatever font is passed. Extra space above
                // nudges the text down by twice padBefore. If fontNorm measured 12 units,
                // padBefore 2 and padAfter 1 would move y by 23.
                float lineH = fontNorm.GetHeight(g) + 8 + padBefore + padAfter;
                g.DrawString(txt, f, br, new RectangleF(x, y + padBefore * 2, w, lineH + padAfter * 3), sf);
                y += lineH;
            }
            // Ln draws a hairline and moves y by 1.
            void Ln() { using var p = new Pen(Color.Black, 0.5f); g.DrawLine(p, x, y, x + w, y); y += 1; }
            // Dbl draws a 1-unit line, then a thin line with the shared pen 2 units lower, and
            // moves y by 4 in all.
            void Dbl() { using var p = new Pen(Color.Black, 1f); g.DrawLine(p, x, y, x + w, y); y += 1; g.DrawLine(pen, x, y + 1, x + w, y + 1); y += 3; }
            // Blank moves y by half a normal line plus h.
            void Blank(int h) { y += fontNorm.GetHeight(g) / 2 + h; }

            // Left label, right value
            void Row(string l, string r, Font f) { using var p = new Pen(Color.Black, 0.5f); g.DrawLine(p, x, y, x + w, y); y += 2; float rh = f.GetHeight(g) + 4; g.DrawString(l, f, br, new RectangleF(x, y, w * 0.55f, rh), sfL); g.DrawString(r, f, br, new RectangleF(x, y, w, rh), sfR); y += rh; }
            // Group-aligned: label / sub-label / right-aligned value
            void RowG(string l, string subLabel, string r, Font f) { using var p = new Pen(Color.Black, 0.5f); g.DrawLine(p, x, y, x + w, y); y += 2; float rh = f.GetHeight(g) + 4; float colW = w * 0.38f; g.DrawString(l, f, br, new RectangleF(x, y, colW, rh), sfL); g.DrawString(subLabel, f, br, new RectangleF(x + colW, y, colW * 0.7f, rh), sfL); g.DrawString(r, f, br, new RectangleF(x, y, w, rh), sfR); y += rh; }
        };

        // Print raises the PrintPage handler above; nothing is drawn before this call.
        pd.Print();
    }

    // ── Credit Note: ASCII thermal (B&W) ──
    public void PrintCreditNote(AppSettings settings, string printerName, string originalTxNo,
        string cnNo, string cashierName, string customerName,
        List<(string name, decimal qty, decimal price, decimal total, string taxGroup)> items, decimal refundAmt,
        string invoiceNo = "", string cuNo = "", string scuId = "", string qrCode = "",
        string originalInvoiceNo = "", string originalCuNo = "",
        string buyerPin = "",
        int tisReceiptNo = 0, string intrlData = "", string signature = "")
    {
        // An empty printer name is replaced with the one ResolvePrinter picks from the settings.
        if (string.IsNullOrEmpty(printerName)) printerName = ResolvePrinter(settings);

        // The GDI branch returns here, so the byte stream below is built only for printers that
        // IsGdiPrinter rejects.
        if (IsGdiPrinter(printerName))
        {
            PrintCreditNoteGdi(settings, printerName, originalTxNo, cnNo, cashierName, customerName,
                items, refundAmt, invoiceNo, cuNo, scuId, qrCode,
                originalInvoiceNo, originalCuNo, buyerPin, tisReceiptNo, intrlData, signature);
            return;
        }
        // All output is buffered in memory and reaches the printer only through the single send
        // near the end.
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        byte[] cmdInit = { 0x1B, 0x40 };
        byte[] cmdCenter = { 0x1B, 0x61, 0x01 };
        byte[] cmdLeft = { 0x1B, 0x61, 0x00 };
        byte[] cmdBoldOn = { 0x1B, 0x45, 0x01 };
        byte[] cmdBoldOff = { 0x1B, 0x45, 0x00 };
        byte[] cmdDoubleAll = { 0x1D, 0x21, 0x11 };
        byte[] cmdDoubleHeight = { 0x1D, 0x21, 0x10 };
        byte[] cmdNormalSize = { 0x1D, 0x21, 0x00 };
        byte[] cmdCut = { 0x1D, 0x56, 0x41, 0x03 };
        // Both rule strings are W characters long.
        var separator = new string('-', W);
        var doubleLine = new string('=', W);

        bw.Write(cmdInit);
        bw.Write(cmdCenter);
        bw.Write(cmdDoubleAll);
        WriteCentered(settings.BusinessName ?? "RMS PLUS");
        bw.Write(cmdNormalSize);

        // Each address line is word-wrapped greedily against W after Windows and old Mac line
        // endings are made uniform. WriteCentered has already reset alignment, so these lines
        // print left-aligned.
        if (!string.IsNullOrEmpty(settings.BusinessAddress))
            foreach (var aLine in settings.BusinessAddress.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
            {
                var wds = aLine.Trim().Split(' ');
                var lnB = new StringBuilder();
                foreach (var wd in wds)
                {
                    if (string.IsNullOrEmpty(wd)) continue;
                    var candidate = lnB.Length > 0 ? lnB + " " + wd : wd;
                    // The current line is flushed only when it already holds a word. A single word
                    // longer than W is therefore written alone on a line that exceeds W.
                    if (candidate.Length > W && lnB.Length > 0) { WriteLine(lnB.ToString().Trim()); lnB.Clear(); }
                    if (lnB.Length > 0) lnB.Append(' ');
                    lnB.Append(wd);
                }
                if (lnB.Length > 0) WriteLine(lnB.ToString().Trim());
            }

        if (!string.IsNullOrEmpty(settings.BusinessKraPin)) WriteCentered("PIN: " + settings.BusinessKraPin);
        bw.Write(cmdLeft);
        WriteLine(separator);

        // Original CU Invoice — only on credit notes, not original sales receipts
        // Prefer the caller-provided originalInvoiceNo; fall back to invoiceNo
        var resolvedOriginalInvoiceNo = !string.IsNullOrEmpty(originalInvoiceNo) ? originalInvoiceNo
                                       : invoiceNo;
        // A given originalCuNo wins with the prefix added, so "123" becomes "KRACU123". Otherwise
        // scuId is used, then the settings value, then an empty string.
        var origScuId = !string.IsNullOrEmpty(originalCuNo) ? "KRACU" + originalCuNo : string.IsNullOrEmpty(scuId) ? (settings.EtimsScuId ?? "") : scuId;
        // The original-invoice block is printed only when one of the two invoice numbers is
        // present.
        if (!string.IsNullOrEmpty(resolvedOriginalInvoiceNo))
        {
            bw.Write(cmdCenter);
            bw.Write(cmdBoldOn);
            WriteCentered("ORIGINAL CU INVOICE NO:");
            WriteCentered(origScuId + "/" + resolvedOriginalInvoiceNo);
            bw.Write(cmdBoldOff);
            bw.Write(cmdLeft);
            WriteLine(separator);
        }

        bw.Write(cmdCenter);
        bw.Write(cmdDoubleHeight);
        bw.Write(cmdBoldOn);
        WriteCentered("CREDIT NOTE");
        bw.Write(cmdNormalSize);
        bw.Write(cmdBoldOff);

        // Credit Note Approval Header
        if (!string.IsNullOrEmpty(invoiceNo))
        {
            // The approval notice appears only when this credit note has its own invoice number.
            Blank();
            WriteCentered("CREDIT NOTE IS APPROVED ONLY");
            WriteCentered("FOR ORIGINAL SALES RECEIPT");
            bw.Write(cmdLeft);
        }

        WriteLine(separator);
        if (!string.IsNullOrEmpty(buyerPin)) WriteLine("Buyer PIN: " + buyerPin);
        // The date is the time of printing, not the original sale's.
        WriteLine("Date     : " + DateTime.Now.ToString("dd/MM/yyyy  HH:mm:ss"));
        WriteRow("CN Number:", cnNo);
        WriteRow("Orig. TX:", originalTxNo);
        if (!string.IsNullOrEmpty(customerName)) WriteRow("Customer:", customerName);
        WriteLine(separator);

        bw.Write(cmdBoldOn);
        WriteLine("ITEMS RETURNED");
        bw.Write(cmdBoldOff);
        WriteLine(separator);

        // Items with group column (A-E)
        decimal totA = 0, totB = 0, totE = 0, taxB = 0, taxE = 0;
        foreach (var (name, qty, price, total, taxGroup) in items)
        {
            // Item names longer than W are cut to W characters.
            var disp = name.Length > W ? name.Substring(0, W) : name;
            bw.Write(cmdBoldOn);
            WriteLine(disp);
            bw.Write(cmdBoldOff);
            // An item with no tax group is treated as group B.
            var grp = !string.IsNullOrEmpty(taxGroup) ? taxGroup : "B";
            var left = "  " + qty.ToString("0.##") + "x  " + price.ToString("N2");
            var right = "-" + total.ToString("N2") + " " + grp;
            // The gap is at least one space, so a long quantity and price line still separates its
            // two parts but can run past W.
            var gap = Math.Max(1, W - left.Length - right.Length);
            WriteLine(left + new string(' ', gap) + right);

            // Tax is taken out of totals that already include it. A group E item of 108 yields 8,
            // and a group B item of 116 yields 16. Any group not listed falls into the 16%
            // default.
            switch (grp) {
                case "A": case "C": case "D": totA += total; break;
                case "E": totE += total; taxE += total * 8m / 108m; break;
                default: totB += total; taxB += total * 16m / 116m; break;
            }
        }

        WriteLine(doubleLine);
        // The printed TOTAL is the refundAmt argument, not the sum of the item lines.
        WriteRow("TOTAL:", "-KES " + refundAmt.ToString("N2"));

        if (totA > 0) WriteRow("TOTAL A-EX:", "-KES " + totA.ToString("N2"));
        if (totB > 0) WriteRow("TOTAL B-16%:", "-KES " + totB.ToString("N2"));
        if (totE > 0) WriteRow("TOTAL E-8%:", "-KES " + totE.ToString("N2"));
        // Total tax adds only groups B and E; group A totals carry no tax.
        var vat = taxB + taxE;
        if (taxB > 0) WriteRow("TOTAL TAX B:", "-KES " + taxB.ToString("N2"));
        if (taxE > 0) WriteRow("TOTAL TAX E:", "-KES " + taxE.ToString("N2"));
        WriteRow("TOTAL TAX:", "-KES " + vat.ToString("N2"));
        WriteLine(separator);

        // An empty item list is labelled REFUND instead of CREDIT NOTE.
        WriteRow("PAYMENT:", items.Count > 0 ? "CREDIT NOTE" : "REFUND");
        WriteRow("ITEMS NUMBER:", items.Count.ToString());

        // ETIMS SCU info block
        if (!string.IsNullOrEmpty(invoiceNo))
        {
            // The SCU block, QR code and thank-you footer print only when invoiceNo is set.
            WriteLine(separator);
            bw.Write(cmdCenter);
            bw.Write(cmdBoldOn);
            WriteCentered("SCU INFORMATION");
            bw.Write(cmdBoldOff);
            bw.Write(cmdLeft);

            // This CU ID ignores originalCuNo and uses scuId or the settings value.
            var origScu = string.IsNullOrEmpty(scuId) ? (settings.EtimsScuId ?? "") : scuId;
            // Internal data comes from intrlData with dashes removed. When that is empty, it is
            // the text after "Data=" in the QR string, up to the next "&".
            var rawInr = !string.IsNullOrEmpty(intrlData) ? intrlData.Replace("-", "") : "";
            if (string.IsNullOrEmpty(rawInr) && !string.IsNullOrEmpty(qrCode))
            {
                var idx = qrCode.IndexOf("Data=");
                if (idx >= 0) { rawInr = qrCode.Substring(idx + 5); if (rawInr.Contains("&")) rawInr = rawInr.Substring(0, rawInr.IndexOf("&")); }
            }
            var rawSig = "";
            if (!string.IsNullOrEmpty(qrCode) && qrCode.Contains("Data="))
            {
                // The signature is the last 16 characters of that same "Data=" segment, or empty
                // if the segment is shorter.
                rawSig = qrCode.Substring(qrCode.IndexOf("Data=") + 5);
                if (rawSig.Contains("&")) rawSig = rawSig.Substring(0, rawSig.IndexOf("&"));
                rawSig = rawSig.Length >= 16 ? rawSig.Substring(rawSig.Length - 16) : "";
            }
            var formattedSig = "";
            if (!string.IsNullOrEmpty(rawSig))
            {
                var sigB = new StringBuilder();
                // The signature is split into dash-separated groups of four, so 16 characters
                // print as four groups of four.
                for (var si = 0; si < rawSig.Length; si += 4) { if (si > 0) sigB.Append("-"); sigB.Append(rawSig.Substring(si, Math.Min(4, rawSig.Length - si))); }
                formattedSig = sigB.ToString();
            }
            // The date and the time are read from the clock in two separate calls.
            WriteLine("Date: " + DateTime.Now.ToString("dd/MM/yyyy") + "    Time: " + DateTime.Now.ToString("HH:mm:ss"));
            WriteLine("CU ID: " + origScu);
            WriteLine("Invoice No.: " + origScu + "/" + invoiceNo);
            WriteLine("Internal Data:");
            var formattedInr = rawInr;
            // Internal data longer than 4 characters is grouped by fours, with any remainder as a
            // shorter last group, so 10 characters print as 4-4-2.
            if (rawInr.Length > 4) { var irB = new StringBuilder(); for (var ii = 0; ii < rawInr.Length; ii += 4) { if (ii > 0) irB.Append("-"); irB.Append(rawInr.Substring(ii, Math.Min(4, rawInr.Length - ii))); } formattedInr = irB.ToString(); }
            // With no internal data, the CU ID and invoice number print in its place.
            WriteLine(string.IsNullOrEmpty(formattedInr) ? origScu + "/" + invoiceNo : formattedInr);
            WriteLine("Receipt Signature:");
            WriteLine(formattedSig);

            // QR Code
            WriteLine(separator);
            if (!string.IsNullOrEmpty(qrCode))
            {
                // The length field counts the UTF-8 payload plus 3 and is written as low and high
                // bytes. A 300-byte payload gives 303, which is low 47 and high 1.
                var qrBytes = Encoding.UTF8.GetBytes(qrCode);
                var qrLen = qrBytes.Length + 3;
                byte qpL = (byte)(qrLen % 256), qpH = (byte)((qrLen / 256) % 256);
                // These commands come before the payload and must stay in this order, with the
                // length bytes matching the payload written right after.
                bw.Write(new byte[] { 0x1D, (byte)'(', (byte)'k', 0x04, 0x00, (byte)'1', (byte)'A', 50, 0 });
                bw.Write(new byte[] { 0x1D, (byte)'(', (byte)'k', 0x03, 0x00, (byte)'1', (byte)'C', 4 });
                bw.Write(new byte[] { 0x1D, (byte)'(', (byte)'k', 0x03, 0x00, (byte)'1', (byte)'E', 49 });
                bw.Write(new byte[] { 0x1D, (byte)'(', (byte)'k', qpL, qpH, (byte)'1', (byte)'P', 48 });
                bw.Write(qrBytes);
                bw.Write(new byte[] { 0x1D, (byte)'(', (byte)'k', 0x03, 0x00, (byte)'1', (byte)'Q', 48 });
                // The line feed after the last QR command moves the paper past the code.
                bw.Write((byte)0x0A);
            }

            // Thank you footer
            bw.Write(cmdCenter);
            bw.Write(cmdBoldOn);
            WriteCentered("THANK YOU");
            bw.Write(cmdBoldOff);
            bw.Write(cmdLeft);
        }

        WriteLine(separator);
        // Three line feeds move the last printed line past the cutter before the cut command.
        Blank();
        Blank();
        Blank();
        bw.Write(cmdCut);

        // The whole buffer goes to the named printer in one raw send.
        RawPrinterHelper.SendBytesToPrinter(printerName, ms.ToArray());

        // WriteCentered always ends by switching back to left alignment. Text goes out as ASCII,
        // so characters outside ASCII print as '?'.
        void WriteCentered(string txt) { bw.Write(cmdCenter); bw.Write(Encoding.ASCII.GetBytes(txt)); bw.Write((byte)0x0A); bw.Write(cmdLeft); }
        void WriteLine(string l) { bw.Write(Encoding.ASCII.GetBytes(l)); bw.Write((byte)0x0A); }
        // WriteRow pads between label and value with at least one space, so a pair longer than W
        // wraps or overflows instead of touching.
        void WriteRow(string l, string r) { var gap = Math.Max(1, W - l.Length - r.Length); bw.Write(Encoding.ASCII.GetBytes(l)); bw.Write(Encoding.ASCII.GetBytes(new string(' ', gap))); bw.Write(Encoding.ASCII.GetBytes(r)); bw.Write((byte)0x0A); }
        void Blank() { bw.Write((byte)0x0A); }
    }
}
