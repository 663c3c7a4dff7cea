/*
 * Handles the checkout side of the point-of-sale form: totals display, cart grid edits and
 * deletions, payment, partial returns with KRA credit notes, held carts, and function-key
 * dispatch. Every path reads or changes the shared `_cart` list and then calls RefreshCart so the
 * grid and totals follow the list. Payment goes from BtnPay_Click or BtnQuickCash_Click through
 * the register-open check into CompleteTransactionSplit, while any return line in the cart sends
 * both buttons to CompletePartialReturnAsync instead. That method makes sure the original sale is
 * fiscalized, requests a credit note, saves a local return transaction, prints a 42-column receipt
 * and then empties the cart.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using Newtonsoft.Json;
using TelsaBex.Models;
using TelsaBex.Services;
using TelsaBex.Helpers;

namespace TelsaBex.Forms
{
    public partial class MainPOSForm : Form
    {
        private void UpdateTotals()
        {
            // One return line is enough to show the whole cart in return style: minus signs and
            // red totals.
            bool isReturn = _cart.Any(c => c.IsReturn);
            // LineTotal includes tax, so the subtotal is the tax-exclusive part; a line of 116.00
            // with 16.00 tax adds 100.00 here.
            decimal subtotal = _cart.Sum(c => c.LineTotal - c.TaxAmount);
            decimal vat = _cart.Sum(c => c.TaxAmount);
            decimal discount = _cart.Sum(c => c.DiscountAmount);
            decimal total = _cart.Sum(c => c.LineTotal);
            
            var colorSubTaxDisc = Color.FromArgb(31, 60, 94);
            var colorRed = Color.FromArgb(220, 53, 69);

            if (isReturn)
            {
                lblSubtotalVal.Text = $"-KES {subtotal:N2}";
                lblVatVal.Text = $"-KES {vat:N2}";
                // In return mode the discount shows without the minus sign, and in a sale it shows
                // with one.
                lblDiscountVal.Text = $"KES {discount:N2}";
                lblTotalVal.ForeColor = colorRed;
                
                lblBlueSub.Text = $"-Ksh{subtotal:N2}";
                lblBlueVat.Text = $"-Ksh{vat:N2}";
                lblBlueTotal.Text = $"-Ksh{total:N2}";
                lblBlueSub.ForeColor = colorRed;
                lblBlueVat.ForeColor = colorRed;
                lblBlueTotal.ForeColor = colorRed;
            }
            else
            {
                lblSubtotalVal.Text = $"KES {subtotal:N2}";
                lblVatVal.Text = $"KES {vat:N2}";
                lblDiscountVal.Text = $"-KES {discount:N2}";
                
                lblBlueSub.Text = $"Ksh{subtotal:N2}";
                lblBlueVat.Text = $"Ksh{vat:N2}";
                lblBlueTotal.Text = $"Ksh{total:N2}";
                lblBlueSub.ForeColor = colorSubTaxDisc;
                lblBlueVat.ForeColor = colorSubTaxDisc;
                lblBlueTotal.ForeColor = colorSubTaxDisc;
            }
        }

        private void DgvCart_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _cart.Count) return;
            
            var item = _cart[e.RowIndex];         
            // Column 3 is the quantity cell; other columns skip straight to the deferred refresh.
            if (e.ColumnIndex == 3) // Quantity changed
            {
                var qtyStr = dgvCart.Rows[e.RowIndex].Cells[3].Value?.ToString();
                // Text that does not parse, zero and negative quantities leave item.Quantity
                // unchanged, so the refresh below shows the old value again.
                if (decimal.TryParse(qtyStr, out decimal qty) && qty > 0)
                {
                    var prod = Program.Database.GetProductById(item.ProductId);
                    // The limit applies only when the product has it enabled with a positive
                    // maximum and the new quantity is above that maximum; a missing product skips
                    // the check.
                    if (prod != null && prod.PurchaseLimitEnabled && prod.MaxQtyPerTransaction > 0 && qty > prod.MaxQtyPerTransaction)
                    {
                        using var override_ = new ManagerPasswordForm("override purchase limit");
                        // Only the dialog result is checked here, unlike the ManagerAuthForm
                        // paths, which also require Authenticated.
                        if (override_.ShowDialog() != DialogResult.OK)
                        {
                            MessageBox.Show($"Purchase limit is {prod.MaxQtyPerTransaction} unit(s). Manager override required.",
                                "Purchase Limit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            // Puts the previous quantity back into the cell, formatted with "0.##"
                            // so 2.50 shows as "2.5" and 3 as "3".
                            dgvCart.Rows[e.RowIndex].Cells[3].Value = item.Quantity.ToString("0.##");
                            return;
                        }
                    }
                    item.Quantity = qty;
                }
            }
            // After editing, refresh the cart so totals and tax are recalculated
            this.BeginInvoke(new Action(() => RefreshCart()));
        }

        private void DgvCart_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;

            // Column 5 is the delete column.
            if (e.ColumnIndex == 5) // Delete column — Void requires manager PIN
            {
                // Rows at or past _cart.Count have no cart item, so clicking them does nothing.
                if (e.RowIndex < _cart.Count) // Not the "empty" row
                {
                    var auth = new ManagerAuthForm("remove item from cart");
                    if (auth.ShowDialog() != DialogResult.OK || !auth.Authenticated)
                        return;

                    // The grid row index is used as the _cart index, which holds only while the
                    // rows follow the list order.
                    _cart.RemoveAt(e.RowIndex);
                    RefreshCart();
                }
            }
        }
        private void BtnPay_Click(object? sender, EventArgs e)
        {
            // The checks run in order: empty cart, then no location, then the return branch, then
            // the register check, so returns do not need an open register.
            if (_cart.Count == 0)
            {
                MessageBox.Show("Cart is empty.", "No Items", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_selectedLocation == null)
            {
                MessageBox.Show("Please select a location.", "No Location", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Auto-complete partial returns — no payment needed, just process credit note
            if (_cart.Any(c => c.IsReturn))
            {
                // Not awaited; the async void method finishes on its own and shows its own
                // messages.
                CompletePartialReturnAsync();
                return;
            }

            // If the register is closed, the cashier must open it here, and cancelling that dialog
            // abandons the payment.
            if (!Program.Database.IsRegisterOpen())
            {
                using (var openForm = new OpenRegisterForm())
                {
                    if (openForm.ShowDialog() != DialogResult.OK) return;
                }
            }

            decimal total = _cart.Sum(c => c.LineTotal);

            // The cart total is passed as both amount arguments; CompleteTransactionSplit runs
            // only if the payment dialog returns OK.
            using var paymentForm = new SplitPaymentForm(total, _selectedCustomer, total);
            if (paymentForm.ShowDialog() == DialogResult.OK)
            {
                CompleteTransactionSplit(paymentForm.Payments, paymentForm.ChangeDue,
                    paymentForm.LoyaltyPointsRedeemed, paymentForm.LoyaltyDiscountApplied,
            
                    paymentForm.LoyaltyCustomerId, paymentForm.LoyaltyCustomerName,
                    paymentForm.IncludePotentialPoints, paymentForm.PotentialPointsEarned);
            }
        }

        private async void CompletePartialReturnAsync()
        {
            // An empty original number means the return cannot be tied to a sale; this is reported
            // after the confirmation and the first sync block.
            var originalTxNo = _returnOriginalTxNumber ?? "";
            decimal refundAmt = _cart.Sum(c => c.LineTotal);

            // Nothing is sent or saved unless the cashier answers Yes.
            if (MessageBox.Show(
                $"Process partial return?\n\nRefund: KES {refundAmt:N2}\nItems: {_cart.Count}\nOriginal TX: {(string.IsNullOrEmpty(originalTxNo) ? "Unknown" : originalTxNo)}",
                "Confirm Partial Return", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                // The return number is the RTN- prefix plus the local time to the second.
                var returnTxNo = $"RTN-{DateTime.Now:yyyyMMddHHmmss}";
                var cnItems = _cart.Select(c =>
                {
                    // Looks up each product only for its eTIMS item code; a product that is not
                    // found gives an empty code.
                    var prod = Program.Database.GetProductById(c.ProductId);
                    return (prod?.EtimsItemCode ?? "", c.Quantity, c.UnitPrice, "06");
                }).ToList();

                // First pass: if the server does not report the original sale as fiscalized, look
                // for it by TransactionNumber in the list from GetAllTransactions(500) and push it
                // up.
                if (!string.IsNullOrEmpty(originalTxNo))
                {
                    var fiscalResult = await Program.Api.GetTransactionFiscalStatus(originalTxNo);
                    if (!fiscalResult.fiscalized)
                    {
                        var origTx = Program.Database.GetAllTransactions(500)
                            .FirstOrDefault(t => t.TransactionNumber == originalTxNo);
                        if (origTx != null)
                        {
                            var (syncOk, syncTxNo, _, _, _, _, _) = await Program.Api.SyncTransactionAsync(origTx);
                            if (syncOk)
                            {
                                Program.Database.MarkTransactionSynced(origTx.OfflineId, syncTxNo);
                            }
                            // Waits half a second after any sync attempt, whether or not it
                            // succeeded.
                            await Task.Delay(500);
                        }
                    }
                }

                if (string.IsNullOrEmpty(originalTxNo))
                {
                    MessageBox.Show("Could not identify original transaction.", "Return Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Ensure original transaction has TransactionNumber for KRA until it's synced
                var fiscalCheck = await Program.Api.GetTransactionFiscalStatus(originalTxNo);
                // Second pass, matching by OfflineId as well; the original number is replaced by
                // the server's number only when that number is non-empty and not the literal
                // "Synced".
                if (!fiscalCheck.fiscalized)
                {
                    var origTx = Program.Database.GetAllTransactions(500)
                        .FirstOrDefault(t => t.TransactionNumber == originalTxNo || t.OfflineId == originalTxNo);
                    if (origTx != null)
                    {
                        var (syncOk, syncTxNo, _, _, _, _, _) = await Program.Api.SyncTransactionAsync(origTx);
                        if (syncOk && !string.IsNullOrEmpty(syncTxNo) && syncTxNo != "Synced")
                        {
                            Program.Database.MarkTransactionSynced(origTx.OfflineId, syncTxNo);
                            originalTxNo = syncTxNo;
                            // Stores the server number in the field as well, so it stays
                            // consistent with the local originalTxNo used below.
                            _returnOriginalTxNumber = syncTxNo;
                        }
                        await Task.Delay(500);
                    }
                }

                // The credit note is requested even if both sync passes failed; success and the
                // eTIMS fields come back in the result.
                var cn = await Program.Api.CreateCreditNoteAsync(originalTxNo, returnTxNo, cnItems);

                // The return is saved locally with SyncStatus SYNCED, and its EtimsStatus depends
                // only on whether the credit note call succeeded.
                var returnTx = new Transaction
                {
                    OfflineId = $"RTN-{DateTime.Now:yyyyMMddHHmmssfff}-{_settings.RegisterId}",
                    TransactionNumber = returnTxNo,
                    IsReturn = true,
                    OriginalTransactionNumber = originalTxNo,
                    BranchId = _settings.BranchId,
                    LocationId = _selectedLocation?.Id ?? 0,
                    RegisterId = _settings.RegisterId,
                    CashierId = Program.Auth.CurrentUser!.Id,
                    TransactionDate = DateTime.Now,
                    TotalAmount = refundAmt,
                    TenderType = "RETURN",
                    Status = "COMPLETED",
                    SyncStatus = "SYNCED",
                    CreatedOffline = false,
                    EtimsStatus = cn.success ? "FISCALIZED" : "PENDING",
                    EtimsInvoiceNo = cn.invoiceNo,
                    EtimsCuNo = cn.cuNo,
                    EtimsQrCode = cn.qrCode,
                    CreditNoteNo = cn.creditNoteNo,
                    Items = _cart.Select(c => new TransactionItem
                    {
                        ProductId = c.ProductId,
                        ProductName = c.Name,
                        Sku = c.Sku,
                        Quantity = c.Quantity,
                        UnitPrice = c.UnitPrice,
                        TaxRate = c.TaxRate,
                        EtimsTaxCode = c.EtimsTaxCode,
                        LineTotal = c.LineTotal
                    }).ToList()
                };
                Program.Database.SaveTransaction(returnTx);

                // A receipt is printed only when the credit note succeeded and returned an invoice
                // number; otherwise the cashier sees the error text and no receipt.
                if (cn.success && !string.IsNullOrEmpty(cn.invoiceNo))
                {
                    PrintPartialCreditNoteReceipt(originalTxNo, _cart.Select(c => (c.Name, c.Quantity, c.UnitPrice, c.EffectiveTaxCode)).ToList(),
                        refundAmt, cn.creditNoteNo, cn.invoiceNo, cn.cuNo, cn.qrCode);
                    MessageBox.Show($"Partial Return Complete!\nRefund: KES {refundAmt:N2}\n\nKRA Credit Note:\n   CN: {cn.creditNoteNo}\n   Invoice: {cn.invoiceNo}",
                        "Partial Return", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show($"Partial return processed. eTIMS pending.\n{cn.error}", "Partial Return", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // The cart and original number are cleared after both outcomes, but not when an
                // exception reaches the catch, so a failed return can be tried again.
                _cart.Clear();
                _returnOriginalTxNumber = null;
                RefreshCart();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error processing return: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        // KRA Credit Note Receipt
        private void PrintPartialCreditNoteReceipt(string originalTxNo, List<(string, decimal, decimal, string)> items,
            decimal refundAmt, string cnNo, string invoiceNo, string cuNo, string qrCode)
        {
            // Centers text on a 42-character line: a 10-character string gets (42-10)/2 = 16
            // leading spaces; strings of 42 or more are left as they are.
            string Center(string s) => s.Length < 42 ? new string(' ', (42 - s.Length) / 2) + s : s;
            // Right-aligns a value on a 42-character line: a 20-character label and 10-character
            // value get 12 spaces between them, and if they do not fit, a single space joins them.
            string ColRight(string left, string right) { var pad = 42 - left.Length - right.Length; return left + (pad > 0 ? new string(' ', pad) : " ") + right; }

            try
            {
                var sb = new StringBuilder();
                var sep = new string('-', 42);

                // Header
                sb.AppendLine(Center(_settings.BusinessName ?? "RMS PLUS"));
                sb.AppendLine(Center(_settings.BusinessAddress ?? ""));
                if (!string.IsNullOrEmpty(_settings.BusinessKraPin))
                    sb.AppendLine(Center("PIN: " + _settings.BusinessKraPin));
                sb.AppendLine(sep);

                // CREDIT NOTE Header
                sb.AppendLine(Center("CREDIT NOTE"));
                sb.AppendLine(ColRight("ORIGINAL CU INVOICE NO.#:", invoiceNo));
                sb.AppendLine(sep);
                sb.AppendLine(Center("CREDIT NOTE IS APPROVED ONLY"));
                sb.AppendLine(Center("FOR ORIGINAL SALES RECEIPT"));
                sb.AppendLine(sep);

                // The buyer PIN line is a fixed literal, not a customer value.
                sb.AppendLine(ColRight("Buyer PIN:", "A000000000Z"));
                sb.AppendLine(sep);

                // Items
                decimal totalAmt = 0, totalTaxB = 0, totalNetB = 0, totalTax = 0;
                foreach (var (name, qty, price, taxCode) in items)
                {
                    // Prices are tax-inclusive, so tax is taken out of the line total.
                    var taxPct = taxCode == "B" ? 16m : taxCode == "E" ? 8m : 0m;   // A exempt, C zero-rated, D non-VAT
                    var lineTotal = qty * price;
                    // Example for code B: 2 x 58.00 = 116.00, tax = 116 x 16 / 116 = 16.00, net
                    // 100.00; for code E and 108.00 the tax is 8.00.
                    var lineTax = Math.Round(lineTotal * taxPct / (100m + taxPct), 2);
                    var lineNet = lineTotal - lineTax;
                    if (taxCode == "B") { totalTaxB += lineTax; totalNetB += lineNet; }
                    totalTax += lineTax;
                    totalAmt += lineTotal;

                    sb.AppendLine(name);
                    var qtyLbl = $"{qty:0.##}x";
                    var prcLbl = $"{price:N2}";
                    var amtLbl = $"-{lineTotal:N2}{taxCode}";
                    sb.AppendLine(ColRight($"{qtyLbl}  {prcLbl}", amtLbl));
                    // Adds a Return line with the tax code under each item that has a non-empty
                    // code.
                    if (!string.IsNullOrEmpty(taxCode))
                        sb.AppendLine(ColRight($"  Return: {taxCode}", ""));
                }

                sb.AppendLine(sep);

                // Totals
                sb.AppendLine(ColRight("TOTAL", $"-{refundAmt:N2}"));
                sb.AppendLine(ColRight("TOTAL B-16.00%", $"-{totalNetB:N2}"));
                sb.AppendLine(ColRight("TOTAL TAX B", $"-{totalTaxB:N2}"));
                sb.AppendLine(ColRight("TOTAL TAX", $"-{totalTax:N2}"));
                sb.AppendLine(sep);
                sb.AppendLine(ColRight("CASH", $"-{refundAmt:N2}"));
                sb.AppendLine(ColRight("ITEMS NUMBER", items.Count.ToString()));
                sb.AppendLine(sep);

                // SCU information
                sb.AppendLine(Center("SCU INFORMATION"));
                sb.AppendLine("");
                sb.AppendLine(ColRight($"Date: {DateTime.Now:dd/MM/yyyy}", $"Time: {DateTime.Now:HH:mm:ss}"));
                // The CU number is printed after a KRACU prefix, and the invoice line joins it to
                // the invoice number with a slash and an NC suffix.
                sb.AppendLine($"CU ID: KRACU{cuNo}");
                sb.AppendLine($"Invoice No.: KRACU{cuNo}/{invoiceNo} NC");

                if (!string.IsNullOrEmpty(qrCode))
                {
                    // Extract Data=@ value from URL
                    string qrData = qrCode;
                    // Everything after the first "Data=" is used; a code without it is used whole.
                    if (qrCode.Contains("Data="))
                        qrData = qrCode.Substring(qrCode.IndexOf("Data=") + 5);

                    // Internal Data: hash from QR (first 32 chars) grouped in 4s
                    // Signature: last 16 chars grouped in 4s
                    
                    if (qrData.Length > 8)
                    {
                        sb.AppendLine("Internal Data:");
                        var idigs = new StringBuilder();
                        for (int i = 0; i < Math.Min(qrData.Length, 32); i += 4)
                        {
                            if (i > 0) idigs.Append("-");
                            idigs.Append(qrData.Substring(i, Math.Min(4, qrData.Length - i)));
                        }
                        sb.AppendLine(idigs.ToString());
                    }

                    // The signature needs at least 16 characters and is always the last 16, as
                    // four dash-separated groups of 4; between 9 and 15 characters only Internal
                    // Data is printed.
                    if (qrData.Length >= 16)
                    {
                        var sig = qrData.Substring(Math.Max(0, qrData.Length - 16));
                        var sigDigs = new StringBuilder();
                        for (int i = 0; i < sig.Length; i += 4)
                        {
                            if (i > 0) sigDigs.Append("-");
                            sigDigs.Append(sig.Substring(i, Math.Min(4, sig.Length - i)));
                        }
                        sb.AppendLine("Receipt Signature:");
                        sb.AppendLine(sigDigs.ToString());
                    }
                }

                sb.AppendLine(sep);

                // TIS information
                sb.AppendLine(Center("TIS INFORMATION"));
                sb.AppendLine("");
                sb.AppendLine(ColRight("RECEIPT NUMBER:", cnNo));
                sb.AppendLine(ColRight($"DATE: {DateTime.Now:dd/MM/yyyy}", $"TIME: {DateTime.Now:HH:mm:ss}"));
                sb.AppendLine(sep);
                sb.AppendLine(Center("THANK YOU"));

                // Cut
                sb.AppendLine("");
                sb.AppendLine("");

                // Print to printer or default
                var printerName = _settings.PrinterName ?? "";
                // An empty name or "POS-80" triggers a search for the first installed printer
                // whose name contains thermal, pos, receipt or 80, ignoring case.
                if (string.IsNullOrEmpty(printerName) || printerName == "POS-80")
                {
                    foreach (string p in PrinterSettings.InstalledPrinters)
                    {
                        if (p.ToLower().Contains("thermal") || p.ToLower().Contains("pos") || p.ToLower().Contains("receipt") || p.ToLower().Contains("80"))
                        {
                            printerName = p;
                            break;
                        }
                    }
                    // The system default is used only when the name is still empty; if the setting
                    // was "POS-80" and nothing matched, the name stays "POS-80".
                    if (string.IsNullOrEmpty(printerName))
                        printerName = new PrinterSettings().PrinterName;
                }

                // Try RAW text output first — no driver, no PNG, no PostScript issues
                bool rawOk = RawPrinterHelper.SendStringToPrinter(printerName, sb.ToString());

                // GDI printing is used only when the raw send reports failure.
                if (!rawOk)
                {
                    // Fallback: GDI+ Courier New
                    var doc = new PrintDocument();
                    doc.PrinterSettings.PrinterName = printerName;
                    var lines = sb.ToString().Split('\n');
                    // lineIdx lives outside the handler, so each PrintPage call carries on from
                    // where the previous page stopped.
                    int lineIdx = 0;
                    ReceiptService.UsePrinterPageUnits(doc);
                    doc.PrintPage += (s2, e2) =>
                    {
                        float y = e2.MarginBounds.Top;
                        using var printFont = new Font("Courier New", 8);
                        float lineH = printFont.GetHeight(e2.Graphics) + 1;
                        while (lineIdx < lines.Length)
                        {
                            // When the next line would end within 10 units of the page bottom, the
                            // handler asks for another page and returns, leaving lineIdx on the
                            // unprinted line.
                            if (y + lineH > e2.PageBounds.Height - 10) { e2.HasMorePages = true; return; }
                            e2.Graphics.DrawString(lines[lineIdx++], printFont, Brushes.Black, e2.MarginBounds.Left, y);
                            y += lineH;
                        }
                    };
                    // Print errors are swallowed here, and any other error falls to the outer
                    // catch, so printing never interrupts the return.
                    try { doc.Print(); } catch { }
                }
            }
            catch (Exception)
            {
                // Silently fail - receipt print is non-critical
            }
        }

        private void BtnQuickCash_Click(object? sender, EventArgs e)
        {
            // An empty cart returns silently here, unlike BtnPay_Click, which shows a message.
            if (_cart.Count == 0) return;
            if (_selectedLocation == null)
            {
                MessageBox.Show("Please select a location.", "No Location");
                return;
            }
            if (_cart.Any(c => c.IsReturn))
            {
                CompletePartialReturnAsync();
                return;
            }
            if (!Program.Database.IsRegisterOpen())
            {
                using (var openForm = new OpenRegisterForm())
                {
                    if (openForm.ShowDialog() != DialogResult.OK) return;
                }
            }
            decimal total = _cart.Sum(c => c.LineTotal);

            // Quick cash records a single CASH payment of exactly the cart total, so change is
            // zero and no loyalty values are passed.
            var payments = new List<SplitPayment>
            {
                new SplitPayment { TenderType = "CASH", Amount = total }
            };

            CompleteTransactionSplit(payments, 0);
        }

        private void BtnVoid_Click(object? sender, EventArgs e)
        {
            if (_cart.Count == 0) return;

            // Needs both an OK result and Authenticated before anything is removed.
            var auth = new ManagerAuthForm("void/remove item from cart");
            if (auth.ShowDialog() != DialogResult.OK || !auth.Authenticated)
                return;

            // Removes the selected row if it maps to a cart item, otherwise the last item in the
            // cart.
            if (dgvCart.SelectedRows.Count > 0 && dgvCart.SelectedRows[0].Index < _cart.Count)
                _cart.RemoveAt(dgvCart.SelectedRows[0].Index);
            else if (_cart.Count > 0)
                _cart.RemoveAt(_cart.Count - 1);
            RefreshCart();
        }

        private void CompleteTransactionSplit(List<SplitPayment> payments, decimal changeDue,
            int loyaltyPtsRedeemed = 0, decimal loyaltyDiscApplied = 0m, int loyaltyCustId = 0,
            string loyaltyCustName = "", bool includedPotential = false, int potentialPtsEarned = 0)
        {
            // Passes the arguments on to ProcessPaymentAsync in a different order;
            // includedPotential is not passed on.
            ProcessPaymentAsync(payments, loyaltyDiscApplied, loyaltyCustName, loyaltyCustId,
                loyaltyPtsRedeemed, changeDue, potentialPtsEarned);
        }

        private void MainForm_KeyDown(object? sender, KeyEventArgs e)
        {
            // Shift+F10 = Quote, Shift+F11 = Layaway
            if (e.Shift && e.KeyCode == Keys.F10) { OpenQuoteForm(); e.Handled = true; return; }
            if (e.Shift && e.KeyCode == Keys.F11) { OpenLayawayForm(); e.Handled = true; return; }

            switch (e.KeyCode)
            {
                case Keys.F1:  ShowHelp(); break;
                case Keys.F2:  ShowProductBrowser(null); e.Handled = true; break;
                // F3 and F11 both hold the cart.
                case Keys.F3:  DoHold(); break;
                case Keys.F4:  DoRecall(); break;
                case Keys.F5:  DoCloseShift(); break;
                case Keys.F6:  DoDiscount(); break;
                case Keys.F7:  SelectCustomer(); break;
                case Keys.F8:  OpenReturnForm(); break;
                case Keys.F9:  DoLogout(); break;
                // Opens the cash drawer dialog directly, with no cart or register checks.
                case Keys.F10: new CashDrawerForm().ShowDialog(); break;
                case Keys.F11: DoHold(); break;
                // F12 uses the same checks as clicking the Pay button.
                case Keys.F12: BtnPay_Click(null, EventArgs.Empty); break;
                case Keys.Escape:
                    // Esc in a typed search only clears the search; voiding the cart needs a manager, as VOID does
                    if (_cart.Count == 0 || txtSearch.Text.Length > 0) break;
                    var voidAuth = new ManagerAuthForm("void the whole cart");
                    if (voidAuth.ShowDialog() != DialogResult.OK || !voidAuth.Authenticated) break;
                    // Clears every line at once, after a manager has authorised it.
                    _cart.Clear(); RefreshCart(); break;
            }
        }
        private void FKey_Click(object? sender, EventArgs e)
        {
            // FButton navigation (Panel with paired Panel+Label)
            if (sender is Panel p)
            {
                // A tuple Tag holds the key number, a label and a shifted flag; Item3 chooses
                // between the shifted and plain actions.
                if (p.Tag is ValueTuple<int, string, bool> info)
                {
                    if (info.Item3) // IsShifted
                        ShiftFKeyAction(info.Item1);
                    else
                        FKeyAction(info.Item1);
                }
                else if (p.Tag is int tag)
                {
                    FKeyAction(tag);
                }
            }
            // Button controls
            else if (sender is Button b && b.Tag is int btag)
            {
                FKeyAction(btag);
            }
        }
        private void ShiftFKeyAction(int tag)
        {
            switch (tag)
            {
                // Only tags 10 and 11 have shifted actions; any other shifted tag does nothing.
                case 10: OpenQuoteForm(); break;
                case 11: OpenLayawayForm(); break;
            }
        }

        private void FKeyAction(int tag)
        {
            // Tags 1 to 12 match the F1 to F12 cases in MainForm_KeyDown, and any other tag is
            // ignored.
            switch (tag)
            {
                case 1:  ShowHelp(); break;
                case 2:  ShowProductBrowser(null); break;
                case 3:  DoHold(); break;
                case 4:  DoRecall(); break;
                case 5:  DoCloseShift(); break;
                case 6:  DoDiscount(); break;
                case 7:  SelectCustomer(); break;
                case 8:  OpenReturnForm(); break;
                case 9:  DoLogout(); break;
                case 10: new CashDrawerForm().ShowDialog(); break;
                case 11: DoHold(); break;
                case 12: BtnPay_Click(null, EventArgs.Empty); break;
            }
        }

        private void DoCloseShift()
        {
            // A shift cannot be closed while the cart has items.
            if (_cart.Count > 0)
            {
                MessageBox.Show("Please complete or void the current transaction before closing the shift.",
                    "Active Transaction", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var form = new CloseShiftForm();
            if (form.ShowDialog() == DialogResult.OK)
            {
                // After the close-shift dialog returns OK, the user is logged out, auto-sync
                // stops, and the main form closes, in that order.
                Program.Auth.Logout();
                Program.Sync.StopAutoSync();
                Close();
            }
        }

        private void DoHold()
        {
            if (_cart.Count == 0)
            {
                MessageBox.Show("Cart is empty.", "Hold", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The cart and the current user id as a string ("0" with no user) go to the hold
            // dialog; the cart is cleared only if it returns OK.
            var form = new HoldCartForm(_cart, Program.Auth.CurrentUser?.Id.ToString() ?? "0");
            if (form.ShowDialog() == DialogResult.OK)
            {
                _cart.Clear();
                RefreshCart();
                lblStatusTx.Text = "Transaction held";
            }
        }

        private void DoRecall()
        {
            // Recall is blocked while the cart has items, so a recalled cart never merges with or
            // replaces unfinished work.
            if (_cart.Count > 0)
            {
                MessageBox.Show("Please complete or hold the current transaction before recalling another.",
                    "Active Transaction", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var form = new RecallCartForm(Program.Auth.CurrentUser?.Id.ToString() ?? "0");
            if (form.ShowDialog() == DialogResult.OK && form.RecalledCart != null)
            {
                // Replaces the _cart reference with the recalled list instead of copying items
                // into the old one.
                _cart = form.RecalledCart;
                RefreshCart();
            }
        }
    }
}
