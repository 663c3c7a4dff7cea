/*
 * Modal dialog that lists the installed printers, preselects the system default, and returns the
 * chosen name through SelectedPrinter with DialogResult.OK, or returns Cancel. The constructor
 * builds a header, a list and a button bar, then fills the list from
 * PrinterSettings.InstalledPrinters. The Print button, Enter (through AcceptButton) and a
 * double-click on the list all go through SelectAndClose. SelectedPrinter stays empty unless that
 * method succeeds, so callers should read it only after ShowDialog returns OK.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;
using System.Security.Cryptography;

namespace TelsaBex.Forms;

// ----------------------------------------------------------------
// PrinterPickerForm — lets cashier choose a printer before printing
// ----------------------------------------------------------------
public class PrinterPickerForm : Form
{
    /// <summary>
    /// Set only in SelectAndClose; stays empty on Cancel or Escape.
    /// </summary>
    public string SelectedPrinter { get; private set; } = "";
    /// <summary>
    /// The constructor replaces this instance with the configured list.
    /// </summary>
    private ListBox _list = new();

    public PrinterPickerForm(string title = "Select Printer")
    {
        Text            = title;
        ClientSize      = new Size(420, 320);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition   = FormStartPosition.CenterParent;
        MaximizeBox     = false; MinimizeBox = false;
        BackColor       = Color.White;
        // Lets the form-level KeyDown handler see Escape even while the list has focus.
        KeyPreview      = true;

        var navy = Color.FromArgb(31, 60, 94);

        var pnl = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = navy };
        pnl.Controls.Add(new Label { Text = "🖨  " + title, Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(14, 0, 0, 0) });

        var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 54,
            BackColor = Color.FromArgb(248,249,250), Padding = new Padding(16, 10, 16, 10) };

        var tbl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));

        var btnPrint = new Button { Text = "🖨  Print", Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat, BackColor = navy,
            ForeColor = Color.White, Cursor = Cursors.Hand, Margin = new Padding(0,0,6,0) };
        btnPrint.FlatAppearance.BorderSize = 0;

        var btnCancel = new Button { Text = "Cancel", Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10f),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(189,195,199),
            ForeColor = Color.White, Cursor = Cursors.Hand, Margin = new Padding(6,0,0,0) };
        btnCancel.FlatAppearance.BorderSize = 0;
        // Assigning DialogResult on a modal form closes it.
        btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

        tbl.Controls.Add(btnPrint, 0, 0);
        tbl.Controls.Add(btnCancel, 1, 0);
        btnPanel.Controls.Add(tbl);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 10, 16, 6) };

        _list = new ListBox { Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10f),
            BorderStyle = BorderStyle.FixedSingle,
            ItemHeight = 28,
            IntegralHeight = false };

        foreach (string printer in PrinterSettings.InstalledPrinters)
            _list.Items.Add(printer);

        // Select the system default printer automatically
        var defaultPrinter = new PrinterSettings().PrinterName;
        // A new PrinterSettings reports the system default printer name, which is matched against
        // the list by exact string comparison.
        if (!string.IsNullOrEmpty(defaultPrinter))
            for (int i = 0; i < _list.Items.Count; i++)
                if (_list.Items[i].ToString() == defaultPrinter) { _list.SelectedIndex = i; break; }
        // Falls back to the first printer when the default is not found. With no printers
        // installed, the index stays at -1.
        if (_list.SelectedIndex < 0 && _list.Items.Count > 0) _list.SelectedIndex = 0;

        _list.DoubleClick += (s, e) => SelectAndClose();
        content.Controls.Add(_list);

        btnPrint.Click  += (s, e) => SelectAndClose();
        AcceptButton     = btnPrint;
        CancelButton     = btnCancel;

        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };

        // The Fill panel is added before the Top and Bottom panels so it takes only the space left
        // between the header and the button bar.
        Controls.Add(content);
        Controls.Add(btnPanel);
        Controls.Add(pnl);
    }

    void SelectAndClose()
    {
        // This happens when no printers are installed or the user cleared the selection; the
        // dialog stays open.
        if (_list.SelectedItem == null)
        {
            MessageBox.Show("Please select a printer.", "No Printer Selected",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The null-coalescing operator guards against ToString returning null.
        SelectedPrinter = _list.SelectedItem.ToString() ?? "";
        DialogResult    = DialogResult.OK;
        Close();
    }
}
