using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelsaBex.Models;

namespace TelsaBex.Forms;

// Layaway ("Lipa Polepole") from the cart: the customer leaves a deposit, the goods wait for the balance.
// Layaways live on the cloud server only, so this needs a connection.
public class CreateLayawayForm : Form
{
    // ── Palette ───────────────────────────────────────────────────────────
    static Color Navy   = Color.FromArgb(30,58,95);
    static Color Bg     = Color.FromArgb(248,250,252), Card    = Color.White;
    static Color Bdr    = Color.FromArgb(226,232,240), Slate   = Color.FromArgb(100,116,139);
    static Color Red    = Color.FromArgb(220,38,38);

    private readonly List<CartItem> _cartItems;
    private readonly decimal        _total;

    // ── Controls ───────────────────────────────────────────────────────────
    private TextBox         txtName     = new();
    private TextBox         txtPhone    = new();
    private TextBox         txtDeposit  = new();
    private ComboBox        cboTender   = new();
    private TextBox         txtRef      = new();
    private DateTimePicker  dtpDue      = new();
    private TextBox         txtNotes    = new();
    private DataGridView    dgvLines    = new();
    private Label           lblTotal    = new();
    private Label           lblOffline  = new();
    private Button          btnSave     = new();

    public CreateLayawayForm(List<CartItem> cartItems)
    {
        _cartItems     = cartItems;
        // The total is fixed from the cart list at construction. The grid, footer and payload all
        // use this figure.
        _total         = cartItems.Sum(i => i.LineTotal);
        Text           = "New Layaway – Lipa Polepole";
        Size           = new Size(860, 640);
        MinimumSize    = new Size(760, 560);
        StartPosition  = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        BackColor      = Bg;
        Font           = new Font("Segoe UI", 9.5f);
        BuildUI();
        // The online check runs after the form is built. When offline, the form stays open but
        // Save is disabled and the warning is shown.
        Load += async (_, _) =>
        {
            if (await Program.Api.CheckOnlineAsync()) return;
            lblOffline.Visible = true;
            btnSave.Enabled    = false;
        };
    }

    private void BuildUI()
    {
        // ── Header ─────────────────────────────────────────────────────────
        var hdr = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Navy };
        hdr.Controls.Add(new Label
        {
            Text      = "🛍  New Layaway – Lipa Polepole",
            AutoSize  = true,
            Font      = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Color.White,
            Location  = new Point(14, 14)
        });

