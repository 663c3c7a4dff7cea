/*
 * Draws one page of a graphics receipt each time the print system raises PrintPage, top to bottom:
 * header, item lines, totals, payment, a VAT summary table, loyalty points and an SCU or pending
 * block with an optional QR image. A local PageCursor holds the Graphics and a running y. Each
 * helper draws at cursor.y and most of them advance it, so the order of calls sets the layout. The
 * field next survives between calls. When an item or the closing block does not fit, the method
 * sets HasMorePages and returns, and the next call redraws the header and resumes from item next.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Text;
using TelsaBex.Models;

namespace TelsaBex.Services;

public partial class ReceiptService
{
    // Page renderer for the graphics receipt.
    private sealed partial class FiscalReceiptPage
    {
        // Index of the first item line the next page prints.
        private int next;

        internal void OnPrintPage(object s, PrintPageEventArgs e)
        {
            // The cursor is a local struct passed by ref to every helper, so all vertical movement
            // for this page accumulates here and starts fresh on each call.
            PageCursor cursor = default;
            cursor.g = e.Graphics!;
            cursor.g.TextRenderingHint = TextRenderingHint.AntiAlias;
            cursor.g.SmoothingMode = SmoothingMode.AntiAlias;
            // Drawing starts at a fixed 10 from the top rather than at MarginBounds.Top, while the
            // fit checks below compare against MarginBounds.Bottom.
            cursor.y = 10f;

            // ── Header ─────────────────────────────────────────────────────
            DrawCentered(context.settings.BusinessName ?? "RMS Plus", fBiz, null, ref cursor);
            // Optional header lines are skipped entirely when the setting is null or empty, so no
            // blank gap is left.
            if (!string.IsNullOrEmpty(context.settings.BusinessAddress))
                DrawCentered(context.settings.BusinessAddress, fSub, new SolidBrush(cGray), ref cursor);
            if (!string.IsNullOrEmpty(context.settings.BusinessKraPin))
                DrawCentered("PIN: " + context.settings.BusinessKraPin, fSmall, new SolidBrush(cGray), ref cursor);
            Gap(3f, ref cursor);
            DrawRule(pThick, ref cursor);
            DrawCentered("TAX INVOICE", fTitle, null, ref cursor);
            DrawRule(pThick, ref cursor);
            Gap(2f, ref cursor);

            // Precedence: the linked customer's KraPin when non-empty, otherwise the transaction's
            // CustomerKraPin, otherwise "", which suppresses the Buyer PIN row.
            var buyerPin = context.customer != null && !string.IsNullOrEmpty(context.customer.KraPin)
                ? context.customer.KraPin
                : context.tx.CustomerKraPin ?? "";
            if (!string.IsNullOrEmpty(buyerPin))
                DrawRow("Buyer PIN:", buyerPin, fSmall, fNorm, ref cursor);
            DrawRow("Date:", context.tx.TransactionDate.ToString("dd MMM yyyy  HH:mm:ss"), fSmall, fNorm, ref cursor);
            // Falls back from FullName to Username to an empty value, so a missing cashier still
            // prints the label.
            DrawRow("Cashier:", context.cashier?.FullName ?? context.cashier?.Username ?? "", fSmall, fNorm, ref cursor);
            DrawRow("Receipt:", context.tx.TransactionNumber, fSmall, fBold, ref cursor);
            if (context.customer != null && !string.IsNullOrEmpty(context.customer.FullName))
                DrawRow("Customer:", context.customer.FullName, fSmall, fNorm, ref cursor);
            Gap(2f, ref cursor);
            DrawRule(pThin, ref cursor);

            // ── Items ──────────────────────────────────────────────────────
            using var itemBlack = new SolidBrush(cBlack);
            using var itemGray = new SolidBrush(cGray);
            // Skip(next) resumes after the items printed on earlier pages, so every page repeats
            // the header but no item is printed twice.
            foreach (TransactionItem item in context.tx.Items.Skip(next))
            {
                // Mirrors the advances below: bold line + 1.5, normal line + 2 (3.5 in total),
                // plus a small line + 1 when the item has a discount. If this estimate drifts from
                // the real advances, items can overrun the margin.
                float itemH = fBold.GetHeight(cursor.g) + fNorm.GetHeight(cursor.g) + 3.5f + (item.DiscountAmount > 0m ? fSmall.GetHeight(cursor.g) + 1f : 0f);
                if (cursor.y + itemH > e.MarginBounds.Bottom) { e.HasMorePages = true; return; }
                // next is incremented only after the fit check passes, so an item that does not
                // fit is retried at the top of the next page.
                next++;
                string taxCode = context.service.GetItemTaxCode(item);
                // Names are cut to their first 24 characters and boxed to 75% of w, which leaves
                // room for the right-aligned tax code on the same row.
                var name = item.ProductName.Length > 24 ? item.ProductName.Substring(0, 24) : item.ProductName;
                DrawTextAt(name, fBold, itemBlack, sfL, xL, cursor.y, w * 0.75f, ref cursor);
                // DrawTextAt does not move y, so the name and the tax code share one row until y
                // is advanced explicitly below.
                DrawTextAt(taxCode, fSmall, itemGray, sfR, xL, cursor.y, w, ref cursor);
                cursor.y += fBold.GetHeight(cursor.g) + 1.5f;

                // The quantity uses 0.## and the price uses N2, e.g. 2.5 at 120 prints "2.5 ×
                // 120.00" and 3 prints "3 × 120.00".
                string qtyLine = $"  {item.Quantity:0.##} × {item.UnitPrice:N2}";
                DrawTextAt(qtyLine, fNorm, itemGray, sfL, xL, cursor.y, w, ref cursor);
                DrawTextAt(item.LineTotal.ToString("N2"), fBold, itemBlack, sfR, xL, cursor.y, w, ref cursor);
                cursor.y += fNorm.GetHeight(cursor.g) + 2f;

                if (item.DiscountAmount > 0m)
                {
                    DrawTextAt($"  Discount: -{item.DiscountAmount:N2}", fSmall, itemGray, sfL, xL, cursor.y, w, ref cursor);
                    cursor.y += fSmall.GetHeight(cursor.g) + 1f;
                }
            }
            // The totals, VAT table, loyalty, SCU block and QR below take up to about 720: else they start a new page
            if (cursor.y + 720f > e.MarginBounds.Bottom) { e.HasMorePages = true; return; }
            // Reached only when the whole closing block fits below the last item on this page.
            DrawRule(pThin, ref cursor);

            // ── Totals ─────────────────────────────────────────────────────
            decimal subTotal = context.tx.TotalAmount - context.tx.TaxTotal;
            // The subtotal is derived rather than stored, e.g. TotalAmount 1160.00 with TaxTotal
            // 160.00 prints 1000.00.
            DrawRow("Sub Total:", $"{subTotal:N2}", fNorm, fNorm, ref cursor);
            DrawRow("VAT:", $"{context.tx.TaxTotal:N2}", fNorm, fNorm, ref cursor);
            Gap(2f, ref cursor);
            // The gray band is filled before the text so that TOTAL and the amount sit on top of
            // it. Its height, fTotal height + 6, matches the advance after the two strings.
            cursor.g.FillRectangle(new SolidBrush(Color.FromArgb(230, 230, 230)), xL - 2f, cursor.y - 1f, w + 4f, fTotal.GetHeight(cursor.g) + 6f);
            DrawTextAt("TOTAL", fTotal, new SolidBrush(cBlack), sfL, xL, cursor.y, w, ref cursor);
            DrawTextAt(context.tx.TotalAmount.ToString("N2"), fTotal, new SolidBrush(cBlack), sfR, xL, cursor.y, w, ref cursor);
            cursor.y += fTotal.GetHeight(cursor.g) + 6f;
            Gap(3f, ref cursor);
            DrawRule(pThin, ref cursor);

            // ── Payment ────────────────────────────────────────────────────
            if (!string.IsNullOrEmpty(context.tx.TenderType))
                DrawRow(context.tx.TenderType + ":", $"{context.tx.AmountTendered:N2}", fBold, fBold, ref cursor);
            // The Change row appears only for a positive ChangeDue.
            if (context.tx.ChangeDue > 0m)
                DrawRow("Change:", $"{context.tx.ChangeDue:N2}", fNorm, fNorm, ref cursor);
            if (!string.IsNullOrEmpty(context.tx.MpesaReceiptNumber))
                DrawRow("M-Pesa Ref:", context.tx.MpesaReceiptNumber, fSmall, fSmall, ref cursor);
            // Counts item lines, not the summed quantities.
            DrawRow("Items:", context.tx.Items.Count.ToString(), fSmall, fSmall, ref cursor);
            Gap(2f, ref cursor);

            // ── VAT summary table ──────────────────────────────────────────
            float tblX = xL;
            float tblW = w;
            float colRate = tblX;
            // Column starts are at 0%, 25% and 62% of the table width; the VAT column runs to xR
            // and is right-aligned.
            float colTaxable = tblX + tblW * 0.25f;
            float colVat = tblX + tblW * 0.62f;
            // Each row is the small font height + 4, and text is drawn 2 below the row top to sit
            // inside it.
            float rowH = fSmall.GetHeight(cursor.g) + 4f;

            cursor.g.FillRectangle(new SolidBrush(Color.FromArgb(50, 50, 50)), tblX, cursor.y, tblW, rowH);
            cursor.g.DrawString("Rate", fSmall, Brushes.White, new RectangleF(colRate + 2f, cursor.y + 2f, tblW * 0.24f, rowH), sfL);
            cursor.g.DrawString("Taxable Amt", fSmall, Brushes.White, new RectangleF(colTaxable, cursor.y + 2f, tblW * 0.36f, rowH), sfL);
            cursor.g.DrawString("VAT", fSmall, Brushes.White, new RectangleF(colVat, cursor.y + 2f, xR - colVat, rowH), sfR);
            cursor.y += rowH;

            // Groups items by the label from taxLabelSelector. Taxable is LineTotal minus
            // TaxAmount, e.g. a line of 116.00 with 16.00 tax contributes 100.00 taxable and 16.00
            // VAT.
            var byCode = context.tx.Items
                .GroupBy<TransactionItem, string>(context.taxLabelSelector)
                .ToDictionary(gg => gg.Key,
                    gg => (Taxable: gg.Sum(i => i.LineTotal - i.TaxAmount), Vat: gg.Sum(i => i.TaxAmount)));

            bool shade = false;
            // The five labels print in this fixed order even when absent, showing 0.00. A group
            // whose key is not in this list is not shown in the table.
            foreach (string code in new[] { "A-EX", "16%", "0%", "Non-VAT", "8%" })
            {
                decimal taxable = 0m;
                decimal vat = 0m;
                if (byCode.ContainsKey(code))
                {
                    taxable = byCode[code].Taxable;
                    vat = byCode[code].Vat;
                }
                // Shading starts off and alternates, so the second and fourth rate rows get the
                // light fill.
                if (shade)
                    cursor.g.FillRectangle(new SolidBrush(Color.FromArgb(245, 245, 245)), tblX, cursor.y, tblW, rowH);
                shade = !shade;

                var brush = new SolidBrush(cBlack);
                cursor.g.DrawString(code, fSmall, brush, new RectangleF(colRate + 2f, cursor.y + 2f, tblW * 0.24f, rowH), sfL);
                cursor.g.DrawString($"{taxable:N2}", fSmall, brush, new RectangleF(colTaxable, cursor.y + 2f, tblW * 0.36f, rowH), sfL);
                cursor.g.DrawString($"{vat:N2}", fSmall, brush, new RectangleF(colVat, cursor.y + 2f, xR - colVat, rowH), sfR);
                cursor.g.DrawLine(pThin, tblX, cursor.y + rowH, tblX + tblW, cursor.y + rowH);
                cursor.y += rowH;
            }

            // Six rows make up the box, the header plus five rates. It is drawn after the loop,
            // measuring upward from the current y so that it encloses the rows just printed.
            float boxH = rowH * 6f;
            cursor.g.DrawRectangle(pThick, tblX, cursor.y - boxH, tblW, boxH);
            cursor.g.DrawLine(pThin, colTaxable, cursor.y - boxH, colTaxable, cursor.y);
            cursor.g.DrawLine(pThin, colVat, cursor.y - boxH, colVat, cursor.y);
            Gap(6f, ref cursor);
            DrawRule(pThick, ref cursor);
            Gap(2f, ref cursor);
            DrawCentered("*** Thank You ***", fTitle, null, ref cursor);
            Gap(2f, ref cursor);
            DrawRule(pThick, ref cursor);

            // ── Loyalty ────────────────────────────────────────────────────
            if (context.tx.LoyaltyPointsEarned > 0 || context.tx.LoyaltyPointsRedeemed > 0)
            {
                // The loyalty block prints only when points were earned or redeemed.
                Gap(4f, ref cursor);
                DrawCentered("** LOYALTY POINTS **", fBold, null, ref cursor);
                DrawRule(pThin, ref cursor);
                if (!string.IsNullOrEmpty(context.tx.CustomerName))
                    DrawRow("Customer:", context.tx.CustomerName, fSmall, fSmall, ref cursor);
                if (context.tx.LoyaltyPointsRedeemed > 0)
                {
                    DrawRow("Points redeemed:", $"-{context.tx.LoyaltyPointsRedeemed} pts", fSmall, fSmall, ref cursor);
                    // The discount row is tied to redemption and is shown only alongside redeemed
                    // points.
                    DrawRow("Discount applied:", $"KES {context.tx.LoyaltyDiscountApplied:N2}", fSmall, fSmall, ref cursor);
                }
                if (context.tx.LoyaltyPointsEarned > 0)
                    DrawRow("Points earned:", $"+{context.tx.LoyaltyPointsEarned} pts", fSmall, fBold, ref cursor);
                // The new balance is always printed once the loyalty block is shown.
                DrawRow("New balance:", $"{context.tx.LoyaltyPointsAfter} pts", fSmall, fBold, ref cursor);
                DrawRule(pThin, ref cursor);
                Gap(4f, ref cursor);
            }

            // ── Fiscal (SCU) information ───────────────────────────────────
            if (!string.IsNullOrEmpty(context.tx.EtimsInvoiceNo))
            {
                // This branch runs only when the transaction carries an EtimsInvoiceNo; otherwise
                // the pending notice in the else branch is printed.
                Gap(4f, ref cursor);
                DrawCentered("SCU INFORMATION", fBold, null, ref cursor);
                DrawRule(pThin, ref cursor);
                Gap(2f, ref cursor);
                DrawRow("Date:", context.tx.TransactionDate.ToString("dd/MM/yyyy"), fSmall, fSmall, ref cursor);
                DrawRow("Time:", context.tx.TransactionDate.ToString("HH:mm:ss"), fSmall, fSmall, ref cursor);

                // Precedence: the transaction's EtimsScuId, then the one in settings, then the
                // literal prefix joined to EtimsCuNo.
                string scuId = !string.IsNullOrEmpty(context.tx.EtimsScuId) ? context.tx.EtimsScuId
                    : !string.IsNullOrEmpty(context.settings.EtimsScuId) ? context.settings.EtimsScuId
                    : "KRACU" + context.tx.EtimsCuNo;
                DrawRow("SCU ID:", scuId, fSmall, fSmall, ref cursor);
                // The label is drawn with DrawTextAt, which leaves y alone, so the next line
                // advances by hand before the value prints beneath it.
                DrawTextAt("CU INVOICE NO:", fSmall, new SolidBrush(cGray), sfL, xL, cursor.y, w, ref cursor);
                cursor.y += fSmall.GetHeight(cursor.g) + 1f;
                DrawLeft(scuId + "/" + context.tx.EtimsInvoiceNo, fBold, null, ref cursor);
                Gap(2f, ref cursor);

                if (!string.IsNullOrEmpty(context.tx.EtimsQrCode))
                {
                    // Only the first 32 characters are used, in dash-separated groups of 4, and
                    // only when the data is longer than 8. For example, 10 characters "ABCDEFGHIJ"
                    // become "ABCD-EFGH-IJ"; Math.Min keeps the last Substring within range.
                    string intrlData = !string.IsNullOrEmpty(context.tx.EtimsIntrlData) ? context.tx.EtimsIntrlData : "";
                    if (intrlData.Length > 8)
                    {
                        var grouped = new StringBuilder();
                        for (int i = 0; i < Math.Min(intrlData.Length, 32); i += 4)
                        {
                            if (i > 0) grouped.Append("-");
                            grouped.Append(intrlData.Substring(i, Math.Min(4, intrlData.Length - i)));
                        }
                        DrawLeft("Internal Data:", fSmall, null, ref cursor);
                        DrawLeft(grouped.ToString(), fMono, null, ref cursor);
                    }
                    if (context.tx.EtimsQrCode.Contains("Data="))
                    {
                        string signature = "";
                        if (!string.IsNullOrEmpty(context.tx.EtimsQrCode) && context.tx.EtimsQrCode.Contains("Data="))
                        {
                            // Takes the text after "Data=" up to the next "&", then keeps its last
                            // 16 characters. Anything shorter than 16 becomes "", which skips the
                            // signature lines.
                            signature = context.tx.EtimsQrCode.Substring(context.tx.EtimsQrCode.IndexOf("Data=") + 5);
                            if (signature.Contains("&"))
                                signature = signature.Substring(0, signature.IndexOf("&"));
                            signature = signature.Length >= 16 ? signature.Substring(signature.Length - 16) : "";
                        }
                        if (!string.IsNullOrEmpty(signature))
                        {
                            var grouped = new StringBuilder();
                            // A 16-character signature always yields four groups of 4 joined by
                            // three dashes.
                            for (int i = 0; i < signature.Length; i += 4)
                            {
                                if (i > 0) grouped.Append("-");
                                grouped.Append(signature.Substring(i, Math.Min(4, signature.Length - i)));
                            }
                            DrawLeft("Receipt Signature:", fSmall, null, ref cursor);
                            DrawLeft(grouped.ToString(), fMono, null, ref cursor);
                        }
                    }
                }
                DrawRule(pThin, ref cursor);
                Gap(2f, ref cursor);

                // The bitmap is drawn once, then disposed and set to null, so any later call skips
                // the QR instead of touching a disposed image.
                if (qrBmp != null)
                {
                    Gap(6f, ref cursor);
                    // Within the fiscal branch, the caption depends on whether a verification QR
                    // string exists.
                    if (!string.IsNullOrEmpty(context.tx.EtimsQrCode))
                        DrawCentered("Scan to verify at etims.kra.go.ke", fSmall, new SolidBrush(cGray), ref cursor);
                    else
                        DrawCentered("Scan for offline tax receipt", fSmall, new SolidBrush(Color.FromArgb(180, 90, 0)), ref cursor);
                    Gap(4f, ref cursor);
                    // The size is capped at 180 and leaves at least 10 on each side. For example,
                    // w = 260 gives 180 centred at xL + 40, and w = 150 gives 130 at xL + 10.
                    float qrSize = Math.Min(w - 20f, 180f);
                    float qrX = xL + (w - qrSize) / 2f;
                    // The frame is drawn 2 outside the image on every side, so it does not cover
                    // the QR modules.
                    cursor.g.DrawRectangle(pThin, qrX - 2f, cursor.y - 2f, qrSize + 4f, qrSize + 4f);
                    cursor.g.DrawImage(qrBmp, qrX, cursor.y, qrSize, qrSize);
                    cursor.y += qrSize + 8f;
                    qrBmp.Dispose();
                    qrBmp = null;
                }
            }
            else
            {
                // The else branch handles a transaction without an invoice number: it draws any
                // offline QR, then the pending notice and the transaction number for lookup.
                Gap(4f, ref cursor);
                if (qrBmp != null)
                {
                    DrawCentered("Scan for offline tax receipt", fSmall, new SolidBrush(Color.FromArgb(180, 90, 0)), ref cursor);
                    Gap(4f, ref cursor);
                    float qrSize = Math.Min(w - 20f, 180f);
                    float qrX = xL + (w - qrSize) / 2f;
                    cursor.g.DrawRectangle(pThin, qrX - 2f, cursor.y - 2f, qrSize + 4f, qrSize + 4f);
                    cursor.g.DrawImage(qrBmp, qrX, cursor.y, qrSize, qrSize);
                    cursor.y += qrSize + 8f;
                    qrBmp.Dispose();
                    qrBmp = null;
                }
                Gap(2f, ref cursor);
                DrawCentered("eTIMS: Pending Fiscalization", fSmall, new SolidBrush(Color.FromArgb(180, 60, 0)), ref cursor);
                DrawCentered(context.tx.TransactionNumber, fNorm, null, ref cursor);
            }

            // The closing rule follows whichever fiscal branch ran.
            Gap(8f, ref cursor);
            DrawRule(pThick, ref cursor);
            cursor.y += 16f;
        }

        // Vertical gap.
        internal void Gap(float h, ref PageCursor cursor)
        {
            cursor.y += h;
        }

        // Text in a box at (x, y); y is left unchanged.
        internal void DrawTextAt(string t, Font f, Brush br, StringFormat sf, float x, float y, float width, ref PageCursor cursor)
        {
            // The box is one font line + 2 tall. Callers advance y themselves, which lets a left
            // label and a right value share one row.
            cursor.g.DrawString(t, f, br, new RectangleF(x, y, width, f.GetHeight(cursor.g) + 2f), sf);
        }

        // Centered text across the printable width.
        internal void DrawCentered(string t, Font f, Brush? br, ref PageCursor cursor)
        {
            br ??= new SolidBrush(cBlack);
            // The measured height is taken at width (int)w, so text that wraps advances y by its
            // full wrapped height + 2.
            SizeF size = cursor.g.MeasureString(t, f, (int)w, sfC);
            cursor.g.DrawString(t, f, br, new RectangleF(xL, cursor.y, w, size.Height + 2f), sfC);
            cursor.y += size.Height + 2f;
        }

        // Left-aligned text across the printable width.
        internal void DrawLeft(string t, Font f, Brush? br, ref PageCursor cursor)
        {
            br ??= new SolidBrush(cBlack);
            // Same measurement and advance as DrawCentered, only left-aligned, so long values such
            // as the CU invoice number push later content down when they wrap.
            SizeF size = cursor.g.MeasureString(t, f, (int)w, sfL);
            cursor.g.DrawString(t, f, br, new RectangleF(xL, cursor.y, w, size.Height + 2f), sfL);
            cursor.y += size.Height + 2f;
        }

        // Gray label on the left, value right-aligned.
        internal void DrawRow(string lbl, string val, Font fL, Font fV, ref PageCursor cursor)
        {
            // The label box is 60% of w and the value box spans all of w, right-aligned; y
            // advances by the taller of the two fonts + 2.
            DrawTextAt(lbl, fL, new SolidBrush(cGray), sfL, xL, cursor.y, w * 0.6f, ref cursor);
            DrawTextAt(val, fV, new SolidBrush(cBlack), sfR, xL, cursor.y, w, ref cursor);
            cursor.y += Math.Max(fL.GetHeight(cursor.g), fV.GetHeight(cursor.g)) + 2f;
        }

        // Horizontal rule across the printable width.
        internal void DrawRule(Pen p, ref PageCursor cursor)
        {
            // The rule is drawn at the current y, then 4 is added so that following text clears
            // the line.
            cursor.g.DrawLine(p, xL, cursor.y, xR, cursor.y);
            cursor.y += 4f;
        }
    }

    /// <summary>
    /// A struct, so it must be passed by ref; a copied cursor would lose the y advances made by the
    /// helpers.
    /// </summary>
    private struct PageCursor { public Graphics g; public float y; }
}
