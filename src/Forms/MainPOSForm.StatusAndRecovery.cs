/*
 * Drives the main sale screen's Shift-relabelled function-key tiles, its status bar, the voiding
 * of empty pending sales and the recovery of a sale cut short when the app closed. Shift press and
 * release flip _shiftKeyHeld, so the tiles are redrawn once per press. The sync path runs the sync
 * dialog and then pulls stock and business settings from the server, ignoring failures. It then
 * refreshes the pending count and opens the unsynced list. Crash recovery checks a saved cart
 * first and looks at abandoned held carts only when no saved cart with items exists.
 */
using System.Drawing.Drawing2D;
using System.Net.Http;
using TelsaBex.Models;
using TelsaBex.Services;

namespace TelsaBex.Forms
{
    public partial class MainPOSForm : Form
    {
        // ══════════════════════════════════════════════════════════════
        // SHIFT KEY TRACKING
        // ══════════════════════════════════════════════════════════════
        private bool _shiftKeyHeld;

        private void OnShiftKeyDown(object? sender, KeyEventArgs e)
        {
            // The _shiftKeyHeld guard turns repeated KeyDown events during one held press into
            // no-ops, so ApplyShiftState runs once per press.
            if (e.KeyCode == Keys.ShiftKey && !_shiftKeyHeld)
            {
                _shiftKeyHeld = true;
                ApplyShiftState(true);
            }
        }

        private void OnShiftKeyUp(object? sender, KeyEventArgs e)
        {
            // A release resets the tiles only after a press was recorded; a KeyUp without a
            // matching KeyDown is ignored.
            if (e.KeyCode == Keys.ShiftKey && _shiftKeyHeld)
            {
                _shiftKeyHeld = false;
                ApplyShiftState(false);
            }
        }

        // Holding Shift relabels the F10/F11 keypad tiles to their shifted actions
        private void ApplyShiftState(bool shifted)
        {
            foreach (var (p, fn) in fkPanels)
            {
                // A tile turns active only while shifted and when its number has an entry in
                // shiftFkeyDefs; the other tiles stay white with their normal label even while
                // Shift is held.
                bool active = shifted && shiftFkeyDefs.ContainsKey(fn);
                p.BackColor = active ? Color.FromArgb(13, 148, 136) : Color.White;
                // Tag is replaced with a (number, label, active) tuple. The normal label comes
                // from fkeyDefs via First, so every tile number must have a definition there or
                // First throws.
                p.Tag = (fn, active ? shiftFkeyDefs[fn] : fkeyDefs.First(d => d.Number == fn).Label, active);
                p.Invalidate();
            }
        }

        /// <summary>
        /// This applies the shifted look without setting _shiftKeyHeld, so a later Shift release
        /// does not reset the tiles.
        /// </summary>
        private void ShowShiftLabels() => ApplyShiftState(true);

        // ══════════════════════════════════════════════════════════════
        // STATUS BAR
        // ══════════════════════════════════════════════════════════════
        private async Task SyncAndShowUnsyncedAsync(Button btnUnsynced)
        {
            // The button stays disabled until the inventory and settings refreshes finish, so it
            // cannot be clicked again mid-sync.
            btnUnsynced.Enabled = false;
            btnUnsynced.Text = "Syncing...";
            await Program.Sync.ShowSyncDialogAsync(this);

            // ── Refresh stock levels from the server ─────────────────────────
            try
            {
                var inventory = await Program.Api.FetchInventoryAsync();
                // Local stock is cleared only when the server returned records to replace it. An
                // empty result leaves the existing table as it is.
                if (inventory.Count > 0)
                {
                    Program.Database.ClearInventory();
                    foreach (var rec in inventory)
                        Program.Database.UpsertInventory(rec.productId, rec.locationId, rec.branchId, rec.qty);
                }
            }
            catch { }

            // ── Refresh business settings ────────────────────────────────────
            try
            {
                // A failure here or in the stock refresh is swallowed, so the unsynced list still
                // opens afterwards.
                await Program.Api.FetchBusinessSettingsAsync();
                // _settings is reloaded only when the fetch did not throw.
                _settings = Program.Database.LoadSettings();
            }
            catch { }

            btnUnsynced.Enabled = true;
            // This also overwrites the "Syncing..." text set at the start.
            RefreshUnsyncedButton();
            new UnsyncedTransactionsForm().ShowDialog();
        }

