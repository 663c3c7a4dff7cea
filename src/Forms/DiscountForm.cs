/*
 * Shows a modal dialog that collects a discount against a known cart total, either as a percentage
 * or as a fixed KES amount, and exposes the confirmed choice through read-only properties.
 * Everything is built in the constructor: layout panels, a two-button mode toggle, an input box
 * with a live preview, and an apply-to-all checkbox. The toggle flips the shared _amountMode flag,
 * which both the preview lambda and the Apply handler read, so the same typed text is read as a
 * percent or an amount depending on the last button clicked. The properties are set only when
 * Apply passes validation, which also sets DialogResult to OK, so callers should read them only
 * after that result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelsaBex.Forms
{
    public class DiscountForm : Form
    {
        /// <summary>
        /// Set only by a successful Apply in percentage mode and reset to 0 when amount mode is
        /// applied, so after Apply at most one of this and DiscountAmount is non-zero.
        /// </summary>
        public decimal DiscountPercent { get; private set; }
        public decimal DiscountAmount  { get; private set; }
        /// <summary>
        /// True when the confirmed discount is a fixed amount; it tells the caller which of
        /// DiscountPercent or DiscountAmount to use.
        /// </summary>
        public bool    IsAmount        { get; private set; }
        /// <summary>
        /// Copied from the checkbox on Apply; the checkbox starts checked, so this is true unless
        /// the user unticks it.
        /// </summary>
        public bool    ApplyToAll      { get; private set; }

        /// <summary>
        /// Total the discount is measured against; used for the header strip, the preview cap and
        /// the amount-mode limit, and never changed after construction.
        /// </summary>
        private readonly decimal _currentTotal;
        /// <summary>
        /// False means percentage mode, which is the starting mode; only the two toggle buttons
        /// change it.
        /// </summary>
        private bool _amountMode = false;

        public DiscountForm(decimal currentTotal)
        {
            _currentTotal = currentTotal;

            Text            = "Apply Discount";
            ClientSize      = new Size(440, 360);
            MinimumSize     = new Size(400, 340);
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = Color.White;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox     = false;
            MinimizeBox     = false;
            // KeyPreview lets the form's KeyDown handler see Escape before the focused text box
            // does.
            KeyPreview      = true;
            Font            = new Font("Segoe UI", 9f);

            // ── colours ──────────────────────────────────────────────────
            var purple  = Color.FromArgb(103, 65, 150);
            var bgPanel = Color.FromArgb(243, 238, 249);

            // ── BOTTOM strip — fixed 66px ────────────────────────────────
            var bottom = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 66,
                BackColor = Color.White,
                Padding   = new Padding(24, 12, 24, 14)
            };
            var tlp = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                ColumnCount = 2,
                RowCount    = 1
            };
            // The 62/38 split gives the Apply button the wider share of the bottom strip.
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));

            var btnApply = new Button
            {
                Text      = "✔  Apply Discount",
                Dock      = DockStyle.Fill,
                BackColor = purple,
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand,
                Margin    = new Padding(0, 0, 6, 0)
            };
            btnApply.FlatAppearance.BorderSize = 0;

            var btnCancel = new Button
            {
                Text      = "Cancel",
                Dock      = DockStyle.Fill,
                BackColor = Color.FromArgb(189, 195, 199),
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 10f),
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand,
                Margin    = new Padding(6, 0, 0, 0)
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            // Setting DialogResult on a modal form closes it, so no explicit Close is needed here.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            tlp.Controls.Add(btnApply,  0, 0);
            tlp.Controls.Add(btnCancel, 1, 0);
            bottom.Controls.Add(tlp);

            // ── TOP bar — fixed 64px ─────────────────────────────────────
            var topBar = new TableLayoutPanel
            {
                Dock        = DockStyle.Top,
                Height      = 64,
                BackColor   = purple,
                ColumnCount = 2,
                RowCount    = 1,
                Margin      = new Padding(0)
            };
            // The first column is fixed at the bar's height so the icon sits in a square cell, and
            // the title takes the remaining width.
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64));
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            topBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            topBar.Controls.Add(new Label
            {
                Text      = "🏷",
                Font      = new Font("Segoe UI Emoji", 22f),
                ForeColor = Color.White,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            }, 0, 0);

            topBar.Controls.Add(new Label
            {
                Text      = "Apply Discount",
                Font      = new Font("Segoe UI", 15f, FontStyle.Bold),
                ForeColor = Color.White,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(4, 0, 0, 0)
            }, 1, 0);

            // ── CART TOTAL strip — fixed 40px ────────────────────────────
            var totalStrip = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 40,
                BackColor = bgPanel
            };
            totalStrip.Controls.Add(new Label
            {
                Text      = $"Cart Total:  KES {_currentTotal:N2}",
                Font      = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = purple,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            });

            // ── FILL panel — sits between strip and bottom ───────────────
            var body = new Panel
            {
                Dock      = DockStyle.Fill,
                Padding   = new Padding(24, 16, 24, 8),
                BackColor = Color.White
            };

            // Label
            var lblMode = new Label
            {
                Text      = "Discount type:",
                Dock      = DockStyle.Top,
                Height    = 22,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(80, 80, 80)
            };

            // Toggle row — fixed 44px
            var toggleTlp = new TableLayoutPanel
            {
                Dock        = DockStyle.Top,
                Height      = 44,
                ColumnCount = 2,
                RowCount    = 1,
                Margin      = new Padding(0),
                Padding     = new Padding(0, 4, 0, 0)
            };
            toggleTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            toggleTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            var btnPct = new Button
            {
                Text      = "📊  Percentage (%)",
                Dock      = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor    = Cursors.Hand,
                Margin    = new Padding(0, 0, 5, 0)
            };
            var btnAmt = new Button
            {
                Text      = "💰  Amount (KES)",
                Dock      = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor    = Cursors.Hand,
                Margin    = new Padding(5, 0, 0, 0)
            };
            btnPct.FlatAppearance.BorderColor = purple;
            btnAmt.FlatAppearance.BorderColor = purple;
            btnPct.FlatAppearance.BorderSize = 1;
            btnAmt.FlatAppearance.BorderSize = 1;
            toggleTlp.Controls.Add(btnPct, 0, 0);
            toggleTlp.Controls.Add(btnAmt, 1, 0);

            var lblInput = new Label
            {
                Text      = "Discount %:",
                Dock      = DockStyle.Top,
                Height    = 24,
                Font      = new Font("Segoe UI", 10f),
                Padding   = new Padding(0, 8, 0, 0)
            };

            // Local function that paints the two toggle buttons as an inverted pair and relabels
            // the input from the current _amountMode; it has to run after every mode change, and
            // once at startup, so the selected mode's button is the filled one.
            void RefreshToggle()
            {
                btnPct.BackColor = _amountMode ? Color.White : purple;
                btnPct.ForeColor = _amountMode ? purple : Color.White;
                btnAmt.BackColor = _amountMode ? purple : Color.White;
                btnAmt.ForeColor = _amountMode ? Color.White : purple;
                lblInput.Text    = _amountMode ? "Discount amount (KES):" : "Discount %:";
            }

            var txtInput = new TextBox
            {
                Dock       = DockStyle.Top,
                Font       = new Font("Segoe UI", 18f, FontStyle.Bold),
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign  = HorizontalAlignment.Center
            };

            var lblPreview = new Label
            {
                Text      = "",
                Dock      = DockStyle.Top,
                Height    = 30,
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(39, 174, 96),
                Padding   = new Padding(0, 4, 0, 0)
            };

            // Recomputes the preview on every keystroke. Commas are stripped before parsing so
            // "1,000" reads as 1000, unparsable or negative input blanks the label, and the saving
            // is capped at the cart total. With a total of 2,000: percent mode with "15" gives
            // saving 300 and new total 1,700; percent "150" or amount "2500" both cap at 2,000 and
            // show a new total of 0.00. A value of 0 still previews, as a saving of 0.00.
            Action updatePreview = () =>
            {
                if (!decimal.TryParse(txtInput.Text.Replace(",", ""), out decimal val) || val < 0)
                { lblPreview.Text = ""; return; }
                decimal saving = _amountMode ? val : _currentTotal * val / 100m;
                if (saving > _currentTotal) saving = _currentTotal;
                lblPreview.Text = $"Saving KES {saving:N2}  →  New total KES {_currentTotal - saving:N2}";
            };

            // Each mode button sets the flag, restyles, and reruns the preview so the text already
            // typed is reinterpreted in the new mode, then returns focus to the input.
            btnPct.Click += (s, e) => { _amountMode = false; RefreshToggle(); updatePreview(); txtInput.Focus(); };
            btnAmt.Click += (s, e) => { _amountMode = true;  RefreshToggle(); updatePreview(); txtInput.Focus(); };
            txtInput.TextChanged += (s, e) => updatePreview();

            // Apply-all
            var chkAll = new CheckBox
            {
                Text      = "Apply to all items in cart",
                Dock      = DockStyle.Top,
                Height    = 30,
                Font      = new Font("Segoe UI", 9f),
                Checked   = true,
                Padding   = new Padding(0, 6, 0, 0)
            };

            // With Dock=Top the last control added sits topmost.
            body.Controls.Add(lblPreview);
            body.Controls.Add(chkAll);
            body.Controls.Add(txtInput);
            body.Controls.Add(lblInput);
            body.Controls.Add(toggleTlp);
            body.Controls.Add(lblMode);

            // Confirm logic
            btnApply.Click += (s, e) =>
            {
                // Apply strips commas the same way as the preview but also rejects zero, so only
                // positive values reach the mode-specific bounds below.
                if (!decimal.TryParse(txtInput.Text.Replace(",", ""), out decimal val) || val <= 0)
                {
                    MessageBox.Show("Enter a valid discount value.", "Discount",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (_amountMode)
                {
                    // Unlike the preview, which caps silently, Apply refuses an amount above the
                    // total and keeps the dialog open; an amount equal to the total is accepted.
                    if (val > _currentTotal)
                    {
                        MessageBox.Show("Discount amount can't exceed the cart total.", "Discount",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The other value of the pair is set to 0 so exactly one property carries the
                    // discount.
                    IsAmount = true; DiscountAmount = val; DiscountPercent = 0;
                }
                else
                {
                    // Exactly 100 is accepted, so a full discount is possible in either mode.
                    if (val > 100)
                    {
                        MessageBox.Show("Percentage can't exceed 100.", "Discount",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    IsAmount = false; DiscountPercent = val; DiscountAmount = 0;
                }
                ApplyToAll     = chkAll.Checked;
                // The OK result is what tells the caller the properties hold a validated discount;
                // the early returns above leave the dialog open with the properties untouched.
                DialogResult   = DialogResult.OK;
                Close();
            };

            // Docking lays out the most recently added control first, so topBar takes the top
            // edge, totalStrip sits beneath it, bottom claims the lower edge, and body, added
            // first, fills whatever space remains.
            Controls.Add(body);
            Controls.Add(bottom);
            Controls.Add(totalStrip);
            Controls.Add(topBar);
            // Enter triggers Apply and its validation, and Escape maps to the Cancel button.
            AcceptButton = btnApply;
            CancelButton = btnCancel;
            // Paints the initial percentage-mode state before the form is shown.
            RefreshToggle();
            // Clears the input and puts the cursor in it when the dialog first appears.
            Shown += (s, e) => { txtInput.Text = ""; txtInput.Focus(); };
            // Escape closes with Cancel from any focused control, because KeyPreview routes key
            // presses to the form first.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        }
    }
}
