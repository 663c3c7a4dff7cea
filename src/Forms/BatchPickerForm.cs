/*
 * Shows a modal picker that lists one product's inventory batches in a read-only grid and returns
 * the batch the user chooses. The constructor builds a banner, a subtitle that counts the batches,
 * a button bar and the grid, and stores each batch in its row's Tag. Double-click, Enter in the
 * grid, the Select button and the form's AcceptButton all lead to SelectRow, which sets
 * SelectedBatch and closes with DialogResult.OK. Cancel and Escape set DialogResult.Cancel
 * instead, so SelectedBatch stays null unless the result is OK.
 */
using System.Windows.Forms;
using System.Drawing;
using TelsaBex.Models;

namespace TelsaBex.Forms;

public class BatchPickerForm : Form
{
    /// <summary>
    /// Null until SelectRow succeeds, and assigned only in the same step that sets DialogResult.OK.
    /// </summary>
    public InventoryBatch? SelectedBatch { get; private set; }
    /// <summary>
    /// Used by SelectRow as a fallback lookup by row index when a row's Tag is not an
    /// InventoryBatch. Rows are added in list order, so before any sorting row N matches
    /// _batches[N].
    /// </summary>
    private readonly List<InventoryBatch> _batches;

    private DataGridView _dgv = new DataGridView();

