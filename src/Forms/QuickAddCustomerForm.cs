/*
 * Collects a new customer's details in a modal dialog and saves them, through the API when it
 * reports online and always to the local database. The constructor builds the layout: a header, an
 * online/offline strip, a scrolling two-column grid of fields and a bottom button bar. AddField
 * builds each labelled text box into that grid. BtnSave_Click validates the input, builds a
 * Customer, tries the server first when online, then upserts locally. It exposes the result
 * through NewCustomer.
 */
using TelsaBex.Helpers;
using TelsaBex.Models;

namespace TelsaBex.Forms;

public class QuickAddCustomerForm : Form
{
    /// <summary>
    /// Set only after a successful local save, just before the dialog closes with OK. It stays null
    /// on cancel, so callers should check DialogResult before reading it.
    /// </summary>
    public Customer? NewCustomer { get; private set; }

    TableLayoutPanel tblFields = null!;
    TextBox txtFirst  = null!;
    TextBox txtLast   = null!;
    TextBox txtCredit = null!;
    TextBox txtPhone  = null!;
    TextBox txtEmail  = null!;
    TextBox txtKraPin = null!;
    TextBox txtLoyal  = null!;
    ComboBox cboTerms = null!;
    Button btnSave    = null!;

    public QuickAddCustomerForm()
    {
        Text            = "Add New Customer";
        ClientSize      = new Size(480, 580);
        MinimumSize     = new Size(440, 520);
        StartPosition   = FormStartPosition.CenterParent;
        BackColor       = Color.White;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox     = false;
        // Lets the form see key presses before the focused text box does, which the Escape handler
        // below relies on.
        KeyPreview      = true;

        var greenDark   = Color.FromArgb(39, 174, 96);
        var greenLight  = Color.FromArgb(240, 249, 244);

        var header = new TableLayoutPanel
        {
            Dock        = DockStyle.Top,
            Height      = 62,
            BackColor   = greenDark,
            ColumnCount = 2,
            RowCount    = 1,
            Margin      = new Padding(0)
        };
        // A fixed 62-pixel column holds the icon, matching the header height so it sits in a
        // square; the title takes the rest.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.RowStyles.Add(new   RowStyle   (SizeType.Percent, 100));
        header.Controls.Add(new Label
        {
            Text = "👤", Font = new Font("Segoe UI Emoji", 20),
            ForeColor = Color.White, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter
        }, 0, 0);
        header.Controls.Add(new Label
        {
            Text = "Add New Customer", Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.White, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 0, 0)
        }, 1, 0);