        private void RefreshUnsyncedButton()
        {
            if (Controls.Find("btnUnsynced", true).FirstOrDefault() is not Button btnUnsynced) return;
            var pending = Program.Database.GetPendingCount();
            // For example, 3 pending gives "↺ 3 pending" in orange, and 0 pending gives "↺  Sync"
            // in grey.
            btnUnsynced.Text = pending > 0 ? $"↺ {pending} pending" : "↺  Sync";
            btnUnsynced.ForeColor = pending > 0
                ? Color.FromArgb(243, 156, 18)
                : Color.FromArgb(127, 140, 141);
            btnUnsynced.FlatAppearance.BorderColor = pending > 0
                ? Color.FromArgb(243, 156, 18)
                : Color.FromArgb(60, 70, 80);
        }

        private void RefreshCustBar()
        {
            // If no Label with this name exists anywhere in the control tree, the method does
            // nothing.
            if (Controls.Find("lblCustInfo", true).FirstOrDefault() is not Label lblInfo) return;
            lblInfo.Text = _selectedCustomer != null
                ? $"👤 {_selectedCustomer.FullName}  |  {_selectedCustomer.Phone}"
                : "No customer selected";
            lblInfo.ForeColor = _selectedCustomer != null
                ? Color.FromArgb(39, 174, 96)
                : Color.FromArgb(127, 140, 141);
        }

        private void FocusSearch() => txtSearch.Focus();

        // Sales saved without any line can never be pushed: take them out of the pending queue
        private void AutoReconcileEmptyTxns()
        {
            // Only pending transactions with zero items are touched. Both Status and SyncStatus
            // become VOID, which drops them from the pending count shown on the sync button.
            foreach (var t in Program.Database.GetPendingTransactions().Where(t => t.Items.Count == 0))
            {
                t.Status = "VOID";
                t.SyncStatus = "VOID";
                Program.Database.SaveTransaction(t);
            }
            RefreshCart();
            RefreshUnsyncedButton();
        }

        private void OnSettingsClick(object? sender, EventArgs e)
        {
            OpenSettingsGated();
        }

        private void OnStatusClockTick(object? sender, EventArgs e)
        {
            // The date and time are separated by two spaces.
            lblStatusTime.Text = DateTime.Now.ToString("dd-MMM-yy  HH:mm:ss");
        }

        private async void OnOnlineStatusTick(object? sender, EventArgs e)
        {
            await UpdateOnlineStatus();
        }

        // ── Location / customer lookups ──────────────────────────────────
        private static bool IsLocationButton(Button b, int defLocId)
        {
            // Every location button's Tag must hold a Location, otherwise the cast throws.
            return ((Location)b.Tag!).Id == defLocId;
        }

        private static bool MatchesCardOrPhone(Customer c, string cardQ)
        {
            // The loyalty card is compared ignoring case. On a miss, the phone is compared with
            // spaces stripped from both sides and a null phone treated as empty, so "0712 345 678"
            // matches the query "0712345678".
            if (!string.Equals(c.LoyaltyCard, cardQ, StringComparison.OrdinalIgnoreCase))
                return string.Equals((c.Phone ?? "").Replace(" ", ""), cardQ.Replace(" ", ""),
                    StringComparison.OrdinalIgnoreCase);
            return true;
        }

