/*
 * A quotation browser window: it loads up to 300 quotes from the database, lists them in a
 * searchable grid and shows the chosen quote's details, items and actions in a side pane.
 * Searching filters the in-memory list `_all` without querying again, and each grid row carries
 * its `QuoteRecord` in `Tag` so selection can rebuild the detail pane. Cart items passed to the
 * constructor are handed to the quote-creation dialog, which opens automatically after the first
 * load when the cart is not empty. Converting a quote fills `ConvertedCartItems`, marks the quote
 * `CONVERTED` in the database and closes the form with `DialogResult.OK`.
 */
using TelsaBex.Models;
using System.Windows.Forms;

namespace TelsaBex.Forms
{
    public class QuoteForm : Form
    {
        /// <summary>
        /// Shared colour palette used by the header, grids, cards and status badges; the same
        /// values are reused so the panes match.
        /// </summary>
        private static Color Navy = Color.FromArgb(30, 58, 95);
        private static Color NavyD = Color.FromArgb(20, 40, 68);
        private static Color Gold = Color.FromArgb(217, 123, 6);
        private static Color Slate = Color.FromArgb(100, 116, 139);
        private static Color Bg = Color.FromArgb(248, 250, 252);
        private static Color Card = Color.White;
        private static Color Bdr = Color.FromArgb(226, 232, 240);

        /// <summary>
        /// Full result of the last successful load; the source for every search filter, so a filter
        /// never narrows an already filtered list.
        /// </summary>
        private List<QuoteRecord> _all = new();
        /// <summary>
        /// The quote last shown in the detail pane; print and convert act on this record, not on
        /// whatever row is highlighted now.
        /// </summary>
        private QuoteRecord? _selected;
        /// <summary>
        /// Never null after construction; it is forwarded unchanged to the quote-creation dialog.
        /// </summary>
        private List<CartItem> _cartItems;

        // Converted cart items returned to caller
        public List<CartItem> ConvertedCartItems { get; private set; }

        // Controls
        private TextBox txtSearch = new();
        private DataGridView dgv = new();
        private Label lblCount = new();
        private Label lblQNum = new(), lblQStatus = new();
        private Label lblCust = new(), lblPhone = new(), lblValid = new(), lblTotal = new();
        private Label lblNotes = new();
        private DataGridView dgvItems = new();
        private Button btnPrint = new();
        private Button btnConvert = new();
        private Panel pnlDetail = new();
        private Label lblNone = new();

        /// <summary>
        /// The optional cart defaults to an empty list, which also suppresses the automatic create
        /// dialog on load.
        /// </summary>
        public QuoteForm(List<CartItem>? cartItems = null)
        {
            _cartItems = cartItems ?? new();
            Text = "Quotations";
            Size = new Size(1080, 720);
            MinimumSize = new Size(860, 580);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            BackColor = Bg;
            Font = new Font("Segoe UI", 9.5f);
            // Lets the form see key events before the focused control does.
            KeyPreview = true;
            // `BuildUI` subscribes its own `Load` handler for splitter sizing before the handler
            // below is added, so the split is sized before quotes load.
            BuildUI();
            Load += async (s, e) =>
            {
                // The list is loaded first so that, if the create dialog then returns OK, its
                // reload refreshes an already bound grid.
                await LoadAsync();
                // If cart had items, auto-open Create Quote dialog
                if (_cartItems.Count > 0)
                    OpenCreateDialog();
            };
        }

        // ══════════════════════════════════════════════════════════
        //  LAYOUT
        // ══════════════════════════════════════════════════════════

        private void BuildUI()
        {
            // Header
            var hdr = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Navy };
            hdr.Controls.Add(new Label
            {
                Text = "Quotations",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(16, 10),
                AutoSize = true
            });
            hdr.Controls.Add(new Label
            {
                Text = "Create quotations  •  Browse & search  •  Reprint  •  Convert to sale",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(180, 210, 255),
                Location = new Point(18, 42),
                AutoSize = true
            });

            // Toolbar
            var toolbar = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Card };
            // Draws a one-pixel border line along the toolbar's top edge.
            toolbar.Paint += (s, e) => { using var pen = new Pen(Bdr); e.Graphics.DrawLine(pen, 0, 0, ((Panel)s!).Width, 0); };

