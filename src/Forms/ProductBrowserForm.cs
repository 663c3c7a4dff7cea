/*
 * Provides a modal product picker with a search box over a grid of products. Each text change
 * queries Program.Database.SearchProducts with the trimmed text and the optional location and
 * branch ids, then rebuilds the grid. Every row carries its Product in Tag. Enter, double-click or
 * the Select button hands that product to SelectProduct, which stores it in SelectedProduct and
 * closes with OK. Escape closes with Cancel from the search box, the grid or the form itself. A
 * non-empty initial list is shown without querying the database.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelsaBex.Models;
using TelsaBex.Services;

namespace TelsaBex.Forms
{
    public class ProductBrowserForm : Form
    {
        /// <summary>
        /// This is set only by SelectProduct, just before the form closes with OK, and stays null
        /// after a cancel.
        /// </summary>
        public Product? SelectedProduct { get; private set; }
        /// <summary>
        /// Both ids are passed unchanged to every database search, and only _locationId changes the
        /// wording of the count label.
        /// </summary>
        private int? _locationId, _branchId;

        private TextBox txtSearch = new TextBox();
        private DataGridView dgvProducts = new DataGridView();
        /// <summary>
        /// This is the list currently shown in the grid. SelectProduct looks up the tagged row's
        /// product in it, so LoadProductList replaces it together with the rows.
        /// </summary>
        private List<Product> _products = new();
        private Label lblCount = new Label();

        public ProductBrowserForm(List<Product>? initial = null, int? locationId = null, int? branchId = null)
        {
            _locationId = locationId; _branchId = branchId;
            _products   = initial ?? new();

            this.Text = "Product Browser — F2";
            this.Size = new Size(860, 580);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            // KeyPreview lets the form-level KeyDown handler below see Escape before whichever
            // child has focus.
            this.KeyPreview = true;
            this.MinimumSize = new Size(700, 450);
            this.FormBorderStyle = FormBorderStyle.Sizable;

            var topPanel = new Panel
            {
                Dock = DockStyle.Top, Height = 55, BackColor = Color.FromArgb(44, 62, 80),
                Padding = new Padding(12, 8, 12, 8)
            };

            var searchTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1
            };
            // The search box takes all the width except a fixed 100-px column for the count label.
            searchTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));

            txtSearch = new TextBox
            {
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12f),
                PlaceholderText = "🔍  Search products by name, SKU or barcode...",
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(52, 73, 94), ForeColor = Color.White,
                Margin = new Padding(0, 0, 8, 0)
            };
            // Every text change runs a fresh database search and rebuilds the grid, so typing "ab"
            // triggers two searches. Text made only of spaces searches with an empty string.
            txtSearch.TextChanged += (s, e) => { LoadProducts(txtSearch.Text.Trim()); };
            txtSearch.KeyDown += (s, e) =>
            {
                // Down moves focus to the grid at its first row. Enter picks the row already
                // selected, which after each reload is row 0, so typing and pressing Enter chooses
                // the top match.
                if (e.KeyCode == Keys.Down && dgvProducts.Rows.Count > 0)
                { dgvProducts.Focus(); dgvProducts.Rows[0].Selected = true; }
                if (e.KeyCode == Keys.Enter) SelectProduct();
                if (e.KeyCode == Keys.Escape) this.DialogResult = DialogResult.Cancel;
            };

            lblCount = new Label
            {
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(149, 165, 166), TextAlign = ContentAlignment.MiddleCenter
            };

            searchTable.Controls.Add(txtSearch, 0, 0);
            searchTable.Controls.Add(lblCount, 1, 0);
            topPanel.Controls.Add(searchTable);

            // Read-only, full-row selection makes a click highlight a whole row, and that row is
            // what SelectProduct reads from SelectedRows.
            dgvProducts = new DataGridView
            {
                Dock = DockStyle.Fill, BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None, RowHeadersVisible = false,
                AllowUserToAddRows = false, ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Segoe UI", 10f),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                GridColor = Color.FromArgb(240, 240, 240),
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            };
            // LoadProductList relies on this column order by index, colouring Cells[3] for stock
            // and Cells[4] for price, so inserting or reordering columns means updating those
            // indexes. Only the name column stretches; the others keep fixed widths.
            dgvProducts.Columns.AddRange(new DataGridViewColumn[]
            {
                new DataGridViewTextBoxColumn { HeaderText = "SKU",           Width = 90,       DefaultCellStyle = new DataGridViewCellStyle { Font = new Font("Segoe UI",9f), ForeColor = Color.FromArgb(52,152,219) } },
                new DataGridViewTextBoxColumn { HeaderText = "Product Name",  FillWeight = 100, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, DefaultCellStyle = new DataGridViewCellStyle { Font = new Font("Segoe UI",10f,FontStyle.Bold) } },
                new DataGridViewTextBoxColumn { HeaderText = "Category",      Width = 110,      DefaultCellStyle = new DataGridViewCellStyle { ForeColor = Color.FromArgb(127,140,141) } },
                new DataGridViewTextBoxColumn { HeaderText = "In Stock",      Width = 80,       DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, Font = new Font("Segoe UI",9f,FontStyle.Bold) } },
                new DataGridViewTextBoxColumn { HeaderText = "Price (KES)",   Width = 110,      DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Font = new Font("Segoe UI",10f,FontStyle.Bold), ForeColor = Color.FromArgb(231,76,60) } },
            });
            dgvProducts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            dgvProducts.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(44, 62, 80);
            dgvProducts.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgvProducts.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            // The header BackColor and ForeColor set above take effect only when visual styles are
            // disabled for headers.
            dgvProducts.EnableHeadersVisualStyles = false;
            dgvProducts.ColumnHeadersHeight = 36;
            dgvProducts.RowTemplate.Height = 40;
            dgvProducts.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 252);

            // RowIndex is -1 when the header is double-clicked, and that must not trigger a
            // selection.
            dgvProducts.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) SelectProduct(); };
            dgvProducts.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) SelectProduct();
                if (e.KeyCode == Keys.Escape) this.DialogResult = DialogResult.Cancel;
            };

            var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.FromArgb(248, 249, 250), Padding = new Padding(10, 8, 10, 8) };
            var btnTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            btnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            btnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            btnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));

            var btnSelect = new Button
            {
                Text = "✅  Select  (Enter)", Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                BackColor = Color.FromArgb(231, 76, 60), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Margin = new Padding(0,0,8,0)
            };
            btnSelect.FlatAppearance.BorderSize = 0;
            btnSelect.Click += (s, e) => SelectProduct();

            var lblHint = new Label
            {
                Text = "Double-click or press Enter to add to cart",
                Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(127, 140, 141),
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter
            };
            var btnCancel = new Button
            {
                Text = "Cancel (Esc)", Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10f),
                BackColor = Color.FromArgb(189,195,199), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; };

            btnTable.Controls.Add(btnSelect, 0, 0);
            btnTable.Controls.Add(lblHint,   1, 0);
            btnTable.Controls.Add(btnCancel,  2, 0);
            btnPanel.Controls.Add(btnTable);

            // The grid is added first so it is docked last, filling the space left between the
            // bottom button panel and the top search panel.
            this.Controls.Add(dgvProducts);
            this.Controls.Add(btnPanel);
            this.Controls.Add(topPanel);

            // This form-level Escape handler is reached whichever child has focus, thanks to
            // KeyPreview. Assigning DialogResult on a modal form closes it.
            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) this.DialogResult = DialogResult.Cancel;
            };

            // A non-empty initial list is displayed as is. A null or empty one falls back to a
            // database search with an empty query.
            if (initial != null && initial.Count > 0)
                LoadProductList(initial);
            else
                LoadProducts("");

            // Shown fires after the form first appears. Focusing the search box then lets the user
            // type at once, while row 0 stays selected for Enter.
            this.Shown += (s, e) =>
            {
                txtSearch.Focus();
                if (dgvProducts.Rows.Count > 0) dgvProducts.Rows[0].Selected = true;
            };
        }

        private void LoadProducts(string query)
        {
            // The shown list is replaced by the database result for the query, filtered by the
            // optional location and branch ids.
            _products = Program.Database.SearchProducts(query, _locationId, _branchId);
            LoadProductList(_products);
        }

        private void LoadProductList(List<Product> products)
        {
            // Storing the list before rebuilding keeps _products in step with the row Tags.
            // Rows.Clear drops the previous rows along with their per-cell styles.
            _products = products;
            dgvProducts.Rows.Clear();
            foreach (var p in products)
            {
                // Positive stock shows up to two decimals (3 → "3", 2.5 → "2.5", 1.256 → "1.26"),
                // and zero or negative shows "0". Price uses N2, so 1234.5 → "1,234.50" under a
                // culture that groups with commas.
                var stockTxt = p.StockQty > 0 ? p.StockQty.ToString("0.##") : "0";
                var rowIdx = dgvProducts.Rows.Add(p.Sku, p.Name, p.Category, stockTxt, p.Price.ToString("N2"));
                dgvProducts.Rows[rowIdx].Tag = p;   // a sort by header moves rows, not products
                // A zero price is greyed out instead of showing in the column's red.
                if (p.Price == 0)
                    dgvProducts.Rows[rowIdx].Cells[4].Style.ForeColor = Color.FromArgb(189,195,199);

                // Highlight low/no stock
                if (p.StockQty > 5)
                {
                    // Stock colour bands are green above 5, amber above 0 up to 5, and red at 0 or
                    // below; for example 5 is amber and 6 is green. Each branch also sets the
                    // column's bold 9-pt font on the cell.
                    dgvProducts.Rows[rowIdx].Cells[3].Style.ForeColor = Color.FromArgb(39, 174, 96);
                    dgvProducts.Rows[rowIdx].Cells[3].Style.Font = dgvProducts.Columns[3].DefaultCellStyle.Font;
                }
                else if (p.StockQty > 0)
                {
                    dgvProducts.Rows[rowIdx].Cells[3].Style.ForeColor = Color.FromArgb(243, 156, 18);
                    dgvProducts.Rows[rowIdx].Cells[3].Style.Font = dgvProducts.Columns[3].DefaultCellStyle.Font;
                }
                else
                {
                    dgvProducts.Rows[rowIdx].Cells[3].Style.ForeColor = Color.FromArgb(231, 76, 60);
                    dgvProducts.Rows[rowIdx].Cells[3].Style.Font = dgvProducts.Columns[3].DefaultCellStyle.Font;
                }
            }
            // For example, 12 products of which 9 have stock above 0, with a location id given,
            // read "12 items | 9 in stock | Location stock".
            var inStock = products.Count(p => p.StockQty > 0);
            var locInfo  = _locationId.HasValue ? "  |  Location stock" : "  |  All locations";
            lblCount.Text = $"{products.Count} items  |  {inStock} in stock{locInfo}";
            // Reselecting row 0 after every rebuild is what lets Enter in the search box pick the
            // top result.
            if (dgvProducts.Rows.Count > 0) dgvProducts.Rows[0].Selected = true;
        }

        private void SelectProduct()
        {
            // With no selected row nothing happens and the dialog stays open.
            if (dgvProducts.SelectedRows.Count > 0)
            {
                // Every row is added by LoadProductList with a Product in Tag, so the cast holds.
                // IndexOf returns -1 when that product is not in the current list, and the range
                // check then leaves the dialog open.
                int idx = _products.IndexOf((Product)dgvProducts.SelectedRows[0].Tag);
                if (idx >= 0 && idx < _products.Count)
                {
                    // SelectedProduct is assigned before DialogResult so the caller can read it as
                    // soon as ShowDialog returns OK.
                    SelectedProduct = _products[idx];
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
            }
        }
    }
}
