/*
 * Cashier-side dialog handlers for the POS form: discounts, customer selection, logout, help,
 * layaways, quotations and returns, plus register and online-status refreshes, sync toasts, KRA
 * PIN entry and cart-to-transaction mapping. Most handlers open a modal form and, when it returns
 * OK, change the shared _cart list and call RefreshCart so the grid and totals follow. Discounts
 * always need manager authentication; returns need it only for users who are not manager or admin.
 * Sync events can arrive from the sync service, so their handlers marshal onto the UI thread with
 * Invoke before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelsaBex.Models;
using TelsaBex.Services;

namespace TelsaBex.Forms
{
    public partial class MainPOSForm : Form
    {
        // ── Discount ─────────────────────────────────────────────────────────
        private void DoDiscount()
        {
            // No authentication is asked for when the cart is empty.
            if (_cart.Count == 0)
            {
                MessageBox.Show("Cart is empty.", "Discount", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Prompt for manager authentication before allowing discounts
            var auth = new ManagerAuthForm("apply discount");
            // Closing the dialog and a failed login both end here with the cart untouched.
            if (auth.ShowDialog() != DialogResult.OK || !auth.Authenticated) return;

            // The dialog receives the sum of current line totals, so any discount already on the
            // lines is reflected in that figure.
            var f = new DiscountForm(_cart.Sum(c => c.LineTotal));
            if (f.ShowDialog() == DialogResult.OK)
            {
                if (f.IsAmount)
                {
                    // Discount by amount
                    if (f.ApplyToAll)
                    {
                        // The split uses gross value (price × quantity), ignoring existing
                        // discounts; a zero or negative gross leaves every line unchanged and
                        // skips the refresh.
                        decimal grandTotal = _cart.Sum(c => c.UnitPrice * c.Quantity);
                        if (grandTotal <= 0) return;
                        foreach (var c in _cart)
                        {
                            // Each line's share is proportional to its gross: an amount of 100
                            // over lines worth 300 and 700 gives ratio 0.3 and 0.7, so discounts
                            // of 30 and 70.
                            var ratio = (c.UnitPrice * c.Quantity) / grandTotal;
                            c.DiscountIsAmount = true;
                            // An amount discount replaces any percent discount on the line, and
                            // the reverse happens in the percent branches.
                            c.DiscountPercent = 0;
                            c.DiscountAmount = Math.Round(f.DiscountAmount * ratio, 2);
                        }
                    }
                    else
                    {
                        // The index check keeps the grid's selected row mapped to an existing cart
                        // entry; with no valid selection nothing changes.
                        if (dgvCart.SelectedRows.Count > 0 && dgvCart.SelectedRows[0].Index < _cart.Count)
                        {
                            var c = _cart[dgvCart.SelectedRows[0].Index];
                            var lineGross = c.UnitPrice * c.Quantity;
                            c.DiscountIsAmount = true;
                            c.DiscountPercent = 0;
                            // Capped at the line's gross: price 50 × quantity 2 = 100, so an
                            // entered 150 becomes 100.
                            c.DiscountAmount = Math.Min(f.DiscountAmount, lineGross);
                        }
                    }
                }
                else if (f.DiscountPercent > 0)
                {
                    // Discount by percent
                    if (f.ApplyToAll)
                    {
                        // A zero percent with no amount changes nothing, but RefreshCart still
                        // runs below.
                        foreach (var c in _cart)
                        {
                            c.DiscountIsAmount = false;
                            c.DiscountPercent = f.DiscountPercent;
                        }
                    }
                    else
                    {
                        if (dgvCart.SelectedRows.Count > 0 && dgvCart.SelectedRows[0].Index < _cart.Count)
                        {
                            var c = _cart[dgvCart.SelectedRows[0].Index];
                            c.DiscountIsAmount = false;
                            c.DiscountPercent = f.DiscountPercent;
                        }
                    }
                }
                RefreshCart();
            }
        }

        // ── Select Customer ───────────────────────────────────────────────────
        private void SelectCustomer()
        {
            var f = new CustomerSearchForm();
            if (f.ShowDialog() == DialogResult.OK && f.SelectedCustomer != null)
            {
                _selectedCustomer = f.SelectedCustomer;
                // The label is looked up by name across nested controls; if it is absent only the
                // stored customer changes.
                var lblInfo = Controls.Find("lblCustInfo", true).FirstOrDefault() as Label;
                if (lblInfo != null)
                {
                    lblInfo.Text = $"👤 {_selectedCustomer.FullName}  |  {_selectedCustomer.Phone}";
                    lblInfo.ForeColor = Color.FromArgb(39, 174, 96);
                }
            }
            // Focus returns to the search box whether or not a customer was chosen.
            txtSearch.Focus();
        }

        // ── Logout ────────────────────────────────────────────────────────────
        private void DoLogout()
        {
            if (_cart.Count > 0)
            {
                var r = MessageBox.Show(
                    "Cart has items. Logout anyway?" + Environment.NewLine + Environment.NewLine +
                    "Items will be lost unless you hold the transaction first (F3).",
                    "Confirm Logout", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Only an explicit Yes continues; the cart is not saved here.
                if (r != DialogResult.Yes) return;
            }

            Program.Auth.Logout();
            // Auto-sync is stopped after logout so it does not keep running for the signed-out
            // session.
            Program.Sync.StopAutoSync();

            var loginForm = new LoginForm(null);
            loginForm.Show();
            this.Hide();
            // This form is hidden rather than closed, and is closed only once the login form
            // closes.
            loginForm.FormClosed += (s, e) => this.Close();
        }

        // ── Help ──────────────────────────────────────────────────────────────
        private void ShowHelp()
        {
            var f = new HelpForm();
            f.ShowDialog();
        }

        /// <summary>
        /// Pulls the register record from the server and applies it to the local database, settings
        /// and header labels; does nothing offline.
        /// </summary>
        private async Task UpdateRegisterBalance()
        {
            if (!Program.Api.IsOnline) return;
            try
            {
                var (bal, regName, regNumber, regStatus, openedAt) =
                    await Program.Api.FetchRegisterAsync(_settings.RegisterId);

                // The server balance and name are written to the local database before the labels
                // and settings are updated.
                Program.Database.SyncRegisterBalance(bal, regName);

                // Shows the register number unless it is empty or equal to REG001, in which case
                // the register name is shown.
                lblRegInfo.Text = (!string.IsNullOrEmpty(regNumber) && regNumber != "REG001") ? regNumber : regName;
                _settings.RegisterName = regName;
                Program.Database.SaveSettings(_settings);

                // Update register opened time display
                var lblOpenedAt = Controls.Find("lblOpenedAt", true).FirstOrDefault() as Label;
                if (lblOpenedAt != null && openedAt.HasValue)
                    lblOpenedAt.Text = $"Opened at {openedAt.Value.ToLocalTime():hh:mm tt}";
            }
            catch { }
        }

        /// <summary>
        /// Updates the status label from a live check and fetches the register data only when
        /// online.
        /// </summary>
        private async Task UpdateOnlineStatus()
        {
            bool online = await Program.Api.CheckOnlineAsync();
            lblStatusOnline.Text = online ? "● Online" : "● Offline";
            lblStatusOnline.ForeColor = online ? Color.FromArgb(39, 174, 96) : Color.FromArgb(231, 76, 60);
            if (online) await UpdateRegisterBalance();
        }

        private void SetupSyncEvents()
        {
            // Invoke runs the UI changes on the thread that owns the form, since the sync service
            // may raise these events elsewhere.
            Program.Sync.OnOnlineStatusChanged += (online) =>
            {
                Invoke(new Action(() =>
                {
                    lblStatusOnline.Text = online ? "● Online" : "● Offline";
                    lblStatusOnline.ForeColor = online ? Color.FromArgb(39, 174, 96) : Color.FromArgb(231, 76, 60);
                    if (online) ShowSyncToast("Connected — syncing transactions...");
                }));
            };
            Program.Sync.OnSyncCompleted += (result) =>
            {
                Invoke(new Action(() =>
                {
                    // Synced wins over Failed when both are non-zero, and no toast appears when
                    // both are zero.
                    if (result.Synced > 0)
                        ShowSyncToast($"✅ {result.Synced} transaction(s) synced to server");
                    else if (result.Failed > 0)
                        ShowSyncToast($"⚠ {result.Failed} transaction(s) failed to sync");

                    // The cart is refreshed after every sync completion, with or without a toast.
                    RefreshCart();
                }));
            };
        }

        /// <summary>
        /// Shows a single 3-second notice near the bottom-right corner; a newer message replaces
        /// any visible one.
        /// </summary>
        private void ShowSyncToast(string message)
        {
            // Dismiss any existing toast first
            foreach (Control c in this.Controls.Find("syncToast", true))
            {
                try { Controls.Remove(c); c.Dispose(); } catch { }
            }

            var toast = new Panel
            {
                Name = "syncToast",
                Size = new Size(320, 44),
                BackColor = Color.FromArgb(44, 62, 80),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            // Placed 15 pixels from the right edge and 120 above the bottom; the Bottom|Right
            // anchor keeps that offset when the form resizes.
            toast.Location = new Point(this.ClientSize.Width - toast.Width - 15, this.ClientSize.Height - 120);

            var lbl = new Label
            {
                Text = message,
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(10, 0, 10, 0)
            };
            toast.Controls.Add(lbl);
            this.Controls.Add(toast);
            toast.BringToFront();

            // The previous timer is stopped so only the newest toast's timer is active.
            _toastTimer?.Stop();
            _toastTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            _toastTimer.Tick += (s, e) =>
            {
                _toastTimer.Stop();
                try { Controls.Remove(toast); toast.Dispose(); } catch { }
            };
            _toastTimer.Start();
        }

        /// <summary>
        /// Loops until a valid PIN is entered or the cashier skips; returns the upper-cased PIN, or
        /// null for Skip, a closed dialog, an empty entry or a cancelled retry.
        /// </summary>
        private string? PromptAndValidateKraPin()
        {
            while (true)
            {
                // The prompt is disposed at the end of each pass, and a fresh one is built on
                // retry.
                using var prompt = new Form
                {
                    Text = "Customer KRA PIN",
                    Size = new Size(380, 160),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MinimizeBox = false, MaximizeBox = false
                };
                var lbl = new Label { Text = "Enter Customer KRA PIN (format: A000000000A):", Location = new Point(15, 15), Size = new Size(340, 18), Font = new Font("Segoe UI", 9f) };
                // Upper casing and an 11-character limit match the expected format before
                // validation runs.
                var txt = new TextBox { Location = new Point(15, 38), Size = new Size(340, 28), Font = new Font("Segoe UI", 12f), CharacterCasing = CharacterCasing.Upper, MaxLength = 11 };
                var btnOk = new Button { Text = "OK", Location = new Point(175, 78), Size = new Size(85, 30), DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(13, 110, 253), ForeColor = Color.White };
                var btnSkip = new Button { Text = "Skip", Location = new Point(270, 78), Size = new Size(85, 30), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
                prompt.Controls.AddRange(new Control[] { lbl, txt, btnOk, btnSkip });
                prompt.AcceptButton = btnOk;
                prompt.CancelButton = btnSkip;
                DialogResult result = prompt.ShowDialog();

                if (result != DialogResult.OK)
                    return null;

                var pin = txt.Text.Trim().ToUpper();
                if (string.IsNullOrEmpty(pin))
                    return null;

                // Valid means exactly 11 characters, a letter first and last, and nine digits
                // between.
                bool valid = pin.Length == 11
                    && char.IsLetter(pin[0])
                    && char.IsLetter(pin[10])
                    && pin.Substring(1, 9).All(char.IsDigit);

                if (valid)
                    return pin;

                DialogResult r = MessageBox.Show(
                    $"'{pin}' is not a valid KRA PIN format.\n\nExpected: 1 letter + 9 digits + 1 letter\nExample: P012345678X\n\nSkip or re-enter?",
                    "Invalid KRA PIN",
                    MessageBoxButtons.RetryCancel,
                    MessageBoxIcon.Warning);
                // Retry goes round the loop to show a new empty prompt; Cancel skips the PIN.
                if (r == DialogResult.Cancel)
                    return null;
            }
        }

        /// <summary>
        /// With items in the cart, Yes turns them into a new layaway, No opens the layaway list and
        /// Cancel does nothing; an empty cart goes straight to the list.
        /// </summary>
        private void OpenLayawayForm()
        {
            // If cart has items, ask whether to create a new layaway or pay an existing one
            if (_cart.Count > 0)
            {
                var choice = MessageBox.Show(
                    $"You have {_cart.Count} item(s) in the cart (KES {_cart.Sum(i => i.LineTotal):N2}).\n\n" +
                    "Create a new layaway from these items?",
                    "Layaway / Lipa Polepole",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);

                if (choice == DialogResult.Cancel) return; // User cancelled: do not open layaway list

                if (choice == DialogResult.Yes)
                {
                    // Create a new layaway using current cart
                    using var createForm = new CreateLayawayForm(new List<CartItem>(_cart));
                    if (createForm.ShowDialog(this) == DialogResult.OK)
                    {
                        _cart.Clear();
                        RefreshCart();
                    }
                    return;
                }
            }

            using var form = new LayawayForm();
            form.ShowDialog(this);
        }

        /// <summary>
        /// Unlike layaways, No returns here too, so the quote list opens only when the cart is
        /// empty.
        /// </summary>
        private void OpenQuoteForm()
        {
            // If cart has items, ask if user wants to create quote from cart
            if (_cart.Count > 0)
            {
                var choice = MessageBox.Show(
                    $"You have {_cart.Count} item(s) in the cart (KES {_cart.Sum(i => i.LineTotal):N2}).\n\n" +
                    "Create a new quotation from these items?",
                    "New Quotation",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);

                if (choice == DialogResult.Cancel) return; // User cancelled: do not open quote list
                if (choice == DialogResult.No) return;

                if (choice == DialogResult.Yes)
                {
                    // Create quote from current cart
                    using var createForm = new QuoteForm(new List<CartItem>(_cart));
                    createForm.ShowDialog(this);
                    
                    // A confirmed conversion replaces the whole cart with the quote's items.
                    if (createForm.DialogResult == DialogResult.OK && createForm.ConvertedCartItems != null)
                    {
                        _cart.Clear();
                        foreach (var item in createForm.ConvertedCartItems)
                            _cart.Add(item);
                        RefreshCart();
                    }
                    return;
                }
            }

            // Otherwise show quote list
            using var form = new QuoteForm(null);
            if (form.ShowDialog(this) == DialogResult.OK && form.ConvertedCartItems != null)
            {
                _cart.Clear();
                foreach (var item in form.ConvertedCartItems)
                    _cart.Add(item);
                RefreshCart();
                MessageBox.Show(
                    $"{form.ConvertedCartItems.Count} item(s) loaded from quote into cart.",
                    "Quote Converted",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        private void OpenReturnForm()
        {
            // Managers and admins skip the password prompt.
            if (!IsManagerOrAdmin())
            {
                using var passForm = new ManagerPasswordForm("Return / Refund");
                if (passForm.ShowDialog() != DialogResult.OK || !passForm.Authorized)
                    return;
            }

            var form = new ReturnForm();
            // A partial-return request replaces the cart with the original sale's lines, each
            // marked IsReturn and without its discount fields, and records the original
            // transaction number.
            form.OnPartialReturnRequested += (tx) =>
            {
                // Invoke on UI thread
                Invoke(new Action(() =>
                {
                    try
                    {
                        _cart.Clear();
                        _returnOriginalTxNumber = tx.TransactionNumber;
                        foreach (var item in tx.Items)
                        {
                            _cart.Add(new CartItem
                            {
                                ProductId = item.ProductId,
                                Name = item.ProductName,
                                Sku = item.Sku,
                                Quantity = item.Quantity,
                                UnitPrice = item.UnitPrice,
                                TaxRate = item.TaxRate,
                                IsReturn = true
                            });
                        }
                        RefreshCart();
                        MessageBox.Show(
                            $"Items from {tx.TransactionNumber} loaded to cart.\n\n" +
                            "Remove items you do NOT want to return, then press [Pay] to process the partial return.",
                            "Partial Return - Select Items",
                            MessageBoxButtons.OK, MessageBoxIcon.Information
                        );
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error loading items: " + ex.Message);
                    }
                }));
            };
            form.ShowDialog();
        }
        /// <summary>
        /// Location falls back to the selected location when the line has no positive LocationId,
        /// which then requires a selected location; a null batch number becomes empty and cost
        /// price is always 0.
        /// </summary>
        private TransactionItem MapCartToTransactionItem(CartItem c) => new TransactionItem
        {
            ProductId = c.ProductId, ProductName = c.Name, Sku = c.Sku,
            LocationId = c.LocationId > 0 ? c.LocationId : _selectedLocation!.Id,
            LocationName = string.IsNullOrEmpty(c.LocationName) ? (_selectedLocation?.LocationName ?? "") : c.LocationName,
            Quantity = c.Quantity, UnitPrice = c.UnitPrice,
            DiscountAmount = c.DiscountAmount, DiscountPercent = c.DiscountPercent,
            TaxAmount = c.TaxAmount, TaxRate = c.TaxRate,
            EtimsTaxCode = c.EtimsTaxCode,
            CostPrice = 0,
            LineTotal = c.LineTotal, BatchId = c.BatchId, BatchNumber = c.BatchNumber ?? ""
        };
    }
}