        var tagStrip = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = greenLight };
        // IsOnline is read once while building the form, so this strip shows the state at open
        // time. The save handler checks IsOnline again when it runs.
        var lblOnline = new Label
        {
            Text      = Program.Api.IsOnline
                          ? "🌐 Online — customer will be saved to server"
                          : "📴 Offline — will sync when back online",
            Font      = new Font("Segoe UI", 9),
            ForeColor = Program.Api.IsOnline ? Color.FromArgb(21, 128, 61) : Color.FromArgb(180, 100, 0),
            Dock      = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
        };
        tagStrip.Controls.Add(lblOnline);

        var panelBottom = new Panel
        {
            Dock      = DockStyle.Bottom, Height = 62,
            BackColor = Color.FromArgb(248, 249, 250),
            Padding   = new Padding(24, 10, 24, 12)
        };
        var tblBtns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        tblBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        tblBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));

        btnSave = new Button
        {
            Text = "✔  Save Customer", Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat, BackColor = greenDark,
            ForeColor = Color.White, Cursor = Cursors.Hand, Margin = new Padding(0, 0, 6, 0)
        };
        btnSave.FlatAppearance.BorderSize = 0;

        var btnCancel = new Button
        {
            Text = "Cancel", Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(189, 195, 199),
            ForeColor = Color.White, Cursor = Cursors.Hand, Margin = new Padding(6, 0, 0, 0)
        };
        btnCancel.FlatAppearance.BorderSize = 0;
        btnCancel.Click += (s, e) => DialogResult = DialogResult.Cancel;

        tblBtns.Controls.Add(btnSave,   0, 0);
        tblBtns.Controls.Add(btnCancel, 1, 0);
        panelBottom.Controls.Add(tblBtns);

        var scroll = new Panel
        {
            Dock       = DockStyle.Fill,
            AutoScroll = true,
            BackColor  = Color.White,
            Padding    = new Padding(24, 14, 24, 8)
        };

        // AutoSize lets the grid grow with its rows inside the AutoScroll panel, so the panel
        // scrolls rather than clipping fields when the form is made short.
        tblFields = new TableLayoutPanel
        {
            Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        tblFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        tblFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        // Fields fill a two-column grid by (column, row): names on row 0, phone and email on row
        // 1, KRA PIN and loyalty card on row 2. Credit limit sits in row 3 beside the payment
        // terms combo.
        txtFirst  = AddField("First Name",  "First name",     0, 0, required: true);
        txtLast   = AddField("Last Name",   "Last name",      1, 0, required: true);
        txtPhone  = AddField("Phone Number","e.g. 0712345678",0, 1);
        txtEmail  = AddField("Email",       "email@example.com",1, 1);
        txtKraPin = AddField("KRA PIN",     "e.g. A006199486L",0, 2);
        txtLoyal  = AddField("Loyalty Card #","Card number",  1, 2);
        txtCredit = AddField("Credit Limit (KES)","0.00",     0, 3);

        // Built by hand in the same cell shape AddField produces (label over input, 64-pixel
        // minimum height), because AddField only creates text boxes.
        var cellTerms = new Panel { Dock = DockStyle.Fill, MinimumSize = new Size(0, 64) };
        var lblTerms  = new Label
        {
            Text = "Payment Terms", Dock = DockStyle.Top, Height = 20,
            Font = new Font("Segoe UI", 8), ForeColor = Color.FromArgb(80,80,80),
            Margin = new Padding(0, 8, 8, 2)
        };
        cboTerms = new ComboBox
        {
            Dock = DockStyle.Top, Font = new Font("Segoe UI", 10),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Margin = new Padding(0, 0, 8, 0)
        };
        cboTerms.Items.AddRange(["CASH", "CREDIT 7 DAYS", "CREDIT 14 DAYS", "CREDIT 30 DAYS", "CREDIT 60 DAYS"]);
        // DropDownList restricts the choice to these five entries, and selecting index 0 makes
        // CASH the default.
        cboTerms.SelectedIndex = 0;
        cellTerms.Controls.Add(cboTerms);
        cellTerms.Controls.Add(lblTerms);
        tblFields.Controls.Add(cellTerms, 1, 3);

        var lblRequired = new Label
        {
            Text = "* Required fields", Dock = DockStyle.Top, Height = 22,
            Font = new Font("Segoe UI", 8), ForeColor = Color.Gray,
            Padding = new Padding(0, 6, 0, 0)
        };

        // WinForms docks the last-added control first, so tblFields takes the top of the scroll
        // panel and the "Required fields" note sits beneath it.
        scroll.Controls.Add(lblRequired);
        scroll.Controls.Add(tblFields);

        // Same reverse dock order at form level: header docks at the very top, then tagStrip under
        // it, panelBottom at the bottom, and scroll fills what remains.
        Controls.Add(scroll);
        Controls.Add(panelBottom);
        Controls.Add(tagStrip);
        Controls.Add(header);

        btnSave.Click += BtnSave_Click;
        // Enter triggers Save through AcceptButton, and the Escape key cancels through
        // CancelButton as well as the KeyDown handler.
        AcceptButton = btnSave;
        CancelButton = btnCancel;
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
        Shown += (s, e) => txtFirst.Focus();
    }

    /// <summary>
    /// Builds a label-over-textbox cell and places it in tblFields at the given column and row;
    /// required fields get a " *" suffix and bold label. Returns the text box so the constructor
    /// can keep it in a field. It must run after tblFields exists.
    /// </summary>
    TextBox AddField(string labelText, string placeholder, int col, int row,
               bool required = false, int colSpan = 1)
    {
        var lbl = new Label
        {
            Text      = labelText + (required ? " *" : ""),
            Dock      = DockStyle.Top, Height = 20,
            Font      = new Font("Segoe UI", 8, required ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = Color.FromArgb(80, 80, 80),
            Margin    = new Padding(0, 8, 8, 2)
        };
        var txt = new TextBox
        {
            Dock        = DockStyle.Top, Font = new Font("Segoe UI", 10),
            BorderStyle = BorderStyle.FixedSingle, PlaceholderText = placeholder,
            Margin      = new Padding(0, 0, 8, 0)
        };
        var cell = new Panel { Dock = DockStyle.Fill, AutoSize = false, MinimumSize = new Size(0, 64) };
        // The text box is added before the label so that, with top docking in reverse order, the
        // label ends up above it.
        cell.Controls.Add(txt);
        cell.Controls.Add(lbl);

        tblFields.Controls.Add(cell, col, row);
        if (colSpan > 1) tblFields.SetColumnSpan(cell, colSpan);
        return txt;
    }

    /// <summary>
    /// async void because it is an event handler. The dialog closes only after a local upsert;
    /// validation failure or declining the fallback prompt leaves it open for editing.
    /// </summary>
    async void BtnSave_Click(object? s, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtFirst.Text) || string.IsNullOrWhiteSpace(txtLast.Text))
        {
            MessageBox.Show("First name and last name are required.", "Validation",
                MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
        }

        // The return value is ignored: when parsing fails the out value is zero, so empty or
        // non-numeric input gives a zero credit limit. Commas are stripped first, so "1,500.50"
        // becomes "1500.50" and parses to 1500.50.
        decimal.TryParse(txtCredit.Text.Replace(",", ""), out decimal credit);

        var customer = new Customer
        {
            FirstName    = txtFirst.Text.Trim(),
            LastName     = txtLast.Text.Trim(),
            Phone        = txtPhone.Text.Trim(),
            Email        = txtEmail.Text.Trim(),
            KraPin       = txtKraPin.Text.Trim().ToUpperInvariant(),
            LoyaltyCard  = txtLoyal.Text.Trim(),
            CreditLimit  = credit,
            PaymentTerms = cboTerms.SelectedItem?.ToString() ?? "CASH",
            Balance      = 0m
        };

        // Disabled during the server call so repeated clicks cannot submit the same customer
        // twice.
        btnSave.Enabled = false;
        btnSave.Text    = "Saving...";

        if (Program.Api.IsOnline)
        {
            try
            {
                // A server id is kept only when the call succeeds with an id above zero. A
                // reported error asks whether to save locally anyway. A failure with no error text
                // falls through to the local save without prompting.
                var (ok, serverId, err) = await Program.Api.CreateCustomerAsync(customer);
                if (ok && serverId > 0)
                    customer.Id = serverId;
                else if (!string.IsNullOrEmpty(err))
                {
                    var r = MessageBox.Show(
                        $"Server error: {err}\n\nSave locally and sync later?",
                        "Server Error", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // Declining restores the button so the user can retry or cancel.
                    if (r != DialogResult.Yes) { btnSave.Enabled = true; btnSave.Text = "✔  Save Customer"; return; }
                }
            }
            catch (Exception ex)
            {
                var r = MessageBox.Show(
                    $"Could not reach server: {ex.Message}\n\nSave locally and sync later?",
                    "Connection Error", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) { btnSave.Enabled = true; btnSave.Text = "✔  Save Customer"; return; }
            }
        }

        // Reached when offline, after a successful server create (with its id set), or when the
        // user agreed to save locally.
        Program.Database.UpsertCustomer(customer);
        NewCustomer  = customer;
        DialogResult = DialogResult.OK;
        Close();
    }
}