        // ══════════════════════════════════════════════════════════════
        // CRASH RECOVERY
        // ══════════════════════════════════════════════════════════════
        private async Task RestoreUnsavedSaleAsync()
        {
            // Any exception ends recovery silently. For example, unreadable cart JSON skips the
            // held-cart check and leaves both recovery settings in place.
            try
            {
                // This falls back to 0 when nobody is signed in; the value scopes the held-cart
                // lookup.
                var userId = Program.Auth.CurrentUser?.Id ?? 0;

                // ── Cart saved when the app closed unexpectedly ──────────────
                var savedCart = Program.Database.GetSetting("crash_recovery_cart", "");
                if (!string.IsNullOrEmpty(savedCart))
                {
                    var items = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CartItem>>(savedCart);
                    // A saved cart that deserializes to null or to no items does not return here;
                    // it falls through to the held-cart check.
                    if (items != null && items.Count > 0)
                    {
                        var total = items.Sum(i => i.LineTotal);
                        var ans = MessageBox.Show(
                            $"An unsaved transaction was found ({items.Count} item(s), KES {total:N2}).\n\n" +
                            "Would you like to restore it and continue?",
                            "Restore Unsaved Transaction",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button1);
                        // Answering No keeps the current cart untouched.
                        if (ans == DialogResult.Yes)
                        {
                            _cart.Clear();
                            _cart.AddRange(items);
                            var savedCustomer = Program.Database.GetSetting("crash_recovery_customer", "");
                            if (!string.IsNullOrEmpty(savedCustomer))
                            {
                                try
                                {
                                    // Unreadable customer JSON is ignored, and _selectedCustomer
                                    // keeps its previous value.
                                    _selectedCustomer = Newtonsoft.Json.JsonConvert.DeserializeObject<Customer>(savedCustomer);
                                }
                                catch { }
                            }
                            RefreshCart();
                            // The label is set here with a star and teal colour rather than
                            // through RefreshCustBar, which would show name and phone.
                            if (_selectedCustomer != null)
                            {
                                var lblCustInfo = Controls.Find("lblCustInfo", true).FirstOrDefault() as Label;
                                if (lblCustInfo != null)
                                {
                                    lblCustInfo.Text = "⭐ " + _selectedCustomer.FullName;
                                    lblCustInfo.ForeColor = Color.FromArgb(13, 148, 136);
                                }
                            }
                            ShowSyncToast($"Transaction restored — {_cart.Count} item(s)");
                        }
                        // Both keys are cleared on either answer, so this prompt appears at most
                        // once per saved cart.
                        Program.Database.SetSetting("crash_recovery_cart", "");
                        Program.Database.SetSetting("crash_recovery_customer", "");
                        return;
                    }
                }

                // ── Abandoned held cart ──────────────────────────────────────
                var abandoned = Program.Database.GetHeldCarts(userId.ToString())
                    .Where(h => h.label.StartsWith("ABANDONED"))
                    .ToList();
                if (!abandoned.Any())
                    return;

                // Only the first abandoned cart is offered per call; any others stay stored for
                // later starts.
                var held = abandoned[0];
                var heldId    = held.id;
                var itemCount = held.itemCount;
                var heldTotal = held.total;
                var heldAt    = held.heldAt;
                var restore = MessageBox.Show(
                    $"An incomplete sale was found from {heldAt:dd MMM HH:mm}.\n" +
                    $"Items: {itemCount}   Total: KES {heldTotal:N2}\n\n" +
                    "Would you like to restore it and continue?",
                    "Restore Incomplete Sale",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);
                if (restore == DialogResult.Yes)
                {
                    var json = Program.Database.GetHeldCartJson(heldId);
                    // If the stored JSON is empty or holds no items, the cart is left as it was,
                    // yet the held entry is still deleted below.
                    if (!string.IsNullOrEmpty(json))
                    {
                        var items = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CartItem>>(json);
                        if (items != null && items.Count > 0)
                        {
                            _cart.Clear();
                            _cart.AddRange(items);
                            RefreshCart();
                            ShowSyncToast($"Sale restored — {_cart.Count} item(s)");
                        }
                    }
                }
                // The held cart is deleted whether the user accepted or declined.
                Program.Database.DeleteHeldCart(heldId);
            }
            catch { }
        }
    }
}
