using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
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
            hd a = default;
            a.g = e.Graphics!;
            a.g.TextRenderingHint = TextRenderingHint.AntiAlias;
            a.g.SmoothingMode = SmoothingMode.AntiAlias;
            a.y = 10f;

            // ── Header ─────────────────────────────────────────────────────
            DrawCentered(context.settings.BusinessName ?? "RMS Plus", fBiz, null, ref a);
            if (!string.IsNullOrEmpty(context.settings.BusinessAddress))
                DrawCentered(context.settings.BusinessAddress, fSub, new SolidBrush(cGray), ref a);
            if (!string.IsNullOrEmpty(context.settings.BusinessKraPin))
                DrawCentered("PIN: " + context.settings.BusinessKraPin, fSmall, new SolidBrush(cGray), ref a);
            aam(3f, ref a);
            DrawRule(pThick, ref a);
            DrawCentered("TAX INVOICE", fTitle, null, ref a);
            DrawRule(pThick, ref a);
            aam(2f, ref a);

            var buyerPin = context.customer != null && !string.IsNullOrEmpty(context.customer.KraPin)
                ? context.customer.KraPin
                : context.tx.CustomerKraPin ?? "";
            if (!string.IsNullOrEmpty(buyerPin))
                DrawRow("Buyer PIN:", buyerPin, fSmall, fNorm, ref a);
            DrawRow("Date:", context.tx.TransactionDate.ToString("dd MMM yyyy  HH:mm:ss"), fSmall, fNorm, ref a);
            DrawRow("Cashier:", context.cashier?.FullName ?? context.cashier?.Username ?? "", fSmall, fNorm, ref a);
            DrawRow("Receipt:", context.tx.TransactionNumber, fSmall, fBold, ref a);
            if (context.customer != null && !string.IsNullOrEmpty(context.customer.FullName))
                DrawRow("Customer:", context.customer.FullName, fSmall, fNorm, ref a);
            aam(2f, ref a);
            DrawRule(pThin, ref a);

            // ── Items ──────────────────────────────────────────────────────
            using var itemBlack = new SolidBrush(cBlack);
            using var itemGray = new SolidBrush(cGray);
            foreach (TransactionItem item in context.tx.Items.Skip(next))
            {
                float itemH = fBold.GetHeight(a.g) + fNorm.GetHeight(a.g) + 3.5f + (item.DiscountAmount > 0m ? fSmall.GetHeight(a.g) + 1f : 0f);
                if (a.y + itemH > e.MarginBounds.Bottom) { e.HasMorePages = true; return; }
                next++;
                string taxCode = context.service.GetItemTaxCode(item);
                var name = item.ProductName.Length > 24 ? item.ProductName.Substring(0, 24) : item.ProductName;
                aal(name, fBold, itemBlack, sfL, xL, a.y, w * 0.75f, ref a);
                aal(taxCode, fSmall, itemGray, sfR, xL, a.y, w, ref a);
                a.y += fBold.GetHeight(a.g) + 1.5f;

                string qtyLine = $"  {item.Quantity:0.##} × {item.UnitPrice:N2}";
                aal(qtyLine, fNorm, itemGray, sfL, xL, a.y, w, ref a);
                aal(item.LineTotal.ToString("N2"), fBold, itemBlack, sfR, xL, a.y, w, ref a);
                a.y += fNorm.GetHeight(a.g) + 2f;

                if (item.DiscountAmount > 0m)
                {
                    aal($"  Discount: -{item.DiscountAmount:N2}", fSmall, itemGray, sfL, xL, a.y, w, ref a);
                    a.y += fSmall.GetHeight(a.g) + 1f;
                }
            }
            // The totals, VAT table, loyalty, SCU block and QR below take up to about 720: else they start a new page
            if (a.y + 720f > e.MarginBounds.Bottom) { e.HasMorePages = true; return; }
            DrawRule(pThin, ref a);

            // ── Totals ─────────────────────────────────────────────────────
            decimal subTotal = context.tx.TotalAmount - context.tx.TaxTotal;
            DrawRow("Sub Total:", $"{subTotal:N2}", fNorm, fNorm, ref a);
            DrawRow("VAT:", $"{context.tx.TaxTotal:N2}", fNorm, fNorm, ref a);
            aam(2f, ref a);
            a.g.FillRectangle(new SolidBrush(Color.FromArgb(230, 230, 230)), xL - 2f, a.y - 1f, w + 4f, fTotal.GetHeight(a.g) + 6f);
            aal("TOTAL", fTotal, new SolidBrush(cBlack), sfL, xL, a.y, w, ref a);
            aal(context.tx.TotalAmount.ToString("N2"), fTotal, new SolidBrush(cBlack), sfR, xL, a.y, w, ref a);
            a.y += fTotal.GetHeight(a.g) + 6f;
            aam(3f, ref a);
            DrawRule(pThin, ref a);

            // ── Payment ────────────────────────────────────────────────────
            if (!string.IsNullOrEmpty(context.tx.TenderType))
                DrawRow(context.tx.TenderType + ":", $"{context.tx.AmountTendered:N2}", fBold, fBold, ref a);
            if (context.tx.ChangeDue > 0m)
                DrawRow("Change:", $"{context.tx.ChangeDue:N2}", fNorm, fNorm, ref a);
            if (!string.IsNullOrEmpty(context.tx.MpesaReceiptNumber))
                DrawRow("M-Pesa Ref:", context.tx.MpesaReceiptNumber, fSmall, fSmall, ref a);
            DrawRow("Items:", context.tx.Items.Count.ToString(), fSmall, fSmall, ref a);
            aam(2f, ref a);

            // ── VAT summary table ──────────────────────────────────────────
            float tblX = xL;
            float tblW = w;
            float colRate = tblX;
            float colTaxable = tblX + tblW * 0.25f;
            float colVat = tblX + tblW * 0.62f;
            float rowH = fSmall.GetHeight(a.g) + 4f;

            a.g.FillRectangle(new SolidBrush(Color.FromArgb(50, 50, 50)), tblX, a.y, tblW, rowH);
            a.g.DrawString("Rate", fSmall, Brushes.White, new RectangleF(colRate + 2f, a.y + 2f, tblW * 0.24f, rowH), sfL);
            a.g.DrawString("Taxable Amt", fSmall, Brushes.White, new RectangleF(colTaxable, a.y + 2f, tblW * 0.36f, rowH), sfL);
            a.g.DrawString("VAT", fSmall, Brushes.White, new RectangleF(colVat, a.y + 2f, xR - colVat, rowH), sfR);
            a.y += rowH;

            var byCode = context.tx.Items
                .GroupBy<TransactionItem, string>(context.taxLabelSelector)
                .ToDictionary(gg => gg.Key,
                    gg => (gg.Sum(i => i.LineTotal - i.TaxAmount), gg.Sum(i => i.TaxAmount)));

            bool shade = false;
            foreach (string code in new[] { "A-EX", "16%", "0%", "Non-VAT", "8%" })
            {
                decimal taxable = 0m;
                decimal vat = 0m;
                if (byCode.ContainsKey(code))
                {
                    taxable = byCode[code].Item1;
                    vat = byCode[code].Item2;
                }
                if (shade)
                    a.g.FillRectangle(new SolidBrush(Color.FromArgb(245, 245, 245)), tblX, a.y, tblW, rowH);
                shade = !shade;

                var brush = new SolidBrush(cBlack);
                a.g.DrawString(code, fSmall, brush, new RectangleF(colRate + 2f, a.y + 2f, tblW * 0.24f, rowH), sfL);
                a.g.DrawString($"{taxable:N2}", fSmall, brush, new RectangleF(colTaxable, a.y + 2f, tblW * 0.36f, rowH), sfL);
                a.g.DrawString($"{vat:N2}", fSmall, brush, new RectangleF(colVat, a.y + 2f, xR - colVat, rowH), sfR);
                a.g.DrawLine(pThin, tblX, a.y + rowH, tblX + tblW, a.y + rowH);
                a.y += rowH;
            }

            float boxH = rowH * 6f;
            a.g.DrawRectangle(pThick, tblX, a.y - boxH, tblW, boxH);
            a.g.DrawLine(pThin, colTaxable, a.y - boxH, colTaxable, a.y);
            a.g.DrawLine(pThin, colVat, a.y - boxH, colVat, a.y);
            aam(6f, ref a);
            DrawRule(pThick, ref a);
            aam(2f, ref a);
            DrawCentered("*** Thank You ***", fTitle, null, ref a);
            aam(2f, ref a);
            DrawRule(pThick, ref a);

            // ── Loyalty ────────────────────────────────────────────────────
            if (context.tx.LoyaltyPointsEarned > 0 || context.tx.LoyaltyPointsRedeemed > 0)
            {
                aam(4f, ref a);
                DrawCentered("** LOYALTY POINTS **", fBold, null, ref a);
                DrawRule(pThin, ref a);
                if (!string.IsNullOrEmpty(context.tx.CustomerName))
                    DrawRow("Customer:", context.tx.CustomerName, fSmall, fSmall, ref a);
                if (context.tx.LoyaltyPointsRedeemed > 0)
                {
                    DrawRow("Points redeemed:", $"-{context.tx.LoyaltyPointsRedeemed} pts", fSmall, fSmall, ref a);
                    DrawRow("Discount applied:", $"KES {context.tx.LoyaltyDiscountApplied:N2}", fSmall, fSmall, ref a);
                }
                if (context.tx.LoyaltyPointsEarned > 0)
                    DrawRow("Points earned:", $"+{context.tx.LoyaltyPointsEarned} pts", fSmall, fBold, ref a);
                DrawRow("New balance:", $"{context.tx.LoyaltyPointsAfter} pts", fSmall, fBold, ref a);
                DrawRule(pThin, ref a);
                aam(4f, ref a);
            }

            // ── Fiscal (SCU) information ───────────────────────────────────
            if (!string.IsNullOrEmpty(context.tx.EtimsInvoiceNo))
            {
                aam(4f, ref a);
                DrawCentered("SCU INFORMATION", fBold, null, ref a);
                DrawRule(pThin, ref a);
                aam(2f, ref a);
                DrawRow("Date:", context.tx.TransactionDate.ToString("dd/MM/yyyy"), fSmall, fSmall, ref a);
                DrawRow("Time:", context.tx.TransactionDate.ToString("HH:mm:ss"), fSmall, fSmall, ref a);

                string scuId = !string.IsNullOrEmpty(context.tx.EtimsScuId) ? context.tx.EtimsScuId
                    : !string.IsNullOrEmpty(context.settings.EtimsScuId) ? context.settings.EtimsScuId
                    : "KRACU" + context.tx.EtimsCuNo;
                DrawRow("SCU ID:", scuId, fSmall, fSmall, ref a);
                aal("CU INVOICE NO:", fSmall, new SolidBrush(cGray), sfL, xL, a.y, w, ref a);
                a.y += fSmall.GetHeight(a.g) + 1f;
                DrawLeft(scuId + "/" + context.tx.EtimsInvoiceNo, fBold, null, ref a);
                aam(2f, ref a);

                if (!string.IsNullOrEmpty(context.tx.EtimsQrCode))
                {
                    string intrlData = !string.IsNullOrEmpty(context.tx.EtimsIntrlData) ? context.tx.EtimsIntrlData : "";
                    if (intrlData.Length > 8)
                    {
                        var grouped = new StringBuilder();
                        for (int i = 0; i < Math.Min(intrlData.Length, 32); i += 4)
                        {
                            if (i > 0) grouped.Append("-");
                            grouped.Append(intrlData.Substring(i, Math.Min(4, intrlData.Length - i)));
                        }
                        DrawLeft("Internal Data:", fSmall, null, ref a);
                        DrawLeft(grouped.ToString(), fMono, null, ref a);
                    }
                    if (context.tx.EtimsQrCode.Contains("Data="))
                    {
                        string signature = "";
                        if (!string.IsNullOrEmpty(context.tx.EtimsQrCode) && context.tx.EtimsQrCode.Contains("Data="))
                        {
                            signature = context.tx.EtimsQrCode.Substring(context.tx.EtimsQrCode.IndexOf("Data=") + 5);
                            if (signature.Contains("&"))
                                signature = signature.Substring(0, signature.IndexOf("&"));
                            signature = signature.Length >= 16 ? signature.Substring(signature.Length - 16) : "";
                        }
                        if (!string.IsNullOrEmpty(signature))
                        {
                            var grouped = new StringBuilder();
                            for (int i = 0; i < signature.Length; i += 4)
                            {
                                if (i > 0) grouped.Append("-");
                                grouped.Append(signature.Substring(i, Math.Min(4, signature.Length - i)));
                            }
                            DrawLeft("Receipt Signature:", fSmall, null, ref a);
                            DrawLeft(grouped.ToString(), fMono, null, ref a);
                        }
                    }
                }
                DrawRule(pThin, ref a);
                aam(2f, ref a);

                if (qrBmpB != null)
                {
                    aam(6f, ref a);
                    if (!string.IsNullOrEmpty(context.tx.EtimsQrCode))
                        DrawCentered("Scan to verify at etims.kra.go.ke", fSmall, new SolidBrush(cGray), ref a);
                    else
                        DrawCentered("Scan for offline tax receipt", fSmall, new SolidBrush(Color.FromArgb(180, 90, 0)), ref a);
                    aam(4f, ref a);
                    float qrSize = Math.Min(w - 20f, 180f);
                    float qrX = xL + (w - qrSize) / 2f;
                    a.g.DrawRectangle(pThin, qrX - 2f, a.y - 2f, qrSize + 4f, qrSize + 4f);
                    a.g.DrawImage(qrBmpB, qrX, a.y, qrSize, qrSize);
                    a.y += qrSize + 8f;
                    qrBmpB.Dispose();
                    qrBmpB = null;
                }
            }
            else
            {
                aam(4f, ref a);
                if (qrBmpB != null)
                {
                    DrawCentered("Scan for offline tax receipt", fSmall, new SolidBrush(Color.FromArgb(180, 90, 0)), ref a);
                    aam(4f, ref a);
                    float qrSize = Math.Min(w - 20f, 180f);
                    float qrX = xL + (w - qrSize) / 2f;
                    a.g.DrawRectangle(pThin, qrX - 2f, a.y - 2f, qrSize + 4f, qrSize + 4f);
                    a.g.DrawImage(qrBmpB, qrX, a.y, qrSize, qrSize);
                    a.y += qrSize + 8f;
                    qrBmpB.Dispose();
                    qrBmpB = null;
                }
                aam(2f, ref a);
                DrawCentered("eTIMS: Pending Fiscalization", fSmall, new SolidBrush(Color.FromArgb(180, 60, 0)), ref a);
                DrawCentered(context.tx.TransactionNumber, fNorm, null, ref a);
            }

            aam(8f, ref a);
            DrawRule(pThick, ref a);
            a.y += 16f;
        }

        // Vertical gap.
        internal void aam(float h, ref hd a)
        {
            a.y += h;
        }

        // Text in a box at (x, y); y is left unchanged.
        internal void aal(string t, Font f, Brush br, StringFormat sf, float x, float y, float width, ref hd a)
        {
            a.g.DrawString(t, f, br, new RectangleF(x, y, width, f.GetHeight(a.g) + 2f), sf);
        }

        // Centered text across the printable width.
        internal void DrawCentered(string t, Font f, Brush? br, ref hd a)
        {
            br ??= new SolidBrush(cBlack);
            SizeF size = a.g.MeasureString(t, f, (int)w, sfC);
            a.g.DrawString(t, f, br, new RectangleF(xL, a.y, w, size.Height + 2f), sfC);
            a.y += size.Height + 2f;
        }

        // Left-aligned text across the printable width.
        internal void DrawLeft(string t, Font f, Brush? br, ref hd a)
        {
            br ??= new SolidBrush(cBlack);
            SizeF size = a.g.MeasureString(t, f, (int)w, sfL);
            a.g.DrawString(t, f, br, new RectangleF(xL, a.y, w, size.Height + 2f), sfL);
            a.y += size.Height + 2f;
        }

        // Gray label on the left, value right-aligned.
        internal void DrawRow(string lbl, string val, Font fL, Font fV, ref hd a)
        {
            aal(lbl, fL, new SolidBrush(cGray), sfL, xL, a.y, w * 0.6f, ref a);
            aal(val, fV, new SolidBrush(cBlack), sfR, xL, a.y, w, ref a);
            a.y += Math.Max(fL.GetHeight(a.g), fV.GetHeight(a.g)) + 2f;
        }

        // Horizontal rule across the printable width.
        internal void DrawRule(Pen p, ref hd a)
        {
            a.g.DrawLine(p, xL, a.y, xR, a.y);
            a.y += 4f;
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct hd { public Graphics g; public float y; }
}
