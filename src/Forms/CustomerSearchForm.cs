/*
 * A customer picker: each change to the search text queries Program.Database.SearchCustomers and
 * refills the grid. Each row's Tag holds its Customer, and _results keeps the same list. A change
 * in selection rebuilds the detail card on the right from the tagged customer. Enter, double-click
 * or the select button map the selected row back through _results, set SelectedCustomer and close
 * with OK. The new-customer button closes with the customer that QuickAddCustomerForm returns.
 * Escape sets Cancel and leaves SelectedCustomer null.
 */
using TelsaBex.Models;
namespace TelsaBex.Forms;

public class CustomerSearchForm : Form
{
    /// <summary>
    /// Set only by SelectCustomer or by the new-customer button; it stays null when the form is
    /// cancelled.
    /// </summary>
    public Customer? SelectedCustomer { get; private set; }

    private TextBox  txtSearch  = new();
    private DataGridView dgvCustomers = new();
    private Panel    pnlCard    = new();

    /// <summary>
    /// Customers from the latest search, in the order the database returned them; every grid row is
    /// looked up against this list before it is shown or selected.
    /// </summary>
    private List<Customer> _results = new();

    public CustomerSearchForm()
    {
        Text            = "Select Customer";
        Size            = new Size(700, 520);
        StartPosition   = FormStartPosition.CenterParent;
        BackColor       = Color.White;
        // Lets the form-level KeyDown at the end of the constructor see Escape whichever child
        // control has focus.
        KeyPreview      = true;
        MinimumSize     = new Size(600, 420);

        // ── Title bar ─────────────────────────────────────────────────────────
        var titlePanel = new Panel {
            Dock      = DockStyle.Top, Height = 55,
            BackColor = Color.FromArgb(44, 62, 80),
            Padding   = new Padding(10, 8, 10, 8)
        };

        // Search row
        var searchLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        // The search box stretches with the window, while the new-customer button keeps a fixed
        // 130 px.
        searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));

        txtSearch = new TextBox {
            Dock        = DockStyle.Fill,
            Font        = new Font("Segoe UI", 12),
            PlaceholderText = "🔍  Search by name, phone, or loyalty card...",
            BorderStyle = BorderStyle.FixedSingle,
            BackColor   = Color.FromArgb(52, 73, 94),
            ForeColor   = Color.White,
            Margin      = new Padding(0, 0, 8, 0)
        };
        txtSearch.KeyDown += (s, e) => {
            if (e.KeyCode == Keys.Enter)  SelectCustomer();
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
            // Down arrow moves focus into the grid with the first row selected, so a following
            // Enter is handled by the grid's KeyDown.
            if (e.KeyCode == Keys.Down && dgvCustomers.Rows.Count > 0) {
                dgvCustomers.Focus();
                dgvCustomers.Rows[0].Selected = true;
            }
        };

        var btnNew = new Button {
            Text      = "+ New Customer",
            Dock      = DockStyle.Fill,
            Font      = new Font("Segoe UI", 9, FontStyle.Bold),
            BackColor = Color.FromArgb(39, 174, 96),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor    = Cursors.Hand,
            Margin    = new Padding(0)
        };
        btnNew.FlatAppearance.BorderSize = 0;
        // A cancelled quick-add leaves this form open; a returned customer is handed back directly
        // without going through the grid or _results.
        btnNew.Click += (s, e) => {
            var dlg = new QuickAddCustomerForm();
            if (dlg.ShowDialog() == DialogResult.OK && dlg.NewCustomer != null) {
                SelectedCustomer = dlg.NewCustomer;
                DialogResult = DialogResult.OK;
                Close();
            }
        };

        searchLayout.Controls.Add(txtSearch, 0, 0);
        searchLayout.Controls.Add(btnNew, 1, 0);
        titlePanel.Controls.Add(searchLayout);

        // ── Main panel ────────────────────────────────────────────────────────
        var mainPanel = new Panel { Dock = DockStyle.Fill };

        // Customer info card (right)
        pnlCard = new Panel {
            Dock      = DockStyle.Right,
            Width     = 220,
            BackColor = Color.FromArgb(248, 249, 250),
            Padding   = new Padding(12)
        };
        // Stays hidden until ShowCustomerCard finds a selected row that belongs to _results.
        pnlCard.Visible = false;

        // DataGridView
        dgvCustomers = new DataGridView {
            Dock                      = DockStyle.Fill,
            BackgroundColor           = Color.White,
            BorderStyle               = BorderStyle.None,
            RowHeadersVisible         = false,
            AllowUserToAddRows        = false,
            ReadOnly                  = true,
            SelectionMode             = DataGridViewSelectionMode.FullRowSelect,
            Font                      = new Font("Segoe UI", 9),
            AutoSizeColumnsMode       = DataGridViewAutoSizeColumnsMode.None,
            GridColor                 = Color.FromArgb(240, 240, 240),
            CellBorderStyle           = DataGridViewCellBorderStyle.SingleHorizontal
        };
        // Column order is Name, Phone, Balance, Terms; Search adds cell values in this order and
        // colours Cells[2] as the balance.
        dgvCustomers.Columns.AddRange(
            new DataGridViewTextBoxColumn { HeaderText="Name",    AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill, DefaultCellStyle=new DataGridViewCellStyle{Font=new Font("Segoe UI",9,FontStyle.Bold)} },
            new DataGridViewTextBoxColumn { HeaderText="Phone",   Width=110 },
            new DataGridViewTextBoxColumn { HeaderText="Balance", Width=100, DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleRight} },
            new DataGridViewTextBoxColumn { HeaderText="Terms",   Width=70,  DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleCenter} }
        );
        dgvCustomers.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(44, 62, 80);
        dgvCustomers.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        dgvCustomers.ColumnHeadersDefaultCellStyle.Font      = new Font("Segoe UI", 9, FontStyle.Bold);
        dgvCustomers.EnableHeadersVisualStyles               = false;
        dgvCustomers.ColumnHeadersHeight          = 34;
        dgvCustomers.RowTemplate.Height           = 38;
        dgvCustomers.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 252);

        // This also fires while Search clears and refills the rows, so ShowCustomerCard must cope
        // with no selection.
        dgvCustomers.SelectionChanged += (s, e) => ShowCustomerCard();
        // Header double-clicks report RowIndex -1 and are ignored.
        dgvCustomers.CellDoubleClick  += (s, e) => { if (e.RowIndex >= 0) SelectCustomer(); };
        dgvCustomers.KeyDown          += (s, e) => {
            if (e.KeyCode == Keys.Enter)  SelectCustomer();
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        };

        // The Fill grid is added before the right-docked card, so the card is docked first and the
        // grid takes only the width left.
        mainPanel.Controls.Add(dgvCustomers);
        mainPanel.Controls.Add(pnlCard);

        // ── Button bar ────────────────────────────────────────────────────────
        var btnPanel = new Panel {
            Dock      = DockStyle.Bottom,
            Height    = 52,
            BackColor = Color.FromArgb(248, 249, 250),
            Padding   = new Padding(10, 8, 10, 8)
        };
        var btnLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
        // The select button is fixed at 180 px, the hint label takes the spare width and cancel is
        // fixed at 130 px.
        btnLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        btnLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        btnLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));

        var btnSelect = new Button {
            Text      = "✅  Select Customer",
            Dock      = DockStyle.Fill,
            Font      = new Font("Segoe UI", 10, FontStyle.Bold),
            BackColor = Color.FromArgb(52, 152, 219),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor    = Cursors.Hand,
            Margin    = new Padding(0, 0, 8, 0)
        };
        btnSelect.FlatAppearance.BorderSize = 0;
        btnSelect.Click += (s, e) => SelectCustomer();

        var lblHint = new Label {
            Text      = "Double-click or Enter to select",
            Font      = new Font("Segoe UI", 8),
            ForeColor = Color.FromArgb(127, 140, 141),
            Dock      = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        };

        var btnCancel = new Button {
            Text      = "Cancel (Esc)",
            Dock      = DockStyle.Fill,
            Font      = new Font("Segoe UI", 10),
            BackColor = Color.FromArgb(189, 195, 199),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor    = Cursors.Hand
        };
        btnCancel.FlatAppearance.BorderSize = 0;
        btnCancel.Click += (s, e) => DialogResult = DialogResult.Cancel;

        btnLayout.Controls.Add(btnSelect, 0, 0);
        btnLayout.Controls.Add(lblHint,   1, 0);
        btnLayout.Controls.Add(btnCancel, 2, 0);
        btnPanel.Controls.Add(btnLayout);

        // Added in this order so the title and button bars are docked first and mainPanel fills
        // the space between them.
        Controls.Add(mainPanel);
        Controls.Add(btnPanel);
        Controls.Add(titlePanel);

        // ── Events ────────────────────────────────────────────────────────────
        txtSearch.TextChanged += (s, e) => Search();
        // The first search runs once the form is on screen, with whatever text the box holds, and
        // focus then goes to the box for typing.
        Shown                 += (s, e) => { Search(); txtSearch.Focus(); };
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
    }

    /// <summary>
    /// Rebuilds the right-hand card for the selected row, or hides the card when there is no valid
    /// selection.
    /// </summary>
    private void ShowCustomerCard()
    {
        while (pnlCard.Controls.Count > 0) pnlCard.Controls[0].Dispose();   // the last card's labels and avatar
        // Hides the card when nothing is selected or when the tagged customer is not in the
        // current _results.
        if (dgvCustomers.SelectedRows.Count == 0 || _results.IndexOf((Customer)dgvCustomers.SelectedRows[0].Tag) < 0) {
            pnlCard.Visible = false;
            return;
        }
        var idx = _results.IndexOf((Customer)dgvCustomers.SelectedRows[0].Tag);
        var c = _results[idx];

        pnlCard.Visible = true;

        // Avatar initials
        var avatar = new Panel {
            Size      = new Size(60, 60),
            Location  = new Point(80, 10),
            BackColor = Color.FromArgb(44, 62, 80)
        };
        // The handler captures c, so each repaint draws the initials of the customer the card was
        // built for, over a blue circle.
        avatar.Paint += (s, e) => {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The brush, font and format are created per paint and disposed at the end of the
            // handler.
            using var fill = new SolidBrush(Color.FromArgb(52, 152, 219));
            using var font = new Font("Segoe UI", 18, FontStyle.Bold);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            e.Graphics.FillEllipse(fill, 0, 0, 60, 60);
            // One letter from each name part; an empty first name with last name "Xu" gives just
            // "X", and two empty names draw nothing.
            var initials = (c.FirstName.Length > 0 ? c.FirstName[0].ToString() : "") +
                           (c.LastName.Length  > 0 ? c.LastName[0].ToString()  : "");
            e.Graphics.DrawString(initials,
                font,
                Brushes.White,
                new RectangleF(0, 0, 60, 60),
                format);
        };

        // Running vertical position for the field rows, starting below the avatar.
        int y = 80;
        // Places a grey caption at y and the bold value 16 px below it, then advances y by 44. For
        // example, the first call uses 80 and 96, and the second uses 124 and 140.
        void addLabel(string label, string value, Color? valColor = null) {
            pnlCard.Controls.Add(new Label {
                Text = label, Location = new Point(0, y), Size = new Size(100, 18),
                Font = new Font("Segoe UI", 7), ForeColor = Color.Gray, AutoSize = false
            });
            pnlCard.Controls.Add(new Label {
                Text = value, Location = new Point(0, y+16), Size = new Size(196, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = valColor ?? Color.FromArgb(44, 62, 80),
                AutoEllipsis = true
            });
            y += 44;
        }

        addLabel("FULL NAME",       c.FullName);
        // Empty phone or email shows a dash so the row is not blank.
        addLabel("PHONE",           c.Phone.Length > 0 ? c.Phone : "—");
        addLabel("EMAIL",           c.Email.Length > 0 ? c.Email : "—");
        addLabel("PAYMENT TERMS",   c.PaymentTerms);
        // This row appears only for a positive balance; otherwise every later row sits 44 px
        // higher.
        if (c.Balance > 0)
            addLabel("OUTSTANDING", $"KES {c.Balance:N2}", Color.FromArgb(231,76,60));
        // N2 formats with the current culture's separators and two decimals, so 1234.5 shows as
        // "KES 1,234.50" under en-US rules.
        addLabel("CREDIT LIMIT",    $"KES {c.CreditLimit:N2}");
        addLabel("AVAILABLE CREDIT",$"KES {c.AvailableCredit:N2}", Color.FromArgb(39,174,96));
        if (!string.IsNullOrEmpty(c.LoyaltyCard))
            addLabel("LOYALTY CARD",  c.LoyaltyCard);

        // The avatar is added after the field labels and keeps its fixed position at (80, 10).
        pnlCard.Controls.Add(avatar);
        // Show name under avatar
        pnlCard.Controls.Add(new Label {
            Text = c.FullName, Location = new Point(0, 75), Size = new Size(196, 18),
            Font = new Font("Segoe UI", 8, FontStyle.Bold),
            ForeColor = Color.FromArgb(44, 62, 80),
            TextAlign = ContentAlignment.MiddleCenter
        });
    }

    /// <summary>
    /// Returns the selected customer and closes with OK; with no selected row, or one whose
    /// customer is not in _results, it does nothing and the form stays open.
    /// </summary>
    private void SelectCustomer()
    {
        if (dgvCustomers.SelectedRows.Count > 0) {
            // The row's Tag is mapped back through _results, so the chosen customer is right even
            // after a header sort reorders the rows.
            var idx = _results.IndexOf((Customer)dgvCustomers.SelectedRows[0].Tag);
            if (idx >= 0 && idx < _results.Count) {
                SelectedCustomer = _results[idx];
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }

    private void Search()
    {
        // The term is trimmed, so leading or trailing spaces alone give the same query as an empty
        // box.
        var term = txtSearch.Text.Trim();
        // Replaces the whole result list on every keystroke; the previous list and its rows are
        // discarded.
        _results = Program.Database.SearchCustomers(term);
        dgvCustomers.Rows.Clear();
        foreach (var c in _results) {
            var r = dgvCustomers.Rows.Add(
                c.FullName, c.Phone, $"KES {c.Balance:N2}", c.PaymentTerms);
            dgvCustomers.Rows[r].Tag = c;   // a sort by header moves rows, not customers
            // A positive balance is shown in red, matching the OUTSTANDING colour on the card.
            if (c.Balance > 0)
                dgvCustomers.Rows[r].Cells[2].Style.ForeColor =
                    Color.FromArgb(231, 76, 60);
        }
        // Selecting the first row means Enter or the select button works at once after typing.
        if (dgvCustomers.Rows.Count > 0)
            dgvCustomers.Rows[0].Selected = true;
        // Called explicitly so the card matches the new list whichever selection events fired;
        // with no results it hides the card.
        ShowCustomerCard();
    }
}