            var btnClose = new Button
            {
                Text = "✕  Close",
                Dock = DockStyle.Right,
                Width = 110,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(71, 85, 105),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Margin = new Padding(0, 7, 10, 7)
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => Close();

            var btnRefresh = new Button
            {
                Text = "⟳  Refresh",
                Dock = DockStyle.Right,
                Width = 100,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(226, 232, 240),
                Font = new Font("Segoe UI", 9),
                Margin = new Padding(0, 7, 4, 7)
            };
            btnRefresh.FlatAppearance.BorderSize = 0;
            // Refresh reloads from the database, discarding any search filter in effect until the
            // text changes again.
            btnRefresh.Click += async (s, e) => await LoadAsync();
            toolbar.Controls.AddRange([btnClose, btnRefresh]);

            // Split: left = list, right = detail
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                BackColor = Bdr
            };

            // Splitter sizes are set on `Load` because the container's real width is only known
            // once the form is laid out. Example: with a split width of 1064, `Math.Min(1064 -
            // 440, 370)` is 370 and `Math.Max(300, 370)` keeps 370; at width 700 the inner value
            // is 260 and the outer max raises it to 300.
            Load += (s, e) =>
            {
                // `SplitContainer` throws when minimum sizes and distance cannot fit the current
                // width; the empty catch leaves the default split in that case.
                try
                {
                    split.Panel1MinSize = 300;
                    split.Panel2MinSize = 440;
                    split.SplitterDistance = Math.Max(300,
                        Math.Min(split.Width - 440, 370));
                }
                catch { }
            };

            BuildLeft(split.Panel1);
            BuildRight(split.Panel2);

