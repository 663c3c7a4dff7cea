/*
 * Moves data between the local database and the server. SyncAllPendingAsync and SyncNowAsync check
 * the server, post each pending transaction and mark it synced or failed by OfflineId. They store
 * fiscal data when a reply carries an invoice number, then try to fiscalize synced rows that still
 * lack one, and a shared _isSyncing flag makes an overlapping call return at once.
 * PreloadDataAsync pulls register, settings, products, locations, customers, promotions, users and
 * inventory in that order, each step isolated from the others. The timer and the dialog methods
 * drive SyncAllPendingAsync.
 */
using Newtonsoft.Json;
using System.Text;
using TelsaBex.Models;
using TelsaBex.Services;

namespace TelsaBex.Services;


public class SyncService
{
    private readonly DatabaseService _db;
    private readonly ApiService _api;
    /// <summary>
    /// Kept so StopAutoSync can dispose it; StartAutoSync assigns a new timer on each call.
    /// </summary>
    private System.Threading.Timer? _syncTimer;
    /// <summary>
    /// Set on entry and cleared in finally by both sync methods; a call that arrives while it is
    /// set returns an empty result, so overlapping runs do not post the same pending rows twice.
    /// </summary>
    private bool _isSyncing;

    /// <summary>
    /// Raised only by SyncNowAsync after a completed run or an exception, not on its in-progress or
    /// offline returns.
    /// </summary>
    public event Action<SyncResult>? OnSyncCompleted;
    /// <summary>
    /// Raised only by SyncNowAsync, when its second online check disagrees with the first.
    /// </summary>
    public event Action<bool>? OnOnlineStatusChanged;
    /// <summary>
    /// The arguments are offline id, invoice number, CU number and QR code, in that order.
    /// </summary>
    public event Action<string, string, string, string>? OnEtimsUpdate;

    public SyncService(DatabaseService db, ApiService api)
    {
        _db = db;
        _api = api;
    }

    /// <summary>
    /// The first run comes 10 seconds after start, then one every intervalSeconds on a thread-pool
    /// timer. The callback discards the returned counts and reports no progress, and a tick that
    /// lands during a run hits the _isSyncing guard.
    /// </summary>
    public void StartAutoSync(int intervalSeconds = 30)
    {
        _syncTimer = new System.Threading.Timer(
            async _ => await SyncAllPendingAsync(),
            null,
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(intervalSeconds));
    }