    public BatchPickerForm(string productName, List<InventoryBatch> batches)
    {
        _batches = batches;

        Text            = "Select Batch";
        ClientSize      = new Size(560, 380);
        MinimumSize     = new Size(480, 320);
        StartPosition   = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox     = false;
        BackColor       = Color.White;
        // Lets the form's own KeyDown handler see Escape even while the grid has focus.
        KeyPreview      = true;

        var darkBlue  = Color.FromArgb(31, 60, 94);
        var lightBlue = Color.FromArgb(235, 241, 249);

        // ── Banner ─────────────────────────────────────────────────────
        var banner = new TableLayoutPanel
        {
            Dock = DockStyle.Top, Height = 62, BackColor = darkBlue,
            ColumnCount = 2
        };
        // The icon gets a fixed 62-pixel column, and the title and product name fill the remaining
        // width.
        banner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
        banner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,  100));
        banner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        banner.Controls.Add(new Label
        {
            Text = "📦", Font = new Font("Segoe UI Emoji", 22),
            ForeColor = Color.White, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 0);

        var bannerText = new Panel { Dock = DockStyle.Fill };
        bannerText.Controls.Add(new Label
        {
            Text = "Select Batch", Font = new Font("Segoe UI", 13, FontStyle.Bold),
            ForeColor = Color.White, Location = new Point(4, 8), AutoSize = true
        });
        bannerText.Controls.Add(new Label
        {
            Text = productName, Font = new Font("Segoe UI", 9),
            ForeColor = Color.FromArgb(180, 210, 240),
            Location = new Point(4, 34), AutoSize = true
        });
        bannerText.BackColor = darkBlue;
        banner.Controls.Add(bannerText, 1, 0);

        // ── Subtitle ───────────────────────────────────────────────────
        var subtitle = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = lightBlue };
        // Builds a count with a plural ending, for example 1 gives "1 batch" and 0 or 3 give "0
        // batches" and "3 batches".
        subtitle.Controls.Add(new Label
        {
            Text      = $"{batches.Count} batch{(batches.Count != 1 ? "es" : "")} available at this location. Double-click or press Enter to select.",
            Dock      = DockStyle.Fill,
            Font      = new Font("Segoe UI", 8.5f),
            ForeColor = darkBlue,
            TextAlign = ContentAlignment.MiddleCenter
        });

        // ── Buttons ────────────────────────────────────────────────────
        var btnPanel = new Panel
        {
            Dock = DockStyle.Bottom, Height = 56,
            BackColor = Color.FromArgb(248, 249, 250), Padding = new Padding(16, 10, 16, 10)
        };
        var btnTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        btnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        btnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));

        var btnOk = new Button
        {
            Text = "✔  Select Batch", Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat, BackColor = darkBlue,
            ForeColor = Color.White, Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 6, 0)
        };
        btnOk.FlatAppearance.BorderSize = 0;

        var btnCancel = new Button
        {
            Text = "Cancel", Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(189, 195, 199),
            ForeColor = Color.White, Cursor = Cursors.Hand,
            Margin = new Padding(6, 0, 0, 0)
        };
        btnCancel.FlatAppearance.BorderSize = 0;
        // On a modally shown form, setting DialogResult also closes the form.
        btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

        btnTable.Controls.Add(btnOk,     0, 0);
        btnTable.Controls.Add(btnCancel, 1, 0);
        btnPanel.Controls.Add(btnTable);

        // ── Grid ───────────────────────────────────────────────────────
        var gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 6) };

        _dgv = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor     = Color.White,
            BorderStyle         = BorderStyle.None,
            RowHeadersVisible   = false,
            AllowUserToAddRows  = false,
            ReadOnly            = true,
            SelectionMode       = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect         = false,
            Font                = new Font("Segoe UI", 9.5f),
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            GridColor            = Color.FromArgb(220, 228, 238),
            CellBorderStyle      = DataGridViewCellBorderStyle.SingleHorizontal
        };

        _dgv.Columns.AddRange(new DataGridViewColumn[]
        {
            new DataGridViewTextBoxColumn { HeaderText = "Batch Number",  AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                DefaultCellStyle = new DataGridViewCellStyle { Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) } },
            new DataGridViewTextBoxColumn { HeaderText = "Qty Available", Width = 110,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) } },
            new DataGridViewTextBoxColumn { HeaderText = "Expiry Date",   Width = 130,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } },
            new DataGridViewTextBoxColumn { HeaderText = "Supplier Ref",  Width = 120 },
        });

        _dgv.ColumnHeadersDefaultCellStyle.BackColor = darkBlue;
        _dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _dgv.ColumnHeadersDefaultCellStyle.Font      = new Font("Segoe UI", 9f, FontStyle.Bold);
        _dgv.EnableHeadersVisualStyles = false;
        _dgv.ColumnHeadersHeight = 30;
        _dgv.RowTemplate.Height  = 34;

        foreach (var batch in batches)
        {
            // Rows.Add returns the new row's index. The format "0.##" turns 3 into "3", 12.5 into
            // "12.5" and 2.456 into "2.46". A missing expiry date or an empty supplier reference
            // is shown as a dash.
            var row = _dgv.Rows.Add(
                batch.BatchNumber,
                batch.QuantityRemaining.ToString("0.##"),
                batch.ExpiryDate?.ToString("dd MMM yyyy") ?? "—",
                string.IsNullOrEmpty(batch.SupplierBatchRef) ? "—" : batch.SupplierBatchRef
            );
            // Keeps the batch object on its row, so SelectRow can recover it even if the user
            // re-sorts the grid by clicking a header.
            _dgv.Rows[row].Tag = batch;

            // Highlight rows expiring within 30 days in amber
            if (batch.ExpiryDate.HasValue && batch.ExpiryDate.Value <= DateTime.Today.AddDays(30))
                _dgv.Rows[row].DefaultCellStyle.BackColor = Color.FromArgb(255, 250, 230);
        }

        // A double-click on the column header reports RowIndex -1, and this check ignores it.
        _dgv.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) SelectRow(); };
        _dgv.KeyDown         += (s, e) => { if (e.KeyCode == Keys.Enter && _dgv.SelectedRows.Count > 0) SelectRow(); };

        gridPanel.Controls.Add(_dgv);

        btnOk.Click += (s, e) => SelectRow();
        // Makes Enter anywhere on the form click the Select button, which runs the same SelectRow
        // path.
        AcceptButton = btnOk;
        KeyDown      += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };

        // Add in order: fill panel first, then edges
        Controls.Add(gridPanel);
        // Docking is laid out starting with the control added last. The banner therefore takes the
        // top edge first, the button bar takes the bottom, the subtitle sits under the banner, and
        // the grid fills what is left.
        Controls.Add(subtitle);
        Controls.Add(btnPanel);
        Controls.Add(banner);

        // Pre-select first row after form is shown so focus is on grid
        Shown += (s, e) =>
        {
            // When the list is empty, no row is selected, and SelectRow then returns without
            // closing the form.
            if (_dgv.Rows.Count > 0) _dgv.Rows[0].Selected = true;
            // Runs in Shown rather than in the constructor, because focus can only move to a
            // control after it is visible.
            _dgv.Focus();
        };
    }

    private void SelectRow()
    {
        // With MultiSelect off, at most one row can be selected, so SelectedRows[0] is the user's
        // choice.
        if (_dgv.SelectedRows.Count == 0) return;
        var selectedRow = _dgv.SelectedRows[0];
        int idx = selectedRow.Index;
        // The bounds check uses the list size. If a row index falls outside _batches, nothing
        // happens and the dialog stays open.
        if (idx >= 0 && idx < _batches.Count)
        {
            // The row's Tag takes precedence over the index. For example, the third row has index
            // 2 and falls back to _batches[2] only if its Tag is missing.
            SelectedBatch = selectedRow.Tag as InventoryBatch ?? _batches[idx];
            DialogResult  = DialogResult.OK;
            Close();
        }
    }
}
