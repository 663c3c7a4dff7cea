/*
 * Reads and writes the local SQLite transactions and register_state tables through Dapper, with
 * each method opening its own connection from GetConnection. Transactions are found by offline_id
 * or transaction_number, and their credit note, sync and eTIMS columns are updated as records are
 * pushed to the server and fiscalized. The cash register is a single row with id 1 that holds the
 * balance, the open flag and the last Z-report time. Opening and closing the register also start a
 * background API call whose failures are ignored. The shift summary uses the last Z-report time
 * from that row as the start of the window of completed sales it totals.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using TelsaBex.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        public Transaction GetTransactionByOfflineId(string offlineId)
        {
            using var conn = GetConnection();
            // The LEFT JOIN keeps a transaction that has no items, and json_group_array folds its
            // items into one JSON array per transaction. With no items, SQLite still emits one
            // array element whose fields are all null.
            var dynamicRows = conn.Query(@"
                SELECT t.*, 
                    json_group_array(json_object(
                        'ProductId', ti.product_id,
                        'ProductName', ti.product_name,
                        'Quantity', ti.quantity,
                        'UnitPrice', ti.unit_price,
                        'LineTotal', ti.line_total
                    )) as items_json
                FROM transactions t
                LEFT JOIN transaction_items ti ON ti.transaction_id = t.offline_id
                WHERE t.offline_id = @offlineId
                GROUP BY t.offline_id", new { offlineId });
            // When no offline_id matches, the query yields no rows and FirstOrDefault returns
            // null.
            return MapTransactions(dynamicRows).FirstOrDefault();
        }

        // ── Credit Notes ──────────────────────────────────────────────────
        // Tracks partial/full credit notes linked to this transaction
        public void UpdateCreditNoteStatus(string txNumber, bool isFullyCredited, string creditedItemsJson)
        {
            using var conn = GetConnection();
            // The key is matched against both transaction_number and offline_id, so either
            // identifier works, and every row matching either one is updated. The status is
            // derived from the flag: true gives "FULL" and false gives "PARTIAL".
            conn.Execute(@"UPDATE transactions SET
                is_fully_credited = @full,
                credited_items_json = @items,
                credit_note_status = @status
                WHERE transaction_number = @txNo OR offline_id = @txNo",
                new { txNo = txNumber, full = isFullyCredited ? 1 : 0,
                      items = creditedItemsJson,
                      status = isFullyCredited ? "FULL" : "PARTIAL" });
        }

        public (bool IsCredited, string ItemsJson) GetCreditNoteStatus(string txNumber)
        {
            using var conn = GetConnection();
            try {
                // Uses the same two-column key match as UpdateCreditNoteStatus, so both methods
                // find the same row.
                var row = conn.QueryFirstOrDefault<dynamic>(
                    "SELECT is_fully_credited, credited_items_json FROM transactions WHERE transaction_number = @txNo OR offline_id = @txNo",
                    new { txNo = txNumber });
                // A missing row and any exception caught below both produce (false, ""), so a
                // database error reads the same as "not credited".
                if (row == null) return (false, "");
                // NULL columns fall back to 0 and "", which makes a never-credited row return
                // (false, "").
                return ((int)(row.is_fully_credited ?? 0) == 1, (string)(row.credited_items_json ?? ""));
            } catch { return (false, ""); }
        }

        // ── Sync Helpers ──────────────────────────────────────────────────────
        public void MarkTransactionSynced(string offlineId, string serverTransactionNumber = "")
        {
            using var conn = GetConnection();
            // If the server returned a transaction number, update our record
            if (!string.IsNullOrEmpty(serverTransactionNumber))
            {
                // The stored transaction_number is replaced only when the server supplied one. An
                // empty argument keeps the existing number.
                conn.Execute("UPDATE transactions SET sync_status = 'SYNCED', transaction_number = @txNo WHERE offline_id = @offlineId",
                    new { offlineId, txNo = serverTransactionNumber });
            }
            else
            {
                conn.Execute("UPDATE transactions SET sync_status = 'SYNCED' WHERE offline_id = @offlineId", new { offlineId });
            }
        }

        public void MarkTransactionFailed(string offlineId, string error)
        {
            using var conn = GetConnection();
            // Only sync_status changes here. The row keeps its other columns, and FAILED rows are
            // not counted by GetPendingCount.
            conn.Execute("UPDATE transactions SET sync_status = 'FAILED' WHERE offline_id = @offlineId", new { offlineId });
        }

        // On FAILED the callers pass the error text in the qrCode slot: it goes to etims_error, never to the QR
        public void UpdateEtimsStatus(string offlineId, string status, string invoiceNo, string cuNo, string qrCode, string scuId, string intrlData)
        {
            using var conn = GetConnection();
            bool failed = status == "FAILED";
            // Every eTIMS column is overwritten on each call. The comparison with "FAILED" is
            // case-sensitive, and any other status stores qrCode normally and clears etims_error
            // to "".
            conn.Execute(@"UPDATE transactions SET
                etims_status = @status,
                etims_invoice_no = @invoiceNo,
                etims_cu_no = @cuNo,
                etims_qr_code = @qr,
                etims_scu_id = @scuId,
                etims_intrl_data = @intrlData,
                etims_error = @error
                WHERE offline_id = @offlineId",
                new { offlineId, status, invoiceNo, cuNo, qr = failed ? "" : qrCode, scuId, intrlData, error = failed ? qrCode : "" });
        }

        public List<Transaction> GetSyncedUnfiscalizedTransactions()
        {
            using var conn = GetConnection();
            // Returns at most 50 rows, oldest first, so repeated calls work through the backlog in
            // batches. COALESCE treats a NULL etims_status as not fiscalized, and returns are
            // excluded whether is_return is NULL or 0.
            return MapTransactions(conn.Query(@"SELECT * FROM transactions
                WHERE sync_status = 'SYNCED'
                AND COALESCE(etims_status, '') <> 'FISCALIZED'
                AND (is_return IS NULL OR is_return = 0)
                ORDER BY created_at LIMIT 50"));
        }

        public int GetPendingCount()
        {
            using var conn = GetConnection();
            // Counts only rows still waiting to sync, not those marked FAILED.
            return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM transactions WHERE sync_status = 'PENDING'");
        }

        // ── Cash Register ─────────────────────────────────────────────────────
        public (decimal CashBalance, bool IsOpen) GetRegisterState()
        {
            using var conn = GetConnection();
            var row = conn.QueryFirstOrDefault<dynamic>("SELECT * FROM register_state WHERE id = 1");
            // With no register row, the register reads as closed with a zero balance.
            if (row == null) return (0, false);
            return ((decimal)row.cash_balance, row.is_open == 1);
        }

        public void UpdateRegisterBalance(decimal newBalance)
        {
            using var conn = GetConnection();
            // Only the row with id 1 is touched. If it does not exist, the update silently affects
            // nothing.
            conn.Execute("UPDATE register_state SET cash_balance = @newBalance WHERE id = 1",
                new { newBalance });
        }

        public void OpenRegister(decimal openingCash, int userId)
        {
            using var conn = GetConnection();
            conn.Execute(@"
                UPDATE register_state 
                SET cash_balance = @openingCash, is_open = 1, 
                    opened_at = @openedAt, opened_by_id = @userId
                WHERE id = 1",
                new
                {
                    openingCash,
                    openedAt = DateTime.Now.ToString("O"),
                    userId
                });
            // N2 formatting adds group separators, so 1500 is stored as text like "1,500.00" in
            // the current culture.
            SetSetting("opening_float", openingCash.ToString("N2"));
            // DateTime.Now is read again here, so this value can differ slightly from opened_at in
            // register_state.
            SetSetting("shift_opened_at", DateTime.Now.ToString("O"));
            
            // Sync to online
            var settings = LoadSettings();
            // This call is fire-and-forget. OpenRegister returns before it finishes, and a failed
            // API call leaves the local register open with no retry.
            Task.Run(async () =>
            {
                try { await Program.Api.SyncRegisterOpenAsync(settings.RegisterId, openingCash, userId); }
                catch { }
            });
        }

        public void CloseRegister()
        {
            using var conn = GetConnection();
            // The close time written here becomes the start of the next GetShiftSummary window.
            // cash_balance is left as it is.
            conn.Execute(@"
                UPDATE register_state 
                SET is_open = 0, last_z_report = @closedAt
                WHERE id = 1",
                new { closedAt = DateTime.Now.ToString("O") });
            
            // Sync to online
            var settings = LoadSettings();
            Task.Run(async () =>
            {
                try { await Program.Api.SyncRegisterCloseAsync(settings.RegisterId); }
                catch { }
            });
        }

        public bool IsRegisterOpen()
        {
            using var conn = GetConnection();
            // ExecuteScalar<int> gives 0 when the row is missing, so a missing row counts as
            // closed.
            var isOpen = conn.ExecuteScalar<int>("SELECT is_open FROM register_state WHERE id = 1");
            return isOpen == 1;
        }

        public string GetLastZReportTime()
        {
            using var conn = GetConnection();
            return conn.ExecuteScalar<string>(
                "SELECT last_z_report FROM register_state WHERE id = 1") ?? "";
        }

        public void SyncRegisterBalance(decimal balance, string registerName = "")
        {
            using var conn = GetConnection();
            // Has the same effect on the balance as UpdateRegisterBalance. The register name
            // setting is written only when a non-empty name is given.
            conn.Execute(@"
                UPDATE register_state 
                SET cash_balance = @balance
                WHERE id = 1",
                new { balance });
            if (!string.IsNullOrEmpty(registerName))
            {
                SetSetting("register_name", registerName);
            }
        }

        // Shift-to-date sales summary for the Z-report.
        // Sums total_amount by tender_type for all COMPLETED transactions
        // since the last Z-report close time (or since midnight if never closed).
        public (decimal cashTotal, decimal mpesaTotal, decimal cardTotal, decimal total, int saleCount) GetShiftSummary()
        {
            using var conn = GetConnection();
            // GetLastZReportTime opens a second connection while this one is still open.
            var lastZ = GetLastZReportTime();
            // Use last Z-close time as window start, or today midnight if never closed
            var since = string.IsNullOrEmpty(lastZ)
                ? DateTime.Today.ToString("O")
                : lastZ;

            // The filter compares date strings, and because it uses a strict greater-than, a sale
            // stamped exactly at the close time falls outside the window.
            var rows = conn.Query<dynamic>(
                "SELECT tender_type, total_amount FROM transactions " +
                "WHERE transaction_date > @since AND status = 'COMPLETED'",
                new { since })
                .ToList();

            decimal cashTotal = 0, mpesaTotal = 0, cardTotal = 0;
            foreach (var row in rows)
            {
                decimal amt = (decimal)(row.total_amount ?? 0);
                // A NULL tender_type is counted as CASH.
                string method = (row.tender_type ?? "CASH").ToString();
                switch (method)
                {
                    case "CASH":    cashTotal  += amt; break;
                    case "MPESA":   mpesaTotal += amt; break;
                    case "CREDIT":  cardTotal  += amt; break;   // map CREDIT → Card box
                    // Any tender type that is not matched above is added to cash, so total always
                    // equals the sum of every row. For example, CASH 100, MPESA 50 and an unknown
                    // 20 give cash 120, mpesa 50, card 0, total 170 and count 3.
                    default:        cashTotal  += amt; break;   // fallback
                }
            }
            // saleCount is the number of rows returned, so zero-amount sales are included in it.
            return (cashTotal, mpesaTotal, cardTotal, cashTotal + mpesaTotal + cardTotal, rows.Count);
        }
    }
}
