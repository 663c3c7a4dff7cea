/*
 * Runs the point-of-sale screen's selling flow: an admin popup menu, a grid of stock-location
 * tiles, type-ahead and barcode product search, adding products to the cart, and redrawing that
 * cart. Picking a location tile sets _selectedLocation, which search, the product browser and
 * AddToCart then use to scope products and to key cart lines. Search paths (Enter, the dropdown,
 * the browser) all end in AddToCart. AddToCart settles location, batch and purchase limit, then
 * calls RefreshCart. RefreshCart applies promotions, redraws the grids and status line, and saves
 * the cart to settings for crash recovery, so every cart change passes through it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using TelsaBex.Helpers;
using TelsaBex.Models;

namespace TelsaBex.Forms
{
    public partial class MainPOSForm : Form
    {
        /// <summary>
        /// Builds a fresh popup at the mouse position on each call; only Settings goes through the
        /// password gate, and the other entries hand off to FKeyAction with their codes.
        /// </summary>
        private void ShowAdminMenu()
        {
            var m = new ContextMenuStrip();
            m.Items.Add("Settings", null, (_, e) => OpenSettingsGated());
            m.Items.Add("Close Shift", null, (_, e) => FKeyAction(5));
            m.Items.Add("Cash Drawer", null, (_, e) => FKeyAction(10));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Logout", null, (_, e) => FKeyAction(9));
            m.Show(Cursor.Position);
        }

        /// <summary>Gate for the admin/settings surface: managers and
        /// admins pass straight through, anyone else must enter a manager password.</summary>
        private static bool IsManagerOrAdmin()
        {
            // A missing user or role becomes an empty string and fails the check; upper-casing
            // makes the match case-insensitive, so "manager" passes as well.
            var role = (Program.Auth.CurrentUser?.Role ?? "").ToUpperInvariant();
            return role == "MANAGER" || role == "ADMIN" || role == "HQ" || role == "SUPER_ADMIN";
        }

        /// <summary>
        /// A non-manager who cancels the password dialog or fails authorisation never reaches the
        /// settings form.
        /// </summary>
        private void OpenSettingsGated()
        {
            if (!IsManagerOrAdmin())
            {
                using var pwd = new ManagerPasswordForm("Settings");
                if (pwd.ShowDialog() != DialogResult.OK || !pwd.Authorized) return;
            }
            new SettingsForm().ShowDialog();
            // Settings are reloaded after the dialog closes so edits made there, such as the
            // branch id, take effect in this form's later lookups.
            _settings = Program.Database.LoadSettings();
        }

        /// <summary>
        /// Rebuilds every tile from scratch, so the context-menu handlers below can simply call it
        /// again after changing the default.
        /// </summary>
        private void LoadLocations()
        {
            pnlLocations.Controls.Clear();
            _locationButtons.Clear();
            var locs = Program.Database.GetLocations(_settings.BranchId);

            // Get default location
            var (defaultLocId, defaultLocName) = Program.Database.GetDefaultLocation();

            // Tiles fill two columns left to right: tile index 2 lands at col 0, row 1, which is
            // pixel (4, 68) given the 132x58 size and 6px gaps.
            int col = 0, row = 0;
            int btnW = 132, btnH = 58, gapX = 6, gapY = 6;

            foreach (var loc in locs)
            {
                // A default id of 0 means no default is set, which is what the Clear menu item
                // stores.
                bool isDefault = defaultLocId > 0 && loc.Id == defaultLocId;

                var btn = new Button
                {
                    Size     = new Size(btnW, btnH),
                    Location = new Point(col * (btnW + gapX) + 4, row * (btnH + gapY) + 4),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = isDefault ? Color.FromArgb(31, 60, 94) : Color.White,
                    ForeColor = isDefault ? Color.White : Color.FromArgb(52, 73, 94),
                    Cursor    = Cursors.Hand,
                    Tag       = loc,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                btn.FlatAppearance.BorderColor = isDefault ? Color.FromArgb(31,60,94) : Color.FromArgb(200,200,200);
                btn.FlatAppearance.BorderSize  = 1;

                var ctxMenu = new ContextMenuStrip();
                // Each tile gets its own menu, so the closures capture that tile's loc.
                var miDefault = new ToolStripMenuItem($"⭐ Set '{loc.LocationName}' as Default");
                var miClear   = new ToolStripMenuItem($"✕ Clear Default Location");
                miDefault.Click += (_, _) =>
                {
                    Program.Database.SetDefaultLocation(loc.Id, loc.LocationName);
                    _settings.DefaultLocationId = loc.Id;
                    ShowSyncToast($"⭐ Default location set to: {loc.LocationName}");
                    // Reloading redraws the new default highlighted and re-selects it as the
                    // current location.
                    LoadLocations();
                };
                miClear.Click += (_, _) =>
                {
                    Program.Database.SetDefaultLocation(0, "");
                    _settings.DefaultLocationId = 0;
                    ShowSyncToast("Default location cleared");
                    LoadLocations();
                };
                ctxMenu.Items.Add(miDefault);
                ctxMenu.Items.Add(miClear);
                btn.ContextMenuStrip = ctxMenu;

                // The tile's text is drawn here, not via Button.Text; the colours depend on
                // whether the BackColor currently equals the selected navy, so a click only needs
                // to change BackColor and call Invalidate.
                btn.Paint += (sender, pe) =>
                {
                    var b   = (Button)sender;
                    var tileLoc = (Location)b.Tag;
                    var g = pe.Graphics;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    bool active = b.BackColor == Color.FromArgb(31,60,94);
                    var bg  = active ? Color.White   : Color.FromArgb(52,73,94);
                    var sub = active ? Color.FromArgb(255,200,200) : Color.FromArgb(127,140,141);
                    var dot = active ? Color.White : Color.FromArgb(31,60,94);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // Store icon dot
                    g.FillEllipse(new SolidBrush(dot), 7, 10, 8, 8);
                    // Location name
                    string displayName = tileLoc.LocationName.Length > 14
                        ? tileLoc.LocationName.Substring(0, 14) + "…" : tileLoc.LocationName;
                    // Names over 14 characters are cut to their first 14 plus an ellipsis, so
                    // "Main Warehouse North" shows as "Main Warehouse…".
                    g.DrawString(displayName, new Font("Segoe UI", 8F, FontStyle.Bold), new SolidBrush(bg),
                        new RectangleF(20, 6, b.Width - 24, 22),
                        new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center });
                    // Location code
                    g.DrawString(tileLoc.LocationCode, new Font("Segoe UI", 7F), new SolidBrush(sub),
                        new RectangleF(20, 30, b.Width - 24, 18),
                        new StringFormat { Alignment = StringAlignment.Near });
                };
                btn.Click += LocationTile_Click;
                pnlLocations.Controls.Add(btn);
                _locationButtons.Add(btn);
                col++;
                // Wraps to the next row after every second tile.
                if (col >= 2) { col = 0; row++; }
            }

            // Example: 3 locations give ceil(1.5) = 2 rows, so the panel height is 2 * 64 + 16 =
            // 144; with no locations the panel is hidden.
            int totalRows = (int)Math.Ceiling(locs.Count / 2.0);
            int tileHeight = totalRows > 0 ? totalRows * (btnH + gapY) + 16 : 0;
            pnlLocations.Height  = tileHeight;
            pnlLocations.Visible = tileHeight > 0;
            // Forces the parent to lay out again so siblings move to fit the new panel height.
            pnlLocations.Parent?.PerformLayout();

            // Auto-select + highlight default button on load
            if (defaultLocId > 0)
            {
                // The default may belong to a different branch and so have no tile here; in that
                // case nothing is auto-selected.
                var defaultBtn = _locationButtons.FirstOrDefault(b => ((Location)b.Tag).Id == defaultLocId);
                if (defaultBtn != null)
                {
                    _selectedLocation = (Location)defaultBtn.Tag;
                    // The selection banner is found by name anywhere in the control tree; if
                    // either control is missing, the selection is still stored but nothing is
                    // shown.
                    var pnlSel = this.Controls.Find("pnlLocSel", true).FirstOrDefault() as Panel;
                    var lblSel = this.Controls.Find("lblLocSel", true).FirstOrDefault() as Label;
                    if (pnlSel != null && lblSel != null)
                    {
                        lblSel.Text   = $"✅  {_selectedLocation.LocationName} (Default)";
                        pnlSel.Visible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Only one tile is highlighted at a time: all tiles are reset first, then the clicked one
        /// is coloured and becomes _selectedLocation.
        /// </summary>
        private void LocationTile_Click(object? sender, EventArgs e)
        {
            if (sender is not Button btn) return;

            // Reset all buttons to unselected
            foreach (var b in _locationButtons)
            {
                b.BackColor = Color.White;
                b.ForeColor = Color.FromArgb(52, 73, 94);
                b.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
                b.Invalidate(); // force repaint
            }

            // Highlight selected
            btn.BackColor = Color.FromArgb(31, 60, 94);
            btn.ForeColor = Color.White;
            btn.FlatAppearance.BorderColor = Color.FromArgb(31, 60, 94);
            btn.Invalidate();

            _selectedLocation = (Location)btn.Tag;
            var pnlSel = this.Controls.Find("pnlLocSel", true).FirstOrDefault() as Panel;
            var lblSel = this.Controls.Find("lblLocSel", true).FirstOrDefault() as Label;
            if (pnlSel != null && lblSel != null)
            {
                lblSel.Text   = $"✅  {_selectedLocation.LocationName}";
                pnlSel.Visible = true;
            }
            // Focus goes back to the search box so the cashier can scan right away.
            txtSearch.Focus();
        }

        // ── Live search as user types ──────────────────────────────
        private void TxtSearch_TextChanged(object? sender, EventArgs e)
        {
            // Debounce: each keystroke discards the pending timer and starts a new 250 ms one, so
            // the search runs only after typing pauses.
            _searchTimer?.Stop();
            _searchTimer = new System.Windows.Forms.Timer { Interval = 250 };
            _searchTimer.Tick += (s, ev) =>
            {
                // The timer is stopped at once so the search fires one time per pause rather than
                // every 250 ms.
                _searchTimer.Stop();
                var query = txtSearch.Text.Trim();
                ShowSearchDropdown(query);
            };
            _searchTimer.Start();
        }

        private void TxtSearch_KeyDown(object? sender, KeyEventArgs e)
        {
            // Enter — search by barcode exact or add first result
            if (e.KeyCode == Keys.Enter)
            {
                // Enter handles the search directly, so the pending dropdown search must not fire
                // afterwards.
                _searchTimer?.Stop(); // Enter supersedes the pending type-ahead search
                var code = txtSearch.Text.Trim();
                if (string.IsNullOrEmpty(code))
                {
                    // Enter on empty = checkout
                    if (_cart.Count > 0) BtnPay_Click(null, EventArgs.Empty);
                    return;
                }

                // Results are kept in _searchResults even when a barcode match wins, so a later
                // dropdown selection indexes this list.
                _searchResults = Program.Database.SearchProducts(code, _selectedLocation?.Id, _settings.BranchId);

                // Try barcode exact match first
                var exact = Program.Database.GetProductByBarcode(code);
                if (exact != null)
                {
                    AddToCart(exact);
                    txtSearch.Clear();
                    HideSearchDropdown();
                }
                else if (_searchResults.Count == 1)
                {
                    AddToCart(_searchResults[0]);
                    txtSearch.Clear();
                    HideSearchDropdown();
                }
                else if (_searchResults.Count > 1)
                {
                    // Open full browser with results
                    ShowProductBrowser(_searchResults);
                }
                // The key press is suppressed in every Enter case, including when nothing matched
                // and nothing happens.
                e.SuppressKeyPress = true;
            }

            // Escape clears search
            if (e.KeyCode == Keys.Escape)
            {
                HideSearchDropdown();
                txtSearch.Clear();
            }

            // Down arrow moves into dropdown
            if (e.KeyCode == Keys.Down && _searchDropdown != null)
            {
                // With no dropdown open, Down does nothing here.
                _searchDropdown.Focus();
                if (_searchDropdown.Items.Count > 0)
                    _searchDropdown.SelectedIndex = 0;
            }
        }

        private void ShowSearchDropdown(string query)
        {
            // The old dropdown is removed first, so at most one list exists at any time.
            HideSearchDropdown();
            if (query.Length < 1) return;  // blank field — nothing typed

            _searchResults = Program.Database.SearchProducts(
                query, _selectedLocation?.Id, _settings.BranchId);

            if (_searchResults.Count == 0) return;

            // Auto-add if barcode exact and single result
            if (_searchResults.Count == 1 &&
                (_searchResults[0].Barcode == query || _searchResults[0].Sku == query))
            {
                AddToCart(_searchResults[0]);
                txtSearch.Clear();
                return;
            }

            _searchDropdown = new ListBox
            {
                Font = new Font("Segoe UI", 10),
                BorderStyle = BorderStyle.FixedSingle,
                ItemHeight = 28,
                IntegralHeight = false
            };

            foreach (var p in _searchResults)
                _searchDropdown.Items.Add($"  {p.Name}  —  KES {p.Price:N2}  [{p.Sku}]");

            // Each row takes about 29px, capped at 200: 3 results give 91px, while 7 give 207 and
            // are clipped to 200 with scrolling.
            var dropH = Math.Min(_searchResults.Count * 29 + 4, 200);
            // Compute location in screen space then convert to this form's client coords
            var screenPt = txtSearch.Parent!.PointToScreen(
                new Point(txtSearch.Left, txtSearch.Bottom + 2));
            var clientPt = PointToClient(screenPt);
            _searchDropdown.Location = clientPt;
            _searchDropdown.Size     = new Size(txtSearch.Parent!.Width - 150, dropH);

            this.Controls.Add(_searchDropdown);
            _searchDropdown.BringToFront();
            // Double-click and Enter both add the highlighted row; Escape closes the list and
            // gives focus back to the search box.
            _searchDropdown.DoubleClick += (s, e) => SelectFromDropdown();
            _searchDropdown.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)  SelectFromDropdown();
                if (e.KeyCode == Keys.Escape)
                {
                    HideSearchDropdown();
                    txtSearch.Focus();
                }
            };
        }

        private void SelectFromDropdown()
        {
            // The index is checked against _searchResults because that list, not the list box,
            // holds the Product objects.
            if (_searchDropdown?.SelectedIndex >= 0 && _searchDropdown.SelectedIndex < _searchResults.Count)
            {
                AddToCart(_searchResults[_searchDropdown.SelectedIndex]);
                txtSearch.Clear();
                HideSearchDropdown();
                txtSearch.Focus();
            }
        }

        /// <summary>
        /// Nulling the field matters: other methods test _searchDropdown for null to know whether a
        /// list is open.
        /// </summary>
        private void HideSearchDropdown()
        {
            if (_searchDropdown != null)
            {
                this.Controls.Remove(_searchDropdown);
                _searchDropdown.Dispose();
                _searchDropdown = null;
            }
        }

        /// <summary>
        /// With no starting list, the browser opens with whatever SearchProducts returns for an
        /// empty query in the current location and branch.
        /// </summary>
        private void ShowProductBrowser(List<Product>? initial = null)
        {
            // Settings are read fresh from the database here, not taken from the cached _settings
            // field.
            var settings = Program.Database.LoadSettings();
            var products = initial ?? Program.Database.SearchProducts("", _selectedLocation?.Id, settings.BranchId);
            var browser = new ProductBrowserForm(products, _selectedLocation?.Id, settings.BranchId);
            if (browser.ShowDialog() == DialogResult.OK && browser.SelectedProduct != null)
            {
                AddToCart(browser.SelectedProduct);
                txtSearch.Clear();
            }
            txtSearch.Focus();
        }

        private void MainPOSForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Dirty-cart guard: nothing to lose → close freely; otherwise a manager password gates it
            // and the cart is parked before the form goes away.
            if (_cart.Count == 0) return;
            var msg = $"There are {_cart.Count} item(s) in the cart totalling KES {_cart.Sum(i => i.LineTotal):N2}.\n\n" +
                      $"Enter manager password to close, or Cancel to return to the sale.";
            // Closing with items in the cart always needs manager authorisation, whatever the
            // current user's role.
            using var mgr = new ManagerPasswordForm($"Close POS with active cart");
            if (mgr.ShowDialog() != DialogResult.OK || !mgr.Authorized)
            {
                e.Cancel = true; // back to the sale
                return;
            }
            try
            {
                // After authorisation the cart is saved as a held cart tagged ABANDONED with the
                // time, line count and total, so it can be recalled later; a missing user is saved
                // as id "0".
                var json = JsonConvert.SerializeObject(_cart);
                Program.Database.AddHeldCart(
                    (Program.Auth.CurrentUser?.Id ?? 0).ToString(),
                    $"ABANDONED {DateTime.Now:dd MMM HH:mm} — {_cart.Count} items",
                    json, _cart.Count, _cart.Sum(i => i.LineTotal));
            }
            catch { /* manager authorized the close — never trap them here */ }
        }

        /// <summary>
        /// Every item needs a location and, when batch tracking is on, a batch; either picker can
        /// be cancelled, which adds nothing.
        /// </summary>
        private async void AddToCart(Product product)
        {
            // Check location selected
            if (_selectedLocation == null)
            {
                var locs = Program.Database.GetLocations(_settings.BranchId);
                if (locs.Count == 0)
                {
                    MessageBox.Show("No locations configured for this branch.\nAsk your manager to set up locations in Settings.",
                        "No Location", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // With exactly one location the cashier is not asked; it is selected and announced
                // by a toast.
                if (locs.Count == 1)
                {
                    // Only one location - auto select
                    _selectedLocation = locs[0];
                    ShowSyncToast($"Location auto-selected: {_selectedLocation.LocationName}");
                }
                else
                {
                    // Multiple locations - show visual picker
                    using var picker = new LocationPickerForm(locs);
                    if (picker.ShowDialog() != DialogResult.OK || picker.SelectedLocation == null)
                        return;
                    _selectedLocation = picker.SelectedLocation;
                    ShowSyncToast($"Location selected: {_selectedLocation.LocationName}");
                }
            }

            // ── Batch Tracking (FIFO / FEFO) ───────────────────────────
            string batchNumber = "";
            int? batchId = null;
            // Batches are only looked up when tracking is enabled and the API reports online;
            // otherwise the item is added with an empty batch number.
            if (_settings.BatchTrackingEnabled && Program.Api.IsOnline)
            {
                var batches = new List<InventoryBatch>();
                // Because of the await, the rest of the method runs after the fetch finishes; a
                // failed fetch leaves the list empty, so the sale goes ahead without a batch.
                try { batches = await Program.Api.FetchBatchesAsync(product.Id, _selectedLocation.Id); }
                catch { /* batch endpoint unavailable — sell without batch */ }

                if (batches.Count > 1)
                {
                    var picker = new BatchPickerForm(product.Name, batches);
                    if (picker.ShowDialog() != DialogResult.OK || picker.SelectedBatch == null)
                        return; // cancelled — don't add
                    batchNumber = picker.SelectedBatch.BatchNumber;
                    batchId     = picker.SelectedBatch.Id;
                }
                else if (batches.Count == 1)
                {
                    batchNumber = batches[0].BatchNumber;
                    batchId     = batches[0].Id;
                }
            }

            // Lines merge only when product, location and batch number all match, so one product
            // drawn from two batches gives two lines.
            var existing = _cart.FirstOrDefault(c => c.ProductId == product.Id
                                                  && c.LocationId == _selectedLocation.Id
                                                  && c.BatchNumber == batchNumber);
            if (existing != null)
            {
                // Per-transaction limit: incrementing an existing line respects
                // the product's cap; only a manager password overrides it.
                if (product.PurchaseLimitEnabled && product.MaxQtyPerTransaction > 0
                    && existing.Quantity >= product.MaxQtyPerTransaction)
                {
                    MessageBox.Show(
                        $"'{product.Name}' is limited to {product.MaxQtyPerTransaction} unit(s) per transaction.\n" +
                        "Manager password required to override.",
                        "Purchase Limit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    using var pwd = new ManagerPasswordForm("override purchase limit");
                    if (pwd.ShowDialog() != DialogResult.OK || !pwd.Authorized) return;
                }
                existing.Quantity++;
            }
            else
            {
                // A new line starts at quantity 1 and copies price and tax fields from the product
                // at this moment.
                _cart.Add(new CartItem
                {
                    ProductId    = product.Id,
                    Sku          = product.Sku,
                    Name         = product.Name,
                    UnitPrice    = product.Price,
                    Quantity     = 1,
                    TaxRate      = product.TaxRate,
                    EtimsTaxCode = product.EtimsTaxCode,
                    TaxMethod    = product.TaxMethod,
                    LocationId   = _selectedLocation.Id,
                    LocationName = _selectedLocation.LocationName,
                    LocationCode = _selectedLocation.LocationCode,
                    BatchId      = batchId,
                    BatchNumber  = batchNumber
                });
            }
            RefreshCart();
        }

        /// <summary>
        /// Called after every cart change; it recalculates discounts, redraws both grids, updates
        /// the status line and saves the cart for recovery.
        /// </summary>
        private void RefreshCart()
        {
            bool hasItems = _cart.Count > 0;

            // Apply promotions to cart items automatically
            try
            {
                // Any error while applying promotions is swallowed by the catch below, so the cart
                // is still drawn without them.
                var promos = Program.Database.GetActivePromotions();
                if (promos.Count > 0)
                {
                    foreach (var item in _cart)
                    {
                        // A fixed-amount promotion sets DiscountIsAmount, so once applied the item
                        // is skipped on every later refresh.
                        if (item.IsReturn || item.DiscountIsAmount) continue; // skip returns and already-discounted
                        var product = Program.Database.GetProductById(item.ProductId);
                        foreach (var promo in promos)
                        {
                            bool applies = promo.AppliesTo == "ALL" ||
                                (promo.AppliesTo == "PRODUCT" && promo.Items.Any(pi => pi.ProductId == item.ProductId)) ||
                                (promo.AppliesTo == "CATEGORY" && product != null && promo.Items.Any(pi => pi.CategoryId != null));
                            if (applies)
                            {
                                // Percent example: 3 units at 200 with 10% gives 60. A fixed value
                                // is capped at the line's gross amount, so 50 off a 30 line gives
                                // 30.
                                decimal discAmt = promo.DiscountType == "PERCENT"
                                    ? item.UnitPrice * item.Quantity * (promo.DiscountValue / 100m)
                                    : Math.Min(promo.DiscountValue, item.UnitPrice * item.Quantity);
                                // A promotion only replaces the current discount when it is
                                // larger.
                                if (discAmt > item.DiscountAmount)
                                {
                                    item.DiscountAmount = discAmt;
                                    // a percent promotion stays a percent, so it follows later quantity changes
                                    item.DiscountIsAmount = promo.DiscountType != "PERCENT";
                                    item.DiscountPercent = item.DiscountIsAmount ? 0 : promo.DiscountValue;
                                }
                                // The loop stops at the first promotion that applies, even if that
                                // promotion did not beat the existing discount.
                                break; // apply first matching promo only
                            }
                        }
                    }
                }
            }
            catch { }

            // Ensure all panels visible
            dgvCart.Visible = true;
            var pnlEmpty = this.Controls.Find("pnlEmpty", true).FirstOrDefault();
            if (pnlEmpty != null) pnlEmpty.Visible = false;

            dgvCart.Rows.Clear();
            foreach (var item in _cart)
            {
                // Percent discounts are recalculated from the current quantity on every refresh;
                // fixed amounts stay as they are.
                if (!item.DiscountIsAmount)
                    item.DiscountAmount = item.UnitPrice * item.Quantity * (item.DiscountPercent / 100m);
                // The location column shows the short code when there is one, and falls back to
                // the name.
                var locDisplay = !string.IsNullOrEmpty(item.LocationCode) ? item.LocationCode : item.LocationName;
                int r = dgvCart.Rows.Add(
                    item.Name,
                    locDisplay,
                    $"KES {item.UnitPrice:N2}",
                    item.Quantity.ToString("0.##"),
                    $"KES {item.LineTotal:N2}"
                );
                // Colour location cell blue
                dgvCart.Rows[r].Cells[1].Style.BackColor = Color.FromArgb(52,73,94);
                dgvCart.Rows[r].Cells[1].Style.ForeColor = Color.White;
                dgvCart.Rows[r].Cells[1].Style.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
                // Bold description
                dgvCart.Rows[r].Cells[0].Style.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            }
            // Filler rows are added after the real rows, because their number depends on how many
            // rows already exist.
            PadCartFillerRows();
            UpdateTotals();

            // Receipt preview
            dgvReceipt.Rows.Clear();
            if (hasItems && _cart.Count > 0)
            {
                // The receipt preview shows only the most recently added cart line.
                var last = _cart[_cart.Count - 1];
                dgvReceipt.Rows.Add(last.Name, last.Quantity.ToString("0.##"),
                    last.UnitPrice.ToString("N2"), last.LineTotal.ToString("N2"));
            }

            // Update tx status
            int pendingCount = Program.Database.GetPendingCount();
            string syncLabel = pendingCount > 0 ? $"  |  ⚠ {pendingCount} unsynced" : "";
            lblStatusTx.Text = hasItems
                ? $"Txn: {_cart.Count} item(s){syncLabel}"
                : $"No Transaction{syncLabel}";

            // ── Crash recovery: persist current cart to SQLite ──────────────
            try
            {
                // The cart and customer are saved as JSON in settings on every refresh. An empty
                // cart writes empty strings, which clears any recovery data.
                if (_cart.Count > 0)
                {
                    var json = JsonConvert.SerializeObject(_cart);
                    Program.Database.SetSetting("crash_recovery_cart", json);
                    Program.Database.SetSetting("crash_recovery_customer",
                        _selectedCustomer != null
                            ? JsonConvert.SerializeObject(_selectedCustomer)
                            : "");
                }
                else
                {
                    // Cart cleared - remove recovery data (sale completed or cancelled)
                    Program.Database.SetSetting("crash_recovery_cart", "");
                    Program.Database.SetSetting("crash_recovery_customer", "");
                }
            }
            catch { }
        }

        // Keep the receipt preview full height so it never shows a scrollbar even with few/no items.
        // Pads the grid with blank "filler" rows sized to one visible row.
        // Called from RefreshCart after items are drawn.
        private void PadCartFillerRows()
        {
            // Fills the cart grid with blank rows down to its visible height; nothing is added
            // when the row height is not positive or the real rows already fill the grid.
            if (dgvCart.RowTemplate.Height <= 0) return;
            int rowH = dgvCart.RowTemplate.Height;
            int headerH = dgvCart.ColumnHeadersHeight;
            int available = dgvCart.ClientSize.Height - headerH;
            if (available <= 0) available = 400; // pre-layout fallback
            // Example: client height 400, header 30, row height 28 gives 370 / 28 = 13, plus 2
            // makes 15; a cart of 5 lines gets 10 filler rows.
            int visibleRows = (available / rowH) + 2; // generous cover so no scroll arrows appear
            while (dgvCart.Rows.Count < visibleRows)
            {
                int r = dgvCart.Rows.Add("", "", "", "", "");
                // Match the paper colour so filler rows look blank
                dgvCart.Rows[r].Cells[1].Style.BackColor = dgvCart.DefaultCellStyle.BackColor;
                // If the grid has a button column at index 5, the filler row's button caption is
                // blanked so no button shows.
                if (dgvCart.Rows[r].Cells[5] is DataGridViewButtonCell b)
                    b.Value = "";
            }
        }
    }
}
