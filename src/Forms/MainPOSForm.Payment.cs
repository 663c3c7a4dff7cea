/*
 * Completes a sale after payment has been captured: it turns the cart and the split tenders into
 * one Transaction, applies loyalty points, and asks for a KRA PIN if needed. It then saves the
 * sale locally, deducts stock, adds cash to the till, syncs to the server, prints or previews the
 * receipt and resets the screen for the next sale. Loyalty, sync and eTIMS lookups each sit in
 * their own try blocks, so a network failure there never stops the local save or the receipt. The
 * order matters: the local save comes before inventory, till and sync, so the sale is recorded
 * even when later steps fail.
 */
using TelsaBex.Models;
using TelsaBex.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace TelsaBex.Forms
{
    public partial class MainPOSForm : Form
    {
        /// <summary>
        /// Central payment completion — builds the Transaction, saves it locally,
        /// applies loyalty, syncs to server, triggers eTIMS, shows/prints receipt.
        /// </summary>
        private async void ProcessPaymentAsync(
            List<SplitPayment> payments, decimal loyaltyDiscApplied, string loyaltyCustName,
            int loyaltyCustId, int loyaltyPtsRedeemed, decimal changeDue, int potentialPtsEarned)
        {
            // The outer catch only reports errors; an exception before SaveTransaction leaves the
            // sale unsaved, while one after it leaves the sale saved but may skip the cart reset
            // below.
            try
            {
                // A single tender keeps its own type; anything else becomes "SPLIT", including an
                // empty payment list, which also gives a tendered amount of 0 and no M-Pesa
                // reference.
                var tenderType = payments.Count == 1
                    ? payments[0].TenderType
                    : "SPLIT";

                // The tendered amount is the sum of every leg and can exceed the total; the change
                // is supplied by the caller rather than derived here.
                decimal tenderedAmt = payments.Sum(p => p.Amount);
                // Only the first MPESA leg's reference is kept, so a sale paid with two M-Pesa
                // legs records just one receipt number.
                string mpesaRef = payments
                    .FirstOrDefault(p => p.TenderType == "MPESA")?.Reference;

                // Build transaction
                var txn = new Transaction
                {
                    OfflineId       = $"POS-{DateTime.Now:yyyyMMddHHmmssfff}-{_settings.RegisterId}",
                    TransactionNumber = $"TXN-{DateTime.Now:yyyyMMddHHmmss}",
                    BranchId        = _settings.BranchId,
                    LocationId      = _selectedLocation.Id,
                    RegisterId      = _settings.RegisterId,
                    CashierId       = Program.Auth.CurrentUser.Id,
                    CustomerId      = (loyaltyCustId > 0 ? loyaltyCustId : _selectedCustomer?.Id),
                    TransactionDate = DateTime.Now,
                    CustomerName    = string.IsNullOrEmpty(loyaltyCustName)
                                        ? _selectedCustomer?.FullName ?? "" : loyaltyCustName,
                    Subtotal        = _cart.Sum(c => c.LineTotal - c.TaxAmount),
                    TaxTotal        = _cart.Sum(c => c.TaxAmount),
                    DiscountTotal   = _cart.Sum(c => c.DiscountAmount) + loyaltyDiscApplied,
                    TotalAmount     = _cart.Sum(i => i.LineTotal),
                    LoyaltyPointsRedeemed = loyaltyPtsRedeemed,
                    LoyaltyDiscountApplied = loyaltyDiscApplied,
                    TenderType      = tenderType,
                    AmountTendered  = tenderedAmt,
                    ChangeDue       = changeDue,
                    Status          = "COMPLETED",
                    SyncStatus      = "PENDING",
                    CreatedOffline  = !Program.Api.IsOnline,
                    MpesaReceiptNumber = mpesaRef,
                    MpesaPhone         = null,
                    Items = _cart.Select(c => new TransactionItem
                    {
                        ProductId      = c.ProductId,
                        ProductName    = c.Name,
                        Sku            = c.Sku,
                        LocationId     = c.LocationId > 0 ? c.LocationId : _selectedLocation.Id,
                        LocationName   = string.IsNullOrEmpty(c.LocationName) ? _selectedLocation?.LocationName ?? "" : c.LocationName,
                        Quantity       = c.Quantity,
                        UnitPrice      = c.UnitPrice,
                        DiscountAmount = c.DiscountAmount,
                        DiscountPercent= c.DiscountPercent,
                        TaxAmount      = c.TaxAmount,
                        TaxRate        = c.TaxRate,
                        EtimsTaxCode   = c.EtimsTaxCode,
                        CostPrice      = 0,
                        LineTotal      = c.LineTotal,
                        BatchId        = c.BatchId,
                        BatchNumber    = c.BatchNumber ?? "",
                    }).ToList()
                };

                // Load fresh settings FIRST so we use the server config for the loyalty calculation
                if (Program.Api.IsOnline)
                {
                    // A failed settings fetch is ignored, and the sale continues with whatever
                    // settings the local database already holds.
                    try { await Program.Api.FetchBusinessSettingsAsync(); } catch { }
                }
                // Settings are reloaded from the local database after the optional fetch, so the
                // loyalty and print values below do not come from the in-memory copy held before
                // the sale.
                _settings = Program.Database.LoadSettings();

                // Loyalty counts as enabled if either the key-value setting reads "true" in any
                // letter case or the loaded settings flag is set.
                bool loyaltyEnabled    = Program.Database.GetSetting("loyalty_enabled", "false")
                                            .Equals("true", StringComparison.OrdinalIgnoreCase)
                                        || _settings.LoyaltyEnabled;
                // A zero or negative rate falls back to 100 KES per point, which also keeps the
                // divisions below from dividing by zero.
                decimal kesPerPt       = _settings.LoyaltyKesPerPoint > 0
                                        ? _settings.LoyaltyKesPerPoint : 100m;

                // Every loyalty path only fills the Loyalty* display fields on txn and requests
                // awards; the sale totals built above are not changed here.
                if (loyaltyEnabled)
                {
                    // Loyalty block — never let a failure here prevent the sale from saving / printing
                    try
                    {
                        // The redemption path needs both redeemed points and a customer id;
                        // otherwise the spend-based path below runs, even if points were redeemed.
                        if (loyaltyPtsRedeemed > 0 && loyaltyCustId > 0)
                        {
                            // ── Step 1: Get ACTUAL current balance from server ─────
                            int actualCurrentBal;
                            try
                            {
                                // Any failure of the server lookup falls back to the locally
                                // stored balance for the same customer.
                                actualCurrentBal = await Program.Api.GetCustomerLoyaltyAsync(loyaltyCustId);
                            }
                            catch
                            {
                                actualCurrentBal = Program.Database.GetCustomerLoyaltyPointsLocal(loyaltyCustId);
                            }

                            // ── Step 2: Points earned on this sale ─────────────────
                            int pointsEarned = potentialPtsEarned > 0
                                ? potentialPtsEarned
                                : (int)Math.Floor(txn.TotalAmount / kesPerPt);  // safety fallback
                            // The fetched balance is treated as already net of the redemption, so
                            // the redeemed points are added back. Example: balance 300, redeemed
                            // 200 gives 500 before; 25 points earned then gives 325 after.
                            int pointsBefore = actualCurrentBal + loyaltyPtsRedeemed;

                            // ── Step 3: Set transaction display fields ──────────────
                            txn.LoyaltyPointsRedeemed  = loyaltyPtsRedeemed;
                            // These fields are set before the award call, so the receipt shows the
                            // loyalty figures even if the award below throws into the loyalty
                            // catch.
                            txn.LoyaltyDiscountApplied = loyaltyDiscApplied;
                            txn.LoyaltyPointsBefore    = pointsBefore;
                            txn.LoyaltyPointsEarned    = pointsEarned;
                            // The after-balance is clamped at zero, so an inconsistent balance
                            // never prints a negative figure.
                            txn.LoyaltyPointsAfter     = Math.Max(0, actualCurrentBal + pointsEarned);
                            txn.CustomerName           = loyaltyCustName;

                            // ── Step 4: Award the earned points ─────────────────────
                            if (pointsEarned > 0)
                            {
                                // In this path the award is awaited, so a server error lands in
                                // the loyalty catch and the sale carries on unaffected.
                                await Program.Api.AwardLoyaltyPointsAsync(
                                    loyaltyCustId, pointsEarned, txn.TransactionNumber);
                            }
                        }
                        else
                        {
                            // ── No redemption this transaction — award based on spend ──
                            int pointsEarned = (int)Math.Floor(txn.TotalAmount / kesPerPt);
                            // Spend below one point earns nothing and shows no loyalty prompt.
                            // Example: a total of 2,550 at 100 KES per point earns 25, while a
                            // total of 99 earns 0.
                            if (pointsEarned > 0)
                            {
                                // A selected account customer gets points automatically; a walk-in
                                // is asked first whether to attach a loyalty card.
                                if (_selectedCustomer != null)
                                {
                                    // Registered customer — fetch actual live balance
                                    int custBal;
                                    try
                                    {
                                        // If the live lookup throws, the higher of the profile's
                                        // cached points and the local database figure is used, so
                                        // a stale zero in either source does not understate the
                                        // balance.
                                        custBal = await Program.Api.GetCustomerLoyaltyAsync(_selectedCustomer.Id);
                                    }
                                    catch
                                    {
                                        custBal = Math.Max(_selectedCustomer.LoyaltyPoints,
                                            Program.Database.GetCustomerLoyaltyPointsLocal(_selectedCustomer.Id));
                                    }

                                    // The after-balance is a plain sum with no clamp; the award is
                                    // sent without waiting and only when online, so an offline
                                    // sale still prints the points but does not post them.
                                    int pointsAfter = custBal + pointsEarned;
                                    txn.LoyaltyPointsEarned = pointsEarned;
                                    txn.LoyaltyPointsBefore = custBal;
                                    txn.LoyaltyPointsAfter  = pointsAfter;
                                    txn.CustomerName        = _selectedCustomer.FullName;

                                    // Award to server — fire and forget
                                    if (Program.Api.IsOnline)
                                        _ = Program.Api.AwardLoyaltyPointsAsync(
                                            _selectedCustomer.Id, pointsEarned, txn.TransactionNumber);
                                }
                                else
                                {
                                    // Walk-in — check if they want to attach a loyalty card
                                    var walkInDlg = LoyaltyPointsForm.ForWalkIn(pointsEarned, kesPerPt);
                                    // The walk-in flow continues only when the cashier answers Yes
                                    // and actually typed something; any other outcome skips
                                    // loyalty silently.
                                    if (walkInDlg.ShowDialog() == DialogResult.Yes
                                        && !string.IsNullOrEmpty(walkInDlg.LoyaltyCardEntered))
                                    {
                                        // Customer entered a phone/name — search and confirm
                                        string cardQ = walkInDlg.LoyaltyCardEntered.Trim();
                                        // Starting from an empty list lets the local search below
                                        // cover the offline case, a thrown server search and a
                                        // server search that returned nothing.
                                        List<Customer> custResults = new();

                                        // Search server first then local fallback
                                        if (Program.Api.IsOnline)
                                        {
                                            // A server search exception is swallowed here; the
                                            // empty list then triggers the local search.
                                            try { custResults = await Program.Api.SearchCustomersAsync(cardQ); }
                                            catch { }
                                        }
                                        // The local search also runs when the server answered but
                                        // found no one, not just when offline.
                                        if (custResults.Count == 0)
                                            custResults = Program.Database.SearchCustomers(cardQ);

                                        // Prefer exact matches on both code and phone to avoid wrong customer
                                        // (e.g. first name "John" matching the wrong "John" in results)
                                        var matched = custResults.FirstOrDefault(c => MatchesCardOrPhone(c, cardQ))
                                            ?? (custResults.Count == 1 ? custResults[0] : null);

                                        // A customer is chosen only through the MatchesCardOrPhone
                                        // check or when exactly one result came back; several
                                        // loose matches with no exact one give null and the
                                        // not-found warning.
                                        if (matched != null)
                                        {
                                            // Found customer — fetch actual current balance
                                            int custBal;
                                            try
                                            {
                                                // This uses the same fallback as the
                                                // account-customer path: the larger of the cached
                                                // profile points and the local database count.
                                                custBal = await Program.Api.GetCustomerLoyaltyAsync(matched.Id);
                                            }
                                            catch
                                            {
                                                custBal = Math.Max(matched.LoyaltyPoints,
                                                    Program.Database.GetCustomerLoyaltyPointsLocal(matched.Id));
                                            }

                                            // Example: a matched balance of 40 with 25 earned
                                            // shows 65 in the confirmation card.
                                            int pointsAfter = custBal + pointsEarned;

                                            // Show confirmation card
                                            var confirmDlg = new LoyaltyConfirmForm(
                                                matched.FullName,
                                                matched.Phone ?? "",
                                                custBal, pointsEarned, pointsAfter);

                                            // Declining the confirmation leaves txn with no
                                            // loyalty figures and awards nothing, though the
                                            // search has already been done.
                                            if (confirmDlg.ShowDialog() == DialogResult.Yes)
                                            {
                                                txn.LoyaltyPointsEarned = pointsEarned;
                                                txn.LoyaltyPointsBefore = custBal;
                                                txn.LoyaltyPointsAfter  = pointsAfter;
                                                txn.CustomerName        = matched.FullName;

                                                // This award is not awaited and its result is
                                                // discarded, so its outcome never affects the sale
                                                // or the receipt.
                                                _ = Program.Api.AwardLoyaltyPointsAsync(
                                                    matched.Id, pointsEarned, txn.TransactionNumber);
                                            }
                                        }
                                        else
                                        {
                                            // Customer not found — inform cashier, skip award
                                            MessageBox.Show(
                                                $"No customer found for: {cardQ}\nPoints not awarded.",
                                                "Customer Not Found",
                                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Loyalty failed but sale is still valid — continue to save & print
                    }
                }

                // KRA PIN — take it from the customer profile, otherwise ask the cashier
                string customerKraPin = null;
                // A PIN already on the selected customer's profile is used without asking;
                // otherwise the cashier is asked, with No as the default button.
                if (_selectedCustomer != null && !string.IsNullOrEmpty(_selectedCustomer.KraPin))
                    customerKraPin = _selectedCustomer.KraPin;
                else if (MessageBox.Show(
                        "Include Customer KRA PIN?\n(Required for B2B - customer can claim input VAT)",
                        "Customer KRA PIN", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    customerKraPin = PromptAndValidateKraPin();
                // A declined or empty prompt stores an empty string, while the sync call still
                // receives the possibly null value.
                txn.CustomerKraPin = customerKraPin ?? "";

                // The sale is saved with SyncStatus PENDING before any stock, till or network
                // work, so those steps can fail without losing the transaction.
                Program.Database.SaveTransaction(txn);

                // Deduct inventory at the correct register location
                var saleSettings = Program.Database.LoadSettings();
                // Each line deducts from its own location, so a cart mixing stock from several
                // locations debits each one separately.
                foreach (var ci in txn.Items)
                {
                    // This falls back to the screen's selected location, and then to 0 if none is
                    // selected.
                    int locId = ci.LocationId > 0
                        ? ci.LocationId
                        : (_selectedLocation?.Id ?? 0);
                    // The branch comes from settings reloaded just before the loop rather than
                    // from the transaction.
                    Program.Database.DeductInventory(
                        ci.ProductId, locId, saleSettings.BranchId, ci.Quantity);
                }

                // Cash sales go into the physical till — record the take in the register balance.
                decimal cashIn = payments
                    .Where(p => p.TenderType == "CASH")
                    .Sum(p => p.Amount) - changeDue;   // the change goes back out of the till
                // Only a positive net cash figure touches the till. Example: 1,000 cash with 150
                // change adds 850, while an all-M-Pesa sale with change gives a negative figure
                // and no update.
                if (cashIn > 0)
                {
                    // The till is updated by reading the stored balance and writing back the sum,
                    // not by an incremental update in the database.
                    var addTill = Program.Database.GetRegisterState();
                    Program.Database.UpdateRegisterBalance(addTill.CashBalance + cashIn);
                }

                // Sync to cloud
                if (Program.Api.IsOnline)
                {
                    try
                    {
                        // The server call returns the sync status, a reference, and the eTIMS
                        // fiscal fields in one tuple; a thrown error leaves the local row PENDING.
                        var (ok, syncRef, invoiceNo, cuNo, qrCode, scuId, intrlData) =
                            await Program.Api.SyncTransactionAsync(txn, customerKraPin);

                        if (ok)
                        {
                            // The local row is matched by OfflineId, which stays the stable key
                            // even when the transaction number changes below.
                            Program.Database.MarkTransactionSynced(txn.OfflineId, syncRef);
                            // A real server reference replaces the local time-based number so the
                            // receipt shows the server's sequence; the literal "Synced" is treated
                            // as no number at all.
                            if (!string.IsNullOrEmpty(syncRef) && syncRef != "Synced")
                                txn.TransactionNumber = syncRef;   // use server sequential number
                            if (!string.IsNullOrEmpty(invoiceNo))
                            {
                                // Fiscal data is written both to the local row and onto txn, so
                                // the receipt printed below can carry the QR code and invoice
                                // number.
                                Program.Database.UpdateEtimsStatus(txn.OfflineId, "FISCALIZED", invoiceNo, cuNo, qrCode, scuId, intrlData);
                                txn.EtimsInvoiceNo = invoiceNo;
                                txn.EtimsCuNo      = cuNo;
                                txn.EtimsScuId     = scuId;
                                txn.EtimsIntrlData = intrlData;
                                txn.EtimsQrCode    = qrCode;
                                txn.EtimsStatus    = "FISCALIZED";
                            }
                        }
                    }
                    catch { }
                }

                // A purchaser without an account but with a PIN gets a minimal Customer holding
                // only that PIN, so the receipt can still print it.
                var printCustomer = _selectedCustomer;
                // Ensure the printed customer carries the KRA PIN (even for non-account purchasers)
                if (!string.IsNullOrEmpty(customerKraPin))
                {
                    if (printCustomer == null)
                        printCustomer = new Customer { KraPin = customerKraPin };
                    else
                        printCustomer.KraPin = customerKraPin;
                }

                // With automatic printing off, a modal preview is shown instead and nothing is
                // printed directly.
                if (_settings.PrintReceiptAutomatically)
                {
                    try
                    {
                        // The transaction number may now be the server's number, and it is used to
                        // fetch any eTIMS data that arrived after the sync.
                        if (!string.IsNullOrEmpty(txn.TransactionNumber))
                        {
                            try
                            {
                                // Only non-empty values overwrite what txn already holds, so an
                                // empty reply keeps the data from the sync step.
                                var (intrl, inv, cu, qr, scu) =
                                    await Program.Api.GetTransactionIntrlDataAsync(txn.TransactionNumber);
                                // The local eTIMS status is rewritten only when internal data came
                                // back, and it is taken as proof of fiscalization.
                                if (!string.IsNullOrEmpty(intrl)) txn.EtimsIntrlData = intrl;
                                if (!string.IsNullOrEmpty(inv))   txn.EtimsInvoiceNo = inv;
                                if (!string.IsNullOrEmpty(qr))    txn.EtimsQrCode    = qr;
                                if (!string.IsNullOrEmpty(scu))   txn.EtimsScuId     = scu;
                                if (!string.IsNullOrEmpty(intrl))
                                    Program.Database.UpdateEtimsStatus(
                                        txn.OfflineId, "FISCALIZED", inv, cu, qr, scu, intrl);
                            }
                            catch { }
                        }

                        // Only the exact value "a4" prints a full invoice; any other receipt type,
                        // including an empty one, uses the standard receipt printer.
                        if (_settings.ReceiptType == "a4")
                            Program.Receipt.PrintA4Invoice(txn, _settings, Program.Auth.CurrentUser, printCustomer, customerKraPin);
                        else
                            Program.Receipt.PrintReceipt(txn, _settings, Program.Auth.CurrentUser, printCustomer);
                    }
                    catch (Exception ex)
                    {
                        // Printing failure must NOT leave the cashier thinking the sale failed —
                        // the transaction is already saved above.
                        string printerName = string.IsNullOrEmpty(_settings.PrinterName)
                                ? "(default)" : _settings.PrinterName;
                        // The message names the printer and receipt type so the cashier can check
                        // the setup, and points to the reprint path because the sale is already
                        // saved.
                        MessageBox.Show(
                            $"Sale completed and fiscalized, but the receipt could not be printed.\n\n" +
                            $"Printer: {printerName}\nReceipt type: {_settings.ReceiptType}\n\nDetails: {ex.Message}\n\n" +
                            $"You can reprint from Returns (F8) → Reprint Receipt.",
                            "Print Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    // The preview blocks until closed, so the cart reset below waits for the
                    // cashier.
                    new ReceiptPreviewForm(txn, _settings, Program.Auth.CurrentUser, printCustomer)
                        .ShowDialog();
                }

                // Show total and change briefly, then reset
                var totalAmt = _cart.Sum(c => c.LineTotal);
                // The grid is replaced with a short echo of total and change; the total was summed
                // before the cart is cleared.
                dgvReceipt.Rows.Clear();
                dgvReceipt.Rows.Add("*** TOTAL ***", "", totalAmt.ToString("N2"), "");
                // Change is shown only when positive, so an exact-tender sale shows just the
                // total.
                if (txn.ChangeDue > 0)
                    dgvReceipt.Rows.Add("*** CHANGE ***", "", txn.ChangeDue.ToString("N2"), "");

                // Reset to new sale
                _cart.Clear();
                // The selected customer is dropped so the next sale does not inherit its loyalty
                // or PIN.
                _selectedCustomer = null;
                // The label is found by name anywhere in the control tree; if it is missing, the
                // reset simply skips it.
                if ((Controls.Find("lblCustInfo", true).FirstOrDefault()) is Label custLabel)
                {
                    custLabel.Text = "No customer selected";
                    // This restores the grey placeholder colour used when no customer is selected.
                    custLabel.ForeColor = Color.FromArgb(127, 140, 141);
                }

                // The default location is reselected by simulating a click on its tile, which
                // reuses the tile's own selection logic; an id of 0 or no matching tile leaves the
                // current location unchanged.
                var (defLocId, defLocName) = Program.Database.GetDefaultLocation();
                if (defLocId > 0)
                {
                    // IsLocationButton decides which tile in _locationButtons belongs to the
                    // default location id.
                    var locBtn = _locationButtons.FirstOrDefault(b => IsLocationButton(b, defLocId));
                    if (locBtn != null) LocationTile_Click(locBtn, EventArgs.Empty);
                }
                // The echo keeps the total and change two seconds; the screen takes the next sale meanwhile
                await Task.Delay(2000);
                // Awaiting the delay returns control to the UI, so the form may be closed before
                // this point is reached.
                if (IsDisposed) return;   // the screen was closed meanwhile (shift closed)
                // Refreshing the now-empty cart replaces the total and change echo with the empty
                // sale view.
                RefreshCart();
            }
            catch (Exception ex)
            {
                // This shows any unexpected error from the whole flow, including ones raised after
                // the sale was saved.
                MessageBox.Show("Error: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