    /// <summary>
    /// Does nothing unless the server reports the fiscal service both online and configured. A
    /// reply counts as a success only with a non-empty invoice number, and anything else marks the
    /// row FAILED. Any exception ends the pass silently, so the SyncNowAsync result does not
    /// change.
    /// </summary>
    private async Task FiscalizePendingAsync()
    {
        try
        {
            var (online, configured) = await _api.GetEtimsStatusAsync();
            if (!online || !configured) return;

            var unfiscalized = _db.GetSyncedUnfiscalizedTransactions();
            foreach (var tx in unfiscalized)
            {
                var (success, invoiceNo, cuNo, qrCode, internalData) =
                    await _api.FiscalizeTransactionAsync(tx.TransactionNumber, tx.OfflineId);

                if (success && !string.IsNullOrEmpty(invoiceNo))
                {
                    _db.UpdateEtimsStatus(tx.OfflineId, "FISCALIZED", invoiceNo, cuNo, qrCode, "", internalData);
                    OnEtimsUpdate?.Invoke(tx.OfflineId, invoiceNo, cuNo, qrCode);
                }
                else
                {
                    _db.UpdateEtimsStatus(tx.OfflineId, "FAILED", "", "", invoiceNo, "", "");
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Fiscalized adds invoices from sync replies to those from the second pass, and failed adds
    /// sync failures to fiscalization failures. For example, 3 pending rows with 2 synced (one
    /// already invoiced) and 1 failed, then one fiscalized in the second pass, give (2, 2, 1).
    /// </summary>
    public async Task<(int synced, int fiscalized, int failed)> SyncAllPendingAsync(IProgress<string>? progress = null)
    {
        if (_isSyncing)
        {
            progress?.Report("⚠️ Sync already in progress...");
            return (0, 0, 0);
        }
        _isSyncing = true;

        int syncedCount     = 0;
        int fiscalizedCount = 0;
        int failedCount     = 0;

        try
        {
            bool online = await _api.CheckOnlineAsync();
            // Returns through finally, which clears the flag, without stamping last_sync.
            if (!online)
            {
                progress?.Report("❌ Offline — cannot sync");
                return (0, 0, 0);
            }
            progress?.Report("✅ Server online");

            // ── Sync pending transactions ──────────────────────────────────
            var pending = _db.GetPendingTransactions();
            progress?.Report($"📤 Syncing {pending.Count} pending transaction(s)...");

            foreach (var tx in pending)
            {
                var (success, syncRef, invoiceNo, cuNo, qrCode, scuId, intrlData) =
                    await _api.SyncTransactionAsync(tx);

                // On success, syncRef is stored as the server reference; on failure, the same
                // value is stored and shown as the failure text.
                if (success)
                {
                    _db.MarkTransactionSynced(tx.OfflineId, syncRef);
                    syncedCount++;
                    progress?.Report($"  ✅ Synced: {syncRef}");

                    // Only some sync replies carry an invoice number; rows without one are left
                    // for the fiscalization pass below.
                    if (!string.IsNullOrEmpty(invoiceNo))
                    {
                        _db.UpdateEtimsStatus(tx.OfflineId, "FISCALIZED", invoiceNo, cuNo, qrCode, scuId, intrlData);
                        fiscalizedCount++;
                        OnEtimsUpdate?.Invoke(tx.OfflineId, invoiceNo, cuNo, qrCode);
                        progress?.Report($"  ✅ Fiscalized: Invoice #{invoiceNo}");
                    }
                }
                else
                {
                    _db.MarkTransactionFailed(tx.OfflineId, syncRef);
                    failedCount++;
                    progress?.Report($"  ❌ Failed: {syncRef}");
                }
            }

            // ── Fiscalize synced-but-not-fiscalized ───────────────────────
            var unfiscalized = _db.GetSyncedUnfiscalizedTransactions();
            // Queried after the pending loop has written its results. Unlike SyncNowAsync, this
            // pass does not first ask whether the fiscal service is online and configured.
            if (unfiscalized.Count > 0)
            {
                progress?.Report($"📋 Fiscalizing {unfiscalized.Count} unfiscalized transaction(s)...");

                foreach (var tx in unfiscalized)
                {
                    var (success, invoiceNo, cuNo, qrCode, internalData) =
                        await _api.FiscalizeTransactionAsync(tx.TransactionNumber, tx.OfflineId);

                    // A success flag with a blank invoice number is still recorded and counted as
                    // a failure.
                    if (success && !string.IsNullOrEmpty(invoiceNo))
                    {
                        _db.UpdateEtimsStatus(tx.OfflineId, "FISCALIZED", invoiceNo, cuNo, qrCode, "", internalData);
                        OnEtimsUpdate?.Invoke(tx.OfflineId, invoiceNo, cuNo, qrCode);
                        fiscalizedCount++;
                        progress?.Report($"  ✅ {tx.TransactionNumber} → Invoice #{invoiceNo}");
                    }
                    else
                    {
                        _db.UpdateEtimsStatus(tx.OfflineId, "FAILED", "", "", invoiceNo, "", "");
                        failedCount++;
                        progress?.Report($"  ❌ {tx.TransactionNumber}: {invoiceNo}");
                    }
                }
            }

            progress?.Report($"✅ Done — {syncedCount} synced, {fiscalizedCount} fiscalized, {failedCount} failed");
            // A display-style timestamp, reached only when the run finishes without an exception;
            // preload writes its own stamp in round-trip O format.
            _db.SetSetting("last_sync", DateTime.Now.ToString("dd MMM yyyy HH:mm:ss"));
        }
        catch (Exception ex)
        {
            progress?.Report($"❌ Error: {ex.Message}");
        }
        finally
        {
            _isSyncing = false;
        }

        return (syncedCount, fiscalizedCount, failedCount);
    }

    public void StopAutoSync()
    {
        _syncTimer?.Dispose();
        _syncTimer = null;
    }

    /// <summary>
    /// Does the same push as SyncAllPendingAsync, but returns a SyncResult and raises events.
    /// Fiscalization runs afterwards through FiscalizePendingAsync, and its outcome is not counted
    /// in the result.
    /// </summary>
    public async Task<SyncResult> SyncNowAsync()
    {
        if (_isSyncing)
            return new SyncResult { Message = "Sync already in progress" };

        _isSyncing = true;
        var result = new SyncResult();

        try
        {
            var wasOnline = await _api.CheckOnlineAsync();
            if (!wasOnline)
            {
                result.Message = "Offline - transactions saved locally, will sync when online";
                return result;
            }

            // An offline first check has already returned, so the event can only fire as false:
            // true then false raises OnOnlineStatusChanged(false) and returns the offline message.
            var isOnline = await _api.CheckOnlineAsync();
            if (wasOnline != isOnline)
                OnOnlineStatusChanged?.Invoke(isOnline);

            if (!isOnline)
            {
                result.Message = "Offline — transactions will sync when connected";
                return result;
            }

            var pending = _db.GetPendingTransactions();
            foreach (var tx in pending)
            {
                var (success, syncRef, invoiceNo, cuNo, qrCode, scuId, intrlData) = await _api.SyncTransactionAsync(tx);

                if (success)
                {
                    _db.MarkTransactionSynced(tx.OfflineId, syncRef);
                    result.Synced++;

                    if (!string.IsNullOrEmpty(invoiceNo))
                    {
                        _db.UpdateEtimsStatus(tx.OfflineId, "FISCALIZED", invoiceNo, cuNo, qrCode, scuId, intrlData);
                        OnEtimsUpdate?.Invoke(tx.OfflineId, invoiceNo, cuNo, qrCode);
                    }
                }
                else
                {
                    _db.MarkTransactionFailed(tx.OfflineId, syncRef);
                    result.Failed++;
                }
            }

            // Success is set before fiscalization, and FiscalizePendingAsync catches its own
            // exceptions, so it cannot turn the result into a failure; Message depends only on
            // Synced.
            result.Success = true;
            result.Message = result.Synced > 0
                ? $"Synced {result.Synced} transaction(s)"
                : "All up to date";

            _db.SetSetting("last_sync", DateTime.Now.ToString("dd MMM yyyy HH:mm:ss"));

            await FiscalizePendingAsync();
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Sync error: {ex.Message}";
        }
        finally
        {
            _isSyncing = false;
        }

        OnSyncCompleted?.Invoke(result);
        return result;
    }

    /// <summary>
    /// Relies on the API's current IsOnline value rather than a fresh check. Each section has its
    /// own try, so a failure is reported as a warning and the next section still runs.
    /// </summary>
    public async Task PreloadDataAsync(IProgress<string>? progress = null)
    {
        if (!_api.IsOnline) return;

        // ── Register ──────────────────────────────────────────────────
        try
        {
            progress?.Report("Fetching register info...");
            await _api.SyncQueuedLoyaltyAsync();
            var settings = _db.LoadSettings();
            // Only balance and name are used; the register number and the last two values are
            // ignored.
            var (balance, regName, regNumber, _, _) = await _api.FetchRegisterAsync(settings.RegisterId);
            _db.SyncRegisterBalance(balance, regName);
            if (!string.IsNullOrEmpty(regName)) { settings.RegisterName = regName; _db.SaveSettings(settings); }
            progress?.Report($"✅ Register: {regName} — KES {balance:N2}");
        }
        catch (Exception ex) { progress?.Report($"⚠️ Register error: {ex.Message}"); }

        // ── Business Settings ─────────────────────────────────────────
        try
        {
            progress?.Report("Fetching business settings...");
            var ok = await _api.FetchBusinessSettingsAsync();
            progress?.Report(ok ? "✅ Business settings synced" : "⚠️ Business settings not available");
        }
        catch (Exception ex) { progress?.Report($"⚠️ Business settings error: {ex.Message}"); }

        // ── Products ──────────────────────────────────────────────────
        try
        {
            progress?.Report("Downloading products...");
            var products = await _api.FetchProductsAsync();
            var settings = _db.LoadSettings();
            int saved = 0;
            foreach (var p in products)
            {
                try
                {
                    _db.UpsertProduct(p, "");
                    // Product-level stock goes to location 0 of the configured branch, only when
                    // both stock and BranchId are above zero. Thanks to the per-product try, a bad
                    // row is skipped and left out of saved, e.g. 120/123.
                    if (p.StockQty > 0 && settings.BranchId > 0)
                    {
                        _db.UpsertInventory(p.Id, 0, settings.BranchId, p.StockQty);
                    }
                    saved++;
                }
                catch { }
            }
            progress?.Report($"✅ {saved}/{products.Count} products cached");
        }
        catch (Exception ex) { progress?.Report($"⚠️ Products error: {ex.Message}"); }

        // ── Locations ─────────────────────────────────────────────────
        try
        {
            progress?.Report("Downloading locations...");
            var locations = await _api.FetchLocationsAsync();
            var settings  = _db.LoadSettings();
            foreach (var loc in locations)
            {
                if (loc.BranchId == 0) loc.BranchId = settings.BranchId;
                _db.UpsertLocation(loc);
            }
            progress?.Report($"✅ {locations.Count} locations cached");
        }
        catch (Exception ex) { progress?.Report($"⚠️ Locations error: {ex.Message}"); }

        // ── Customers ─────────────────────────────────────────────────
        try
        {
            progress?.Report("Downloading customers...");
            var customers = await _api.FetchCustomersAsync();
            foreach (var c in customers) _db.UpsertCustomer(c);
            progress?.Report($"✅ {customers.Count} customers cached");
        }
        catch (Exception ex) { progress?.Report($"⚠️ Customers error: {ex.Message}"); }

        // ── Promotions ────────────────────────────────────────────────
        try
        {
            var promos = await _api.FetchActivePromotionsAsync();
            _db.SavePromotions(promos);
            progress?.Report($"✅ {promos.Count} active promotion(s) cached");
        }
        catch (Exception ex) { progress?.Report($"⚠️ Promotions error: {ex.Message}"); }

        // ── Users ─────────────────────────────────────────────────────
        try
        {
            progress?.Report("Downloading users...");
            var users = await _api.FetchUsersAsync();
            // Local users are cleared only when the server returns at least one, so an empty reply
            // keeps the existing logins. Entries with an empty Username are skipped but still
            // included in the reported count.
            if (users.Count > 0)
            {
                _db.ClearUsers();
                foreach (var u in users) { if (!string.IsNullOrEmpty(u.Username)) _db.UpsertUser(u); }
                var managerCount = users.Count(u => u.Role == "MANAGER" || u.Role == "HQ" || u.Role == "SUPER_ADMIN");
                progress?.Report($"✅ {users.Count} users cached ({managerCount} managers)");
            }
            else
                progress?.Report("⚠️ No users returned from server");
        }
        catch (Exception ex) { progress?.Report($"⚠️ Users error: {ex.GetType().Name}: {ex.Message}"); }

        // ── Inventory levels ──────────────────────────────────────────
        try
        {
            progress?.Report("Downloading inventory levels...");
            var inventory = await _api.FetchInventoryAsync();
            // As with users, an empty reply keeps the local levels. When data arrives,
            // ClearInventory runs after the product section has written its location-0 stock rows.
            if (inventory.Count > 0)
            {
                _db.ClearInventory();
                foreach (var inv in inventory)
                    _db.UpsertInventory(inv.productId, inv.locationId, inv.branchId, inv.qty);
                progress?.Report($"✅ {inventory.Count} inventory records synced");
            }
            else
                progress?.Report("⚠️ No inventory data returned");
        }
        catch (Exception ex) { progress?.Report($"⚠️ Inventory error: {ex.Message}"); }

        // Written whenever the online check passed, even if every section failed, since each
        // section catches its own errors.
        _db.SetSetting("last_preload", DateTime.Now.ToString("O"));
        progress?.Report("✅ Sync complete — opening POS...");
    }

    /// <summary>
    /// Shows the form without blocking and pumps messages so it paints before the sync awaits. A
    /// Resync click during the first run hits the _isSyncing guard and logs the in-progress
    /// warning.
    /// </summary>
    public async Task ShowSyncDialogAsync(Form? owner = null)
    {
        var dlg = new TelsaBex.Forms.SyncStatusForm();
        dlg.Show(owner);
        Application.DoEvents();
        dlg.ResyncButton.Click += async (s, e) => { dlg.SetProgress(true); await SyncIntoDialogAsync(dlg); };
        await SyncIntoDialogAsync(dlg);
    }

    private async Task SyncIntoDialogAsync(TelsaBex.Forms.SyncStatusForm dlg)
    {
        dlg.SetTitle("Syncing Data", $"Connected — {DateTime.Now:HH:mm:ss}");
        dlg.AddLine($"=== RMS Plus Sync  {DateTime.Now:dd MMM yyyy HH:mm}");

        // Progress<T> posts each message to the synchronization context current at construction,
        // so AddLine runs there rather than on the sync's thread.
        var progress = new Progress<string>(msg => dlg.AddLine(msg));
        var (synced, fiscalized, failed) = await SyncAllPendingAsync(progress);

        dlg.AddLine($"=== Complete: {synced} synced | {fiscalized} fiscalized | {failed} failed");
        dlg.FinishSync();
    }

    /// <summary>
    /// Runs the product download and save outside the _isSyncing guard, and even when the server
    /// reported offline. It records each failed product by name and compares the saved count with
    /// the database total.
    /// </summary>
    public async Task<string> DiagnosticSyncAsync()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== RMS Plus Sync Diagnostic ===");
        sb.AppendLine($"Time: {DateTime.Now:dd MMM yyyy HH:mm:ss}");
        var online = await _api.CheckOnlineAsync();
        sb.AppendLine($"Server: {online}");

        // Test products API
        try
        {
            var products = await _api.FetchProductsAsync();
            sb.AppendLine($"✅ Products API: {products.Count} returned");
            var settings = _db.LoadSettings();
            int saved = 0;
            foreach (var p in products)
            {
                try { _db.UpsertProduct(p, "");
                    if (p.StockQty > 0 && settings.BranchId > 0)
                        _db.UpsertInventory(p.Id, 0, settings.BranchId, p.StockQty);
                    saved++; }
                catch (Exception ex) { sb.AppendLine($"  ✘ Save failed [{p.Name}]: {ex.Message}"); }
            }
            sb.AppendLine($"✅ Products saved: {saved}/{products.Count}");
            sb.AppendLine($"✅ Products in DB: {_db.GetProductCount()}");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"❌ Products FAILED: {ex.GetType().Name}: {ex.Message}");
        }

        return sb.ToString();
    }
}
