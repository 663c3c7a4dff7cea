/*
 * Prints a sale receipt, first as raw ESC/POS bytes sent straight to a thermal printer, and falls
 * back to a GDI print job when the printer looks like an office or virtual device or the raw send
 * fails. PrintReceipt picks and checks the printer, then builds a byte list line by line through
 * AsciiLine and RightAlignLine. A FiscalReceiptContext built once is shared with the GDI page
 * renderer. The eTIMS QR is printed natively when one is stored; otherwise an offline QR bitmap is
 * built locally, or a boxed text placeholder if that fails. The QR helpers return bitmaps that the
 * caller must dispose.
 */
using TelsaBex.Helpers;
using TelsaBex.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;

namespace TelsaBex.Services
{
    public partial class ReceiptService
    {
        /// <summary>
        /// Column width used by every padding, truncation and separator calculation in the raw
        /// path.
        /// </summary>
        private const int W = 42; // characters per line for 80mm

        /// <summary>
        /// Prefers the product's EtimsTaxCode from the database and falls back to the item's
        /// EffectiveTaxCode when the product is missing, its code is empty, or the lookup throws.
        /// </summary>
        private string GetItemTaxCode(TransactionItem item)
        {
            try
            {
                var product = Program.Database.GetProductById(item.ProductId);
                if (product != null && !string.IsNullOrEmpty(product.EtimsTaxCode))
                    return product.EtimsTaxCode;
            }
            catch { }
            return item.EffectiveTaxCode;
        }

        /// <summary>
        /// Same lookup as the TransactionItem overload, for cart lines, with the same fallback to
        /// EffectiveTaxCode on a missing product, empty code or exception.
        /// </summary>
        private string GetItemTaxCode(CartItem item)
        {
            try
            {
                var product = Program.Database.GetProductById(item.ProductId);
                if (product != null && !string.IsNullOrEmpty(product.EtimsTaxCode))
                    return product.EtimsTaxCode;
            }
            catch { }
            return item.EffectiveTaxCode;
        }