            // The `Fill` control is added first so docking places it last, taking only the space
            // left between the header and the toolbar.
            Controls.AddRange([split, toolbar, hdr]);
        }

        // ── Left panel ────────────────────────────────────────────

        private void BuildLeft(SplitterPanel p)
        {
            p.BackColor = Bg;
            p.Padding = new Padding(10, 8, 5, 8);

            // Search bar
            var srchBar = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Bg };
            txtSearch.Dock = DockStyle.Fill;
            txtSearch.Font = new Font("Segoe UI", 9.5f);
            txtSearch.BorderStyle = BorderStyle.FixedSingle;
            txtSearch.PlaceholderText = "Search customer, phone, quote #…";
            // Filtering runs on every edit, so the list narrows as the user types.
            txtSearch.TextChanged += (s, e) => FilterList();
            txtSearch.KeyDown += (s, e) =>
            {
                // Enter also re-runs the filter and marks the key handled.
                if (e.KeyCode == Keys.Return) { FilterList(); e.Handled = true; }
            };
            var btnSrch = new Button
            {
                Text = "Search",
                Dock = DockStyle.Right,
                Width = 82,
                FlatStyle = FlatStyle.Flat,
                BackColor = Navy,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            btnSrch.FlatAppearance.BorderSize = 0;
            btnSrch.Click += (s, e) => FilterList();
            // The fill textbox is added before the right-docked button, so the button keeps its
            // width and the textbox takes the rest.
            srchBar.Controls.AddRange([txtSearch, btnSrch]);

            // New Quote button
            var btnNewQuote = new Button
            {
                Text = "+ New Quote",
                Dock = DockStyle.Top,
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                BackColor = NavyD,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Margin = new Padding(0, 4, 0, 0)
            };
            btnNewQuote.FlatAppearance.BorderSize = 0;
            // The same `_cartItems` list is reused each time, so a new quote started here also
            // starts from the incoming cart.
            btnNewQuote.Click += (s, e) => OpenCreateDialog();

            // Record count
            lblCount.Dock = DockStyle.Top;
            lblCount.Height = 20;
            lblCount.Font = new Font("Segoe UI", 8f);
            lblCount.ForeColor = Slate;
            lblCount.Text = "Loading…";
            lblCount.Padding = new Padding(0, 3, 0, 0);

            // Grid
            dgv.Dock = DockStyle.Fill;
            // Selection drives the detail pane, so the grid is read-only and limited to one whole
            // row at a time.
            dgv.ReadOnly = true;
            dgv.MultiSelect = false;
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgv.RowHeadersVisible = false;
            dgv.BackgroundColor = Card;
            dgv.BorderStyle = BorderStyle.None;
            dgv.GridColor = Bdr;
            dgv.RowTemplate.Height = 38;
            dgv.Font = new Font("Segoe UI", 9);
            dgv.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
            dgv.DefaultCellStyle.SelectionForeColor = Navy;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Card;
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Slate;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            dgv.ColumnHeadersHeight = 30;
            dgv.EnableHeadersVisualStyles = false;
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Quote #",
                Name = "cN",
                FillWeight = 30,
                DefaultCellStyle = { Font = new Font("Courier New", 8.5f, FontStyle.Bold) }
            });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Customer", Name = "cC", FillWeight = 36 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Total",
                Name = "cT",
                FillWeight = 20,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = new Font("Segoe UI", 9, FontStyle.Bold) }
            });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", Name = "cS", FillWeight = 14 });
            // Tints each row by its status text: `CONVERTED` rows green, `EXPIRED` rows red, any
            // other value plain card white. The check reads the displayed status cell, which
            // `BindGrid` fills from `StatusDisplay`.
            dgv.CellFormatting += (s, e) =>
            {
                // Header cells report a negative row index and have no row style to change.
                if (e.RowIndex < 0) return;
                string status = dgv.Rows[e.RowIndex].Cells["cS"].Value?.ToString() ?? "";
                var style = dgv.Rows[e.RowIndex].DefaultCellStyle;
                style.BackColor = status switch
                {
                    "CONVERTED" => Color.FromArgb(220, 252, 231),
                    "EXPIRED" => Color.FromArgb(254, 226, 226),
                    _ => Card
                };
            };
            // Selection changes, including those caused by rebinding the grid, feed `OnSelect`.
            dgv.SelectionChanged += (s, e) => OnSelect();

            // Added with the fill grid first so the top-docked search bar, new-quote button and
            // count label stack above it.
            p.Controls.AddRange([dgv, lblCount, btnNewQuote, srchBar]);
        }

        // ── Right panel ───────────────────────────────────────────

        private void BuildRight(SplitterPanel p)
        {
            p.BackColor = Bg;
            p.Padding = new Padding(5, 8, 10, 8);

            // "No selection" placeholder
            lblNone.Text = "← Select a quote from the list";
            lblNone.Font = new Font("Segoe UI", 11);
            lblNone.ForeColor = Slate;
            lblNone.Dock = DockStyle.Fill;
            lblNone.TextAlign = ContentAlignment.MiddleCenter;

            // Detail panel (hidden initially)
            pnlDetail.Dock = DockStyle.Fill;
            pnlDetail.AutoScroll = true;
            pnlDetail.BackColor = Bg;
            // Hidden until a quote is selected; `lblNone` fills the pane until then.
            pnlDetail.Visible = false;
            pnlDetail.Padding = new Padding(0, 0, 4, 0);

            // ── Header: quote number + status ──
            int y = 0;
            lblQNum.Location = new Point(0, y);
            lblQNum.AutoSize = false;
            lblQNum.Width = 340;
            lblQNum.Height = 30;
            lblQNum.Font = new Font("Courier New", 13, FontStyle.Bold);
            lblQNum.ForeColor = Navy;

            // Placed just right of the 340-wide quote number and 3 pixels lower so the 24-high
            // badge sits centred against the 30-high number.
            lblQStatus.Location = new Point(345, y + 3);
            lblQStatus.AutoSize = false;
            lblQStatus.Width = 110;
            lblQStatus.Height = 24;
            lblQStatus.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            lblQStatus.ForeColor = Color.White;
            lblQStatus.TextAlign = ContentAlignment.MiddleCenter;

            y += 36;

            // ── Customer info card ──
            var cCard = AddCard(y, 86); y += 94;
            lblCust.Location = new Point(12, 10);
            lblCust.AutoSize = true;
            lblCust.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            lblCust.ForeColor = Navy;
            lblPhone.Location = new Point(12, 32);
            lblPhone.AutoSize = true;
            lblPhone.Font = new Font("Segoe UI", 9);
            lblPhone.ForeColor = Slate;
            lblValid.Location = new Point(12, 52);
            lblValid.AutoSize = true;
            lblValid.Font = new Font("Segoe UI", 9);
            lblValid.ForeColor = Slate;
            // The last label at 70 plus its text fits inside the 86-high card.
            lblTotal.Location = new Point(12, 70);
            lblTotal.AutoSize = true;
            lblTotal.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            lblTotal.ForeColor = Navy;
            cCard.Controls.AddRange([lblCust, lblPhone, lblValid, lblTotal]);

            // ── Items table ──
            AddSectionHeader("QUOTED ITEMS", y); y += 20;
            dgvItems.Location = new Point(0, y);
            dgvItems.Width = 480;
            dgvItems.Height = 150;
            StyleGrid(dgvItems);
            dgvItems.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Product", FillWeight = 44 });
            dgvItems.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SKU", FillWeight = 18 });
            dgvItems.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Qty",
                FillWeight = 10,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
            });
            dgvItems.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Unit",
                FillWeight = 16,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
            });
            dgvItems.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Total",
                FillWeight = 16,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = new Font("Segoe UI", 9, FontStyle.Bold) }
            });
            pnlDetail.Controls.Add(dgvItems);
            y += 158;

            // ── Notes ──
            AddSectionHeader("NOTES", y); y += 20;
            lblNotes.Location = new Point(0, y);
            lblNotes.AutoSize = false;
            lblNotes.Width = 480;
            lblNotes.Height = 40;
            lblNotes.Font = new Font("Segoe UI", 9);
            lblNotes.ForeColor = Slate;
            pnlDetail.Controls.Add(lblNotes);
            y += 48;

            // ── Actions ──
            AddSectionHeader("ACTIONS", y); y += 20;
            var aCard = AddCard(y, 56); y += 64;

            btnPrint.Text = "🖨  Print / Reprint";
            btnPrint.Location = new Point(12, 12);
            btnPrint.Width = 160;
            btnPrint.Height = 32;
            btnPrint.FlatStyle = FlatStyle.Flat;
            btnPrint.BackColor = Color.FromArgb(226, 232, 240);
            btnPrint.Font = new Font("Segoe UI", 9);
            // Print and convert both start disabled because no quote is selected until
            // `PopulateDetail` enables them.
            btnPrint.Enabled = false;
            btnPrint.Click += (s, e) => DoPrint();

            btnConvert.Text = "🛒  Convert to Sale";
            btnConvert.Location = new Point(182, 12);
            btnConvert.Width = 170;
            btnConvert.Height = 32;
            btnConvert.FlatStyle = FlatStyle.Flat;
            btnConvert.BackColor = Gold;
            btnConvert.ForeColor = Color.White;
            btnConvert.FlatAppearance.BorderSize = 0;
            btnConvert.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            btnConvert.Enabled = false;
            btnConvert.Click += (s, e) => DoConvert();
            aCard.Controls.AddRange([btnPrint, btnConvert]);

            // Add all to detail panel
            pnlDetail.Controls.AddRange([lblQNum, lblQStatus, dgvItems, lblNotes]);

            // The detail panel and placeholder share the same fill space, and only one is visible
            // at a time.
            p.Controls.AddRange([pnlDetail, lblNone]);

            // Local helpers
            Panel AddCard(int top, int height)
            {
                // Every card uses the same 480 width as the items grid and notes so the right
                // pane's blocks line up.
                var pan = new Panel
                {
                    Location = new Point(0, top),
                    Width = 480,
                    Height = height,
                    BackColor = Card
                };
                // Draws a one-pixel border; width and height minus one keep the right and bottom
                // edges inside the panel.
                pan.Paint += (s, e) => e.Graphics.DrawRectangle(new Pen(Bdr),
                    0, 0, pan.Width - 1, pan.Height - 1);
                pnlDetail.Controls.Add(pan);
                return pan;
            }
            void AddSectionHeader(string txt, int top)
            {
                var l = new Label
                {
                    Text = txt,
                    AutoSize = true,
                    Location = new Point(0, top),
                    Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                    ForeColor = Slate
                };
                pnlDetail.Controls.Add(l);
            }
        }

        /// <summary>
        /// Common styling for the item grid, with shorter rows and a lighter header than the main
        /// quote list.
        /// </summary>
        private void StyleGrid(DataGridView g)
        {
            g.ReadOnly = true;
            g.MultiSelect = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.RowHeadersVisible = false;
            g.BackgroundColor = Card;
            g.BorderStyle = BorderStyle.FixedSingle;
            g.GridColor = Bdr;
            g.RowTemplate.Height = 28;
            g.Font = new Font("Segoe UI", 8.5f);
            g.ColumnHeadersDefaultCellStyle.BackColor = Bg;
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            g.ColumnHeadersDefaultCellStyle.ForeColor = Slate;
        }

        // ══════════════════════════════════════════════════════════
        //  DATA
        // ══════════════════════════════════════════════════════════

        private async Task LoadAsync()
        {
            // The database call below is synchronous, so the grid is filled before this method
            // returns.
            lblCount.Text = "Loading…";
            try
            {
                // Fetches at most 300 quotes with both filter arguments null; this becomes the new
                // search source.
                _all = Program.Database.GetQuotes(null, null, 300);
                BindGrid(_all);
            }
            catch
            {
                // On failure `_all` and the grid keep their previous contents and only the count
                // label reports the error.
                lblCount.Text = "⚠ Error loading quotes";
            }
        }

        private void FilterList()
        {
            // Matching is case-insensitive substring search: both the query and the fields are
            // lower-cased. Example: "ab" matches quote number "QT-AB12" or customer "Abby".
            string q = txtSearch.Text.Trim().ToLower();
            // An empty or all-space query restores the full loaded list.
            if (string.IsNullOrEmpty(q)) { BindGrid(_all); return; }
            var filtered = _all.Where(r =>
                r.QuoteNumber.ToLower().Contains(q) ||
                r.CustomerName.ToLower().Contains(q) ||
                r.CustomerPhone.ToLower().Contains(q)).ToList();
            BindGrid(filtered);
        }

        /// <summary>
        /// Rebuilds the main grid from scratch and updates the count label to the number of rows
        /// shown.
        /// </summary>
        private void BindGrid(List<QuoteRecord> list)
        {
            dgv.Rows.Clear();
            foreach (var r in list)
            {
                // Empty customer names show as "Walk-in" and totals are formatted with two
                // decimals and group separators. The row index returned here is used to attach the
                // record.
                int i = dgv.Rows.Add(
                    r.QuoteNumber,
                    string.IsNullOrEmpty(r.CustomerName) ? "Walk-in" : r.CustomerName,
                    r.TotalAmount.ToString("N2"),
                    r.StatusDisplay);
                // The record stored in `Tag` is what `OnSelect` reads back, so the detail pane
                // never has to look it up again.
                dgv.Rows[i].Tag = r;
            }
            lblCount.Text = $"{list.Count} quote(s)";
        }

        // ══════════════════════════════════════════════════════════
        //  SELECT / DETAIL
        // ══════════════════════════════════════════════════════════

        private void OnSelect()
        {
            // When the grid is cleared or nothing is selected, the detail pane keeps showing the
            // previous quote and `_selected` is not reset.
            if (dgv.SelectedRows.Count == 0) return;
            if (dgv.SelectedRows[0].Tag is not QuoteRecord qt) return;
            _selected = qt;
            lblNone.Visible = false;
            pnlDetail.Visible = true;
            PopulateDetail(qt);
        }

        private void PopulateDetail(QuoteRecord qt)
        {
            lblQNum.Text = qt.QuoteNumber;
            lblCust.Text = string.IsNullOrEmpty(qt.CustomerName) ? "Walk-in Customer" : qt.CustomerName;
            lblPhone.Text = string.IsNullOrEmpty(qt.CustomerPhone) ? "" : $"📞 {qt.CustomerPhone}";
            // The date is printed as day, short month and year, with an expired warning appended
            // and shown in red when `IsExpired` is true.
            lblValid.Text = $"📅 Valid until: {qt.ValidUntil:dd MMM yyyy}" + (qt.IsExpired ? " ⚠ EXPIRED" : "");
            lblValid.ForeColor = qt.IsExpired ? Color.FromArgb(220, 38, 38) : Slate;
            lblTotal.Text = $"Total: {qt.TotalAmount:N2}";
            lblNotes.Text = string.IsNullOrWhiteSpace(qt.Notes) ? "(no notes)" : qt.Notes;

            lblQStatus.Text = qt.StatusDisplay;
            // The badge colour is chosen from the raw `Status` code, while its text comes from
            // `StatusDisplay`.
            lblQStatus.BackColor = qt.Status switch
            {
                "CONVERTED" => Color.FromArgb(22, 163, 74),
                "EXPIRED" => Color.FromArgb(220, 38, 38),
                _ => Navy
            };

            dgvItems.Rows.Clear();
            // A null `Items` list shows an empty item grid. Quantity is shown with no decimals,
            // and money values with two.
            foreach (var item in qt.Items ?? new())
                dgvItems.Rows.Add(
                    item.ProductName,
                    item.Sku,
                    item.Quantity.ToString("F0"),
                    item.UnitPrice.ToString("N2"),
                    item.LineTotal.ToString("N2"));

            btnPrint.Enabled = true;
            // Only open, unexpired quotes can be converted; converted or expired quotes can still
            // be printed.
            btnConvert.Enabled = qt.Status == "OPEN" && !qt.IsExpired;
        }

        // ══════════════════════════════════════════════════════════
        //  ACTIONS
        // ══════════════════════════════════════════════════════════

        private void OpenCreateDialog()
        {
            // The dialog is disposed when this method ends; only an OK result triggers a reload,
            // started without awaiting it.
            using var frm = new CreateQuoteForm(_cartItems);
            if (frm.ShowDialog(this) == DialogResult.OK)
                _ = LoadAsync();
        }

        private void DoPrint()
        {
            if (_selected == null) return;
            try
            {
                var settings = Program.Database.LoadSettings();
                // Cashier name falls back from the current user's full name to the username, then
                // to "Cashier" when no user is signed in.
                string cashier = Program.Auth.CurrentUser?.FullName
                               ?? Program.Auth.CurrentUser?.Username ?? "Cashier";
                // Settings are read fresh for each print so receipt output follows the current
                // saved settings.
                Program.Receipt.PrintQuoteReceipt(_selected, settings, cashier);
            }
            catch (Exception ex)
            {
                // Any failure while loading settings or printing is shown to the user, and the
                // form stays open.
                MessageBox.Show("Print error: " + ex.Message, "Print Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void DoConvert()
        {
            if (_selected == null) return;
            var confirm = MessageBox.Show(
                $"Load items from {_selected.QuoteNumber} into the current cart?\n\n" +
                "The quote will be marked as Converted.",
                "Convert Quote to Sale",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Declining the confirmation leaves the quote and `ConvertedCartItems` untouched.
            if (confirm != DialogResult.Yes) return;

            // Build CartItems from quote items
            ConvertedCartItems = _selected.Items?.Select(i => new CartItem
            {
                ProductId = i.ProductId,
                Name = i.ProductName,
                Sku = i.Sku,
                Quantity = i.Quantity,
                UnitPrice = i.UnitPrice,
                DiscountAmount = i.DiscountAmount,
                TaxRate = i.TaxRate,
                TaxMethod = i.TaxMethod
            }).ToList() ?? new();

            // Mark quote as converted
            try { Program.Database.UpdateQuoteStatus(_selected.QuoteNumber, "CONVERTED"); }
            catch (Exception ex)
            {
                // `ConvertedCartItems` has already been filled at this point, but the form stays
                // open without an OK result. Callers should read it only when the dialog returns
                // `DialogResult.OK`.
                MessageBox.Show("Could not mark the quote as converted: " + ex.Message, "Convert Quote",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Setting the OK result is what tells the caller to take `ConvertedCartItems`; the
            // status update above has already succeeded by this point.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
