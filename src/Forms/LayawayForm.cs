/*
 * Lists active layaways fetched through Program.Api, shows one in a detail pane, and lets the
 * cashier record a part payment or mark a fully paid layaway collected. LoadAsync fills _all, and
 * BindGrid filters that list by the search text into the grid and resets the selection. Selecting
 * a row calls ShowDetail, which sets _selected and enables the allowed action buttons.
 * TakePaymentAsync and CollectAsync act on _selected through the API, print a receipt via Print,
 * then rebuild the list. A payment swaps the updated record into _all and reselects it, while a
 * collection reloads everything from the server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelsaBex.Models;

namespace TelsaBex.Forms;

// Active layaways ("Lipa Polepole") on the cloud server: take a payment, hand the goods over when fully paid.
// There is no local copy, so this needs a connection.
public class LayawayForm : Form
{
    /// <summary>
    /// Shared palette used by the layout code and by ShowDetail for the status badge and balance
    /// colours.
    /// </summary>
    private static Color Navy  = Color.FromArgb(30, 58, 95);
    private static Color Green = Color.FromArgb(22, 163, 74);
    private static Color Red   = Color.FromArgb(220, 38, 38);
    private static Color Slate = Color.FromArgb(100, 116, 139);
    private static Color Bg    = Color.FromArgb(248, 250, 252);
    private static Color Card  = Color.White;
    private static Color Bdr   = Color.FromArgb(226, 232, 240);

    /// <summary>
    /// Last list fetched by LoadAsync. The search box filters it in memory without another server
    /// call, and TakePaymentAsync swaps updated records into it.
    /// </summary>
    private List<LayawayRecord> _all = new();
    /// <summary>
    /// Set by ShowDetail and cleared by BindGrid. The action methods return at once while it is
    /// null.
    /// </summary>
    private LayawayRecord? _selected;

    // ── Controls ──
    private TextBox txtSearch = new();
    private DataGridView dgv = new();
    private Label lblCount = new();
    private Label lblNum = new(), lblStatus = new();
    private Label lblCust = new(), lblPhone = new(), lblDue = new(), lblAmounts = new();
    private DataGridView dgvItems = new(), dgvPays = new();
    private TextBox txtAmount = new(), txtRef = new();
    private ComboBox cboTender = new();
    private Button btnPay = new(), btnCollect = new();
    private Panel pnlDetail = new();
    private Label lblNone = new();

    public LayawayForm()
    {
        Text = "Layaways – Lipa Polepole";
        Size = new Size(1080, 740);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        BackColor = Bg;
        Font = new Font("Segoe UI", 9.5f);
        // BuildUI registers its own Load handler for the splitter before the one below, so the
        // split is sized before the first data load starts.
        BuildUI();
        Load += async (s, e) => await LoadAsync();
    }

    // ══════════════════════════════════════════════════════════
    //  LAYOUT
    // ══════════════════════════════════════════════════════════

    private void BuildUI()
    {
        // ── Header ──
        var hdr = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Navy };
        hdr.Controls.Add(new Label
        {
            Text = "🛍  Layaways – Lipa Polepole",
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(16, 10),
            AutoSize = true
        });
        hdr.Controls.Add(new Label
        {
            Text = "Active layaways  •  Take a payment  •  Collect when fully paid",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(180, 210, 255),
            Location = new Point(18, 42),
            AutoSize = true
        });

        // ── Toolbar ──
        var toolbar = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Card };
        toolbar.Paint += (s, e) => { using var pen = new Pen(Bdr); e.Graphics.DrawLine(pen, 0, 0, ((Panel)s!).Width, 0); };
        var btnClose = new Button
        {
            Text = "✕  Close", Dock = DockStyle.Right, Width = 110, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(71, 85, 105), ForeColor = Color.White,
            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        btnClose.FlatAppearance.BorderSize = 0;
        btnClose.Click += (s, e) => Close();
        var btnRefresh = new Button
        {
            Text = "⟳  Refresh", Dock = DockStyle.Right, Width = 100, FlatStyle = FlatStyle.Flat,
            BackColor = Bdr, Font = new Font("Segoe UI", 9)
        };
        btnRefresh.FlatAppearance.BorderSize = 0;
        btnRefresh.Click += async (s, e) => await LoadAsync();
        toolbar.Controls.AddRange([btnClose, btnRefresh]);

        // ── Split: list | detail ──
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, BackColor = Bdr };
        // Sizes are applied at Load, once the container has its real width. A width of 1000 gives
        // min(500, 400) = 400, kept by max(320, 400). A width of 780 gives min(280, 400) = 280,
        // which is raised to 320. If the minimums do not fit the width, the SplitContainer setters
        // throw and the empty catch leaves its defaults.
        Load += (s, e) =>
        {
            try
            {
                split.Panel1MinSize = 320;
                split.Panel2MinSize = 500;
                split.SplitterDistance = Math.Max(320, Math.Min(split.Width - 500, 400));
            }
            catch { }
        };
        BuildLeft(split.Panel1);
        BuildRight(split.Panel2);

        // The fill control is added first because docking is resolved from the last-added control
        // back, so the header and toolbar take their edges before the split fills the rest.
        Controls.AddRange([split, toolbar, hdr]);
    }

    private void BuildLeft(SplitterPanel p)
    {
        p.BackColor = Bg;
        p.Padding = new Padding(10, 8, 5, 8);

        txtSearch.Dock = DockStyle.Top;
        txtSearch.BorderStyle = BorderStyle.FixedSingle;
        txtSearch.PlaceholderText = "Search customer, phone, layaway #…";
        // Each keystroke re-filters _all and clears the current selection, which hides the detail
        // pane.
        txtSearch.TextChanged += (s, e) => BindGrid();

        lblCount.Dock = DockStyle.Top;
        lblCount.Height = 22;
        lblCount.Font = new Font("Segoe UI", 8f);
        lblCount.ForeColor = Slate;
        lblCount.Padding = new Padding(0, 4, 0, 0);

        StyleGrid(dgv);
        dgv.Dock = DockStyle.Fill;
        dgv.RowTemplate.Height = 36;
        dgv.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
        dgv.DefaultCellStyle.SelectionForeColor = Navy;
        dgv.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Layaway #", FillWeight = 30,
            DefaultCellStyle = { Font = new Font("Courier New", 8.5f, FontStyle.Bold) }
        });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Customer", FillWeight = 36 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Balance", FillWeight = 22,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = new Font("Segoe UI", 9, FontStyle.Bold) }
        });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Due", FillWeight = 20 });
        // Rows carry their LayawayRecord in Tag, so a selection leads straight to ShowDetail. The
        // check skips the empty selection raised by ClearSelection in BindGrid.
        dgv.SelectionChanged += (s, e) =>
        {
            if (dgv.SelectedRows.Count > 0 && dgv.SelectedRows[0].Tag is LayawayRecord lw) ShowDetail(lw);
        };

        // The same reverse docking order applies here: txtSearch takes the top, lblCount sits
        // under it, and the grid fills the rest.
        p.Controls.AddRange([dgv, lblCount, txtSearch]);
    }

    private void BuildRight(SplitterPanel p)
    {
        p.BackColor = Bg;
        p.Padding = new Padding(5, 8, 10, 8);

        lblNone.Text = "← Select a layaway from the list";
        lblNone.Font = new Font("Segoe UI", 11);
        lblNone.ForeColor = Slate;
        lblNone.Dock = DockStyle.Fill;
        lblNone.TextAlign = ContentAlignment.MiddleCenter;

        // pnlDetail and lblNone both fill the right panel. BindGrid and ShowDetail toggle their
        // Visible flags so only one of them shows.
        pnlDetail.Dock = DockStyle.Fill;
        pnlDetail.AutoScroll = true;
        pnlDetail.BackColor = Bg;
        pnlDetail.Visible = false;

        // ── Number + status ──
        int y = 0;
        // Fixed-width sections are stacked by advancing y past each one plus a small gap.
        // AutoScroll on pnlDetail lets them scroll when the pane is shorter than the stack.
        lblNum.Location = new Point(0, y);
        lblNum.Size = new Size(340, 30);
        lblNum.Font = new Font("Courier New", 13, FontStyle.Bold);
        lblNum.ForeColor = Navy;
        lblStatus.Location = new Point(350, y + 3);
        lblStatus.Size = new Size(130, 24);
        lblStatus.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        lblStatus.ForeColor = Color.White;
        lblStatus.TextAlign = ContentAlignment.MiddleCenter;
        pnlDetail.Controls.AddRange([lblNum, lblStatus]);
        y += 36;

        // ── Customer and amounts ──
        var cCard = AddCard(y, 96); y += 104;
        lblCust.Location = new Point(12, 8);
        lblCust.AutoSize = true;
        lblCust.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        lblCust.ForeColor = Navy;
        lblPhone.Location = new Point(12, 30);
        lblPhone.AutoSize = true;
        lblPhone.ForeColor = Slate;
        lblDue.Location = new Point(12, 50);
        lblDue.AutoSize = true;
        lblDue.ForeColor = Slate;
        lblAmounts.Location = new Point(12, 70);
        lblAmounts.AutoSize = true;
        lblAmounts.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        lblAmounts.ForeColor = Navy;
        cCard.Controls.AddRange([lblCust, lblPhone, lblDue, lblAmounts]);

        // ── Items ──
        AddSectionHeader("RESERVED ITEMS", y); y += 20;
        dgvItems.Location = new Point(0, y);
        dgvItems.Size = new Size(480, 120);
        StyleGrid(dgvItems);
        dgvItems.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Product", FillWeight = 46 });
        dgvItems.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Qty", FillWeight = 12,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        dgvItems.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Unit", FillWeight = 20,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        dgvItems.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Total", FillWeight = 22,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        pnlDetail.Controls.Add(dgvItems);
        y += 128;

        // ── Payments ──
        AddSectionHeader("PAYMENTS", y); y += 20;
        dgvPays.Location = new Point(0, y);
        dgvPays.Size = new Size(480, 110);
        StyleGrid(dgvPays);
        dgvPays.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date", FillWeight = 34 });
        dgvPays.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tender", FillWeight = 18 });
        dgvPays.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Reference", FillWeight = 26 });
        dgvPays.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Amount", FillWeight = 22,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        pnlDetail.Controls.Add(dgvPays);
        y += 118;

        // ── Actions ──
        AddSectionHeader("TAKE A PAYMENT", y); y += 20;
        var aCard = AddCard(y, 104);
        aCard.Controls.Add(new Label { Text = "Amount (KES)", AutoSize = true, Font = new Font("Segoe UI", 8f), ForeColor = Slate, Location = new Point(12, 8) });
        txtAmount.Location = new Point(12, 26);
        txtAmount.Width = 120;
        txtAmount.BorderStyle = BorderStyle.FixedSingle;
        txtAmount.TextAlign = HorizontalAlignment.Right;
        aCard.Controls.Add(new Label { Text = "Tender", AutoSize = true, Font = new Font("Segoe UI", 8f), ForeColor = Slate, Location = new Point(144, 8) });
        cboTender.Location = new Point(144, 26);
        cboTender.Width = 100;
        cboTender.DropDownStyle = ComboBoxStyle.DropDownList;
        cboTender.Items.AddRange(new object[] { "CASH", "MPESA", "CARD" });
        // SelectedIndex 0 makes CASH the default tender, and the DropDownList style limits the
        // choice to these three values.
        cboTender.SelectedIndex = 0;
        aCard.Controls.Add(new Label { Text = "Reference (M-Pesa / card)", AutoSize = true, Font = new Font("Segoe UI", 8f), ForeColor = Slate, Location = new Point(256, 8) });
        txtRef.Location = new Point(256, 26);
        txtRef.Width = 210;
        txtRef.BorderStyle = BorderStyle.FixedSingle;

        btnPay.Text = "💰  Take Payment";
        btnPay.Location = new Point(12, 60);
        btnPay.Size = new Size(170, 32);
        btnPay.FlatStyle = FlatStyle.Flat;
        btnPay.BackColor = Navy;
        btnPay.ForeColor = Color.White;
        btnPay.FlatAppearance.BorderSize = 0;
        btnPay.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        btnPay.Click += async (s, e) => await TakePaymentAsync();

        btnCollect.Text = "📦  Collect (fully paid)";
        btnCollect.Location = new Point(192, 60);
        btnCollect.Size = new Size(190, 32);
        btnCollect.FlatStyle = FlatStyle.Flat;
        btnCollect.BackColor = Green;
        btnCollect.ForeColor = Color.White;
        btnCollect.FlatAppearance.BorderSize = 0;
        btnCollect.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        btnCollect.Click += async (s, e) => await CollectAsync();

        aCard.Controls.AddRange([txtAmount, cboTender, txtRef, btnPay, btnCollect]);

        p.Controls.AddRange([pnlDetail, lblNone]);

        // Local helper that adds a white card of fixed width at the given top to pnlDetail and
        // returns it for the caller to fill. The border is drawn to Width-1 and Height-1 because
        // DrawRectangle covers one pixel beyond its size, which would otherwise fall outside the
        // panel.
        Panel AddCard(int top, int h)
        {
            var pan = new Panel { Location = new Point(0, top), Size = new Size(480, h), BackColor = Card };
            pan.Paint += (s, e) => { using var pen = new Pen(Bdr); e.Graphics.DrawRectangle(pen, 0, 0, pan.Width - 1, pan.Height - 1); };
            pnlDetail.Controls.Add(pan);
            return pan;
        }
        void AddSectionHeader(string txt, int top) => pnlDetail.Controls.Add(new Label
        {
            Text = txt, AutoSize = true, Location = new Point(0, top),
            Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), ForeColor = Slate
        });
    }

    /// <summary>
    /// Gives all three grids the same look. EnableHeadersVisualStyles is turned off so the header
    /// colours set here are used instead of the system theme.
    /// </summary>
    private void StyleGrid(DataGridView g)
    {
        g.ReadOnly = true;
        g.MultiSelect = false;
        g.AllowUserToAddRows = false;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        g.RowHeadersVisible = false;
        g.BackgroundColor = Card;
        g.BorderStyle = BorderStyle.FixedSingle;
        g.GridColor = Bdr;
        g.RowTemplate.Height = 28;
        g.Font = new Font("Segoe UI", 8.5f);
        g.EnableHeadersVisualStyles = false;
        g.ColumnHeadersDefaultCellStyle.BackColor = Bg;
        g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        g.ColumnHeadersDefaultCellStyle.ForeColor = Slate;
    }

    // ══════════════════════════════════════════════════════════
    //  DATA
    // ══════════════════════════════════════════════════════════

    private async Task LoadAsync()
    {
        lblCount.Text = "Loading…";
        // Connectivity is checked first. When offline, the list is emptied and bound, and lblNone,
        // which BindGrid leaves visible, explains why. Only ACTIVE layaways are requested, so
        // collected ones drop out on the next load.
        if (!await Program.Api.CheckOnlineAsync())
        {
            _all = new();
            BindGrid();
            lblCount.Text = "⚠ Offline";
            lblNone.Text = "⚠ Offline – layaways are kept on the server.\nReconnect and press Refresh.";
            return;
        }
        _all = await Program.Api.GetLayawaysAsync("ACTIVE");
        // Restores the prompt that the offline branch may have replaced.
        lblNone.Text = "← Select a layaway from the list";
        BindGrid();
    }

    /// <summary>
    /// Rebuilds the grid from _all filtered by the search text. Layaway number and customer name
    /// match ignoring case, phone matches as typed, and an empty query matches every record. The
    /// grid ends with nothing selected and the detail pane hidden, unless selectNumber names a row
    /// still in the filtered list. That row is then reselected and shown again.
    /// </summary>
    private void BindGrid(string? selectNumber = null)
    {
        string q = txtSearch.Text.Trim().ToLowerInvariant();
        var list = _all.Where(l => q == "" ||
            l.LayawayNumber.ToLowerInvariant().Contains(q) ||
            l.CustomerName.ToLowerInvariant().Contains(q) ||
            l.CustomerPhone.Contains(q)).ToList();

        dgv.Rows.Clear();
        foreach (var l in list)
        {
            int i = dgv.Rows.Add(l.LayawayNumber, l.CustomerName, l.Balance.ToString("N2"), l.DueDate);
            dgv.Rows[i].Tag = l;
        }
        dgv.ClearSelection();
        _selected = null;
        pnlDetail.Visible = false;
        lblNone.Visible = true;
        // Rows are reselected by number rather than by object, because TakePaymentAsync has just
        // replaced the record object in _all.
        foreach (DataGridViewRow r in dgv.Rows)
            if (r.Tag is LayawayRecord l && l.LayawayNumber == selectNumber) { r.Selected = true; ShowDetail(l); }
        lblCount.Text = $"{list.Count} active layaway(s)";
    }

    /// <summary>
    /// Fills every detail control from one record and decides which actions are allowed. Payment
    /// needs an ACTIVE status and a positive balance, and collection needs an ACTIVE status and a
    /// balance of zero or less, so any other status disables both.
    /// </summary>
    private void ShowDetail(LayawayRecord lw)
    {
        _selected = lw;
        lblNone.Visible = false;
        pnlDetail.Visible = true;

        lblNum.Text = lw.LayawayNumber;
        lblStatus.Text = lw.Status;
        // ACTIVE shows as navy and any other status as green.
        lblStatus.BackColor = lw.Status == "ACTIVE" ? Navy : Green;
        lblCust.Text = lw.CustomerName;
        lblPhone.Text = string.IsNullOrEmpty(lw.CustomerPhone) ? "" : $"📞 {lw.CustomerPhone}";
        lblDue.Text = string.IsNullOrEmpty(lw.DueDate) ? "" : $"📅 Due: {lw.DueDate}";
        lblAmounts.Text = $"Total {lw.TotalAmount:N2}   •   Paid {lw.AmountPaid:N2} ({lw.PercentPaid:0}%)   •   " +
                          (lw.Balance > 0 ? $"Balance {lw.Balance:N2}" : "✔ Fully paid – ready to collect");
        lblAmounts.ForeColor = lw.Balance > 0 ? Red : Green;

        dgvItems.Rows.Clear();
        foreach (var i in lw.Items)
            dgvItems.Rows.Add(i.ProductName, i.Quantity.ToString("0.##"), i.UnitPrice.ToString("N2"), i.LineTotal.ToString("N2"));
        dgvPays.Rows.Clear();
        foreach (var p in lw.Payments)
            dgvPays.Rows.Add(p.PaidAt, p.TenderType, p.Reference, p.Amount.ToString("N2"));

        // Prefills the full outstanding balance as a plain number, so 1250.5 becomes 1250.50. A
        // paid-off layaway leaves the box empty.
        txtAmount.Text = lw.Balance > 0 ? lw.Balance.ToString("0.00") : "";
        txtRef.Text = "";
        btnPay.Enabled = lw.Status == "ACTIVE" && lw.Balance > 0;
        btnCollect.Enabled = lw.Status == "ACTIVE" && lw.Balance <= 0;
    }

    // ══════════════════════════════════════════════════════════
    //  ACTIONS
    // ══════════════════════════════════════════════════════════

    private async Task TakePaymentAsync()
    {
        if (_selected == null) return;
        var lw = _selected;
        // A failed parse leaves amount at 0, so blank or non-numeric input is rejected by the same
        // check as zero. With a balance of 1,500.00, entering 2000 or 0 shows the warning, while
        // 500 goes through.
        decimal.TryParse(txtAmount.Text.Trim(), out decimal amount);
        if (amount <= 0 || amount > lw.Balance)
        {
            MessageBox.Show($"Enter an amount above 0 and up to the balance ({lw.Balance:N2}).", "Validation",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The button is disabled during the call so a second click cannot send the payment again.
        // It is re-enabled here only on failure, because on success ShowDetail sets it again from
        // the updated balance.
        btnPay.Enabled = false;
        // An unselected tender falls back to CASH.
        var (ok, error, updated) = await Program.Api.AddLayawayPaymentAsync(
            lw.Id, amount, cboTender.SelectedItem?.ToString() ?? "CASH", txtRef.Text.Trim());
        if (!ok)
        {
            btnPay.Enabled = true;
            MessageBox.Show($"The payment was not recorded: {error}", "Layaway", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Prints from the updated record the server returned, then replaces the old record in _all
        // and rebinds with its number. The same layaway stays selected with fresh totals while it
        // still matches the search, and a payment that clears the balance thereby enables Collect.
        Print(updated);
        int at = _all.IndexOf(lw);
        if (at >= 0) _all[at] = updated;
        BindGrid(updated.LayawayNumber);
    }

    private async Task CollectAsync()
    {
        if (_selected == null) return;
        var lw = _selected;
        // Nothing is sent unless the cashier answers Yes.
        if (MessageBox.Show($"Hand over the goods of {lw.LayawayNumber} to {lw.CustomerName}?", "Collect Layaway",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        btnCollect.Enabled = false;
        var (ok, error) = await Program.Api.MarkLayawayCollectedAsync(lw.Id);
        if (!ok)
        {
            btnCollect.Enabled = true;
            MessageBox.Show($"The layaway was not marked collected: {error}", "Layaway", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Status is set locally so the fallback receipt shows COLLECTED when GetLayawayAsync
        // returns null.
        lw.Status = "COLLECTED";
        Print(await Program.Api.GetLayawayAsync(lw.LayawayNumber) ?? lw);
        // The reload asks only for ACTIVE layaways, so the collected one leaves the list and the
        // detail pane is hidden.
        await LoadAsync();
    }

    /// <summary>
    /// Runs after the server has accepted the change, so any print exception is caught and shown
    /// only as a warning, never reaching the caller. The cashier name falls back to Cashier when no
    /// user is logged in, and settings are read fresh for each print.
    /// </summary>
    private void Print(LayawayRecord lw)
    {
        try
        {
            string cashier = Program.Auth.CurrentUser?.FullName ?? "Cashier";
            Program.Receipt.PrintLayawayReceipt(lw, Program.Database.LoadSettings(), cashier);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Saved on the server, but print failed: " + ex.Message, "Print Warning",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
