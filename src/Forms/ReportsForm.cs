/*
 * Shows one day's sales: a date picker and Load button drive LoadData, which fills four summary
 * cards and a transaction grid from Program.Database. The card value labels are created by
 * MakeSummaryCard and handed back through out parameters into fields, which LoadData then
 * rewrites. LoadData runs once during construction with today's date and again on each Load click,
 * and also sets ReconcileNeeded from the loaded transactions.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelsaBex.Forms
{
    public class ReportsForm : Form
    {
        /// <summary>
        /// LoadData reads its Value on each load; changing the date alone does not refresh the
        /// report.
        /// </summary>
        private DateTimePicker dtPicker;
        /// <summary>
        /// Each holds the value label inside one summary card, assigned through MakeSummaryCard's
        /// out parameter.
        /// </summary>
        private Label lblCash, lblMpesa, lblCredit, lblTotal;
        private DataGridView dgv;

        /// <summary>True when the list holds unsynced sales without any line.</summary>
        public bool ReconcileNeeded { get; private set; }

        public ReportsForm()
        {
            Text = "Daily Reports";
            Size = new Size(600, 520);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            MaximizeBox = false;

            // Header
            var header = new Label
            {
                Text = "📊  Daily Sales Report",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 50,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(44,62,80), ForeColor = Color.White
            };

            // Date filter
            var datePanel = new Panel { Dock = DockStyle.Top, Height = 45, Padding = new Padding(10, 8, 10, 8) };
            var lblDate = new Label { Text = "Date:", Location = new Point(10, 12), AutoSize = true, Font = new Font("Segoe UI", 9) };
            dtPicker    = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today, Location = new Point(55, 8), Size = new Size(130, 28), Font = new Font("Segoe UI", 9) };
            var btnLoad = new Button { Text = "Load", Location = new Point(195, 7), Size = new Size(70, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(52,152,219), ForeColor = Color.White, Font = new Font("Segoe UI", 9), Cursor = Cursors.Hand };
            btnLoad.FlatAppearance.BorderSize = 0;
            datePanel.Controls.AddRange(new Control[] { lblDate, dtPicker, btnLoad });

            // Summary cards
            var summaryPanel = new Panel { Dock = DockStyle.Top, Height = 90, BackColor = Color.FromArgb(248,249,250), Padding = new Padding(10, 8, 10, 8) };
            var tlp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            // Four equal 25% columns, one per card.
            for (int i = 0; i < 4; i++) tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

            // The out assignments below replace these labels, so the labels inside the cards are
            // the ones LoadData updates.
            lblCash   = new Label(); lblMpesa = new Label(); lblCredit = new Label(); lblTotal = new Label();
            tlp.Controls.Add(MakeSummaryCard("💵 Cash",   "KES 0.00", out lblCash,   Color.FromArgb(39,174,96)),  0, 0);
            tlp.Controls.Add(MakeSummaryCard("📱 M-Pesa", "KES 0.00", out lblMpesa,  Color.FromArgb(52,152,219)), 1, 0);
            tlp.Controls.Add(MakeSummaryCard("📋 Credit", "KES 0.00", out lblCredit, Color.FromArgb(231,76,60)),  2, 0);
            tlp.Controls.Add(MakeSummaryCard("📊 Total",  "KES 0.00", out lblTotal, Color.FromArgb(44,62,80)),  3, 0);
            summaryPanel.Controls.Add(tlp);

            // Transactions grid
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                RowHeadersVisible = false, AllowUserToAddRows = false, ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, Font = new Font("Segoe UI", 9),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None
            };
            // Column order matters: LoadData adds cells by position and colours the fifth column,
            // index 4, as the sync status.
            dgv.Columns.AddRange(
                new DataGridViewTextBoxColumn { HeaderText = "Time",           Width = 80 },
                new DataGridViewTextBoxColumn { HeaderText = "Transaction #",  Width = 155},
                new DataGridViewTextBoxColumn { HeaderText = "Tender",         Width = 80 },
                new DataGridViewTextBoxColumn { HeaderText = "Amount",         Width = 110, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }},
                new DataGridViewTextBoxColumn { HeaderText = "Sync",           Width = 80,  DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }}
            );
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(44,62,80);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            // Visual styles have to be off for the header colours set above to take effect.
            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersHeight = 34;
            dgv.RowTemplate.Height = 34;

            btnLoad.Click += (s, e) => LoadData();
            // Loading before the controls are attached works because dgv and the card labels
            // already exist as fields.
            LoadData();

            // Docking lays out the last-added control first, so header sits on top, then the date
            // panel, then the summary cards, and the grid fills the rest.
            Controls.Add(dgv);
            Controls.Add(summaryPanel);
            Controls.Add(datePanel);
            Controls.Add(header);
        }

        /// <summary>
        /// Builds one bordered card whose border is redrawn in the card's colour on every Paint;
        /// Width - 1 and Height - 1 keep the right and bottom edges inside the panel. The value
        /// label is added before the title so the title docks on top and the value fills the space
        /// below it.
        /// </summary>
        private Panel MakeSummaryCard(string title, string value, out Label valLabel, Color color)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, Margin = new Padding(4), BackColor = Color.White };
            pnl.Paint += (s, e) => {
                using var pen = new Pen(color, 2);
                e.Graphics.DrawRectangle(pen, 0, 0, pnl.Width - 1, pnl.Height - 1);
            };
            var lblT = new Label { Text = title, Font = new Font("Segoe UI", 8), ForeColor = color, Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleCenter };
            var lblV = new Label { Text = value, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(44,62,80), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            pnl.Controls.Add(lblV);
            pnl.Controls.Add(lblT);
            // The caller keeps this reference to update the card's figure later.
            valLabel = lblV;
            return pnl;
        }

        private void LoadData()
        {
            // The list and the totals are queried separately for the same picked date, so the
            // cards show GetDailySummary's figures rather than a sum of the grid rows.
            var txns    = Program.Database.GetTransactionsByDate(dtPicker.Value);
            var (cash, mpesa, credit, count) = Program.Database.GetDailySummary(dtPicker.Value);

            // The overall total adds the three tenders, e.g. 1,000 cash + 500 M-Pesa + 250 credit
            // shows KES 1,750.00.
            decimal total = cash + mpesa + credit;

            lblCash.Text  = $"KES {cash:N2}";
            lblMpesa.Text = $"KES {mpesa:N2}";
            lblCredit.Text= $"KES {credit:N2}";
            // The newline puts the summary's transaction count under the total in the card.
            lblTotal.Text= $"KES {total:N2}\n({count} txns)";

            // It is recalculated on every load, so picking another date can clear it.
            ReconcileNeeded = txns.Any(t => t.SyncStatus != "SYNCED" && t.Items.Count == 0);

            // Rows are cleared first so a reload replaces the list rather than appending to it.
            dgv.Rows.Clear();
            foreach (var t in txns)
            {
                // Add returns the new row's index, which is then used to colour that row's sync
                // cell.
                int r = dgv.Rows.Add(t.TransactionDate.ToString("HH:mm"), t.TransactionNumber, t.TenderType, $"KES {t.TotalAmount:N2}", t.SyncStatus);
                // PENDING is shown red and SYNCED green; any other status keeps the default
                // colour.
                if (t.SyncStatus == "PENDING")
                    dgv.Rows[r].Cells[4].Style.ForeColor = Color.FromArgb(231,76,60);
                else if (t.SyncStatus == "SYNCED")
                    dgv.Rows[r].Cells[4].Style.ForeColor = Color.FromArgb(39,174,96);
            }
        }
    }
}
