/*
 * Displays a finished transaction as a monospaced text receipt with Print and Close buttons, plus
 * a QR section when the transaction carries a QR string. The constructor gets the receipt text
 * from Program.Receipt and sizes a non-scrolling text box to hold every line, so the outer panel
 * does the scrolling. The QR image is downloaded synchronously from a web QR service, and when no
 * image comes back the raw QR string is shown instead. GenerateQrBitmap tries a locally saved QR
 * image before the same download. BuildKraReceipt lays out a 44-column fiscal receipt that splits
 * each line's tax out of tax-inclusive totals.
 */
using TelsaBex.Models;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelsaBex.Forms
{
    public class ReceiptPreviewForm : Form
    {
        /// <summary>
        /// Kept in fields so the Print handler can pass the same transaction, settings, cashier and
        /// customer on to the printer.
        /// </summary>
        private Transaction _tx;
        private AppSettings _settings;
        private User _cashier;
        private Customer _customer;

        public ReceiptPreviewForm(Transaction tx, AppSettings settings, User cashier, Customer customer)
        {
            _tx = tx;
            _settings = settings;
            _cashier = cashier;
            _customer = customer;

            Text = "Receipt - " + tx.TransactionNumber;
            Size = new Size(480, 750);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            MinimumSize = new Size(400, 600);

            var receiptText = Program.Receipt.GetReceiptText(tx, settings, cashier, customer);

            // Receipt panel
            var receiptPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };

            var rtb = new RichTextBox
            {
                Text = receiptText,
                Font = new Font("Courier New", 9),
                Dock = DockStyle.Top,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ScrollBars = RichTextBoxScrollBars.None,
                WordWrap = false
            };
            // The line count is the number of pieces split on newline, so a trailing newline adds
            // one extra line; with 40 pieces and a measured line height of 15, the box gets
            // 40*15+12 = 612 pixels.
            int lines = receiptText.Split('\n').Length;
            // Measuring text with both a tall letter and a descender gives a full line height for
            // the chosen font.
            int lineHeight = TextRenderer.MeasureText("Wy", rtb.Font).Height;
            rtb.Height = (lineHeight * lines) + 12;

            // KRA QR code panel
            Panel? qrPanel = null;
            // The QR section is built only when the transaction has a non-empty QR string;
            // otherwise the receipt text stands alone.
            if (!string.IsNullOrEmpty(tx.EtimsQrCode))
            {
                qrPanel = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 220,
                    BackColor = Color.White,
                    Padding = new Padding(10)
                };

                var lblKra = new Label
                {
                    Text = "Scan QR Code to verify at KRA (etims.kra.go.ke):",
                    Font = new Font("Segoe UI", 8, FontStyle.Bold),
                    Dock = DockStyle.Top,
                    Height = 20,
                    ForeColor = Color.DimGray
                };

                var picQr = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.White
                };

                // A null image is turned into an exception, so a failed download and a missing
                // image both reach the same fallback branch.
                try
                {
                    // Generate the QR code from the tx.EtimsQrCode string
                    picQr.Image = GenerateQrFromData(tx.EtimsQrCode, 160) ?? throw new InvalidOperationException("QR image not available");
                }
                catch
                {
                    // Fallback: Show the raw string so the cashier can still read it manually if needed
                    var lblFallback = new Label
                    {
                        Text = $"QR: {tx.EtimsQrCode}",
                        Font = new Font("Courier New", 7),
                        Dock = DockStyle.Fill,
                        ForeColor = Color.DarkBlue,
                        AutoSize = false
                    };
                    // The fallback label is added before picQr, so it comes ahead of the empty
                    // picture box in the panel's control order.
                    qrPanel.Controls.Add(lblFallback);
                }

                qrPanel.Controls.Add(picQr);
                // Added last, the Top-docked label is laid out first and sits above the picture,
                // which fills the rest of the panel.
                qrPanel.Controls.Add(lblKra);
            }

            if (qrPanel != null)
            {
                receiptPanel.Controls.Add(qrPanel);
            }
            // Because it is added after qrPanel, the text box is docked first and so appears above
            // the QR section.
            receiptPanel.Controls.Add(rtb);

            // Bottom buttons
            var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 50 };

            var btnPrint = new Button
            {
                Text = "🖨 Print",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(52, 152, 219),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10),
                Dock = DockStyle.Left,
                Width = 150
            };
            btnPrint.FlatAppearance.BorderSize = 0;
            btnPrint.Click += (s, e) =>
            {
                // Printing goes through the same receipt service that produced the preview text;
                // the form then confirms and closes itself.
                Program.Receipt.PrintReceipt(_tx, _settings, _cashier, _customer);
                MessageBox.Show("Receipt sent to printer!", "Printed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            };

            var btnClose = new Button
            {
                Text = "Close",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(189, 195, 199),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10),
                Dock = DockStyle.Right,
                Width = 100
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => Close();

            bottomPanel.Controls.AddRange(new Control[] { btnPrint, btnClose });
            Controls.AddRange(new Control[] { bottomPanel, receiptPanel });
        }

        /// <summary>
        /// Returns null for empty data or for any exception, such as a network error, a timeout or
        /// bad image bytes. The data is URL-escaped and sent to an online QR service, and the call
        /// blocks the calling thread for up to five seconds.
        /// </summary>
        private Bitmap? GenerateQrFromData(string data, int size)
        {
            if (string.IsNullOrEmpty(data)) return null;
            try
            {
                string encoded = Uri.EscapeDataString(data);
                string url = $"https://api.qrserver.com/v1/create-qr-code/?size={size}x{size}&data={encoded}&format=png";
                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                byte[] bytes = client.GetByteArrayAsync(url).GetAwaiter().GetResult();
                using var ms = new MemoryStream(bytes);
                return new Bitmap(ms);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Looks first for a locally saved QR image that RawPrinterHelper finds for the invoice
        /// number, and returns a size-by-size copy of it. Any error there is ignored, and the
        /// method falls back to the same download that GenerateQrFromData uses.
        /// </summary>
        private Bitmap? GenerateQrBitmap(string data, int size, string? invoiceNo = null)
        {
            try
            {
                string qrPath = TelsaBex.Helpers.RawPrinterHelper.FindLatestEtimsQR(invoiceNo);
                if (!string.IsNullOrEmpty(qrPath) && File.Exists(qrPath))
                {
                    // The file bitmap is disposed after the resized copy is drawn, so the returned
                    // image does not keep the file open.
                    using var qrFile = new Bitmap(qrPath);
                    return new Bitmap(qrFile, new Size(size, size));
                }
            }
            catch { }

            try
            {
                string encoded = Uri.EscapeDataString(data);
                string url = $"https://api.qrserver.com/v1/create-qr-code/?size={size}x{size}&data={encoded}&format=png";
                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                byte[] bytes = client.GetByteArrayAsync(url).GetAwaiter().GetResult();
                using var ms = new MemoryStream(bytes);
                return new Bitmap(ms);
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Builds a plain-text receipt 44 characters wide, ending with either a fiscal unit block
        /// or a pending notice, depending on whether an invoice number exists.
        /// </summary>
        private string BuildKraReceipt(Transaction tx, AppSettings settings, User? cashier, Customer? customer)
        {
            var sb = new System.Text.StringBuilder();
            string Center(string t)
            {
                // Centers text in 44 columns: a 10-character string is left-padded to (44+10)/2 =
                // 27 characters, then right-padded to 44; text of 44 or more characters is
                // returned unchanged.
                if (t.Length < 44) return t.PadLeft((44 + t.Length) / 2).PadRight(44);
                return t;
            }

            var line = new string('-', 44);

            sb.AppendLine(Center(settings.BusinessName ?? "RMS PLUS"));
            if (!string.IsNullOrEmpty(settings.BusinessKraPin))
            {
                sb.AppendLine(Center("PIN : " + settings.BusinessKraPin));
            }
            if (!string.IsNullOrEmpty(settings.BusinessAddress))
            {
                sb.AppendLine(Center(settings.BusinessAddress));
            }
            sb.AppendLine(line);
            if (!string.IsNullOrEmpty(tx.EtimsInvoiceNo))
            {
                sb.AppendLine($"Invoice Number : KRACU{tx.EtimsCuNo}/{tx.EtimsInvoiceNo}");
            }
            sb.AppendLine($"Date           : {tx.TransactionDate:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine($"Transaction    : {tx.TransactionNumber}");
            if (cashier != null)
            {
                sb.AppendLine($"Cashier        : {cashier.Username}");
            }
            sb.AppendLine(line);
            // Without a customer, the client name falls back to a fixed walk-in label; a
            // customer's name is upper-cased.
            string clientName = customer != null ? customer.FullName.ToUpper() : "WALKINGINCUSTOMER";
            sb.AppendLine($"CLIENT NAME : {clientName}");
            sb.AppendLine(line);
            decimal totalTax = 0, totalB16Base = 0, totalTaxB = 0;
            foreach (var item in tx.Items)
            {
                // Only rates 0 and 8 get their own codes; every other rate, not just 16, is
                // labelled B-16% and counted in the B totals.
                string tCode = item.TaxRate == 0 ? "C-0%" : item.TaxRate == 8 ? "E-8%" : "B-16%";
                decimal liveTaxRateDecimal = item.TaxRate / 100m;
                decimal lt = item.LineTotal;
                // Line totals include tax, so tax is taken out as total*r/(1+r): a 116.00 line at
                // 16% gives 116*0.16/1.16 = 16.00 tax and a 100.00 base, while zero-rate lines
                // carry no tax.
                decimal liveLineTax = item.TaxRate > 0 ? Math.Round(lt * liveTaxRateDecimal / (1.0m + liveTaxRateDecimal), 2) : 0;
                decimal liveLineBase = lt - liveLineTax;

                // totalTax sums the tax of every line, while the two B totals take only B-16%
                // lines.
                totalTax += liveLineTax;
                if (tCode == "B-16%") { totalB16Base += liveLineBase; totalTaxB += liveLineTax; }

                // Names longer than 20 characters are cut to 20, and a null name prints as an
                // empty line.
                string name = item.ProductName?.Length > 20 ? item.ProductName.Substring(0, 20) : (item.ProductName ?? "");
                sb.AppendLine($"{name}");
                sb.AppendLine($"  {item.Quantity} x {item.UnitPrice:N2} = {lt:N2} ({tCode})");
                sb.AppendLine("");
            }
            sb.AppendLine(line);
            sb.AppendLine($"TOTAL        : {tx.TotalAmount:N2}");
            sb.AppendLine($"TOTAL B-16%  : {totalB16Base:N2}");
            sb.AppendLine($"TOTAL TAX B  : {totalTaxB:N2}");
            sb.AppendLine($"TOTAL TAX    : {totalTax:N2}");
            sb.AppendLine(line);
            // The tender type defaults to CASH, is upper-cased and is padded to 15 characters
            // before the colon; the amount shown is the full transaction total.
            sb.AppendLine($"{(tx.TenderType ?? "CASH").ToUpper(),-15}: {tx.TotalAmount:N2}");
            sb.AppendLine(line);
            // Both the SCU ID and the CU invoice number are built by prefixing EtimsCuNo.
            if (!string.IsNullOrEmpty(tx.EtimsInvoiceNo))
            {
                sb.AppendLine("SCU INFORMATION");
                sb.AppendLine($"Date/Time : {tx.TransactionDate:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"SCU ID    : KRACU{tx.EtimsCuNo}");
                sb.AppendLine($"CU INVOICE NO : KRACU{tx.EtimsCuNo}/{tx.EtimsInvoiceNo}");
                if (!string.IsNullOrEmpty(tx.EtimsQrCode))
                {
                    // Extract internal data from QR if possible
                    string internalData = tx.EtimsQrCode.Contains("Data=") ? tx.EtimsQrCode.Substring(tx.EtimsQrCode.IndexOf("Data=") + 5) : tx.EtimsQrCode;
                    // internalData is everything after the first Data= marker, or the whole QR
                    // string when there is no marker.
                    sb.AppendLine("Internal Data:");
                    // Prints at most the first 32 characters in groups of 8 joined by dashes; a
                    // 20-character value gives groups of 8, 8 and 4, because the last Substring
                    // length is capped by what remains.
                    for (int i = 0; i < Math.Min(internalData.Length, 32); i += 8)
                        sb.Append((i > 0 ? "-" : "") + internalData.Substring(i, Math.Min(8, internalData.Length - i)));
                    sb.AppendLine();

                    sb.AppendLine($"QR: {tx.EtimsQrCode}");
                }
                sb.AppendLine(line);
                sb.AppendLine(Center("End of Legal Receipt"));
            }
            else
            {
                sb.AppendLine(Center("eTIMS: Pending Fiscalization"));
            }
            sb.AppendLine(line);
            // The footer falls back to a thank-you line when none is configured.
            sb.AppendLine(Center(settings.ReceiptFooter ?? "Thank you!"));
            sb.AppendLine("");
            sb.AppendLine("");
            return sb.ToString();
        }
    }
}