        // ── Footer ─────────────────────────────────────────────────────────
        var foot = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Card };
        // Draws a one-pixel border line along the top edge of the footer.
        foot.Paint += (s, e) => { using var pen = new Pen(Bdr); e.Graphics.DrawLine(pen, 0, 0, ((Panel)s!).Width, 0); };

        btnSave.Text        = "✔  Create Layaway";
        btnSave.Dock        = DockStyle.Right;
        btnSave.Width       = 170;
        btnSave.BackColor   = Navy;
        btnSave.ForeColor   = Color.White;
        btnSave.FlatStyle   = FlatStyle.Flat;
        btnSave.FlatAppearance.BorderSize = 0;
        btnSave.Font        = new Font("Segoe UI", 9f, FontStyle.Bold);
        btnSave.Click      += async (_, _) => await SaveAsync();

        var btnCancel = new Button { Text = "Cancel", Dock = DockStyle.Right, Width = 90,
            BackColor = Color.FromArgb(226,232,240), FlatStyle = FlatStyle.Flat };
        btnCancel.FlatAppearance.BorderSize = 0;
        btnCancel.Click += (_, _) => Close();

        lblTotal.Dock       = DockStyle.Left;
        lblTotal.AutoSize   = false;
        lblTotal.Width      = 300;
        lblTotal.Font       = new Font("Segoe UI", 11f, FontStyle.Bold);
        lblTotal.ForeColor  = Navy;
        lblTotal.TextAlign  = ContentAlignment.MiddleLeft;
        lblTotal.Padding    = new Padding(12, 0, 0, 0);
        lblTotal.Text       = $"Layaway Total: KES {_total:N2}";

        lblOffline.Dock      = DockStyle.Fill;
        lblOffline.AutoSize  = false;
        lblOffline.ForeColor = Red;
        lblOffline.Font      = new Font("Segoe UI", 9f, FontStyle.Bold);
        lblOffline.TextAlign = ContentAlignment.MiddleLeft;
        lblOffline.Text      = "⚠ Offline – layaways are kept on the server. Reconnect to create one.";
        lblOffline.Visible   = false;

        // The Fill label is added first so it docks last, taking the space between lblTotal on the
        // left and the buttons. btnCancel is added after btnSave, so it ends up rightmost.
        foot.Controls.AddRange(new Control[] { lblOffline, btnSave, btnCancel, lblTotal });

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 4) };

        // ── Label helper ───────────────────────────────────────────────────
        static Label Lbl(string t, int x, int y) => new Label { Text=t, AutoSize=true, Font=new Font("Segoe UI",8f),
            ForeColor=Slate, Location=new Point(x,y) };
        static void Box(TextBox tb, int x, int y, int w)
        { tb.BorderStyle = BorderStyle.FixedSingle; tb.Location = new Point(x, y); tb.Width = w; }

        // ── Customer and deposit ───────────────────────────────────────────
        var form = new Panel { Dock = DockStyle.Top, Height = 136, BackColor = Bg };
        form.Controls.Add(new Label { Text = "CUSTOMER", AutoSize = true, Font = new Font("Segoe UI",7.5f,FontStyle.Bold),
            ForeColor = Slate, Location = new Point(0,0) });
        form.Controls.Add(Lbl("Name *", 0, 18));          Box(txtName, 0, 34, 260);
        form.Controls.Add(Lbl("Phone *", 275, 18));       Box(txtPhone, 275, 34, 160);
        txtPhone.PlaceholderText = "07XX XXX XXX";
        form.Controls.Add(Lbl("Due Date", 450, 18));
        dtpDue.Location = new Point(450, 34);
        dtpDue.Width    = 150;
        dtpDue.Format   = DateTimePickerFormat.Short;
        // MinDate stops the due date being set in the past. The default is 30 days from today.
        dtpDue.MinDate  = DateTime.Today;
        dtpDue.Value    = DateTime.Today.AddDays(30);

        form.Controls.Add(new Label { Text = "DEPOSIT", AutoSize = true, Font = new Font("Segoe UI",7.5f,FontStyle.Bold),
            ForeColor = Slate, Location = new Point(0,66) });
        form.Controls.Add(Lbl("Amount (KES) *", 0, 84));  Box(txtDeposit, 0, 100, 130);
        txtDeposit.TextAlign = HorizontalAlignment.Right;
        form.Controls.Add(Lbl("Tender", 145, 84));
        cboTender.Location      = new Point(145, 100);
        cboTender.Width         = 110;
        cboTender.DropDownStyle = ComboBoxStyle.DropDownList;
        cboTender.Items.AddRange(new object[] { "CASH", "MPESA", "CARD" });
        cboTender.SelectedIndex = 0;
        form.Controls.Add(Lbl("Reference (M-Pesa / card)", 270, 84)); Box(txtRef, 270, 100, 165);
        form.Controls.Add(Lbl("Notes", 450, 84));         Box(txtNotes, 450, 100, 150);
        txtNotes.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // The notes box widens with the panel from x 450, but is never narrower than 150.
        form.SizeChanged += (_, _) => txtNotes.Width = Math.Max(150, form.Width - 450);

        form.Controls.AddRange(new Control[] { txtName, txtPhone, dtpDue, txtDeposit, cboTender, txtRef, txtNotes });

        // ── Items ──────────────────────────────────────────────────────────
        var lblItems = new Label { Text = "RESERVED ITEMS", AutoSize = true, Dock = DockStyle.Top,
            Font = new Font("Segoe UI",7.5f,FontStyle.Bold), ForeColor = Slate, Padding = new Padding(0,4,0,2) };

        dgvLines.Dock                  = DockStyle.Fill;
        dgvLines.ReadOnly              = true;
        dgvLines.AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.Fill;
        dgvLines.RowHeadersVisible     = false;
        dgvLines.BackgroundColor       = Card;
        dgvLines.GridColor             = Bdr;
        dgvLines.RowTemplate.Height    = 30;
        dgvLines.AllowUserToAddRows    = false;
        dgvLines.SelectionMode         = DataGridViewSelectionMode.FullRowSelect;
        dgvLines.ColumnHeadersDefaultCellStyle.BackColor = Bg;
        dgvLines.ColumnHeadersDefaultCellStyle.Font      = new Font("Segoe UI",8f,FontStyle.Bold);
        dgvLines.ColumnHeadersDefaultCellStyle.ForeColor = Slate;
        dgvLines.EnableHeadersVisualStyles = false;
        dgvLines.Columns.Add(new DataGridViewTextBoxColumn { HeaderText="Product", FillWeight=40 });
        dgvLines.Columns.Add(new DataGridViewTextBoxColumn { HeaderText="SKU",     FillWeight=16 });
        dgvLines.Columns.Add(new DataGridViewTextBoxColumn { HeaderText="Qty",     FillWeight=10,
            DefaultCellStyle={ Alignment=DataGridViewContentAlignment.MiddleRight } });
        dgvLines.Columns.Add(new DataGridViewTextBoxColumn { HeaderText="Unit Price", FillWeight=16,
            DefaultCellStyle={ Alignment=DataGridViewContentAlignment.MiddleRight } });
        dgvLines.Columns.Add(new DataGridViewTextBoxColumn { HeaderText="Line Total", FillWeight=18,
            DefaultCellStyle={ Alignment=DataGridViewContentAlignment.MiddleRight, Font=new Font("Segoe UI",9f,FontStyle.Bold) } });
        foreach (var i in _cartItems)
            dgvLines.Rows.Add(i.Name, i.Sku, i.Quantity.ToString("0.##"), i.UnitPrice.ToString("N2"), i.LineTotal.ToString("N2"));

        // The Fill grid is added first so it takes whatever space the top-docked form panel and
        // label leave. The form panel, added last, sits at the very top.
        body.Controls.AddRange(new Control[] { dgvLines, lblItems, form });
        Controls.AddRange(new Control[] { body, foot, hdr });
    }

    // ── Save ──────────────────────────────────────────────────────────────
    private async Task SaveAsync()
    {
        // A failed parse leaves deposit at 0, which the check below rejects.
        decimal.TryParse(txtDeposit.Text.Trim(), out decimal deposit);
        string? problem =
            string.IsNullOrWhiteSpace(txtName.Text)  ? "Enter the customer's name." :
            string.IsNullOrWhiteSpace(txtPhone.Text) ? "Enter the customer's phone number." :
            deposit <= 0 || deposit > _total          ? $"Enter a deposit above 0 and up to {_total:N2}." : null;
        if (problem != null)
        { MessageBox.Show(problem, "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // The button is disabled for the whole save so a second click cannot submit the layaway
        // twice.
        btnSave.Enabled = false;
        btnSave.Text    = "Saving…";
        try
        {
            var settings = Program.Database.LoadSettings();
            var user     = Program.Auth.CurrentUser;
            string cashier = user?.FullName ?? "Cashier";

            var lw = new LayawayRecord
            {
                CustomerName  = txtName.Text.Trim(),
                CustomerPhone = txtPhone.Text.Trim(),
                TotalAmount   = _total,
                DepositAmount = deposit,
                AmountPaid    = deposit,
                Balance       = _total - deposit,
                DueDate       = dtpDue.Value.ToString("yyyy-MM-dd"),
                Notes         = txtNotes.Text.Trim(),
                Items         = _cartItems.Select(i => new LayawayLineItem
                {
                    ProductName = i.Name, Sku = i.Sku, Quantity = i.Quantity,
                    UnitPrice   = i.UnitPrice, LineTotal = i.LineTotal
                }).ToList()
            };

            // Tender and reference go only to the server and are not part of LayawayRecord. The
            // balance is not sent. cashier_id is 0 when no user is signed in.
            var (ok, number, error) = await Program.Api.CreateLayawayAsync(new
            {
                customer_name  = lw.CustomerName,
                customer_phone = lw.CustomerPhone,
                total_amount   = lw.TotalAmount,
                deposit_amount = lw.DepositAmount,
                tender_type    = cboTender.SelectedItem?.ToString() ?? "CASH",
                reference      = txtRef.Text.Trim(),
                due_date       = lw.DueDate,
                notes          = lw.Notes,
                branch_id      = settings.BranchId,
                register_id    = settings.RegisterId,
                cashier_id     = user?.Id ?? 0,
                cashier_name   = cashier,
                items          = _cartItems.Select(i => new
                {
                    product_id   = i.ProductId,
                    product_name = i.Name,
                    sku          = i.Sku,
                    quantity     = i.Quantity,
                    unit_price   = i.UnitPrice,
                    line_total   = i.LineTotal
                }).ToList()
            });
            if (!ok)
            {
                // On failure the form stays open with the entered data. The finally block
                // re-enables Save for another try.
                MessageBox.Show($"The layaway was not created: {error}", "Layaway", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            lw.LayawayNumber = number;
            // The server's copy replaces the local record when it can be fetched. Otherwise the
            // local record, now carrying the returned number, is printed.
            lw = await Program.Api.GetLayawayAsync(number) ?? lw;

            // A print failure does not undo the layaway. The warning includes the number so the
            // receipt can be traced.
            try { Program.Receipt.PrintLayawayReceipt(lw, settings, cashier); }
            catch (Exception ex) { MessageBox.Show($"Layaway {number} created, but print failed: {ex.Message}", "Print Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning); }

            DialogResult = DialogResult.OK;
            Close();
        }
        finally
        {
            // This runs on every path, including after a server error, so the button label and
            // state are restored.
            btnSave.Enabled = true;
            btnSave.Text    = "✔  Create Layaway";
        }
    }
}
