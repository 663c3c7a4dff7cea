/*
 * A Windows Forms dialog for composing a sales quote: the user picks an optional customer, sets a
 * validity date and notes, and builds a grid of product lines, either preloaded from cart items or
 * added through a product browser. Every edit, add or removal re-runs RecalcTotals, which rewrites
 * each line total and the footer total from the grid's text cells. On save, SaveAsync turns the
 * grid rows into quote line items and stores the quote in the local database. It then starts a
 * background sync to the remote API without waiting for it, prints a receipt, and closes with an
 * OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelsaBex.Models;

namespace TelsaBex.Forms;

public class CreateQuoteForm : Form
{
    // ── Palette ───────────────────────────────────────────────────────────
    static Color Navy   = Color.FromArgb(30,58,95), NavyL   = Color.FromArgb(232,239,248);
    static Color Bg     = Color.FromArgb(248,250,252), Card    = Color.White;
    static Color Bdr    = Color.FromArgb(226,232,240), Slate   = Color.FromArgb(100,116,139);
    static Color Green  = Color.FromArgb(22,163,74);

    /// <summary>
    /// The cart items are only read by LoadFromCart when the form loads; a null constructor
    /// argument becomes an empty list, so that loop never sees null.
    /// </summary>
    private List<CartItem>       _cartItems;
    /// <summary>
    /// A null customer means a walk-in quote; SaveAsync then stores empty customer name and phone
    /// strings.
    /// </summary>
    private Customer?            _customer;

    // ── Controls ───────────────────────────────────────────────────────────
    private Label           lblCustDisplay = new();
    private Button          btnPickCust    = new();
    private Button          btnClearCust   = new();
    private DateTimePicker  dtpValid       = new();
    private TextBox         txtNotes       = new();
    private DataGridView    dgvLines       = new();
    private Label           lblTotal       = new();
    private Button          btnSave        = new();

    /// <summary>
    /// The grid is built before Load fires, so LoadFromCart can fill rows into columns that already
    /// exist.
    /// </summary>
    public CreateQuoteForm(List<CartItem>? cartItems = null)
    {
        _cartItems     = cartItems ?? new();
        Text           = "Create New Quote";
        Size           = new Size(920, 680);
        MinimumSize    = new Size(780, 560);
        StartPosition  = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        BackColor      = Bg;
        Font           = new Font("Segoe UI", 9.5f);
        BuildUI();
        Load += (_, _) => LoadFromCart();
    }

    /// <summary>
    /// Lays out header, footer and a scrolling content area, and wires every button and grid event
    /// to the methods below.
    /// </summary>
    private void BuildUI()
    {
        // Header
        var hdr = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Navy };
        hdr.Controls.Add(new Label
        {
            Text      = "Create New Quote",
            AutoSize  = true,
            Font      = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Color.White,
            Location  = new Point(14, 14)
        });

        // Footer action bar – created first so Fill panel docked later
        var foot = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Card };
        // Draws a one-pixel border-coloured line along the footer's top edge, separating it from
        // the content above.
        foot.Paint += (s, e) => { using var pen = new Pen(Bdr); e.Graphics.DrawLine(pen, 0, 0, ((Panel)s!).Width, 0); };

        btnSave.Text        = "✔  Save Quote";
        btnSave.Dock        = DockStyle.Right;
        btnSave.Width       = 150;
        btnSave.BackColor   = Navy;
        btnSave.ForeColor   = Color.White;
        btnSave.FlatStyle   = FlatStyle.Flat;
        btnSave.FlatAppearance.BorderSize = 0;
        btnSave.Font        = new Font("Segoe UI", 9f, FontStyle.Bold);
        btnSave.Margin      = new Padding(0, 8, 10, 8);
        // The handler awaits SaveAsync, but nothing inside SaveAsync is awaited, so the whole save
        // runs on the UI thread before this handler returns.
        btnSave.Click      += async (_, _) => await SaveAsync();

        var btnCancel = new Button { Text = "Cancel", Dock = DockStyle.Right, Width = 90,
            BackColor = Color.FromArgb(226,232,240), FlatStyle = FlatStyle.Flat, Margin = new Padding(0,8,4,8) };
        btnCancel.FlatAppearance.BorderSize = 0;
        btnCancel.Click += (_, _) => Close();

        lblTotal.Dock       = DockStyle.Left;
        lblTotal.AutoSize   = false;
        lblTotal.Width      = 320;
        lblTotal.Font       = new Font("Segoe UI", 11f, FontStyle.Bold);
        lblTotal.ForeColor  = Navy;
        lblTotal.TextAlign  = ContentAlignment.MiddleLeft;
        lblTotal.Padding    = new Padding(12, 0, 0, 0);

        // Docking is applied from the last-added control back to the first, so lblTotal takes the
        // left edge, Cancel takes the right edge, and Save sits just left of Cancel.
        foot.Controls.AddRange(new Control[] { btnSave, btnCancel, lblTotal });

        // Content scroll area
        var scrollArea = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(14, 8, 14, 4) };

        // ── Customer card ──────────────────────────────────────────────────
        var custSec = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Bg };
        custSec.Controls.Add(new Label { Text = "CUSTOMER", AutoSize = true, Font = new Font("Segoe UI",7.5f,FontStyle.Bold),
            ForeColor = Slate, Location = new Point(0,0) });

        var custCard = new Panel { Location = new Point(0,18), Height = 40,
            BackColor = NavyL, BorderStyle = BorderStyle.FixedSingle,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        // Keeps the customer card 200 pixels narrower than its section, leaving room on the right
        // for the two customer buttons.
        custSec.SizeChanged += (_, _) => custCard.Width = custSec.Width - 200;

        lblCustDisplay.AutoSize  = false;
        lblCustDisplay.Dock      = DockStyle.Fill;
        lblCustDisplay.Font      = new Font("Segoe UI", 10f);
        lblCustDisplay.ForeColor = Slate;
        lblCustDisplay.Text      = "No customer selected  (walk-in)";
        lblCustDisplay.TextAlign = ContentAlignment.MiddleLeft;
        lblCustDisplay.Padding   = new Padding(8,0,0,0);
        custCard.Controls.Add(lblCustDisplay);

        btnPickCust.Text      = "👤  Select Customer";
        btnPickCust.Location  = new Point(0,0);
        btnPickCust.Width     = 170; btnPickCust.Height = 40;
        btnPickCust.BackColor = Navy; btnPickCust.ForeColor = Color.White;
        btnPickCust.FlatStyle = FlatStyle.Flat; btnPickCust.FlatAppearance.BorderSize = 0;
        btnPickCust.Font      = new Font("Segoe UI", 9f, FontStyle.Bold);
        btnPickCust.Anchor    = AnchorStyles.Top | AnchorStyles.Right;
        btnPickCust.Click    += PickCustomer;

        btnClearCust.Text      = "✕";
        btnClearCust.Width     = 36; btnClearCust.Height = 40;
        btnClearCust.BackColor = Color.FromArgb(220,38,38); btnClearCust.ForeColor = Color.White;
        btnClearCust.FlatStyle = FlatStyle.Flat; btnClearCust.FlatAppearance.BorderSize = 0;
        btnClearCust.Font      = new Font("Segoe UI", 10f, FontStyle.Bold);
        btnClearCust.Anchor    = AnchorStyles.Top | AnchorStyles.Right;
        btnClearCust.Visible   = false;
        btnClearCust.Click    += (_, _) => ClearCustomer();

        // Both buttons are given their real positions by the SizeChanged handler below; the
        // Location set earlier on btnPickCust is only a starting value.
        custSec.Controls.AddRange(new Control[] { custCard, btnPickCust, btnClearCust });
        custSec.SizeChanged += (_, _) =>
        {
            // Right-aligns the buttons at the card's top (y = 18). With a section width of 800,
            // Clear sits at x = 764 and Select at x = 800 − 170 − 36 − 4 = 590.
            btnPickCust.Location  = new Point(custSec.Width - btnPickCust.Width - btnClearCust.Width - 4, 18);
            btnClearCust.Location = new Point(custSec.Width - btnClearCust.Width, 18);
        };

        // ── Label helper ───────────────────────────────────────────────────
        static Label Lbl(string t) => new Label { Text=t, AutoSize=true, Font=new Font("Segoe UI",8f), ForeColor=Slate };

        // ── Meta row ───────────────────────────────────────────────────────
        var metaSec = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Bg,
            Padding = new Padding(0,4,0,0) };

        var lblValid = Lbl("Valid Until");
        lblValid.Location = new Point(0, 0);

        dtpValid.Location = new Point(0, 16);
        dtpValid.Width    = 150;
        dtpValid.Format   = DateTimePickerFormat.Short;
        // Defaults the validity date to 30 days from now; SaveAsync keeps only the date part of
        // whatever the user leaves here.
        dtpValid.Value    = DateTime.Now.AddDays(30);

        var lblNotes = Lbl("Notes");
        lblNotes.Location = new Point(165, 0);

        // Replaces the field's initial TextBox with this configured one, and SaveAsync reads the
        // notes from this instance.
        txtNotes = new TextBox { PlaceholderText = "Optional notes for this quotation…" };
        txtNotes.BorderStyle = BorderStyle.FixedSingle;
        txtNotes.Font        = new Font("Segoe UI", 9.5f);
        txtNotes.Location    = new Point(165, 16);
        txtNotes.Height      = 24;
        txtNotes.Anchor      = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // Stretches the notes box to the section width minus the 170 pixels taken by the date
        // picker column on the left.
        metaSec.SizeChanged += (_, _) => txtNotes.Width = metaSec.Width - 170;

        metaSec.Controls.AddRange(new Control[] { lblValid, dtpValid, lblNotes, txtNotes });

        // ── Lines grid ─────────────────────────────────────────────────────
        var lineSec = new Panel { Dock = DockStyle.Top, Height = 300, BackColor = Bg };

        var lblItems = new Label { Text = "QUOTED ITEMS", AutoSize = true, Dock = DockStyle.Top,
            Font = new Font("Segoe UI",7.5f,FontStyle.Bold), ForeColor = Slate,
            Padding = new Padding(0,4,0,2) };

        var btnRow = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Bg };
        var btnAdd = new Button { Text = "+ Add Product", Height=30, Width=140,
            BackColor=Green, ForeColor=Color.White, FlatStyle=FlatStyle.Flat,
            Font=new Font("Segoe UI",9f,FontStyle.Bold), Dock=DockStyle.Left };
        btnAdd.FlatAppearance.BorderSize = 0;
        btnAdd.Click += AddProduct;

        var btnRm = new Button { Text = "✕ Remove", Height=30, Width=100,
            BackColor=Color.FromArgb(220,38,38), ForeColor=Color.White,
            FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",9f),
            Dock=DockStyle.Left, Margin=new Padding(4,0,0,0) };
        btnRm.FlatAppearance.BorderSize = 0;
        btnRm.Click += (_, _) => RemoveSelectedLine();

        btnRow.Controls.AddRange(new Control[] { btnAdd, btnRm });

        dgvLines.Dock                  = DockStyle.Fill;
        dgvLines.AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.Fill;
        dgvLines.RowHeadersVisible     = false;
        dgvLines.BackgroundColor       = Card;
        dgvLines.GridColor             = Bdr;
        dgvLines.RowTemplate.Height    = 32;
        dgvLines.Font                  = new Font("Segoe UI", 9f);
        dgvLines.AllowUserToAddRows    = false;
        dgvLines.AllowUserToDeleteRows = false;
        dgvLines.MultiSelect           = false;
        dgvLines.SelectionMode         = DataGridViewSelectionMode.FullRowSelect;
        dgvLines.ColumnHeadersDefaultCellStyle.BackColor = Bg;
        dgvLines.ColumnHeadersDefaultCellStyle.Font      = new Font("Segoe UI",8f,FontStyle.Bold);
        dgvLines.ColumnHeadersDefaultCellStyle.ForeColor = Slate;
        dgvLines.EnableHeadersVisualStyles = false;

        // Column names cP, cSku, cQ, cU, cD and cL are the keys that AddProduct, LoadFromCart,
        // RecalcTotals and SaveAsync use to read and write cells. Product, SKU and Line Total are
        // read-only, while quantity, price and discount can be edited.
        dgvLines.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText="Product",   Name="cP", FillWeight=34, ReadOnly=true,
              DefaultCellStyle={ BackColor=Color.FromArgb(245,247,250) } });
        dgvLines.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText="SKU",       Name="cSku", FillWeight=14, ReadOnly=true,
              DefaultCellStyle={ BackColor=Color.FromArgb(245,247,250), ForeColor=Slate } });
        dgvLines.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText="Qty",       Name="cQ", FillWeight=9,
              DefaultCellStyle={ Alignment=DataGridViewContentAlignment.MiddleRight } });
        dgvLines.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText="Unit Price",Name="cU", FillWeight=14,
              DefaultCellStyle={ Alignment=DataGridViewContentAlignment.MiddleRight } });
        dgvLines.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText="Disc (KES)",Name="cD", FillWeight=12,
              DefaultCellStyle={ Alignment=DataGridViewContentAlignment.MiddleRight } });
        dgvLines.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText="Line Total",Name="cL", FillWeight=14, ReadOnly=true,
              DefaultCellStyle={ Alignment=DataGridViewContentAlignment.MiddleRight,
                                 Font=new Font("Segoe UI",9f,FontStyle.Bold),
                                 BackColor=Color.FromArgb(245,247,250) } });

        // Any finished cell edit recomputes every line and the grand total, so edits to quantity,
        // price or discount show up at once.
        dgvLines.CellEndEdit += (_,_) => RecalcTotals();

        // With reverse-order docking, the caption docks at the top first, the button row below it,
        // and the grid fills the rest.
        lineSec.Controls.AddRange(new Control[] { dgvLines, btnRow, lblItems });

        // Sections dock top in reverse order, stacking customer, then meta, then lines from top to
        // bottom.
        scrollArea.Controls.AddRange(new Control[] { lineSec, metaSec, custSec });

        Controls.AddRange(new Control[] { scrollArea, foot, hdr });
        // Shows "Quote Total: 0.00" before any rows exist.
        RecalcTotals();
    }

    // ── Customer ──────────────────────────────────────────────────────────
    private void PickCustomer(object? s, EventArgs e)
    {
        // The customer is replaced only when the search dialog returns OK with a selection;
        // cancelling keeps the current customer or the walk-in state.
        using var cs = new CustomerSearchForm();
        if (cs.ShowDialog(this) == DialogResult.OK && cs.SelectedCustomer != null)
        {
            _customer = cs.SelectedCustomer;
            lblCustDisplay.Text = $"👤  {_customer.FullName}";
            // The phone is appended only when it is present, so a customer without one shows just
            // the name.
            if (!string.IsNullOrEmpty(_customer.Phone)) lblCustDisplay.Text += $"   |   📞 {_customer.Phone}";
            lblCustDisplay.ForeColor = Navy;
            btnClearCust.Visible = true;
        }
    }

    /// <summary>
    /// Returns the form to the walk-in state, restoring the same text, colour and hidden clear
    /// button that BuildUI set up.
    /// </summary>
    private void ClearCustomer()
    {
        _customer = null;
        lblCustDisplay.Text      = "No customer selected  (walk-in)";
        lblCustDisplay.ForeColor = Slate;
        btnClearCust.Visible     = false;
    }

    // ── Lines ─────────────────────────────────────────────────────────────
    private void AddProduct(object? s, EventArgs e)
    {
            // Settings IDs of zero or below are passed to the browser as null rather than as IDs.
            var settings = Program.Database.LoadSettings();
            using var pb = new ProductBrowserForm(null,
                settings.DefaultLocationId > 0 ? (int?)settings.DefaultLocationId : null,
                settings.BranchId > 0 ? (int?)settings.BranchId : null);
            if (pb.ShowDialog(this) == DialogResult.OK && pb.SelectedProduct != null)
            {
                var p = pb.SelectedProduct;
                // A new line starts at quantity 1 with a 0.00 discount, so its line total equals
                // the product price.
                int row = dgvLines.Rows.Add(p.Name, p.Sku, "1", p.Price.ToString("F2"), "0.00", p.Price.ToString("F2"));
                // The row Tag holds the product ID for SaveAsync. The Product cell's Tag holds the
                // whole product, which SaveAsync uses for tax rate and method.
                dgvLines.Rows[row].Tag = p.Id;
                dgvLines.Rows[row].Cells["cP"].Tag = p;
                dgvLines.ClearSelection();
                dgvLines.Rows[row].Selected = true;
                // Moves focus to the quantity cell so the user can type the quantity straight
                // away.
                dgvLines.CurrentCell = dgvLines.Rows[row].Cells["cQ"];
                RecalcTotals();
            }
    }

    private void RemoveSelectedLine()
    {
        // The grid uses full-row selection with MultiSelect off, so at most one row is selected
        // and only that row is removed.
        if (dgvLines.SelectedRows.Count == 0) return;
        dgvLines.Rows.Remove(dgvLines.SelectedRows[0]);
        RecalcTotals();
    }

    private void LoadFromCart()
    {
        // Clears the grid first, so a repeated Load does not duplicate the cart rows.
        dgvLines.Rows.Clear();
        foreach (var item in _cartItems)
        {
            // The line total is left blank here; the RecalcTotals call after the loop fills it in.
            int row = dgvLines.Rows.Add(item.Name, item.Sku, item.Quantity.ToString("F2"),
                item.UnitPrice.ToString("F2"), item.DiscountAmount.ToString("F2"), "");
            // Cart rows get only a row Tag and no product on the Product cell, so SaveAsync falls
            // back to a 16 tax rate and "inclusive" for them.
            dgvLines.Rows[row].Tag = item.ProductId;
        }
        RecalcTotals();
    }

    /// <summary>
    /// Parses the grid cells as text and rewrites each line total as quantity × unit price −
    /// discount, then sums those values into the footer label.
    /// </summary>
    private void RecalcTotals()
    {
        decimal total = 0;
        foreach (DataGridViewRow r in dgvLines.Rows)
        {
            if (r.IsNewRow) continue;
            // A blank or unparsable quantity leaves q at 0, which is then forced to 1. With
            // quantity "abc", price 150.00 and discount 10.00, the line total is 140.00; with
            // quantity 2 it is 290.00.
            decimal.TryParse(r.Cells["cQ"].Value?.ToString(), out decimal q); if (q <= 0) q = 1;
            // An unparsable price or discount counts as 0.
            decimal.TryParse(r.Cells["cU"].Value?.ToString(), out decimal u);
            decimal.TryParse(r.Cells["cD"].Value?.ToString(), out decimal d);
            // Nothing here limits the result, so a discount larger than quantity × price gives a
            // negative line total that lowers the grand total.
            decimal lineTotal = q * u - d;
            r.Cells["cL"].Value = lineTotal.ToString("F2");
            total  += lineTotal;
        }
        lblTotal.Text = $"Quote Total: {total:N2}";
    }

    // ── Save ──────────────────────────────────────────────────────────────
    private async Task SaveAsync()
    {
        // Disabling the button stops repeat clicks while the save runs; the finally block restores
        // it on every path, including the validation return.
        btnSave.Enabled = false;
        btnSave.Text    = "Saving…";

        try
        {
            var items = new List<QuoteLineItem>();
            foreach (DataGridViewRow row in dgvLines.Rows)
            {
                if (row.IsNewRow) continue;
                string name = row.Cells["cP"].Value?.ToString() ?? "";
                // Rows with an empty product name are skipped, and they do not count toward the
                // "at least one item" check.
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Uses the same parsing and quantity-to-1 rule as RecalcTotals, so the saved line
                // totals match what the grid showed.
                decimal.TryParse(row.Cells["cQ"].Value?.ToString(), out decimal qty);       if (qty<=0) qty=1;
                decimal.TryParse(row.Cells["cU"].Value?.ToString(), out decimal unit);
                decimal.TryParse(row.Cells["cD"].Value?.ToString(), out decimal disc);
                // Only rows added through AddProduct carry a Product on this cell; for cart rows
                // it is null and the tax fallbacks below apply.
                var prod = row.Cells["cP"].Tag as Product;
                items.Add(new QuoteLineItem
                {
                    ProductId       = (int)(row.Tag ?? 0),
                    ProductName     = name,
                    Sku             = row.Cells["cSku"].Value?.ToString() ?? "",
                    Quantity        = qty,
                    UnitPrice       = unit,
                    DiscountAmount  = disc,
                    TaxRate         = prod?.TaxRate ?? 16,
                    TaxMethod       = prod?.TaxMethod ?? "inclusive",
                    LineTotal       = qty * unit - disc
                });
            }

            // The return inside the try still runs the finally block, which re-enables the Save
            // button.
            if (!items.Any())
            { MessageBox.Show("Please add at least one item.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            var settings = Program.Database.LoadSettings();
            // The quote number is generated only after validation passes. Subtotal and TotalAmount
            // are both the sum of post-discount line totals, and TaxTotal is fixed at 0. Two lines
            // at 290.00 and 140.00, with discounts of 10 and 10, give a subtotal and total of
            // 430.00 and a discount total of 20.00.
            var quote    = new QuoteRecord
            {
                QuoteNumber  = Program.Database.GenerateQuoteNumber(),
                CustomerName  = _customer?.FullName ?? "",
                CustomerPhone = _customer?.Phone    ?? "",
                CustomerEmail = "",
                ValidUntil   = dtpValid.Value.Date,
                Notes        = txtNotes.Text.Trim(),
                CashierName  = Program.Auth.CurrentUser?.FullName ?? Program.Auth.CurrentUser?.Username ?? "Cashier",
                BranchId     = settings.BranchId,
                BranchName   = settings.BranchName ?? "",
                CreatedAt    = DateTime.Now,
                Status       = "OPEN",
                Items        = items,
                Subtotal     = items.Sum(i => i.LineTotal),
                TaxTotal     = 0,
                DiscountTotal= items.Sum(i => i.DiscountAmount),
                TotalAmount  = items.Sum(i => i.LineTotal)
            };

            // The local save happens before syncing and printing, so a sync or print failure does
            // not undo the stored quote.
            Program.Database.SaveQuote(quote);
            // The sync runs on a thread-pool task that is not awaited. A successful result marks
            // the quote as synced with the remote ID, while a failed result or exception leaves it
            // unmarked and is not reported.
            _ = Task.Run(async () => {
                try {
                    var (ok, remoteId, _) = await Program.Api.SyncQuoteAsync(quote);
                    if (ok) Program.Database.SetQuoteSynced(quote.QuoteNumber, remoteId);
                } catch { }
            });

            // Printing has its own try, so a print error reports that the quote was saved and
            // still lets the dialog close with OK.
            try { Program.Receipt.PrintQuoteReceipt(quote, settings, quote.CashierName); }
            catch (Exception ex) { MessageBox.Show($"Quote saved, but print failed: {ex.Message}", "Print Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning); }

            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // Reached when building or saving the quote throws; the form stays open so the user
            // can try again.
            MessageBox.Show($"Error saving quote: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            btnSave.Enabled = true;
            btnSave.Text    = "✔  Save Quote";
        }
    }
}
