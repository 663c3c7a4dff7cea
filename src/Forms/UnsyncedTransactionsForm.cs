/*
 * Shows the transactions the local database reports as not yet synced, with a count and KES total,
 * the API's online state, and a button to start a sync by hand. The constructor builds the header,
 * stats bar, status bar, grid and button bar, then calls LoadData to fill them. The Sync Now
 * handler awaits Program.Sync.SyncNowAsync, reports the counts it returns, and calls LoadData
 * again to refresh the same grid and label. LoadData works on the dgv and lblStats fields, so the
 * constructor must assign them before its first LoadData call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelsaBex.Models;

namespace TelsaBex.Forms
{
    public class UnsyncedTransactionsForm : Form
    {
        /// <summary>
        /// These initial instances are replaced in the constructor; LoadData uses whatever dgv and
        /// lblStats hold when it runs, which is why it is only called after both are reassigned.
        /// </summary>
        private DataGridView dgv = new();
        private Label lblStats = new();
        private Button btnSync = new();
        /// <summary>
        /// Replaced wholesale on every LoadData call, so it always holds the latest database result
        /// and never accumulates rows across refreshes.
        /// </summary>
        private List<Transaction> _pending = new();

        public UnsyncedTransactionsForm()
        {
            Helpers.ScreenScale.SetFormSize(this, 1000, 700);
            Text = "Unsynced Transactions";
            Size = new Size(700, 540);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            MaximizeBox = false;
            MinimumSize = new Size(600, 400);

            // Header
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 55, BackColor = Color.FromArgb(231, 76, 60) };
            pnlHeader.Controls.Add(new Label { Text = "⚠  Unsynced Transactions", Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = Color.White, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });

            // Stats bar
            var pnlStats = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(255, 245, 245), Padding = new Padding(12, 8, 12, 8) };
            lblStats = new Label { Font = new Font("Segoe UI", 9), ForeColor = Color.FromArgb(192, 57, 43), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            pnlStats.Controls.Add(lblStats);

            // Online status
            var pnlStatus = new Panel { Dock = DockStyle.Top, Height = 28, Padding = new Padding(12, 5, 12, 5) };
            var lblStatus = new Label
            {
                Font = new Font("Segoe UI", 8),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Online state is read once here, so this status text and colour do not change while
            // the form stays open, even if connectivity changes.
            bool online = Program.Api.IsOnline;
            lblStatus.Text = online ? "🟢 Online — transactions will sync automatically" : "🔴 Offline — transactions saved locally, will sync when connected";
            lblStatus.ForeColor = online ? Color.FromArgb(39, 174, 96) : Color.FromArgb(231, 76, 60);
            pnlStatus.BackColor = online ? Color.FromArgb(240, 255, 240) : Color.FromArgb(255, 245, 245);
            pnlStatus.Controls.Add(lblStatus);

            // DataGridView
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Segoe UI", 9),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                GridColor = Color.FromArgb(240, 240, 240),
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            };
            dgv.Columns.AddRange(new DataGridViewColumn[]
            {
                new DataGridViewTextBoxColumn { HeaderText="Date & Time", Width=140 },
                new DataGridViewTextBoxColumn { HeaderText="Transaction #", Width=160 },
                new DataGridViewTextBoxColumn { HeaderText="Tender", Width=80, DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleCenter} },
                new DataGridViewTextBoxColumn { HeaderText="Items", Width=55, DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleCenter} },
                new DataGridViewTextBoxColumn { HeaderText="Total", Width=110, DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleRight, Font=new Font("Segoe UI",9,FontStyle.Bold)} },
                new DataGridViewTextBoxColumn { HeaderText="Status", Width=90, DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleCenter} },
            });
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(231, 76, 60);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersHeight = 34;
            dgv.RowTemplate.Height = 36;
            dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(252, 252, 254);

            // Button bar
            var pnlButtons = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                BackColor = Color.FromArgb(248, 249, 250),
                Padding = new Padding(12, 10, 12, 10)
            };
            var tlp = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
            };
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));

            // Enabled and colour take their own reading of IsOnline, so an offline form starts
            // with a grey, disabled button.
            btnSync = new Button
            {
                Text = "🔄  Sync Now",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                BackColor = Program.Api.IsOnline ? Color.FromArgb(52, 152, 219) : Color.FromArgb(189, 195, 199),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 6, 0),
                Enabled = Program.Api.IsOnline
            };
            btnSync.FlatAppearance.BorderSize = 0;
            // The button is disabled before the await so a second click cannot start an
            // overlapping sync. After the await, WinForms resumes on the UI thread, so the message
            // box and control updates below run safely on the form.
            btnSync.Click += async (s, e) =>
            {
                btnSync.Enabled = false;
                btnSync.Text = "Syncing...";
                var result = await Program.Sync.SyncNowAsync();
                // Synced takes priority: Synced=2, Failed=1 reports "2 synced" with an Information
                // icon; Synced=0, Failed=3 reports the failures; both zero shows "No transactions
                // to sync", which also uses the Warning icon.
                MessageBox.Show(
                    result.Synced > 0 ? $"✅ {result.Synced} transaction(s) synced successfully" :
                    result.Failed > 0 ? $"⚠ {result.Failed} transaction(s) failed to sync" :
                    "No transactions to sync",
                    "Sync Result", MessageBoxButtons.OK,
                    result.Synced > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // Reloads from the database so synced transactions drop out of the grid and the
                // count and total are recalculated.
                LoadData();
                // Re-reads online state instead of simply re-enabling, so if the connection
                // dropped during the sync the button stays disabled.
                btnSync.Enabled = Program.Api.IsOnline;
                btnSync.Text = "🔄  Sync Now";
            };

            var lblInfo = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.Gray
            };

            var btnClose = new Button
            {
                Text = "Close",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10),
                BackColor = Color.FromArgb(189, 195, 199),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => Close();

            tlp.Controls.Add(btnSync, 0, 0);
            tlp.Controls.Add(lblInfo, 1, 0);
            tlp.Controls.Add(btnClose, 2, 0);

            pnlButtons.Controls.Add(tlp);

            // Docked controls are laid out from the last added to the first, so the header ends up
            // on top, then stats and status below it, buttons at the bottom, and the grid, added
            // first, fills what remains.
            Controls.Add(dgv);
            Controls.Add(pnlButtons);
            Controls.Add(pnlStatus);
            Controls.Add(pnlStats);
            Controls.Add(pnlHeader);

            LoadData();
        }

        private void LoadData()
        {
            _pending = Program.Database.GetPendingTransactions();
            // Sum over an empty list yields 0, so the empty case needs no special handling here.
            var totalAmt = _pending.Sum(t => t.TotalAmount);

            lblStats.Text = _pending.Count > 0
                ? $"  {_pending.Count} unsynced transaction(s)  |  Total: KES {totalAmt:N2}  |  Will sync automatically when online"
                : $"  0 unsynced transaction(s)  |  Total: KES 0.00  |  All transactions are synced";

            dgv.Rows.Clear();
            // Any empty-state panel from an earlier call is removed first; it is found by its
            // Name, so repeated refreshes never stack several of them.
            foreach (var ctrl in Controls.OfType<Panel>().Where(p => p.Name == "pnlEmpty").ToList())
                Controls.Remove(ctrl);

            if (_pending.Count == 0)
            {
                // The grid is hidden rather than removed so it keeps its docking position and can
                // be shown again on a later refresh.
                dgv.Visible = false;
                var lblEmpty = new Label
                {
                    Text = "✅   All transactions are synced!",
                    Font = new Font("Segoe UI", 12, FontStyle.Bold),
                    ForeColor = Color.FromArgb(39, 174, 96),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                var pnlEmpty = new Panel { Name = "pnlEmpty", Dock = DockStyle.Fill, BackColor = Color.White };
                pnlEmpty.Controls.Add(lblEmpty);
                Controls.Add(pnlEmpty);
                // Controls.Add put the panel at the end of the collection, which would dock it
                // first and let it fill the whole form; moving it to the grid's index makes it
                // dock in the grid's place and take only the space left by the header and button
                // panels.
                Controls.SetChildIndex(pnlEmpty, Controls.IndexOf(dgv));
            }
            else
            {
                dgv.Visible = true;

                foreach (var t in _pending)
                {
                    // Values are given in column order, and Rows.Add returns the new row's index,
                    // which the styling lines below use.
                    var row = dgv.Rows.Add(
                        t.TransactionDate.ToString("dd MMM yyyy HH:mm"),
                        t.TransactionNumber,
                        t.TenderType,
                        t.Items.Count,
                        $"KES {t.TotalAmount:N2}",
                        t.SyncStatus);

                    // Only the exact status "FAILED" is shown in red; every other status, whatever
                    // its text, gets the orange colour.
                    var color = t.SyncStatus == "FAILED" ? Color.FromArgb(192, 57, 43) : Color.FromArgb(243, 156, 18);
                    // Cells[5] is the Status column, the sixth column added in the constructor.
                    dgv.Rows[row].Cells[5].Style.ForeColor = color;
                    dgv.Rows[row].Cells[5].Style.Font = new Font("Segoe UI", 9, FontStyle.Bold);

                    if (t.CreatedOffline)
                    {
                        // A row's own DefaultCellStyle takes precedence over the grid's
                        // alternating-row colour, so offline-created rows keep this tint on every
                        // line.
                        dgv.Rows[row].DefaultCellStyle.BackColor = Color.FromArgb(255, 253, 245);
                    }
                }
            }
        }
    }
}