        // QR image builder for GDI print job
        private Bitmap? BuildQrBitmap(string qrData, int size = 200)
        {
            // An empty payload gives no bitmap rather than a request for an empty QR.
            if (string.IsNullOrEmpty(qrData)) return null;
            try
            {
                // Escaping keeps '&' and '=' inside the QR payload from being read as extra query
                // parameters of the request URL.
                var encoded = Uri.EscapeDataString(qrData);
                var url = "https://api.qrserver.com/v1/create-qr-code/?size=" + size + "x" + size
                        + "&data=" + encoded
                        + "&format=png&ecc=H&margin=4&qzone=2";
                using var client = new System.Net.Http.HttpClient();
                // The call blocks the printing thread, so the timeout caps the wait at 10 seconds
                // before the catch returns null.
                client.Timeout = TimeSpan.FromSeconds(10);
                client.DefaultRequestHeaders.Add("User-Agent", "SolroVia/1.0");
                var bytes = client.GetByteArrayAsync(url).GetAwaiter().GetResult();
                using var ms = new MemoryStream(bytes);
                // GDI+ needs the source stream open for a stream-backed Bitmap, so the decoded
                // image is copied into a new Bitmap that outlives the disposed stream.
                using var decoded = new Bitmap(ms);
                return new Bitmap(decoded);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[eTIMS] QR build error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Encodes a readable text summary (business, PIN, receipt number, date, optional buyer
        /// PIN, tax total and an offline notice) as a QR made locally with QRCoder, so no network
        /// is needed.
        /// </summary>
        private Bitmap? BuildOfflineQrBitmap(string businessName, string businessPin,
            string receiptNo, string txDate, decimal taxTotal, string buyerPin, int size = 200)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Business: {businessName}");
            sb.AppendLine($"PIN: {businessPin}");
            sb.AppendLine($"Receipt: {receiptNo}");
            sb.AppendLine($"Date: {txDate}");
            // The buyer PIN line appears only when a PIN was supplied; callers pass "" when there
            // is none.
            if (!string.IsNullOrEmpty(buyerPin)) sb.AppendLine($"Buyer PIN: {buyerPin}");
            sb.AppendLine($"Tax Total: KES {taxTotal:N2}");
            sb.AppendLine();
            sb.AppendLine("Sorry, the system is currently in offline mode but your tax info has been captured and will automatically be transmitted to KRA once back online.");

            string qrText = sb.ToString().Trim();

            try
            {
                using var generator = new QRCoder.QRCodeGenerator();
                var qrData = generator.CreateQrCode(qrText, QRCoder.QRCodeGenerator.ECCLevel.M);
                using var qrCode = new QRCoder.QRCode(qrData);
                // Module scale comes from the requested size: 200 / 35 = 5 pixels per module, and
                // 180 / 35 = 5 as well. The final bitmap width depends on the QR version the text
                // needs, so it is not exactly size.
                int pixelsPerModule = Math.Max(2, size / 35);
                return qrCode.GetGraphic(pixelsPerModule, Color.Black, Color.White, drawQuietZones: true);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[eTIMS] Offline QR generation error: {ex.Message}");
                // On a QRCoder failure the same text is drawn as a plain placeholder, so the
                // caller still gets a bitmap here.
                return DrawOfflinePlaceholder(qrText, size);
            }
        }

        /// <summary>
        /// Draws a size-by-size white square with a grey border, a 24-pixel tinted header reading
        /// OFFLINE MODE, and the message wrapped below it from y = 30. The caller owns and must
        /// dispose the returned bitmap.
        /// </summary>
        private static Bitmap DrawOfflinePlaceholder(string message, int size)
        {
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.White);
            using var pen = new Pen(Color.FromArgb(180, 180, 180), 1.5f);
            // Inset by 1 and reduced by 3 so the 1.5-pixel pen stays inside the bitmap edges.
            g.DrawRectangle(pen, 1, 1, size - 3, size - 3);
            using var hdrBrush = new SolidBrush(Color.FromArgb(255, 240, 200));
            g.FillRectangle(hdrBrush, 2, 2, size - 4, 24);
            using var hdrFont = new Font("Arial", 7f, FontStyle.Bold);
            using var redBrush = new SolidBrush(Color.FromArgb(120, 60, 0));
            g.DrawString("⚠ OFFLINE MODE", hdrFont, redBrush,
                new RectangleF(4, 5, size - 8, 20));
            using var font = new Font("Arial", 6.5f);
            using var brush = new SolidBrush(Color.FromArgb(40, 40, 40));
            var rect = new RectangleF(6, 30, size - 12, size - 36);
            StringFormat sf = new StringFormat { Alignment = StringAlignment.Near };
            g.DrawString(message, font, brush, rect, sf);
            return bmp;
        }

        /// <summary>
        /// Throws when the chosen printer is not installed, or when the GDI fallback fails. A
        /// failure of the raw ESC/POS attempt is only logged and leads to the GDI path.
        /// </summary>
        public void PrintReceipt(Transaction tx, AppSettings settings, User cashier, Customer? customer)
        {
            BuildReceipt(tx, settings, cashier, customer);
            // The context is built before printer selection because the raw path's VAT grouping
            // and the GDI page renderer both read it.
            var fctx = new FiscalReceiptContext { service = this, settings = settings, customer = customer, tx = tx, cashier = cashier };
            fctx.taxLabelSelector = fctx.TaxLabel;

            // Determine printer
            string printerName = !string.IsNullOrEmpty(settings.PrinterName) && settings.PrinterName != "POS-80"
                ? settings.PrinterName : GetThermalPrinterName();
            // Selection order is the configured name unless it is empty or the literal "POS-80",
            // then GetThermalPrinterName, then the system default printer.
            if (string.IsNullOrEmpty(printerName))
                printerName = new PrinterSettings().PrinterName;

            // The match ignores case. The exception message lists every installed printer, one per
            // line, to help choose a valid name.
            bool found = false;
            foreach (string p in PrinterSettings.InstalledPrinters)
                if (string.Equals(p, printerName, StringComparison.OrdinalIgnoreCase)) { found = true; break; }
            if (!found)
                throw new Exception("Printer '" + printerName + "' is not installed.\r\n\r\nInstalled:\r\n" + string.Join("\r\n", PrinterSettings.InstalledPrinters.Cast<string>()));

            // Detect printer type
            string lower = printerName.ToLowerInvariant();
            // Any printer whose name contains one of these substrings skips raw ESC/POS and is
            // printed only through GDI. For example "HP LaserJet" matches on "hp" and "laser".
            bool isVirtual = lower.Contains("pdf") || lower.Contains("xps") || lower.Contains("onenote")
                          || lower.Contains("fax") || lower.Contains("microsoft") || lower.Contains("adobe")
                          || lower.Contains("nitro") || lower.Contains("bullzip") || lower.Contains("cutepdf")
                          || lower.Contains("laser") || lower.Contains("hp") || lower.Contains("canon")
                          || lower.Contains("epson lx") || lower.Contains("brother hl");

            // Stays false unless SendBytesToPrinter reports success, and false is what triggers
            // the GDI fallback.
            bool sent = false;

            if (!isVirtual)
            {
                try
                {
                    var bytes = new List<byte>();
                    {
                        // Alignment, bold and character-size commands are toggled around
                        // individual lines, so each block has to restore left, unBold or small
                        // before the next block.
                        byte[] init = { 0x1B, 0x40 }, center = { 0x1B, 0x61, 0x01 },
                               left = { 0x1B, 0x61, 0x00 }, bold = { 0x1B, 0x45, 0x01 },
                               unBold = { 0x1B, 0x45, 0x00 }, large = { 0x1D, 0x21, 0x11 },
                               medium = { 0x1D, 0x21, 0x10 }, small = { 0x1D, 0x21, 0x00 };
                        string sep = new string('-', W);

                        bytes.AddRange(init);
                        bytes.AddRange(center);
                        bytes.AddRange(large);
                        // The business name is printed at large size. The next line returns to
                        // small so the address and PIN print at normal size.
                        AsciiLine(!string.IsNullOrEmpty(settings.BusinessName) ? settings.BusinessName : "RMS Plus", ref bytes);
                        bytes.AddRange(small);

                        // Word-wrap business address
                        if (!string.IsNullOrEmpty(settings.BusinessAddress))
                        {
                            // Line breaks of any style are normalized to '\n', so each address
                            // line the user typed wraps on its own.
                            foreach (var rawLine in settings.BusinessAddress.Replace("\r\n", "\n")
                                                             .Replace("\r", "\n")
                                                             .Split('\n'))
                            {
                                var words = rawLine.Trim().Split(' ');
                                var current = new StringBuilder();
                                foreach (var word in words)
                                {
                                    if (string.IsNullOrEmpty(word)) continue;
                                    string candidate = current.Length > 0 ? current + " " + word : word;
                                    // Words are added greedily. When adding the next word would
                                    // pass W, the current line is flushed first. A single word
                                    // longer than W is never split and prints on its own line,
                                    // wider than W.
                                    if (candidate.Length > W && current.Length > 0)
                                    { AsciiLine(current.ToString().Trim(), ref bytes); current.Clear(); }
                                    if (current.Length > 0) current.Append(' ');
                                    current.Append(word);
                                }
                                if (current.Length > 0) AsciiLine(current.ToString().Trim(), ref bytes);
                            }
                        }
                        if (!string.IsNullOrEmpty(settings.BusinessKraPin))
                            AsciiLine("PIN: " + settings.BusinessKraPin, ref bytes);

                        bytes.AddRange(left);
                        AsciiLine(sep, ref bytes);
                        bytes.AddRange(center);
                        bytes.AddRange(bold);
                        AsciiLine("TAX INVOICE", ref bytes);
                        bytes.AddRange(unBold);
                        bytes.AddRange(left);
                        AsciiLine(sep, ref bytes);

                        // A linked customer's PIN wins; the PIN stored on the transaction is used
                        // only when there is no customer or the customer has none.
                        string buyerKraPin = (customer != null && !string.IsNullOrEmpty(customer.KraPin))
                            ? customer.KraPin : tx.CustomerKraPin;
                        if (!string.IsNullOrEmpty(buyerKraPin))
                            AsciiLine("Buyer PIN: " + buyerKraPin, ref bytes);
                        AsciiLine("Date:    " + tx.TransactionDate.ToString("dd-MM-yyyy  HH:mm:ss"), ref bytes);
                        // With a null cashier the null-conditional gives null and the line prints
                        // as just the label.
                        AsciiLine("Cashier: " + cashier?.FullName, ref bytes);
                        bytes.AddRange(bold);
                        AsciiLine("Receipt: " + tx.TransactionNumber, ref bytes);
                        bytes.AddRange(unBold);
                        if (customer != null)
                        {
                            if (!string.IsNullOrEmpty(customer.FullName))
                                AsciiLine("Cust:    " + customer.FullName, ref bytes);
                        }
                        AsciiLine(sep, ref bytes);

                        foreach (var item in tx.Items)
                        {
                            string taxCode = GetItemTaxCode(item);
                            // Names longer than W are cut to exactly W characters, so the bold
                            // name line never wraps on its own.
                            string name = item.ProductName.Length > W ? item.ProductName.Substring(0, W) : item.ProductName;
                            bytes.AddRange(bold);
                            AsciiLine(name, ref bytes);
                            bytes.AddRange(unBold);
                            string qtyStr = item.Quantity.ToString("0.##") + "x";
                            string priceStr = item.UnitPrice.ToString("N2");
                            string amtStr = item.LineTotal.ToString("N2") + taxCode;
                            string qtyPrice = qtyStr + "  " + priceStr;
                            // Padding pushes the amount and tax code to the right edge. For
                            // example, "2x  150.00" (10 chars) and "300.00A" (7 chars) give 42 -
                            // 10 - 7 = 25 spaces. The minimum of 1 keeps one space between the
                            // parts when they would overflow.
                            int midPad = Math.Max(1, W - qtyPrice.Length - amtStr.Length);
                            AsciiLine(qtyPrice + new string(' ', midPad) + amtStr, ref bytes);
                            if (item.DiscountAmount > 0)
                                AsciiLine("  Discount: (" + item.DiscountAmount.ToString("N2") + ")", ref bytes);
                        }

                        AsciiLine(sep, ref bytes);
                        // Subtotal is derived, not stored: a TotalAmount of 1,160.00 with TaxTotal
                        // 160.00 prints SUB TOTAL 1,000.00.
                        decimal subTotal = tx.TotalAmount - tx.TaxTotal;
                        decimal grandTotal = tx.TotalAmount;
                        RightAlignLine("SUB TOTAL", subTotal.ToString("N2"), ref bytes);
                        RightAlignLine("VAT", tx.TaxTotal.ToString("N2"), ref bytes);
                        bytes.AddRange(bold);
                        // Bold and medium size are applied only to the TOTAL line and reset right
                        // after it.
                        bytes.AddRange(medium);
                        RightAlignLine("TOTAL", grandTotal.ToString("N2"), ref bytes);
                        bytes.AddRange(small);
                        bytes.AddRange(unBold);
                        AsciiLine(sep, ref bytes);

                        bytes.AddRange(bold);
                        // When TenderType is null the tendered amount is labelled CASH.
                        RightAlignLine(tx.TenderType ?? "CASH", tx.AmountTendered.ToString("N2"), ref bytes);
                        bytes.AddRange(unBold);
                        if (tx.ChangeDue > 0)
                            RightAlignLine("Change:", tx.ChangeDue.ToString("N2"), ref bytes);
                        if (!string.IsNullOrEmpty(tx.MpesaReceiptNumber))
                            AsciiLine("M-Pesa: " + tx.MpesaReceiptNumber, ref bytes);

                        RightAlignLine("ITEMS NUMBER", tx.Items.Count.ToString(), ref bytes);
                        AsciiLine(sep, ref bytes);

                        // VAT analysis
                        var taxGroups = tx.Items.GroupBy(i => fctx.SummaryTaxLabel(i))
                            .ToDictionary(g => g.Key,
                                g => new { Taxable = g.Sum(i => i.LineTotal - i.TaxAmount),
                                           Tax = g.Sum(i => i.TaxAmount) });
                        bytes.AddRange(bold);
                        // Column widths are 9 for rate and VAT, leaving 42 - 9 - 9 = 24 for the
                        // taxable amount.
                        int rateW = 9, vatW = 9, taxableW = W - rateW - vatW;
                        AsciiLine("Rate".PadRight(rateW) + "Taxable Amt".PadRight(taxableW) + "VAT".PadLeft(vatW), ref bytes);
                        bytes.AddRange(unBold);
                        AsciiLine(sep, ref bytes);
                        // Exactly these five labels print, in this order, with zeros when absent.
                        // A group whose key is not in this list is left out of the table.
                        foreach (string tc in new[] { "A-EX", "16%", "0%", "Non-VAT", "8%" })
                        {
                            if (taxGroups.TryGetValue(tc, out var tg))
                                AsciiLine(tc.PadRight(rateW) + tg.Taxable.ToString("N2").PadRight(taxableW) + tg.Tax.ToString("N2").PadLeft(vatW), ref bytes);
                            else
                                AsciiLine(tc.PadRight(rateW) + "0.00".PadRight(taxableW) + "0.00".PadLeft(vatW), ref bytes);
                        }
                        AsciiLine(sep, ref bytes);

                        bytes.AddRange(center);
                        bytes.AddRange(bold);
                        AsciiLine("*** Thank You ***", ref bytes);
                        bytes.AddRange(unBold);
                        AsciiLine(sep, ref bytes);
                        bytes.AddRange(left);

                        // Loyalty
                        if (tx.LoyaltyPointsEarned > 0 || tx.LoyaltyPointsRedeemed > 0)
                        {
                            // The leading 0x0A is a blank line that separates the loyalty block
                            // from the thank-you separator.
                            bytes.Add(0x0A); bytes.AddRange(center);
                            bytes.AddRange(bold);
                            AsciiLine("** LOYALTY POINTS **", ref bytes);
                            bytes.AddRange(unBold); bytes.AddRange(left);
                            if (!string.IsNullOrEmpty(tx.CustomerName))
                                RightAlignLine("Customer:", tx.CustomerName, ref bytes);
                            if (tx.LoyaltyPointsRedeemed > 0)
                            {
                                RightAlignLine("Points redeemed:", "-" + tx.LoyaltyPointsRedeemed + " pts", ref bytes);
                                RightAlignLine("Discount applied:", "KES " + tx.LoyaltyDiscountApplied.ToString("N2"), ref bytes);
                            }
                            if (tx.LoyaltyPointsEarned > 0)
                                RightAlignLine("Points earned:", "+" + tx.LoyaltyPointsEarned + " pts", ref bytes);
                            // The balance line prints whenever the block prints, even when only
                            // points were redeemed.
                            RightAlignLine("New balance:", tx.LoyaltyPointsAfter + " pts", ref bytes);
                            AsciiLine(sep, ref bytes);
                        }

                        // SCU section (eTIMS or Offline)
                        if (!string.IsNullOrEmpty(tx.EtimsInvoiceNo))
                        {
                            bytes.AddRange(center); bytes.AddRange(bold);
                            AsciiLine("SCU INFORMATION", ref bytes);
                            bytes.AddRange(unBold); bytes.AddRange(left);
                            AsciiLine("", ref bytes);
                            AsciiLine($"Date: {tx.TransactionDate:dd/MM/yyyy}    Time: {tx.TransactionDate:HH:mm:ss}", ref bytes);
                            // The SCU ID comes from the transaction first, then settings, and is
                            // otherwise built by prefixing the transaction's CU number with
                            // "KRACU".
                            string scuId = !string.IsNullOrEmpty(tx.EtimsScuId) ? tx.EtimsScuId
                                         : !string.IsNullOrEmpty(settings.EtimsScuId) ? settings.EtimsScuId
                                         : "KRACU" + tx.EtimsCuNo;
                            AsciiLine("SCU ID: " + scuId, ref bytes);
                            bytes.AddRange(bold);
                            AsciiLine("CU INVOICE NO: " + scuId + "/" + tx.EtimsInvoiceNo, ref bytes);
                            bytes.AddRange(unBold);
                            // A stored QR string means the fiscal QR is printed with the printer's
                            // own QR commands. Its absence with an invoice number present leads to
                            // the raster offline QR in the else branch.
                            if (!string.IsNullOrEmpty(tx.EtimsQrCode))
                            {
                                // ── Internal Data & Receipt Signature ─────────────────────────────────
                                string signature = !string.IsNullOrEmpty(tx.EtimsIntrlData) ? tx.EtimsIntrlData : "";
                                // Only data longer than 8 characters is shown. At most the first
                                // 32 characters print, in dash-separated groups of 4: "ABCDEFGHIJ"
                                // becomes "ABCD-EFGH-IJ".
                                if (signature.Length > 8)
                                {
                                    AsciiLine("Internal Data:", ref bytes);
                                    var sb = new StringBuilder();
                                    for (int i = 0; i < Math.Min(signature.Length, 32); i += 4)
                                    { if (i > 0) sb.Append("-"); sb.Append(signature.Substring(i, Math.Min(4, signature.Length - i))); }
                                    AsciiLine(sb.ToString(), ref bytes);
                                }
                                if (tx.EtimsQrCode.Contains("Data="))
                                {
                                    string last16sig = "";
                                    if (!string.IsNullOrEmpty(tx.EtimsQrCode) && tx.EtimsQrCode.Contains("Data="))
                                    {
                                        // The signature is the value after "Data=" up to the next
                                        // '&', if any. Only its last 16 characters are kept,
                                        // printed as four dash-separated groups of 4. A value
                                        // shorter than 16 prints nothing.
                                        last16sig = tx.EtimsQrCode.Substring(tx.EtimsQrCode.IndexOf("Data=") + 5);
                                        if (last16sig.Contains("&"))
                                            last16sig = last16sig.Substring(0, last16sig.IndexOf("&"));
                                        last16sig = last16sig.Length >= 16 ? last16sig.Substring(last16sig.Length - 16) : "";
                                    }
                                    if (!string.IsNullOrEmpty(last16sig))
                                    {
                                        var sigGrouped = new StringBuilder();
                                        for (int i = 0; i < last16sig.Length; i += 4)
                                        { if (i > 0) sigGrouped.Append("-"); sigGrouped.Append(last16sig.Substring(i, Math.Min(4, last16sig.Length - i))); }
                                        AsciiLine("Receipt Signature:", ref bytes);
                                        AsciiLine(sigGrouped.ToString(), ref bytes);
                                    }
                                }
                                // ── End Internal Data & Receipt Signature ─────────────────────────────

                                bytes.AddRange(center);
                                // The QR payload goes to the printer as UTF-8 bytes, unlike the
                                // text lines, which are ASCII.
                                byte[] qrData = Encoding.UTF8.GetBytes(tx.EtimsQrCode);
                                // The length field counts the payload plus 3 bytes, split
                                // little-endian into pL and pH. For a 300-byte URL, qrLen = 303,
                                // so pL = 47 and pH = 1.
                                int qrLen = qrData.Length + 3;
                                byte pL = (byte)(qrLen & 0xFF), pH = (byte)((qrLen >> 8) & 0xFF);
                                bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 4, 0, 49, 65, 50, 0 });
                                bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 49, 67, 8 });
                                bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 49, 69, 49 });
                                // The length-prefixed command precedes the raw payload bytes, and
                                // the commands before and after it are fixed settings with no
                                // data.
                                bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, pL, pH, 49, 80, 48 });
                                bytes.AddRange(qrData);
                                bytes.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 49, 81, 48 });
                                bytes.AddRange(left);
                                bytes.Add(0x0A);
                            }
                            else
                            {
                                // eTIMS SUBMISSION FAILED - Print Offline QR with tax data
                                try
                                {
                                    // This branch reads the buyer PIN from the transaction only,
                                    // while the GDI path prefers the customer's PIN.
                                    string buyerPin = tx.CustomerKraPin ?? "";
                                    // The business name is trimmed; the receipt header is used
                                    // only when BusinessName is null, and "Business" when both are
                                    // null.
                                    string pName = settings.BusinessName?.Trim() ?? settings.ReceiptHeader?.Trim() ?? "Business";
                                    Bitmap? offlineQr = BuildOfflineQrBitmap(
                                        pName,
                                        settings.BusinessKraPin ?? "",
                                        tx.TransactionNumber,
                                        tx.TransactionDate.ToString("dd MMM yyyy HH:mm:ss"),
                                        tx.TaxTotal,
                                        buyerPin,
                                        200);
                                    if (offlineQr != null)
                                    {
                                        bytes.AddRange(center);
                                        int bw = offlineQr.Width, bh = offlineQr.Height;
                                        // Each raster row packs 8 pixels per byte, rounded up: a
                                        // 203-pixel-wide image needs (203 + 7) / 8 = 26 bytes per
                                        // row.
                                        int bytesPerRow = (bw + 7) / 8;
                                        byte xL = (byte)(bytesPerRow & 0xFF), xH = (byte)((bytesPerRow >> 8) & 0xFF);
                                        byte yL = (byte)(bh & 0xFF), yH = (byte)((bh >> 8) & 0xFF);
                                        // The fixed header is followed by bytes per row and height
                                        // in dots, each as a little-endian low/high byte pair.
                                        bytes.AddRange(new byte[] { 0x1D, 0x76, 0x30, 0x00, xL, xH, yL, yH });
                                        for (int py = 0; py < bh; py++)
                                            for (int xb = 0; xb < bytesPerRow; xb++)
                                            {
                                                byte packed = 0;
                                                for (int bit = 0; bit < 8; bit++)
                                                {
                                                    int px = xb * 8 + bit;
                                                    if (px < bw)
                                                    {
                                                        var pixel = offlineQr.GetPixel(px, py);
                                                        // Pixels with brightness below 0.5 count as black.
                                                        // Bit 7 is the leftmost pixel of each byte, and
                                                        // padding bits past the image width stay 0.
                                                        if (pixel.GetBrightness() < 0.5f) packed |= (byte)(0x80 >> bit);
                                                    }
                                                }
                                                bytes.Add(packed);
                                            }
                                        bytes.AddRange(left);
                                        bytes.Add(0x0A);
                                        // The bitmap is disposed only after a successful
                                        // conversion. If an exception is thrown mid-loop it is
                                        // logged and the QR is left out of the receipt.
                                        offlineQr.Dispose();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Debug.WriteLine($"[eTIMS] Offline QR print error: {ex.Message}");
                                }
                            }
                        }
                        else
                        {
                            // eTIMS not attempted (offline / ETIMS disabled)
                            bytes.AddRange(center);
                            // With no eTIMS invoice number, a text notice takes the place of any
                            // QR in the raw receipt.
                            AsciiLine("eTIMS: Offline Mode", ref bytes);
                            AsciiLine("Receipt No: " + tx.TransactionNumber, ref bytes);
                            AsciiLine("Tax captured - will sync to KRA", ref bytes);
                            AsciiLine("when back online", ref bytes);
                            bytes.AddRange(left);
                        }

                        // If code page 437 cannot be obtained, the closing separator is skipped
                        // and the feeds and cut still follow.
                        bytes.Add(0x0A);
                        // Final separator so the last ***Thank You*** block terminates before the cut
                        try { bytes.AddRange(Encoding.GetEncoding(437).GetBytes(new string('-', W))); }
                        catch { }
                        // Extra feed so the last block sits above the cutter, not across it
                        bytes.Add(0x0A); bytes.Add(0x0A); bytes.Add(0x0A);
                        // Full cut via ESC/POS GS V
                        byte[] full = { 0x1D, 0x56, 0x41, 0x03 };
                        bytes.AddRange(full);

                        // The whole receipt is sent as one buffer, so a failure here prints
                        // nothing and leaves sent false for the GDI fallback.
                        sent = RawPrinterHelper.SendBytesToPrinter(printerName, bytes.ToArray());
                    }
                }
                catch (Exception rawEx) { Debug.WriteLine($"[Print] RAW failed: {rawEx.Message}"); }
            }

            // Also reached for names matched as virtual or office printers, and after any
            // exception while the raw bytes were built or sent.
            if (!sent)
            {
                PrintDocument pd = new PrintDocument();
                pd.PrinterSettings.PrinterName = printerName;

                float pw = 302f; // 80mm = 302pt
                // PaperSize dimensions are in hundredths of an inch, so this page is 3.02 inches
                // wide and 22 inches long, leaving room for long receipts.
                pd.DefaultPageSettings.PaperSize = new PaperSize("Receipt80mm", (int)pw, 2200);
                pd.DefaultPageSettings.Margins = new Margins(4, 4, 4, 4);

                Bitmap? qrBmp = null;
                // With a stored QR string the image is fetched from the online QR service; if that
                // fails, qrBmp stays null and no offline QR takes its place.
                if (!string.IsNullOrEmpty(tx.EtimsQrCode))
                {
                    qrBmp = BuildQrBitmap(tx.EtimsQrCode, 180);
                }
                else
                {
                    try
                    {
                        // Unlike the raw path, the customer's PIN is preferred here and the
                        // transaction's PIN is the fallback.
                        string buyerPin = customer?.KraPin ?? tx.CustomerKraPin ?? "";
                        string pName = settings.BusinessName?.Trim() ?? settings.ReceiptHeader?.Trim() ?? "Business";
                        qrBmp = BuildOfflineQrBitmap(
                            pName,
                            settings.BusinessKraPin ?? "",
                            tx.TransactionNumber,
                            tx.TransactionDate.ToString("dd MMM yyyy HH:mm:ss"),
                            tx.TaxTotal,
                            buyerPin,
                            180);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[eTIMS] GDI offline QR error: {ex.Message}");
                        // Reached only if building the offline QR throws outside its own catch; a
                        // smaller text placeholder is drawn with the receipt number.
                        qrBmp = DrawOfflinePlaceholder("OFFLINE MODE\nTax captured - will sync to KRA\n" + tx.TransactionNumber, 180);
                    }
                }

                Font fBiz = new Font("Arial", 10f, FontStyle.Bold);
                Font fSub = new Font("Arial", 7f);
                Font fTitle = new Font("Arial", 8f, FontStyle.Bold);
                Font fBold = new Font("Arial", 7.5f, FontStyle.Bold);
                Font fNorm = new Font("Arial", 7.5f);
                Font fSmall = new Font("Arial", 6.5f);
                Font fMono = new Font("Courier New", 6.5f);
                Font fTotal = new Font("Arial", 10f, FontStyle.Bold);
                StringFormat sfC = new StringFormat { Alignment = StringAlignment.Center };
                StringFormat sfR = new StringFormat { Alignment = StringAlignment.Far };
                StringFormat sfL = new StringFormat { Alignment = StringAlignment.Near };
                // An 8-unit inset on both sides of the 302 page width gives a content width of
                // 286.
                float xLeft = 8;
                float xRight = pw - 8;
                float cW = xRight - xLeft;
                Color cBlack = Color.FromArgb(20, 20, 20);
                Color cGray = Color.FromArgb(90, 90, 90);
                Pen pThin = new Pen(Color.FromArgb(180, 180, 180), 0.5f);
                Pen pThick = new Pen(cBlack, 1f);

                // Direct-print the receipt (no preview window)
                var page = new FiscalReceiptPage
                {
                    context = fctx, fBiz = fBiz, fSub = fSub, fTitle = fTitle, fBold = fBold, fNorm = fNorm, fSmall = fSmall, fMono = fMono, fTotal = fTotal,
                    sfC = sfC, sfR = sfR, sfL = sfL, xL = xLeft, xR = xRight, w = cW, cBlack = cBlack, cGray = cGray, pThin = pThin, pThick = pThick, qrBmp = qrBmp
                };
                // Must be set before Print so the page handler draws in the printer's units.
                UsePrinterPageUnits(pd);
                pd.PrintPage += page.OnPrintPage;

                // Print directly - no preview window; a failure reaches the caller once the fonts and pens are released
                try { pd.Print(); }
                catch (Exception pex) { Debug.WriteLine($"[Print] GDI print failed: {pex.Message}"); throw; }
                finally
                {
                    // Fonts and pens are released whether printing succeeds or throws, since the
                    // page object holds references only for the duration of Print.
                    fBiz.Dispose(); fSub.Dispose(); fTitle.Dispose(); fBold.Dispose();
                    fNorm.Dispose(); fSmall.Dispose(); fMono.Dispose(); fTotal.Dispose();
                    pThin.Dispose(); pThick.Dispose();
                }
            }
        }

        // ---- ESC/POS text lines ----
        private static void AsciiLine(string text, ref List<byte> bytes)
        {
            // Encoding.ASCII turns every non-ASCII character into '?', so accented names or
            // symbols print as question marks. Each call ends its line with a single line feed.
            bytes.AddRange(Encoding.ASCII.GetBytes(text + "\n"));
        }

        /// <summary>
        /// Builds the left/right padded text with ColRight and emits it as one ASCII line.
        /// </summary>
        private void RightAlignLine(string left, string right, ref List<byte> bytes)
        {
            AsciiLine(ColRight(left, right), ref bytes);
        }

        // ---- QR-only print from an image file ----
        private void PrintQrBitmapOnly(string qrPath, AppSettings settings)
        {
            try
            {
                // Printer selection follows the same order as PrintReceipt but skips the
                // installed-printer check.
                string printerName = !string.IsNullOrEmpty(settings.PrinterName) && settings.PrinterName != "POS-80"
                    ? settings.PrinterName : GetThermalPrinterName();
                if (string.IsNullOrEmpty(printerName))
                    printerName = new PrinterSettings().PrinterName;

                var bmp = new Bitmap(qrPath);
                var pd = new PrintDocument()
                {
                    PrinterSettings = { PrinterName = printerName },
                    DefaultPageSettings = { PaperSize = new PaperSize("QR", 283, 320),
                                           Margins = new Margins(10, 10, 5, 5) }
                };
                UsePrinterPageUnits(pd);
                pd.PrintPage += (s, e) =>
                {
                    var g = e.Graphics!;
                    float pw = 263f; int sz = 200;
                    // Centres the 200-unit image in the 263-unit printable width: 10 + (263 - 200)
                    // / 2 = 41.5.
                    float qx = 10 + (pw - sz) / 2f;
                    g.DrawImage(bmp, qx, 10, sz, sz);
                    g.DrawString("Scan to verify at etims.kra.go.ke", new Font("Arial", 7f), Brushes.Black,
                        new RectangleF(10, 215, pw, 20), new StringFormat { Alignment = StringAlignment.Center });
                    e.HasMorePages = false;
                    // The bitmap is disposed inside the handler, so the handler can draw only one
                    // page; HasMorePages is false, so it is not called again.
                    bmp.Dispose();
                };
                pd.Print();
            }
            catch (Exception ex) { Debug.WriteLine($"[QR Print Error] {ex.Message}"); }
        }
    }
}
