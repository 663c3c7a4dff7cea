/*
 * Windows Forms return screen. It lists recent completed sales, shows how much of a chosen sale is
 * already credited, and lets the user issue a full credit note, hand off to a partial-return flow,
 * reprint the sale or a stored credit note, or retry fiscalization. The constructor builds all
 * controls and keeps shared state in local variables captured by the handlers. The grid's
 * SelectionChanged handler sets selectedTx, selectedItems, selectedRefund and selectedReturnTxns,
 * and the button handlers read them, so every action depends on a row having been selected first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelsaBex;
using TelsaBex.Models;

namespace TelsaBex.Forms;

/// <summary>
/// The form has no fields besides the event. State lives in constructor locals, so every handler
/// must be attached inside the constructor to see it.
/// </summary>
public class ReturnForm : Form
{
    /// <summary>
    /// Raised with the originally selected sale, not the remaining lines, when Partial Return is
    /// clicked, just before the form closes. With no subscriber the form still closes and nothing
    /// else happens.
    /// </summary>
    public event Action<Transaction>? OnPartialReturnRequested;

    public ReturnForm()
    {
        Helpers.ScreenScale.SetFormSize(this, 900, 700);
        Text = "Process Return / Refund";
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(245, 247, 250);
        MinimumSize = new Size(1100, 650); Size = new Size(1280, 780);
        // Maximizing means the fixed sizes set above only apply when the window is restored.
        WindowState = FormWindowState.Maximized;

        var hdr = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.FromArgb(220, 53, 69) };
        hdr.Controls.Add(new Label { Text = "↩  Process Return / Refund", Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.White, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });

        // Vertical orientation places Panel1 (the sale list) on the left and Panel2 (details and
        // actions) on the right. The Shown handler moves the splitter to about 52% of the width.
        var mainSplit = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
            SplitterWidth = 6, BackColor = Color.FromArgb(220, 220, 220)
        };


        var leftPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(0) };

        var leftHeader = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.FromArgb(52, 58, 64), Padding = new Padding(10, 0, 10, 0) };
        leftHeader.Controls.Add(new Label { Text = "Select Transaction to Return", Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Color.White, Dock = DockStyle.Left, Width = 280, TextAlign = ContentAlignment.MiddleLeft });

        var searchPanel = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(248, 249, 250), Padding = new Padding(10, 8, 10, 8) };
        var txtSearch = new TextBox { PlaceholderText = "Search by TX number or amount...", Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10), BorderStyle = BorderStyle.FixedSingle, Height = 30 };
        var btnSearch = new Button { Text = "Find", Dock = DockStyle.Right, Width = 70,
            BackColor = Color.FromArgb(13, 110, 253), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9, FontStyle.Bold), Margin = new Padding(6, 0, 0, 0) };
        btnSearch.FlatAppearance.BorderSize = 0;
        searchPanel.Controls.Add(txtSearch); searchPanel.Controls.Add(btnSearch);

        // Read-only grid with single full-row selection, so SelectedRows[0] is always the one sale
        // the handlers act on. Each row's Tag carries its Transaction.
        var dgvTx = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            RowHeadersVisible = false, BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9.5f),
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            GridColor = Color.FromArgb(233, 236, 239), CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
        };
        // Column Names are used later to look up cells by name, so renaming them breaks the
        // styling code in LoadTransactions.
        dgvTx.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "TX Number", Name = "colTxNo", FillWeight = 35 });
        // The N2 format shows the decimal amount with two decimals and group separators.
        dgvTx.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Amount (KES)", Name = "colAmt", FillWeight = 22, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "N2" } });
        dgvTx.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date & Time", Name = "colDate", FillWeight = 25 });
        dgvTx.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "KRA", Name = "colEtims", FillWeight = 10 });
        // The column named colCN shows the credit note state as NO CN, PARTIAL or FULL.
        dgvTx.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", Name = "colCN", FillWeight = 8 });
        var headerStyle = dgvTx.ColumnHeadersDefaultCellStyle;
        headerStyle.BackColor = Color.FromArgb(52, 58, 64); headerStyle.ForeColor = Color.White;
        headerStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold); headerStyle.Padding = new Padding(5, 0, 0, 0);
        // Header colors set above only take effect with visual styles disabled for the headers.
        dgvTx.EnableHeadersVisualStyles = false; dgvTx.ColumnHeadersHeight = 36;
        dgvTx.RowTemplate.Height = 34;
        dgvTx.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 252);
        dgvTx.DefaultCellStyle.Padding = new Padding(5, 0, 5, 0);
        dgvTx.DefaultCellStyle.SelectionBackColor = Color.FromArgb(13, 110, 253);
        dgvTx.DefaultCellStyle.SelectionForeColor = Color.White;

        // WinForms docks the last-added control first. Adding the Fill grid first and the header
        // last stacks header, then search bar, then grid from the top.
        leftPanel.Controls.Add(dgvTx);
        leftPanel.Controls.Add(searchPanel);
        leftPanel.Controls.Add(leftHeader);
        mainSplit.Panel1.Controls.Add(leftPanel);


        var rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 247, 250), Padding = new Padding(16) };

        var pnlTxCard = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = Color.White,
            Padding = new Padding(0), Margin = new Padding(0, 0, 0, 8) };
        // Draws a one-pixel border and a 4-pixel blue strip on the left edge on every repaint of
        // the card.
        pnlTxCard.Paint += (s, e) => {
            e.Graphics.DrawRectangle(new Pen(Color.FromArgb(206, 212, 218), 1), 0, 0, pnlTxCard.Width - 1, pnlTxCard.Height - 1);
            e.Graphics.FillRectangle(new SolidBrush(Color.FromArgb(13, 110, 253)), 0, 0, 4, pnlTxCard.Height);
        };


        // Placeholder text. The selection handler clears the card and replaces it with the sale's
        // details.
        pnlTxCard.Controls.Add(new Label { Text = "← Select a transaction from the list to begin", Font = new Font("Segoe UI", 10), ForeColor = Color.FromArgb(108, 117, 125), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });

        var pnlItemsOuter = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(0) };

        var pnlItemsHdr = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(248, 249, 250), Padding = new Padding(12, 0, 12, 0) };
        pnlItemsHdr.Controls.Add(new Label { Text = "Transaction Items", Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Color.FromArgb(73, 80, 87), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
        pnlItemsHdr.Paint += (s, e) => {
            e.Graphics.DrawLine(new Pen(Color.FromArgb(222, 226, 230)), 0, pnlItemsHdr.Height - 1, pnlItemsHdr.Width, pnlItemsHdr.Height - 1);
        };

        // SelectionMode.None makes the item list display-only. Its lines are plain formatted
        // strings, not item objects.
        var lstItems = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5f),
            BorderStyle = BorderStyle.None, BackColor = Color.White,
            SelectionMode = SelectionMode.None };

        pnlItemsOuter.Controls.Add(lstItems);
        pnlItemsOuter.Controls.Add(pnlItemsHdr);
        // Hidden until a sale is selected.
        pnlItemsOuter.Visible = false;

        // Banner shown only for sales that already have credit notes. The selection handler
        // switches it between red (fully returned) and amber (partial).
        var pnlCNStatus = new Panel { Dock = DockStyle.Top, Height = 38,
                                      BackColor = Color.FromArgb(212, 237, 218),
                                      Padding = new Padding(12, 0, 12, 0), Visible = false };
        var lblCNStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                                  Font = new Font("Segoe UI", 9, FontStyle.Bold),
                                  ForeColor = Color.FromArgb(21,87,36) };
        pnlCNStatus.Controls.Add(lblCNStatus);

        var pnlSpacerMid = new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Color.Transparent };


        // Hidden until a sale is selected. The selection handler then sets which of its buttons
        // are enabled.
        var pnlActions = new Panel { Dock = DockStyle.Bottom, Height = 140, BackColor = Color.Transparent, Visible = false };
        var lblInfo = new Label { Text = "Select Return Type:", Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Color.FromArgb(52, 58, 64), Dock = DockStyle.Top, Height = 30 };
        // Four equal 25% columns hold the four action buttons in one row.
        var actPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Padding = new Padding(0, 8, 0, 0) };
        actPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        actPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        actPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        actPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        var btnFullReturn = new Button { Text = "Full Return", Dock = DockStyle.Fill, Margin = new Padding(0,0,4,0),
            BackColor = Color.FromArgb(220, 53, 69), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        btnFullReturn.FlatAppearance.BorderSize = 0;
        var btnPartialReturn = new Button { Text = "Partial Return", Dock = DockStyle.Fill, Margin = new Padding(2,0,2,0),
            BackColor = Color.FromArgb(255, 193, 7), ForeColor = Color.FromArgb(33,37,41),
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        btnPartialReturn.FlatAppearance.BorderSize = 0;
        var btnReprintSale = new Button { Text = "Reprint Receipt", Dock = DockStyle.Fill, Margin = new Padding(2,0,2,0),
            BackColor = Color.FromArgb(13, 110, 253), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        btnReprintSale.FlatAppearance.BorderSize = 0;
        // Starts disabled. The selection handler enables it only when the chosen sale has at least
        // one credit note.
        var btnReprintCN = new Button { Text = "Reprint Credit Note", Dock = DockStyle.Fill, Margin = new Padding(4,0,0,0),
            BackColor = Color.FromArgb(108, 117, 125), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold), Enabled = false };
        btnReprintCN.FlatAppearance.BorderSize = 0;
        actPanel.Controls.Add(btnFullReturn, 0, 0);
        actPanel.Controls.Add(btnPartialReturn, 1, 0);
        actPanel.Controls.Add(btnReprintSale, 2, 0);
        actPanel.Controls.Add(btnReprintCN, 3, 0);
        pnlActions.Controls.Add(actPanel);
        pnlActions.Controls.Add(lblInfo);

        // Retry Fiscal bar (shown only when selected tx is not yet fiscalized)
        var btnRetryFiscal = new Button { Text = "Retry KRA Fiscalization", Dock = DockStyle.Bottom, Height = 38,
            BackColor = Color.FromArgb(108, 117, 125), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9, FontStyle.Bold), Visible = false };
        btnRetryFiscal.FlatAppearance.BorderSize = 0;

        // Same reverse docking rule: pnlTxCard, added last, docks topmost, with the spacer and
        // status banner stacked beneath it.
        rightPanel.Controls.Add(btnRetryFiscal);
        rightPanel.Controls.Add(pnlActions);
        rightPanel.Controls.Add(pnlItemsOuter);
        rightPanel.Controls.Add(pnlCNStatus);
        rightPanel.Controls.Add(pnlSpacerMid);
        rightPanel.Controls.Add(pnlTxCard);
        mainSplit.Panel2.Controls.Add(rightPanel);


        Controls.Add(mainSplit);
        Controls.Add(hdr);


        // Shared selection state. It is written by SelectionChanged and read by the button
        // handlers. selectedRefund is the sale total minus everything already credited.
        Transaction? selectedTx = null;
        var selectedReturnTxns = new List<Transaction>();
        var selectedItems = new List<TransactionItem>();   // what a full return credits
        decimal selectedRefund = 0;
        // Set of sale numbers that have at least one return among the transactions fetched with
        // 500. It is built once here and added to after a full return succeeds.
        var returnedTxNos = Program.Database.GetAllTransactions(500)
            .Where(t => t.IsReturn && !string.IsNullOrEmpty(t.OriginalTransactionNumber))
            .Select(t => t.OriginalTransactionNumber!)
            .ToHashSet();

        // Rebuilds the grid from the database on each call, so new returns or fiscal updates
        // appear after a reload. An empty or blank filter shows every loaded sale.
        void LoadTransactions(string filter = "")
        {
            dgvTx.Rows.Clear();
            // Keeps only COMPLETED sales that are not themselves returns, newest first.
            var txns = Program.Database.GetAllTransactions(150)
                .Where(t => t.Status == "COMPLETED" && !t.IsReturn)
                .OrderByDescending(t => t.TransactionDate)
                .ToList();
            // Matches a case-insensitive substring of the transaction number, or a substring of
            // the amount as N2 text. Under comma grouping, 1234.5 becomes "1,234.50", so "1,234"
            // matches but "1234" does not.
            if (!string.IsNullOrWhiteSpace(filter))
                txns = txns.Where(t => t.TransactionNumber.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                                    || t.TotalAmount.ToString("N2").Contains(filter)).ToList();

            // Groups return transactions by the sale they refer to, so each row's credit state is
            // a dictionary lookup.
            var returnsByOriginal = Program.Database.GetAllTransactions(500)
                .Where(t => t.IsReturn && !string.IsNullOrEmpty(t.OriginalTransactionNumber))
                .GroupBy(t => t.OriginalTransactionNumber!)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var trx in txns) {
                // FISCALIZED shows [OK], a null or empty status shows [..], and any other status
                // shows [!!].
                string etimsMark = trx.EtimsStatus == "FISCALIZED" ? "[OK]"
                                 : string.IsNullOrEmpty(trx.EtimsStatus) ? "[..]" : "[!!]";
                string cnStatus = "NO CN";
                // Credited quantities are summed per ProductId across all returns for this sale.
                // The sale is FULL only if no original line has quantity left. Example: sold 3 of
                // product 7 and 1 of product 9, and one return credited 3 of product 7. Product 9
                // still has 1 left, so the row shows PARTIAL.
                if (returnsByOriginal.TryGetValue(trx.TransactionNumber, out var returns)) {
                    var creditedQty = new Dictionary<int, decimal>();
                    foreach (var rtn in returns)
                        foreach (var ri in rtn.Items)
                            creditedQty[ri.ProductId] = (creditedQty.TryGetValue(ri.ProductId, out var cq) ? cq : 0) + ri.Quantity;
                    cnStatus = trx.Items.Any(oi => oi.Quantity - (creditedQty.TryGetValue(oi.ProductId, out var oq) ? oq : 0) > 0)
                        ? "PARTIAL" : "FULL";
                }

                // Values are passed in column order. The Tag lets SelectionChanged recover the
                // Transaction from the row.
                int idx = dgvTx.Rows.Add(trx.TransactionNumber, trx.TotalAmount, trx.TransactionDate.ToString("dd/MM HH:mm"), etimsMark, cnStatus);
                dgvTx.Rows[idx].Tag = trx;
                var etimsCell = dgvTx.Rows[idx].Cells["colEtims"];
                var cnCell = dgvTx.Rows[idx].Cells["colCN"];

                etimsCell.Style.Font = new Font("Segoe UI", 9, FontStyle.Bold);
                if (trx.EtimsStatus == "FISCALIZED")
                    etimsCell.Style.ForeColor = Color.FromArgb(25, 135, 84);
                else if (string.IsNullOrEmpty(trx.EtimsStatus))
                    etimsCell.Style.ForeColor = Color.FromArgb(255, 152, 0);
                else
                    etimsCell.Style.ForeColor = Color.FromArgb(220, 53, 69);

                cnCell.Style.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
                // Fully returned rows are greyed across all cells, and only the status cell gets a
                // red badge.
                if (cnStatus == "FULL") {
                    dgvTx.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(173, 181, 189);
                    cnCell.Style.ForeColor = Color.White;
                    cnCell.Style.BackColor = Color.FromArgb(220, 53, 69);
                } else if (cnStatus == "PARTIAL") {
                    cnCell.Style.ForeColor = Color.FromArgb(133, 100, 4);
                    cnCell.Style.BackColor = Color.FromArgb(255, 243, 205);
                } else {
                    cnCell.Style.ForeColor = Color.FromArgb(108, 117, 125);
                    // NO CN rows reuse the grid's default background, so they show no badge.
                    cnCell.Style.BackColor = dgvTx.DefaultCellStyle.BackColor;
                }
            }
        }

        // Initial fill happens during construction, before the form is shown.
        LoadTransactions();


        // The button and the Enter key both reload with the trimmed search text.
        btnSearch.Click += (_, _) => LoadTransactions(txtSearch.Text.Trim());
        txtSearch.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) LoadTransactions(txtSearch.Text.Trim()); };

        // Sets the splitter only after the form is shown, when the split container has its real
        // width. Example: width 1200 gives 624, applied only if it lies between the two panel
        // minimum sizes. Any exception is ignored, and the default splitter position stays.
        Shown += (_, _) => {
            try {
                int panel1W = (int)(mainSplit.Width * 0.52);
                if (panel1W > mainSplit.Panel1MinSize && panel1W < mainSplit.Width - mainSplit.Panel2MinSize)
                    mainSplit.SplitterDistance = panel1W;
            } catch {}
        };

        // Runs on every grid selection change and recomputes everything the action buttons rely on
        // for the chosen sale.
        dgvTx.SelectionChanged += (_, _) => {
            // Clearing the grid during a reload can fire this with nothing selected. The guards
            // keep the previous state in that case.
            if (dgvTx.SelectedRows.Count == 0) return;
            if (dgvTx.SelectedRows[0].Tag is not Transaction tx) return;
            selectedTx = tx;
            // Removes the placeholder label or the previous sale's card before building the new
            // one.
            pnlTxCard.Controls.Clear();


            bool etimsOk = tx.EtimsStatus == "FISCALIZED";
            bool alreadyReturned = returnedTxNos.Contains(tx.TransactionNumber);

            var cardContent = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 8) };
            string etimsDesc = etimsOk ? $"KRA: Invoice #{tx.EtimsInvoiceNo}"
                             : "KRA: Pending Fiscalization";
            Color etimsColor = etimsOk ? Color.FromArgb(25,135,84) : Color.FromArgb(220,53,69);

            // Labels use fixed positions inside the card. Only the amount label is docked to the
            // right edge.
            var lTx = new Label { Text = tx.TransactionNumber, Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(33,37,41), Location = new Point(12, 8), Size = new Size(400, 24), AutoSize = false };
            var lAmt = new Label { Text = $"KES {tx.TotalAmount:N2}", Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(25,135,84), Location = new Point(0, 8), Size = new Size(200, 24),
                Dock = DockStyle.Right, AutoSize = false, TextAlign = ContentAlignment.TopRight };
            // A null tender type is displayed as CASH.
            var lDate = new Label { Text = $"{tx.TransactionDate:dd MMM yyyy   HH:mm}   |   {tx.TenderType ?? "CASH"}   |   {tx.Items.Count} item(s)",
                Font = new Font("Segoe UI", 9), ForeColor = Color.FromArgb(108,117,125),
                Location = new Point(12, 36), Size = new Size(608, 20), AutoSize = false };
            var lEtims = new Label { Text = etimsDesc, Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = etimsColor, Location = new Point(12, 60), Size = new Size(608, 20), AutoSize = false };
            cardContent.Controls.AddRange(new Control[] { lTx, lAmt, lDate, lEtims });
            pnlTxCard.Controls.Add(cardContent);


            // Shows all original lines first. For a partially returned sale, this list is replaced
            // further down with only the remaining lines.
            lstItems.Items.Clear();
            foreach (var item in tx.Items)
                lstItems.Items.Add($"  {item.ProductName}   x{item.Quantity}   @  KES {item.UnitPrice:N2}   =  KES {item.LineTotal:N2}");
            pnlItemsOuter.Visible = true;


            // Credit notes for this sale, newest first. They are kept in selectedReturnTxns, whose
            // order the Reprint Credit Note picker relies on to map a list index back to a note.
            var creditNotes = Program.Database.GetAllTransactions(500)
                .Where(t => t.IsReturn && t.OriginalTransactionNumber == tx.TransactionNumber)
                .OrderByDescending(t => t.TransactionDate)
                .ToList();
            selectedReturnTxns = creditNotes;


            // totalCredited adds the LineTotal of every credited line. creditedQtys adds the
            // credited quantity per product across all notes.
            decimal totalCredited = 0;
            var creditedQtys = new Dictionary<int, decimal>();
            foreach (var cn in creditNotes)
                foreach (var ci in cn.Items) {
                    totalCredited += ci.LineTotal;
                    if (!creditedQtys.ContainsKey(ci.ProductId)) creditedQtys[ci.ProductId] = 0;
                    creditedQtys[ci.ProductId] += ci.Quantity;
                }


            // Builds copies of the original lines holding only the quantity not yet credited, with
            // LineTotal recomputed. Example: sold 5 at 100 with 2 credited gives a line of 3
            // totalling 300. Lines with nothing left are dropped.
            var remainingItems = new List<TransactionItem>();
            foreach (var item in tx.Items) {
                decimal credited = creditedQtys.ContainsKey(item.ProductId) ? creditedQtys[item.ProductId] : 0;
                decimal remain = item.Quantity - credited;
                if (remain > 0)
                    remainingItems.Add(new TransactionItem {
                        ProductId = item.ProductId, ProductName = item.ProductName,
                        Quantity = remain, UnitPrice = item.UnitPrice,
                        LineTotal = remain * item.UnitPrice, TaxRate = item.TaxRate, Sku = item.Sku,
                        EtimsTaxCode = item.EtimsTaxCode, LocationId = item.LocationId, LocationName = item.LocationName
                    });
            }

            // Fully returned requires at least one credit note and nothing left. A sale with no
            // credit notes is never marked as partially or fully returned.
            bool isFullyReturned = remainingItems.Count == 0 && creditNotes.Count > 0;
            bool isPartiallyReturned = creditNotes.Count > 0 && !isFullyReturned;
            // For a partial sale, a full return credits only the remaining lines. Otherwise it
            // credits the original lines.
            selectedItems = isPartiallyReturned ? remainingItems : tx.Items;
            // Example: sale total 1000 with 300 already credited leaves a refund of 700. With no
            // credit notes, the refund is the full total.
            selectedRefund = tx.TotalAmount - totalCredited;


            if (isFullyReturned) {
                lblCNStatus.Text = $"  FULLY RETURNED — KES {totalCredited:N2} credited across {creditNotes.Count} credit note(s). No further returns possible.";
                pnlCNStatus.BackColor = Color.FromArgb(248, 215, 218);
                lblCNStatus.ForeColor = Color.FromArgb(114, 28, 36);
                pnlCNStatus.Visible = true;
            } else if (isPartiallyReturned) {
                decimal remaining = tx.TotalAmount - totalCredited;
                lblCNStatus.Text = $"  PARTIAL RETURN — KES {totalCredited:N2} already credited. KES {remaining:N2} remaining ({remainingItems.Count} item type(s)).";
                pnlCNStatus.BackColor = Color.FromArgb(255, 243, 205);
                lblCNStatus.ForeColor = Color.FromArgb(133, 100, 4);
                pnlCNStatus.Visible = true;

                // Replaces the original lines with the remaining ones, so the list matches what a
                // full return would credit.
                lstItems.Items.Clear();
                foreach (var item in remainingItems)
                    lstItems.Items.Add($"  {item.ProductName}   x{item.Quantity}   @  KES {item.UnitPrice:N2}   =  KES {item.LineTotal:N2}");
            } else {
                pnlCNStatus.Visible = false;
            }


            pnlActions.Visible = true;
            // Both return buttons are disabled once nothing remains, including for a sale with no
            // item lines.
            btnFullReturn.Enabled = !isFullyReturned && remainingItems.Count > 0;
            btnPartialReturn.Enabled = !isFullyReturned && remainingItems.Count > 0;
            btnFullReturn.BackColor = isFullyReturned ? Color.FromArgb(173, 181, 189) : Color.FromArgb(220, 53, 69);
            btnPartialReturn.BackColor = isFullyReturned || remainingItems.Count == 0
                ? Color.FromArgb(173, 181, 189) : Color.FromArgb(255, 193, 7);
            btnPartialReturn.ForeColor = isFullyReturned || remainingItems.Count == 0
                ? Color.White : Color.FromArgb(33,37,41);
            btnReprintCN.Enabled = creditNotes.Count > 0;
            btnReprintCN.BackColor = creditNotes.Count > 0
                ? Color.FromArgb(52, 58, 64) : Color.FromArgb(173, 181, 189);


            // Shown for any status other than FISCALIZED. A null status is displayed as PENDING.
            bool showRetry = !etimsOk;
            btnRetryFiscal.Visible = showRetry;
            if (showRetry)
                btnRetryFiscal.Text = $"  ⚠  Transaction not fiscalized — Click to retry KRA fiscalization  ({tx.EtimsStatus ?? "PENDING"})";
        };


        btnSearch.Click += (_, _) => LoadTransactions(txtSearch.Text.Trim());
        // Reprints the selected sale via a preview. A cancelled printer picker aborts before
        // anything is shown.
        btnReprintSale.Click += (_, _) => {
            if (selectedTx == null) return;
            var settings = Program.Database.LoadSettings();
            var user = Program.Database.GetUserById(selectedTx.CashierId);

            // Step 1: pick printer
            var pPicker = new PrinterPickerForm("Select Printer — Reprint Receipt");
            if (pPicker.ShowDialog() != DialogResult.OK) return;
            // The chosen printer is set as both the receipt printer and the A4 printer on the
            // loaded settings passed to the preview.
            settings.PrinterName  = pPicker.SelectedPrinter;
            settings.A4PrinterName = pPicker.SelectedPrinter;

            // Uses the stored customer when the sale has one. A KRA PIN saved on the sale
            // overrides the customer's PIN, and if there is no customer, a blank Customer is
            // created just to carry the PIN.
            var customer = selectedTx.CustomerId.HasValue 
                ? Program.Database.GetCustomerById(selectedTx.CustomerId.Value)
                : null;
            if (!string.IsNullOrEmpty(selectedTx.CustomerKraPin)) {
                if (customer == null) customer = new Customer { };
                customer.KraPin = selectedTx.CustomerKraPin;
            }
            using var preview = new ReceiptPreviewForm(selectedTx, settings, user, customer);
            preview.ShowDialog();
        };
        // Reprints one stored credit note. With several notes, it first asks which one.
        btnReprintCN.Click += (_, _) => {
            if (selectedTx == null || selectedReturnTxns.Count == 0) return;

            // Step 1: pick which credit note
            Transaction? cn;
            // A single credit note is used directly, without showing the picker.
            if (selectedReturnTxns.Count == 1) {
                cn = selectedReturnTxns[0];
            } else {
                using var pickCN = new Form {
                    Text = "Select Credit Note to Reprint",
                    Size = new Size(440, 320),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false, MinimizeBox = false
                };
                var lst = new ListBox {
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 9),
                    IntegralHeight = false
                };
                foreach (var c in selectedReturnTxns)
                    lst.Items.Add($"{c.TransactionNumber}   {c.TransactionDate:dd MMM yyyy HH:mm}   KES {c.TotalAmount:N2}   CN:{c.CreditNoteNo}");
                // Preselects the first entry, the newest note, so pressing Enter reprints it.
                if (lst.Items.Count > 0) lst.SelectedIndex = 0;
                // DialogResult.OK on the button closes the modal dialog. AcceptButton makes Enter
                // do the same.
                var btnOk = new Button {
                    Text = "Reprint Selected", Dock = DockStyle.Bottom,
                    Height = 42, BackColor = Color.FromArgb(52,58,64),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    DialogResult = DialogResult.OK
                };
                btnOk.FlatAppearance.BorderSize = 0;
                pickCN.Controls.Add(lst);
                pickCN.Controls.Add(btnOk);
                pickCN.AcceptButton = btnOk;
                // The list was filled in the same order as selectedReturnTxns, so its index
                // selects the note. Closing the dialog any other way yields null and aborts.
                cn = pickCN.ShowDialog() == DialogResult.OK
                     && lst.SelectedIndex >= 0
                     ? selectedReturnTxns[lst.SelectedIndex] : null;
            }
            if (cn == null) return;

            // Step 2: pick printer
            var pPicker = new PrinterPickerForm("Select Printer — Reprint Credit Note");
            if (pPicker.ShowDialog() != DialogResult.OK) return;
            // Fresh settings with only PrinterName replaced by the picked printer.
            var settings = Program.Database.LoadSettings();
            settings.PrinterName = pPicker.SelectedPrinter;
            // The success message below is shown after this call returns. Printing errors are
            // swallowed inside PrintStoredCreditNoteReceipt.
            PrintStoredCreditNoteReceipt(cn, selectedTx.TransactionNumber, settings);
            MessageBox.Show("Credit note receipt sent to printer.", "Reprinted",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        };


        // The button is disabled while the API call is awaited, so repeat clicks cannot start a
        // second request.
        btnRetryFiscal.Click += async (_, _) => {
            if (selectedTx == null) return;
            btnRetryFiscal.Enabled = false;
            btnRetryFiscal.Text = "  Fiscalizing...";
            try {
                var (ok, inv, cu, qr, _) = await Program.Api.FiscalizeTransactionAsync(selectedTx.TransactionNumber, selectedTx.OfflineId);
                // Success needs both the ok flag and a non-empty invoice number. On failure, the
                // second returned value is shown as the failure text.
                if (ok && !string.IsNullOrEmpty(inv)) {
                    // Records the invoice, CU and QR locally and reloads the grid so the row's
                    // mark updates. The right-hand card keeps showing the earlier state until the
                    // row is selected again.
                    Program.Database.UpdateEtimsStatus(selectedTx.OfflineId, "FISCALIZED", inv, cu, qr, "", "");
                    MessageBox.Show($"Fiscalized!\nInvoice: {inv}  CU: {cu}", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    LoadTransactions(txtSearch.Text.Trim());
                } else {
                    MessageBox.Show($"Failed: {inv}", "Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            } catch (Exception ex) { MessageBox.Show($"Error: {ex.Message}"); }
            finally {
                // Runs on success, failure and exception, restoring the button's label and enabled
                // state.
                btnRetryFiscal.Enabled = true;
                btnRetryFiscal.Text = "Retry KRA Fiscalization";
            }
        };

        // Issues a credit note for selectedItems and selectedRefund as computed by the selection
        // handler, then prints it, saves it and closes the form.
        btnFullReturn.Click += async (_, _) => {
            if (selectedTx == null) return;
            // The confirmation shows the refund and the number of item lines to credit. Any answer
            // other than Yes aborts with no changes.
            if (MessageBox.Show($"Process FULL return?\n\nTransaction: {selectedTx.TransactionNumber}\nRefund: KES {selectedRefund:N2}\nItems: {selectedItems.Count}",
                "Confirm Full Return", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Both return buttons stay disabled across all the awaits below. The finally block
            // re-enables them.
            btnFullReturn.Enabled = btnPartialReturn.Enabled = false;
            btnFullReturn.Text = "Processing...";
            try {
                // When the status call does not report success, the sale is first pushed with
                // SyncTransactionAsync before the credit note is requested. A failed sync is not
                // treated as an error, and the flow continues after a half-second pause.
                var (statusOk, statusInv, _, _, _) = await Program.Api.GetTransactionFiscalStatus(selectedTx.TransactionNumber);

                if (!statusOk) {
                    btnFullReturn.Text = "Syncing...";
                    var (sOk, sMsg, sInv, sCu, sQr, _, _) = await Program.Api.SyncTransactionAsync(selectedTx, null);
                    if (sOk) {
                        Program.Database.MarkTransactionSynced(selectedTx.OfflineId, sMsg);
                        if (!string.IsNullOrEmpty(sInv))
                            Program.Database.UpdateEtimsStatus(selectedTx.OfflineId, "FISCALIZED", sInv, sCu, sQr, "", "");
                    }
                    await Task.Delay(500);
                }
                btnFullReturn.Text = "Creating CN...";
                // Return number built from local time to the second. It is sent to the credit note
                // API, used for the internal-data lookup, and saved as the return's
                // TransactionNumber.
                var rtnNumberEarly = $"RTN-{DateTime.Now:yyyyMMddHHmmss}";
                // Maps each line description to its tax code, case-insensitively, so the printer
                // can look codes up by line name. Lines with the same description share the last
                // code written.
                var cnTaxCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var cnItems = selectedItems.Select(item => {
                        var dbP = Program.Database.GetProductById(item.ProductId);
                        // The description falls back from the item name, to the product name, to
                        // the product's item code, to the Sku, and finally to an empty string.
                        var desc = item.ProductName ?? dbP?.Name ?? dbP?.EtimsItemCode ?? item.Sku ?? "";
                        // Tax code preference is the product record first, then the sold line,
                        // then "B".
                        string tc = !string.IsNullOrEmpty(dbP?.EtimsTaxCode) ? dbP.EtimsTaxCode
                                  : !string.IsNullOrEmpty(item.EtimsTaxCode) ? item.EtimsTaxCode
                                  : "B";
                        cnTaxCodes[desc] = tc;
                        try { File.AppendAllText(@"C:\Temp\cn_debug.txt", $"{DateTime.Now:HH:mm:ss} CN TAX: desc={desc} prod_tc={dbP?.EtimsTaxCode} item_tc={item.EtimsTaxCode} final={tc}\n"); } catch {}
                        // Each credit note line is a tuple of description, quantity, unit price
                        // and the fixed code "06".
                        return (desc, item.Quantity, item.UnitPrice, "06");
                    }).ToList();
                // Reason code chosen by tender type, case-insensitively: MPESA gives "06", CARD
                // gives "05", and anything else, including null, gives "01".
                var cnReason = selectedTx.TenderType?.ToUpper() == "MPESA" ? "06" :
                               selectedTx.TenderType?.ToUpper() == "CARD" ? "05" : "01";
                var (cnOk, cnInvNo, cnInvoiceNo, cnCuNo, cnQr, cnScuId, cnBuyerPin, cnMessage) =
                    await Program.Api.CreateCreditNoteAsync(
                        selectedTx.TransactionNumber, rtnNumberEarly, cnItems, cnReason);
                // The credit note counts as created only with the ok flag and a non-empty invoice
                // number. Only then is a return transaction saved.
                if (cnOk && !string.IsNullOrEmpty(cnInvoiceNo)) {
                    var settings = Program.Database.LoadSettings();
                    // SCU id preference is the sale's own id, then the one returned by the API,
                    // then the settings value, otherwise an empty string.
                    var effectiveScuId = string.IsNullOrEmpty(selectedTx.EtimsScuId)
                        ? (string.IsNullOrEmpty(cnScuId) ? settings?.EtimsScuId ?? "" : cnScuId)
                        : selectedTx.EtimsScuId;
                    var originalInvoiceNo = !string.IsNullOrEmpty(selectedTx.EtimsInvoiceNo) ? selectedTx.EtimsInvoiceNo : "";
                    var originalCuNo = !string.IsNullOrEmpty(selectedTx.EtimsCuNo) ? selectedTx.EtimsCuNo : "";
                    // A TIS receipt number is taken for the printout.
                    var tisReceiptNo = Program.Database.GetNextTisReceiptNumber();
                    var cnSignature = "";
                    // Internal data starts from the seventh value returned by the credit note
                    // call. If that is empty, it is looked up by return number, and any lookup
                    // error leaves it empty.
                    string cnIntrlData = cnBuyerPin ?? "";
                    // Fetch internal data: if API sign call didn't return it, query status endpoint
                    if (string.IsNullOrEmpty(cnIntrlData) && !string.IsNullOrEmpty(rtnNumberEarly))
                    {
                        try
                        {
                            var (intrlData, _, _, _, _) = await Program.Api.GetTransactionIntrlDataAsync(rtnNumberEarly);
                            if (!string.IsNullOrEmpty(intrlData)) cnIntrlData = intrlData;
                        }
                        catch { }
                    }
                    // Printing returns false instead of throwing. The return is still saved below,
                    // and the message points the user to Reprint Credit Note.
                    bool printed = PrintCreditNoteReceipt(selectedTx.TransactionNumber, cnItems, selectedRefund,
                        cnInvNo, cnInvoiceNo, cnCuNo, cnQr ?? "",
                        settings, originalInvoiceNo, originalCuNo,
                        selectedTx.CustomerKraPin ?? "",
                        tisReceiptNo, effectiveScuId,
                        cnIntrlData, cnSignature, cnTaxCodes);

                    // OfflineId includes milliseconds, while TransactionNumber reuses the
                    // seconds-based return number. The record is marked SYNCED and FISCALIZED
                    // because the credit note was already accepted by the API.
                    var t = new Transaction {
                        OfflineId = $"RTN-{DateTime.Now:yyyyMMddHHmmssfff}",
                        TransactionNumber = rtnNumberEarly,
                        IsReturn = true,
                        OriginalTransactionNumber = selectedTx.TransactionNumber,
                        BranchId = settings.BranchId, LocationId = selectedTx.LocationId,
                        RegisterId = settings.RegisterId, CashierId = Program.Auth.CurrentUser.Id,
                        TransactionDate = DateTime.Now,
                        TotalAmount = selectedRefund,
                        TenderType = "RETURN", Status = "COMPLETED", SyncStatus = "SYNCED",
                        CreatedOffline = false, EtimsStatus = "FISCALIZED",
                        EtimsInvoiceNo = cnInvoiceNo, EtimsCuNo = cnCuNo, EtimsQrCode = cnQr,
                        CreditNoteNo = cnInvNo,
                        Items = selectedItems.Select(i => new TransactionItem {
                            ProductId = i.ProductId, ProductName = i.ProductName, Sku = i.Sku,
                            Quantity = i.Quantity, UnitPrice = i.UnitPrice,
                            LineTotal = i.LineTotal, TaxRate = i.TaxRate,
                            LocationId = i.LocationId, LocationName = i.LocationName
                        }).ToList()
                    };
                    // Once saved, this return is counted by LoadTransactions and the selection
                    // handler, which then show the sale as PARTIAL or FULL.
                    Program.Database.SaveTransaction(t);
                    MessageBox.Show($"Full Return Complete!\n\nRefund: KES {selectedRefund:N2}\nKRA CN: {cnInvNo}\nInvoice: {cnInvoiceNo}\n\n{(printed ? "Receipt printed." : "Receipt NOT printed — use Reprint Credit Note.")}",
                        "Return Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    returnedTxNos.Add(selectedTx.TransactionNumber);
                    LoadTransactions(txtSearch.Text.Trim());
                    // The form closes with DialogResult.OK only after a successful credit note.
                    DialogResult = DialogResult.OK;
                    Close();
                } else {
                    // When the credit note is not confirmed, no return transaction is saved here.
                    // The message wording depends on whether cnMessage contains "not found".
                    MessageBox.Show(cnMessage?.Contains("not found") ?? false
                        ? "Return saved locally.\n\nNote: The original sale has not been fiscalized with KRA yet.\nThe credit note will be submitted to KRA once the original sale is fiscalized.\n\nPlease ensure the POS syncs while online."
                        : $"Return processed. eTIMS pending:\n{cnMessage}",
                        "Return Processed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            } catch (Exception ex) {
                MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                // Runs even after Close, restoring the button state and label.
                btnFullReturn.Enabled = btnPartialReturn.Enabled = true;
                btnFullReturn.Text = "Full Return";
            }
        };

        // Only raises the event with the original sale and closes. The partial return itself is
        // handled by the event's subscriber, and DialogResult stays unset.
        btnPartialReturn.Click += (_, _) => {
            if (selectedTx == null) return;
            OnPartialReturnRequested?.Invoke(selectedTx);
            Close();
        };
    }


    /// <summary>
    /// Rebuilds a credit note printout from a saved return transaction and its original sale. Any
    /// exception is swallowed, so the caller cannot tell whether anything printed.
    /// </summary>
    private void PrintStoredCreditNoteReceipt(Transaction returnTx, string originalTxNo, AppSettings? settings = null)
    {
        try
        {
            if (settings == null) settings = Program.Database.LoadSettings();
            // An empty PrinterName or the name "POS-80" falls back to the system default printer
            // from a new PrinterSettings object.
            string printerName = !string.IsNullOrEmpty(settings.PrinterName) && settings.PrinterName != "POS-80"
                ? settings.PrinterName : new System.Drawing.Printing.PrinterSettings().PrinterName;
            string cashier = Program.Auth.CurrentUser?.FullName ?? "";

            // Uses the stored LineTotal of each line. A missing name becomes an empty string, and
            // a missing tax code becomes "B".
            var creditItems = returnTx.Items
                .Select(i => (i.ProductName ?? "", i.Quantity, i.UnitPrice, i.LineTotal, i.EtimsTaxCode ?? "B"))
                .ToList();

            // Original invoice/CU from the original transaction
            string origInv = "", origCU = "", origPin = "";
            // The original invoice, CU and buyer PIN come from the original sale when it is found,
            // otherwise they are left empty.
            if (!string.IsNullOrEmpty(returnTx.OriginalTransactionNumber)) {
                var orig = Program.Database.GetTransactionByNumber(returnTx.OriginalTransactionNumber);
                origInv = orig?.EtimsInvoiceNo ?? "";
                origCU  = orig?.EtimsCuNo ?? "";
                origPin = orig?.CustomerKraPin ?? "";
            }

            // Each reprint takes a new TIS receipt number.
            int tisReceiptNo = Program.Database.GetNextTisReceiptNumber();

            Program.Receipt.PrintCreditNote(settings, printerName,
                originalTxNo, returnTx.CreditNoteNo, cashier, "",
                creditItems, returnTx.TotalAmount,
                returnTx.EtimsInvoiceNo ?? "", returnTx.EtimsCuNo ?? "",
                returnTx.EtimsScuId ?? "", returnTx.EtimsQrCode ?? "",
                origInv, origCU, origPin, tisReceiptNo,
                returnTx.EtimsIntrlData ?? "", "");
        }
        catch (Exception)
        {
        }
    }


    /// <summary>
    /// Prints a freshly created credit note and returns true, or false on any exception, so the
    /// caller can tell the user to reprint.
    /// </summary>
    private bool PrintCreditNoteReceipt(string originalTxNo,
        List<(string Name, decimal Qty, decimal Price, string etimsCode)> items,
        decimal refundAmt, string cnNo,
        string invoiceNo, string cuNo, string qrCode,
        AppSettings? settings = null,
        string originalInvoiceNo = "", string originalCuNo = "", string buyerPin = "",
        int tisReceiptNo = 0, string scuId = "",
        string intrlData = "", string signature = "",
        Dictionary<string, string>? taxCodes = null)
    {
        try
        {
            if (settings == null) settings = Program.Database.LoadSettings();
            string printerName = !string.IsNullOrEmpty(settings.PrinterName) && settings.PrinterName != "POS-80"
                ? settings.PrinterName : new System.Drawing.Printing.PrinterSettings().PrinterName;
            string cashier = Program.Auth.CurrentUser?.FullName ?? "";
            string customerName = "";

            // Each line total is recomputed as quantity times price. Example: 3 at 250 gives 750.
            // An empty name is printed as "Item".
            var creditItems = items.Select(i => {
                string tc = "B";
                // On a missing key, TryGetValue sets tc to null, and the next line restores "B".
                // When taxCodes is null, the call is skipped and tc stays "B".
                taxCodes?.TryGetValue(i.Name, out tc);
                tc ??= "B";
                return (
                    Name:   string.IsNullOrEmpty(i.Name) ? "Item" : i.Name,
                    Qty:    i.Qty,
                    Price:  i.Price,
                    Total:  i.Qty * i.Price,
                    Tax:    tc
                );
            }).ToList();

            // An empty SCU id falls back to the settings value, or to an empty string.
            string cnScuId = string.IsNullOrEmpty(scuId) ? (settings.EtimsScuId ?? "") : scuId;

            Program.Receipt.PrintCreditNote(settings, printerName,
                originalTxNo, cnNo, cashier, customerName,
                creditItems, refundAmt,
                invoiceNo, cuNo, cnScuId, qrCode ?? "",
                originalInvoiceNo, originalCuNo, buyerPin,
                tisReceiptNo, intrlData, signature);
            // Reached only when PrintCreditNote does not throw.
            return true;
        }
        catch (Exception)
        {
            // Not printed — the CN is still saved to the DB, for Reprint Credit Note
            return false;
        }
    }
}
