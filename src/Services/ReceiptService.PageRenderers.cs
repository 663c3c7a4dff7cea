/*
 * Draws two printed documents through PrintPage handlers: an A4 quotation and a single-column
 * layaway receipt. The quotation has a header band, a bill-to block and a details block, a paged
 * item table, totals, terms and signatures. Each page class gets its fonts, brushes, pens and
 * string formats through public fields before its OnPrintPage handler runs, and the handler only
 * reads them. QuotationPage keeps an item cursor and a page counter across calls and never resets
 * them, so an instance serves one print job from its first page. FiscalReceiptContext turns the
 * service's item tax codes into printed labels, and FiscalReceiptPage holds the drawing state for
 * the fiscal receipt.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using TelsaBex.Models;

namespace TelsaBex.Services;

public partial class ReceiptService
{
    // ─── A4 QUOTATION PAGE ───────────────────────────────────────────────────
    private sealed partial class QuotationPage
    {
        public QuoteRecord quote;
        public AppSettings settings;
        public string cashierName;
        /// <summary>
        /// The creator assigns fonts, brushes, pens and formats before printing; OnPrintPage only
        /// draws with them and never disposes them.
        /// </summary>
        public Font fBizName, fBizSub, fDocTitle, fSection, fNorm, fBold, fSmall, fTotLbl, fGrandTot;
        public SolidBrush brNavy, brNavySub, brGold, brWhite, brAlt, brLabel, brDark, brRed;
        public Pen pNavy, pBorder, pGold;
        public StringFormat sfL, sfR, sfC;
        // Index of the first item the next page prints; pages printed so far.
        private int next, page;

        /// <summary>
        /// Runs once per printed page and redraws the header, title and detail blocks each time. It
        /// then prints items from the next index on until a row would cross into the footer band,
        /// sets HasMorePages and jumps to the footer. Totals, notes, terms and signatures print
        /// only on a page where every item has been placed and at least 250 units remain.
        /// </summary>
        internal void OnPrintPage(object sender, PrintPageEventArgs e)
        {
            var g = e.Graphics!;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            float left = e.MarginBounds.Left;
            float y = e.MarginBounds.Top;
            float width = e.MarginBounds.Width;
            // The page height comes from PageBounds, so rowsBottom and footerY are both measured
            // from the paper's bottom edge minus the bottom margin and line up exactly.
            float pageHeight = e.PageBounds.Height;

            // Header band
            float headerH = 64f;
            g.FillRectangle(brNavy, left, y, width, headerH);
            g.FillRectangle(brGold, left, y, 6f, headerH);
            // Only a null name falls back to the placeholder; an empty string is drawn as it is.
            g.DrawString(settings.BusinessName ?? "BUSINESS NAME", fBizName, brWhite, left + 16f, y + 8f);

            var headerLines = new List<string>();
            if (!string.IsNullOrWhiteSpace(settings.BusinessAddress))
                headerLines.AddRange(settings.BusinessAddress.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'));
            if (!string.IsNullOrWhiteSpace(settings.BusinessKraPin))
                headerLines.Add("KRA PIN: " + settings.BusinessKraPin);

            float lineY = y + 8f;
            foreach (var line in headerLines)
            {
                // Blank entries, for example from a trailing newline in the address, are skipped
                // so they leave no empty gap.
                if (string.IsNullOrWhiteSpace(line)) continue;
                g.DrawString(line.Trim(), fBizSub, brWhite, new RectangleF(left, lineY, width - 8f, 14f), sfR);
                lineY += 13f;
            }

            y += headerH + 4f;
            g.DrawLine(pGold, left, y, left + width, y);
            y += 8f;

            // Document title bar
            float titleH = 28f;
            g.FillRectangle(brNavySub, left, y, width, titleH);
            g.DrawString("QUOTATION", fDocTitle, brWhite, new RectangleF(left, y, width / 2f, titleH), sfL);
            g.DrawString(quote.QuoteNumber, fBold, brWhite, new RectangleF(left, y, width - 6f, titleH), sfR);
            y += titleH + 14f;

            // Bill-to block (left) and quote details (right)
            float colW = (width - 20f) / 2f;
            // Two equal columns with a 20-unit gutter; for a width of 500, colW is 240 and the
            // right column starts at left + 260.
            float rightX = left + colW + 20f;
            float blockTop = y;

            g.DrawString("BILL TO", fSection, brLabel, left, y);
            y += 14f;
            var custName  = string.IsNullOrWhiteSpace(quote.CustomerName)  ? "—" : quote.CustomerName;
            // A blank phone or email becomes empty so its row is skipped and the bill-to block
            // gets shorter.
            var custPhone = string.IsNullOrWhiteSpace(quote.CustomerPhone) ? ""  : quote.CustomerPhone;
            var custEmail = string.IsNullOrWhiteSpace(quote.CustomerEmail) ? ""  : quote.CustomerEmail;
            g.DrawString(custName, fBold, brDark, left, y);
            y += 15f;
            if (!string.IsNullOrEmpty(custPhone))
            {
                g.DrawString(custPhone, fNorm, brDark, left, y);
                y += 13f;
            }
            if (!string.IsNullOrEmpty(custEmail))
            {
                g.DrawString(custEmail, fNorm, brDark, left, y);
                y += 13f;
            }
            // Remembered so the table starts below whichever column ends lower.
            float billToBottom = y;

            float detailY = blockTop;
            g.DrawString("QUOTE DETAILS", fSection, brLabel, rightX, detailY);
            detailY += 14f;
            float boxW = colW;
            float boxH = 18f;
            var details = new (string Label, string Value)[]
            {
                ("Quote No.",   quote.QuoteNumber),
                ("Date",        quote.CreatedAt.ToString("dd MMM yyyy")),
                ("Valid Until", quote.ValidUntil.ToString("dd MMM yyyy")),
                ("Prepared By", cashierName)
            };
            // The branch is added as a fifth row only when it has text; the collection expression
            // builds a new, longer array.
            if (!string.IsNullOrWhiteSpace(quote.BranchName))
                details = [.. details, ("Branch", quote.BranchName)];

            foreach (var (label, value) in details)
            {
                g.DrawRectangle(pBorder, rightX, detailY, boxW, boxH);
                // The label takes the left 45% of each box and the value fills the rest, minus
                // small insets.
                g.DrawString(label, fSmall, brLabel, new RectangleF(rightX + 4f, detailY, boxW * 0.45f, boxH), sfL);
                g.DrawString(value, fNorm, brDark, new RectangleF(rightX + boxW * 0.45f + 2f, detailY, boxW * 0.55f - 6f, boxH), sfL);
                detailY += boxH;
            }

            // Example: with phone and email, bill-to ends at blockTop + 42 (14 + 15 + 13), and
            // four detail rows end at blockTop + 86 (14 + 4 × 18), so the table starts at blockTop
            // + 102.
            y = Math.Max(billToBottom, detailY) + 16f;

            // Line items table
            float cDesc  = left;
            // Column edges are fractions of the width: description 42%, SKU 20%, quantity 8%, unit
            // price 15%, total 15%.
            float cSku   = left + width * 0.42f;
            float cQty   = left + width * 0.62f;
            float cUnit  = left + width * 0.7f;
            float cTotal = left + width * 0.85f;
            float cEnd   = left + width;
            float minRowH = 20f;
            float tblHdrH = 22f;

            g.FillRectangle(brNavy, left, y, width, tblHdrH);
            HeaderCell("DESCRIPTION", cDesc,  cSku,   sfL);
            HeaderCell("SKU",         cSku,   cQty,   sfL);
            HeaderCell("QTY",         cQty,   cUnit,  sfR);
            HeaderCell("UNIT PRICE",  cUnit,  cTotal, sfR);
            HeaderCell("TOTAL",       cTotal, cEnd,   sfR);
            y += tblHdrH;

            bool alt = false;
            float rowsBottom = pageHeight - e.PageSettings.Margins.Bottom - 22f; // top of the footer band
            // Skip(next) resumes after the items placed on earlier pages; a null Items list is
            // treated as empty.
            foreach (var item in (quote.Items ?? new List<QuoteLineItem>()).Skip(next))
            {
                // Measured at the description column's width so long names wrap and make the row
                // taller, with a minimum height of 20.
                var size = g.MeasureString(item.ProductName, fNorm, (int)(cSku - cDesc - 6f));
                float rowH = Math.Max(minRowH, size.Height + 6f);
                // A row and its discount line are reserved together so a discount never lands on a
                // different page from its item. Because next is not advanced, this item opens the
                // following page.
                if (y + rowH + (item.DiscountAmount > 0 ? 14f : 0f) > rowsBottom) { e.HasMorePages = true; goto Footer; }
                // Counted before drawing so each item is placed exactly once across all pages.
                next++;
                if (alt)
                    g.FillRectangle(brAlt, left, y, width, rowH);
                // alt is local, so alternate-row shading starts unshaded again on each page.
                alt = !alt;

                g.DrawString(item.ProductName, fNorm, brDark, new RectangleF(cDesc + 3f, y, cSku - cDesc - 6f, rowH), sfL);
                g.DrawString(item.Sku ?? "", fSmall, brLabel, new RectangleF(cSku + 3f, y, cQty - cSku - 6f, rowH), sfL);
                g.DrawString(item.Quantity.ToString("0.##"), fNorm, brDark, new RectangleF(cQty + 3f, y, cUnit - cQty - 6f, rowH), sfR);
                g.DrawString($"KES {item.UnitPrice:N2}", fNorm, brDark, new RectangleF(cUnit + 3f, y, cTotal - cUnit - 6f, rowH), sfR);
                g.DrawString($"KES {item.LineTotal:N2}", fNorm, brDark, new RectangleF(cTotal + 3f, y, cEnd - cTotal - 3f, rowH), sfR);

                if (item.DiscountAmount > 0)
                {
                    // The discount line goes under the item: y moves past the row, and rowH
                    // becomes 14 so the shared step below moves past the discount line and the
                    // border falls beneath it.
                    y += rowH;
                    rowH = 14f;
                    g.DrawString($"  Discount: -KES {item.DiscountAmount:N2}", fSmall, brRed, new RectangleF(cDesc + 3f, y, cSku - cDesc, rowH), sfL);
                }

                y += rowH;
                g.DrawLine(pBorder, left, y, left + width, y);
            }
            // The totals, terms and signature lines below take up to 250: else they start a new page
            if (y + 250f > rowsBottom) { e.HasMorePages = true; goto Footer; }

            // Reaching this point means every item is placed. If the 250-unit check pushed the
            // totals to a new page, that page's item loop finds nothing to skip past and arrives
            // here right after the table header.
            y += 6f;

            // Totals box
            float totBoxW = 230f;
            float totBoxX = left + width - totBoxW;
            float totRowH = 20f;
            // This outline covers only the first row's height; each later row adds its own bottom
            // border.
            g.DrawRectangle(pBorder, totBoxX, y, totBoxW, totRowH);
            // The discount row appears only for a positive quote-level discount, which shifts
            // every later row down by 20.
            if (quote.DiscountTotal > 0)
                TotalRow("Discount", $"-KES {quote.DiscountTotal:N2}");
            TotalRow("Subtotal",  $"KES {quote.Subtotal:N2}");
            TotalRow("VAT (16%)", $"KES {quote.TaxTotal:N2}");
            TotalRow("TOTAL",     $"KES {quote.TotalAmount:N2}", isBold: true, isFinal: true);
            y += 18f;

            // Notes beside the totals box
            float notesX = left;
            float notesW = width - totBoxW - 10f;
            if (!string.IsNullOrWhiteSpace(quote.Notes))
            {
                // Moves back up to roughly the top of the totals box. Without a discount the
                // totals take 66 (20 + 20 + 26), plus 18, and subtracting 82 puts the notes at the
                // box top + 2; with a discount they sit 20 lower.
                float notesY = y - (totRowH * 3f + 18f + 4f);
                g.DrawString("NOTES", fSection, brLabel, notesX, notesY);
                notesY += 13f;
                // The notes are laid out in a box 80 units high beside the totals, so longer text
                // is cut off at the box.
                g.DrawString(quote.Notes, fNorm, brDark, new RectangleF(notesX, notesY, notesW, 80f));
            }

            y += 6f;

            // Terms & conditions
            float termsY = y;
            g.DrawString("TERMS & CONDITIONS", fSection, brLabel, left, termsY);
            termsY += 13f;
            string[] terms =
            {
                $"• This quotation is valid until {quote.ValidUntil:dd MMMM yyyy}.",
                "• Prices are subject to change without prior notice.",
                "• This document is NOT a tax invoice — a VAT invoice will be issued upon purchase.",
                "• Goods remain the property of " + (settings.BusinessName ?? "the company") + " until full payment is received."
            };
            foreach (var term in terms)
            {
                // Each term is measured at the notes width, and its wrapped height advances
                // termsY, so the terms stay in the column left of the totals box.
                var termSize = g.MeasureString(term, fSmall, (int)notesW);
                g.DrawString(term, fSmall, brLabel, new RectangleF(left, termsY, notesW, termSize.Height + 2f));
                termsY += termSize.Height + 2f;
            }

            y = termsY + 10f;

            // Signature lines
            float sigW = 160f;
            // Both signature lines sit 20 below the terms, one at each margin, with their captions
            // 4 below the line.
            float sigY = y + 20f;
            g.DrawLine(pNavy, left, sigY, left + sigW, sigY);
            g.DrawString("Authorised Signature", fSmall, brLabel, left, sigY + 4f);
            float sigX = left + width - sigW;
            g.DrawLine(pNavy, sigX, sigY, sigX + sigW, sigY);
            g.DrawString("Customer Acceptance & Date", fSmall, brLabel, sigX, sigY + 4f);

            // Footer band
            Footer:
            float footerH = 22f;
            // Every page reaches this point, including pages that jump here from the item loop or
            // the 250-unit check, so each page gets the footer band.
            float footerY = pageHeight - e.PageSettings.Margins.Bottom - footerH;
            g.FillRectangle(brNavy, left, footerY, width, footerH);
            g.DrawLine(pGold, left, footerY, left + width, footerY);
            // A null address adds nothing to the concatenation and leaves a trailing separator.
            // Trim then strips spaces and middle dots from both ends, so a null name with address
            // "X" prints as "X".
            var footer = settings.BusinessName + "  ·  " + settings.BusinessAddress?.Replace("\n", " ").Replace("\r", "");
            if (!string.IsNullOrWhiteSpace(settings.BusinessKraPin))
                footer += "  ·  KRA PIN: " + settings.BusinessKraPin;
            g.DrawString(footer.Trim(' ', '·', ' '), fSmall, brWhite, new RectangleF(left + 8f, footerY, width - 16f, footerH), sfL);
            // Pre-increment makes the first page read "Page 1"; the counter lives on the instance
            // across calls.
            g.DrawString("Page " + ++page, fSmall, brWhite, new RectangleF(left, footerY, width - 4f, footerH), sfR);

            // Reads the captured y at each call; all five header cells are drawn before y moves
            // past the header row.
            void HeaderCell(string t, float lx, float rEdge, StringFormat sf) =>
                g.DrawString(t, fBold, brWhite, new RectangleF(lx + 3f, y, rEdge - lx - 6f, tblHdrH), sf);

            // Reads and moves the captured y. The final row fills a navy band 24 high and moves
            // 26; other rows move 20 and draw a bottom border.
            void TotalRow(string label, string val, bool isBold = false, bool isFinal = false)
            {
                var lblFont  = isBold ? fTotLbl : fNorm;
                var valFont  = isBold ? fTotLbl : fNorm;
                var lblBrush = isBold ? brDark : brLabel;

                if (isFinal)
                {
                    g.FillRectangle(brNavy, totBoxX, y, totBoxW, totRowH + 4f);
                    g.DrawString(label, fGrandTot, brWhite, new RectangleF(totBoxX + 6f, y, totBoxW * 0.5f, totRowH + 4f), sfL);
                    g.DrawString(val, fGrandTot, brWhite, new RectangleF(totBoxX, y, totBoxW - 6f, totRowH + 4f), sfR);
                    y += totRowH + 6f;
                    return;
                }

                g.DrawString(label, lblFont, lblBrush, new RectangleF(totBoxX + 6f, y, totBoxW * 0.5f, totRowH), sfL);
                g.DrawString(val, valFont, brDark, new RectangleF(totBoxX, y, totBoxW - 6f, totRowH), sfR);
                y += totRowH;
                g.DrawLine(pBorder, totBoxX, y, totBoxX + totBoxW, y);
            }
        }
    }

    // ─── LAYAWAY RECEIPT PAGE ────────────────────────────────────────────────
    private sealed class LayawayPage
    {
        public SolidBrush cBlack;
        public StringFormat sfC;
        public StringFormat sfL;
        public Font fNorm;
        public SolidBrush cGray;
        public Font fBold;
        public StringFormat sfR;
        public Pen pTeal;
        public Pen pThin;
        public AppSettings settings;
        public Font fBiz;
        public Font fSmall;
        public SolidBrush cTeal;
        public LayawayRecord lw;
        public string cashierName;
        public SolidBrush cGreen;
        public SolidBrush cRed;

        /// <summary>
        /// Draws the whole receipt in one call, moving y down the page through local helpers that
        /// each advance the shared cursor.
        /// </summary>
        internal void OnPrintPage(object s, PrintPageEventArgs e)
        {
            var g = e.Graphics!;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float x = e.MarginBounds.Left;
            float y = e.MarginBounds.Top;
            float w = e.MarginBounds.Width;

            Center(settings.BusinessName ?? "RMS Plus", fBiz);
            if (!string.IsNullOrEmpty(settings.BusinessAddress))
                Center(settings.BusinessAddress, fSmall, cGray);
            if (!string.IsNullOrEmpty(settings.BusinessKraPin))
                Center("PIN: " + settings.BusinessKraPin, fSmall, cGray);
            Gap(8f);
            Rule(true);
            Center("LAYAWAY RECEIPT / LIPA POLEPOLE", fBold, cTeal);
            Rule(true);
            Gap(8f);

            Row("Layaway #:", lw.LayawayNumber);
            Row("Customer:", lw.CustomerName);
            if (!string.IsNullOrEmpty(lw.CustomerPhone))
                Row("Phone:", lw.CustomerPhone);
            Row("Status:", lw.Status);
            if (!string.IsNullOrEmpty(lw.DueDate))
                Row("Due Date:", lw.DueDate);
            // This is the time of printing, not a date stored on the layaway.
            Row("Date:", DateTime.Now.ToString("dd MMM yyyy HH:mm"));
            Row("Cashier:", cashierName);
            Gap(8f);
            Rule();
            Gap(8f);

            // Reserved items table
            Heading("RESERVED ITEMS", fBold, cTeal);
            Gap(4f);
            // Column widths are 50%, 12%, 19% and 19% of the width, and colX holds their running
            // left edges.
            float[] colW = { w * 0.5f, w * 0.12f, w * 0.19f, w * 0.19f };
            float[] colX = { x, x + colW[0], x + colW[0] + colW[1], x + colW[0] + colW[1] + colW[2] };
            g.FillRectangle(new SolidBrush(Color.FromArgb(241, 245, 249)), x, y, w, 22f);
            g.DrawString("Product",    fBold, cGray, new RectangleF(colX[0] + 2f, y, colW[0], 20f), sfL);
            g.DrawString("Qty",        fBold, cGray, new RectangleF(colX[1], y, colW[1], 20f), sfR);
            g.DrawString("Unit Price", fBold, cGray, new RectangleF(colX[2], y, colW[2], 20f), sfR);
            g.DrawString("Total",      fBold, cGray, new RectangleF(colX[3], y, colW[3], 20f), sfR);
            y += 24f;
            g.DrawLine(pThin, x, y, x + w, y);
            y += 4f;

            // Each item moves down a fixed 20 units and is drawn in 18-unit-high cells, so a
            // product name is not given extra height for more lines.
            foreach (var item in lw.Items)
            {
                g.DrawString(item.ProductName, fNorm, cBlack, new RectangleF(colX[0] + 2f, y, colW[0] - 4f, 18f), sfL);
                g.DrawString(item.Quantity.ToString("0.##"), fNorm, cBlack, new RectangleF(colX[1], y, colW[1], 18f), sfR);
                g.DrawString($"KES {item.UnitPrice:N2}", fNorm, cBlack, new RectangleF(colX[2], y, colW[2], 18f), sfR);
                g.DrawString($"KES {item.LineTotal:N2}", fBold, cTeal, new RectangleF(colX[3], y, colW[3], 18f), sfR);
                y += 20f;
                g.DrawLine(pThin, x, y - 2f, x + w, y - 2f);
            }

            // Totals
            Gap(4f);
            Rule();
            Row("Total Amount:", $"KES {lw.TotalAmount:N2}");
            Row("Amount Paid:", $"KES {lw.AmountPaid:N2}", cGreen);
            Gap(2f);
            // The label and the amount share one y: the label sits in the left half, and the
            // amount is right-aligned across the full width.
            g.DrawString("Balance Due:", fBold, cBlack, new RectangleF(x, y, w * 0.5f, 22f), sfL);
            // Disposed when the method returns.
            using var fBalance = new Font("Arial", 12f, FontStyle.Bold);
            g.DrawString($"KES {lw.Balance:N2}", fBalance,
                lw.Balance > 0 ? cRed : cGreen, new RectangleF(x, y, w, 22f), sfR);
            y += 26f;

            // Progress bar
            float barW = w;
            // The paid fraction scales the bar; for a total of 10,000 with 2,500 paid, a quarter
            // of barW is filled. A zero total leaves the bar empty and avoids dividing by zero.
            float filledW = lw.TotalAmount > 0 ? (float)(lw.AmountPaid / lw.TotalAmount) * barW : 0f;
            g.FillRectangle(new SolidBrush(Color.FromArgb(226, 232, 240)), x, y, barW, 12f);
            if (filledW > 0f)
                g.FillRectangle(new SolidBrush(Color.FromArgb(13, 148, 136)), x, y, filledW, 12f);
            // Capped at 100 and cut by the int cast, so 99.9 prints as 99.
            g.DrawString($"{(int)Math.Min(100m, lw.PercentPaid)}% paid", fSmall, cGray, new RectangleF(x, y + 14f, w, 14f), sfR);
            y += 32f;

            // Payment history
            if (lw.Payments.Count > 0)
            {
                Gap(4f);
                Rule();
                Gap(2f);
                Heading("PAYMENT HISTORY", fBold, cTeal);
                Gap(4f);
                foreach (var payment in lw.Payments)
                {
                    // Each payment row shows the date in the left 40%, the tender centred in the
                    // next 20%, and the amount right-aligned across the full width.
                    g.DrawString(payment.PaidAt, fSmall, cGray, new RectangleF(x, y, w * 0.4f, 16f), sfL);
                    g.DrawString(payment.TenderType, fSmall, cBlack, new RectangleF(x + w * 0.4f, y, w * 0.2f, 16f), sfC);
                    g.DrawString($"KES {payment.Amount:N2}", fBold, cGreen, new RectangleF(x, y, w, 16f), sfR);
                    y += 18f;
                }
            }

            Gap(12f);
            Rule(true);
            Center("Thank you for your business!", fNorm, cGray);
            Center("Items are reserved until fully paid.", fSmall, cGray);

            // The helpers below all share the captured x, y and w; each one moves y past what it
            // drew.
            void Gap(float h) => y += h;

            void Center(string t, Font f, Brush? br = null)
            {
                br ??= cBlack;
                // Measured at the full width with the centre format so a wrapped address gets its
                // full height before y advances by that height plus 3.
                var size = g.MeasureString(t, f, (int)w, sfC);
                g.DrawString(t, f, br, new RectangleF(x, y, w, size.Height + 2f), sfC);
                y += size.Height + 3f;
            }

            void Heading(string t, Font f, Brush? br = null)
            {
                br ??= cBlack;
                var size = g.MeasureString(t, f, (int)w, sfL);
                g.DrawString(t, f, br, new RectangleF(x, y, w, size.Height + 2f), sfL);
                y += size.Height + 2f;
            }

            // The gray label fills the left half and the bold value is right-aligned across the
            // full width; each row moves y a fixed 20.
            void Row(string lbl, string val, Brush? valBr = null)
            {
                valBr ??= cBlack;
                g.DrawString(lbl, fNorm, cGray, new RectangleF(x, y, w * 0.5f, 18f), sfL);
                g.DrawString(val, fBold, valBr, new RectangleF(x, y, w, 18f), sfR);
                y += 20f;
            }

            // Thick rules use the teal pen, thin ones the thin pen; both leave 6 units below.
            void Rule(bool thick = false)
            {
                g.DrawLine(thick ? pTeal : pThin, x, y, x + w, y);
                y += 6f;
            }
        }
    }

    // ─── FISCAL RECEIPT STATE ────────────────────────────────────────────────
    private sealed class FiscalReceiptContext
    {
        public ReceiptService service;
        public AppSettings settings;
        public Customer? customer;
        public Transaction tx;
        public User? cashier;
        public Func<TransactionItem, string>? taxLabelSelector;

        /// <summary>
        /// Turns the service's tax code letter into a rate label; any code not listed, including
        /// null, prints as "A-EX".
        /// </summary>
        internal string TaxLabel(TransactionItem i) => service.GetItemTaxCode(i) switch
        {
            "B" => "16%",
            "E" => "8%",
            "C" => "0%",
            "D" => "Non-VAT",
            _   => "A-EX"
        };

        /// <summary>
        /// Gives the same label as TaxLabel for every code.
        /// </summary>
        internal string SummaryTaxLabel(TransactionItem i) => service.GetItemTaxCode(i) switch
        {
            "B" => "16%",
            "E" => "8%",
            "C" => "0%",
            "D" => "Non-VAT",
            _   => "A-EX"
        };
    }

    private sealed partial class FiscalReceiptPage
    {
        public Color cBlack;
        public float w;
        public StringFormat sfC;
        public float xL;
        public StringFormat sfL;
        public Color cGray;
        public StringFormat sfR;
        public float xR;
        public Font fBiz;
        public Font fSub;
        public Font fSmall;
        public Pen pThick;
        public Font fTitle;
        public Font fNorm;
        public Font fBold;
        public Pen pThin;
        public Font fTotal;
        public Font fMono;
        /// <summary>
        /// Nullable, so a fiscal receipt can be printed without a QR image.
        /// </summary>
        public Bitmap? qrBmp;
        /// <summary>
        /// Gives access to the transaction, customer, cashier, settings and tax-label mapping for
        /// the receipt being drawn.
        /// </summary>
        public FiscalReceiptContext context;
    }
}
