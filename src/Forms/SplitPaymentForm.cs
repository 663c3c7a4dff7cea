/*
 * A modal WinForms tender dialog that lets a sale total be split across cash, M-Pesa, credit, card
 * and loyalty-points rows. The constructor builds a header, one amount box per tender, a totals
 * grid and OK/Cancel/Help buttons. Every edit runs RecalcTotals, which sums the non-points rows
 * against _totalAmount and enables OK once they cover it. Confirming first runs
 * CollectTenderDetails, which may open M-Pesa or card detail dialogs per row, and then
 * ConfirmPayment, which fills Payments and ChangeDue and closes with OK. Focusing the points row
 * opens the loyalty dialog, whose discount lowers _totalAmount.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelsaBex.Models;

namespace TelsaBex.Forms
{
    public class SplitPaymentForm : Form
    {
        /// <summary>
        /// The amount the non-points rows must cover. It starts as the constructor's totalAmount
        /// and is replaced by _transactionTotal minus the discount once points are redeemed.
        /// </summary>
        private decimal _totalAmount;
        private Customer? _customer;
        /// <summary>
        /// The gross figure passed to the loyalty dialog and from which its discount is subtracted.
        /// </summary>
        private decimal _transactionTotal;

        /// <summary>
        /// Parallel to _tenderCodes, _amountBoxes and _tenderRefs: index i in each refers to the
        /// same row, so a new tender must go in at the same position in both string arrays.
        /// </summary>
        private readonly string[] _tenderLabels = { "Cash", "M-Pesa", "Credit", "Card", "Points 🌟" };
        /// <summary>
        /// The codes "POINTS", "MPESA" and "CARD" are compared literally throughout the form, and
        /// each code becomes SplitPayment.TenderType on confirmation.
        /// </summary>
        private readonly string[] _tenderCodes  = { "CASH", "MPESA", "CREDIT", "CARD", "POINTS" };
        private TextBox[] _amountBoxes = Array.Empty<TextBox>();
        private Label lblTenderedAmt = new Label();
        private Label lblChange      = new Label();
        private Label lblTotalDue    = new Label();
        private Button btnOK         = new Button();

        // Store per-tender extra info
        private string[] _tenderRefs;
        /// <summary>
        /// Index of the row whose box last received focus; set in the GotFocus handler and used by
        /// the arrow, Enter and plus-key handling to know where to move or fill.
        /// </summary>
        private int _focusedRow;

        /// <summary>
        /// Set only by ConfirmPayment, together with Payments; both keep their defaults if the
        /// dialog is cancelled.
        /// </summary>
        public decimal ChangeDue                    { get; private set; } = 0;
        public List<SplitPayment> Payments          { get; private set; } = new();
        /// <summary>
        /// The loyalty properties are set only when the loyalty dialog returns OK in
        /// OpenLoyaltyTender; otherwise they stay zero, empty or false.
        /// </summary>
        public int LoyaltyPointsRedeemed            { get; private set; } = 0;
        public decimal LoyaltyDiscountApplied       { get; private set; } = 0;
        public int LoyaltyCustomerId                { get; private set; } = 0;
        public string LoyaltyCustomerName           { get; private set; } = "";
        public bool IncludePotentialPoints          { get; private set; } = false;
        public int PotentialPointsEarned            { get; private set; } = 0;

        public SplitPaymentForm(decimal totalAmount, Customer? customer = null, decimal transactionTotal = 0)
        {
            _totalAmount = totalAmount;
            _customer    = customer;
            // A zero or negative transactionTotal falls back to totalAmount, e.g. (1500, null, 0)
            // gives _transactionTotal 1500.
            _transactionTotal = transactionTotal > 0 ? transactionTotal : totalAmount;
            // One slot per row; slots stay null until a reference is collected, and
            // string.IsNullOrEmpty treats null as "not yet asked".
            _tenderRefs  = new string[_tenderLabels.Length];
            Text = "Tender";
            Size = new Size(500, 520);
            MinimumSize = new Size(500, 520);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            // KeyPreview lets Form_KeyDown see F12, Enter and Escape before the focused amount box
            // does.
            KeyPreview = true;
            KeyDown += Form_KeyDown;

            // Top header — customer name
            var headerPanel = new Panel
            {
                Dock = DockStyle.Top, Height = 50,
                BackColor = Color.FromArgb(44, 62, 80),
                Padding = new Padding(12, 10, 12, 10)
            };
            // Shows the customer's name when one was passed, otherwise the amount due.
            headerPanel.Controls.Add(new Label
            {
                Text      = customer != null ? $"👤 {customer.FullName}  |  " : $"KES {_totalAmount:N2}",
                Font      = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.White,
                Dock      = DockStyle.Left,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize  = true
            });
            var lblKeys = new Label
            {
                Text = "↑↓ Navigate  |  Enter = Complete  |  ESC = Cancel",
                Font = new Font("Segoe UI", 7.5f),
                ForeColor = Color.FromArgb(149, 165, 166),
                Dock = DockStyle.Right,
                TextAlign = ContentAlignment.MiddleRight,
                AutoSize = true
            };
            headerPanel.Controls.Add(lblKeys);

            // Tender information label
            var tenderInfoLabel = new Label
            {
                Text     = "Tender information:",
                Font     = new Font("Segoe UI", 9f),
                ForeColor= Color.FromArgb(52, 73, 94),
                Dock     = DockStyle.Top,
                Height   = 28,
                Padding  = new Padding(10, 8, 0, 0)
            };

            // Tender rows panel
            var tenderPanel = new Panel
            {
                Dock  = DockStyle.Top,
                Height = 230,
                Padding= new Padding(10, 0, 10, 0)
            };

            // Column headers
            var scrollPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };

            // Header strip is 32 pixels high, which is why the first tender row is placed at y =
            // 32.
            var headerRow = new Panel
            {
                Location = new Point(0,0), Size = new Size(600, 32),
                BackColor = Color.FromArgb(235,235,235)
            };
            headerRow.Controls.Add(new Label
            {
                Text = "Description", Location = new Point(12, 8),
                AutoSize=true, Font=new Font("Segoe UI",9f,FontStyle.Bold),
                ForeColor=Color.FromArgb(52,73,94)
            });
            headerRow.Controls.Add(new Label
            {
                Text = "Amount (KES)", Location = new Point(300, 8),
                AutoSize=true, Font=new Font("Segoe UI",9f,FontStyle.Bold),
                ForeColor=Color.FromArgb(52,73,94)
            });
            scrollPanel.Controls.Add(headerRow);

            // Tender rows
            _amountBoxes = new TextBox[_tenderLabels.Length];
            for (int i = 0; i < _tenderLabels.Length; i++)
            {
                // A for-loop variable is shared across iterations, so each lambda below needs this
                // per-iteration copy to see its own row index.
                int capturedI = i;
                // Rows are 38 pixels tall under the header, e.g. row 0 at y 32 and the Points row
                // (index 4) at 32 + 4 × 38 = 184.
                int y = 32 + i * 38;

                var row = new Panel
                {
                    Location = new Point(0, y),
                    Size     = new Size(600, 38),
                    BackColor= i % 2 == 0 ? Color.White : Color.FromArgb(250,251,252)
                };
                // Bottom border
                row.Paint += (s, pe) =>
                {
                    using var pen = new Pen(Color.FromArgb(230,230,230));
                    // y 37 is the last pixel line of the 38-pixel row, giving each row a bottom
                    // border.
                    pe.Graphics.DrawLine(pen, 0, 37, 600, 37);
                };

                var lbl = new Label
                {
                    Text = _tenderLabels[capturedI],
                    Location = new Point(12, 10), Size = new Size(200, 20),
                    Font = new Font("Segoe UI", 10f),
                    ForeColor = Color.FromArgb(52, 73, 94)
                };

                // Reference badge (shows details added for mpesa/card)
                var lblRef = new Label
                {
                    Name = "ref_" + i, Text = "",
                    Location = new Point(215, 10), Size = new Size(80, 18),
                    Font = new Font("Segoe UI", 7.5f),
                    ForeColor = Color.FromArgb(39, 174, 96)
                };

                var txt = new TextBox
                {
                    Location = new Point(300, 7), Size = new Size(160, 26),
                    Font = new Font("Segoe UI", 11f),
                    BorderStyle = BorderStyle.FixedSingle,
                    TextAlign   = HorizontalAlignment.Right,
                    BackColor   = Color.White,
                    Tag         = i
                };
                // Records the row, highlights it and selects its text so typing replaces the old
                // amount. When the points row gains focus and nothing is redeemed yet, the loyalty
                // dialog is posted to run after this focus event has finished.
                txt.GotFocus += (s, e) =>
                {
                    _focusedRow = capturedI;
                    HighlightRow(capturedI);
                    ((TextBox)s!).SelectAll();

                    // If POINTS row gets focus without being opened, trigger redemption
                    if (_tenderCodes[capturedI] == "POINTS" && LoyaltyPointsRedeemed == 0)
                    {
                        // Use BeginInvoke to avoid re-entrant WinForms focus conflict
                        BeginInvoke(new Action(() => OpenLoyaltyTender(capturedI)));
                    }
                };
                // Fires for typing and for programmatic Text changes alike, such as the plus-key
                // fill and the loyalty amount.
                txt.TextChanged += (s, e) => RecalcTotals();
                txt.KeyDown     += TxtAmt_KeyDown;

                // POINTS row: read-only amount box, opened by focus
                if (_tenderCodes[i] == "POINTS")
                {
                    // The points amount can only be set by the loyalty dialog; the row is excluded
                    // from every tendered sum because its value is already taken off _totalAmount.
                    txt.ReadOnly = true;
                    txt.BackColor = Color.FromArgb(254, 243, 199);
                    txt.ForeColor = Color.FromArgb(146, 64, 14);
                }

                row.Controls.AddRange(new Control[] { lbl, lblRef, txt });
                scrollPanel.Controls.Add(row);
                // HighlightRow reaches each row panel through this box's Parent, so the box must
                // stay a direct child of its row.
                _amountBoxes[i] = txt;
            }

            tenderPanel.Controls.Add(scrollPanel);

            // Totals section — black background
            var totalsPanel = new Panel
            {
                Dock      = DockStyle.Top, Height = 120,
                BackColor = Color.Black
            };

            // Two columns of caption and value over three rows: total due, tendered, change.
            var totalsTable = new TableLayoutPanel
            {
                Dock         = DockStyle.Fill,
                ColumnCount  = 2, RowCount = 3,
                Padding      = new Padding(15, 10, 15, 5)
            };
            totalsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            totalsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            totalsTable.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
            totalsTable.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
            totalsTable.RowStyles.Add(new RowStyle(SizeType.Percent, 34));

            totalsTable.Controls.Add(Lbl("Total Due:"), 0, 0);
            lblTotalDue = Val("KES " + _totalAmount.ToString("N2"), color: Color.FromArgb(255, 100, 100));
            totalsTable.Controls.Add(lblTotalDue, 1, 0);

            totalsTable.Controls.Add(Lbl("Total Tendered:"), 0, 1);
            lblTenderedAmt = Val("KES 0.00");
            totalsTable.Controls.Add(lblTenderedAmt, 1, 1);

            totalsTable.Controls.Add(Lbl("Change:", bold: true, size: 14), 0, 2);
            lblChange = Val("KES 0.00", bold: true, size: 14, color: Color.FromArgb(57, 255, 20));
            totalsTable.Controls.Add(lblChange, 1, 2);

            totalsPanel.Controls.Add(totalsTable);

            // Bottom buttons
            var buttonPanel = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 55,
                BackColor = Color.FromArgb(245, 245, 245),
                Padding   = new Padding(10, 10, 10, 10)
            };

            var btnTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3
            };
            btnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            btnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            btnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));

            // Starts disabled; RecalcTotals enables it once the tendered sum covers _totalAmount.
            btnOK = new Button
            {
                Text     = "OK",
                Dock     = DockStyle.Fill,
                Font     = new Font("Segoe UI", 10f, FontStyle.Bold),
                FlatStyle= FlatStyle.Flat,
                BackColor= Color.FromArgb(220, 255, 220),
                ForeColor= Color.FromArgb(39, 130, 67),
                Cursor   = Cursors.Hand,
                Enabled  = false,
                Margin   = new Padding(0, 0, 4, 0)
            };
            btnOK.FlatAppearance.BorderColor = Color.FromArgb(39, 174, 96);
            // Details are collected before confirming; if any M-Pesa or card dialog is cancelled,
            // the payment is not confirmed and the form stays open.
            btnOK.Click += (s, _) => { if (CollectTenderDetails()) ConfirmPayment(); };

            var btnCancel = new Button
            {
                Text="Cancel", Dock=DockStyle.Fill,
                Font=new Font("Segoe UI",10f), FlatStyle=FlatStyle.Flat,
                BackColor=Color.White, Cursor=Cursors.Hand,
                Margin=new Padding(2,0,2,0)
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(189,195,199);
            // Setting DialogResult on a modal form closes it.
            btnCancel.Click += (s,e) => DialogResult = DialogResult.Cancel;

            var btnHelp = new Button
            {
                Text="Help", Dock=DockStyle.Fill,
                Font=new Font("Segoe UI",10f), FlatStyle=FlatStyle.Flat,
                BackColor=Color.White, Cursor=Cursors.Hand,
                Margin=new Padding(2,0,0,0)
            };
            btnHelp.FlatAppearance.BorderColor = Color.FromArgb(189,195,199);
            btnHelp.Click += (s,e) => MessageBox.Show(
                "Enter amounts in one or more rows." + Environment.NewLine +
                "↑↓ Arrow keys move between rows." + Environment.NewLine +
                "Enter completes when total is covered." + Environment.NewLine +
                "M-Pesa and Card rows show extra details popup.",
                "Tender Help", MessageBoxButtons.OK, MessageBoxIcon.Information);

            btnTable.Controls.Add(btnOK,     0, 0);
            btnTable.Controls.Add(btnCancel,  1, 0);
            btnTable.Controls.Add(btnHelp,    2, 0);

            buttonPanel.Controls.Add(btnTable);

            // WinForms lays out docked controls starting from the last one added, so headerPanel
            // ends up top-most, followed downward by the info label, the tender rows and the
            // totals, with the buttons docked at the bottom.
            Controls.Add(buttonPanel);
            Controls.Add(totalsPanel);
            Controls.Add(tenderPanel);
            Controls.Add(tenderInfoLabel);
            Controls.Add(headerPanel);

            // Focus first row
            Shown += (s,e) =>
            {
                // Starts on the cash row and runs RecalcTotals once so the labels and OK state
                // match the empty boxes.
                _amountBoxes[0].Focus();
                HighlightRow(0);
                RecalcTotals();
            };
        }

        /// <summary>
        /// Paints the chosen row blue and restores the same alternating white and grey striping the
        /// constructor used for every other row.
        /// </summary>
        private void HighlightRow(int idx)
        {
            for (int i = 0; i < _tenderLabels.Length; i++)
            {
                // Parent is the row panel that the constructor added the box to.
                var row = _amountBoxes[i].Parent;
                if (row != null)
                    row.BackColor = i == idx
                        ? Color.FromArgb(219, 234, 254)                    // blue highlight
                        : i % 2 == 0 ? Color.White : Color.FromArgb(250,251,252);
            }
        }

        /// <summary>
        /// Enter confirms if the total is covered, otherwise it saves the current row's details and
        /// moves down. Down and Up wrap around the rows, and '+' fills the row with the remaining
        /// balance. Up wrapping from row 0 gives (0 − 1 + 5) % 5 = 4, which is the points row and
        /// so can open the loyalty dialog.
        /// </summary>
        private void TxtAmt_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Suppressing the key press keeps Enter from reaching the text box as input.
                e.SuppressKeyPress = true;
                if (btnOK.Enabled) { if (CollectTenderDetails()) ConfirmPayment(); }
                else
                {
                    // Moves on whatever the detail dialog returned; a row left without a reference
                    // is asked again at confirmation, because CollectRowDetails only prompts while
                    // the reference is empty.
                    CollectRowDetails(_focusedRow);   // save current row details before moving on
                    _amountBoxes[(_focusedRow + 1) % _amountBoxes.Length].Focus();
                }
                return;
            }
            if (e.KeyCode == Keys.Down)
            {
                e.SuppressKeyPress = true;
                CollectRowDetails(_focusedRow);        // save details before leaving this row
                _amountBoxes[(_focusedRow + 1) % _amountBoxes.Length].Focus();
                return;
            }
            if (e.KeyCode == Keys.Up)
            {
                e.SuppressKeyPress = true;
                _amountBoxes[(_focusedRow - 1 + _amountBoxes.Length) % _amountBoxes.Length].Focus();
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                return;
            }
            // Plus key — fill with remaining balance
            if (e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add)
            {
                e.SuppressKeyPress = true;
                // Sums every other non-points row, e.g. total 1000 with M-Pesa 600: pressing '+'
                // on the cash row sets it to 400.00. A sum above the total clamps the fill to 0.
                decimal otherTotal = 0;
                for (int i = 0; i < _amountBoxes.Length; i++)
                {
                    if (i == _focusedRow) continue;
                    if (_tenderCodes[i] == "POINTS") continue;
                    if (decimal.TryParse(_amountBoxes[i].Text.Replace(",",""), out decimal v))
                        otherTotal += v;
                }
                decimal remaining = _totalAmount - otherTotal;
                if (remaining < 0) remaining = 0;
                // N2 formatting adds thousands separators, which every parse site strips again
                // before TryParse.
                _amountBoxes[_focusedRow].Text = remaining.ToString("N2");
                _amountBoxes[_focusedRow].SelectAll();
                RecalcTotals();

                // Auto-confirm if covered
                if (btnOK.Enabled && CollectTenderDetails()) ConfirmPayment();
            }
        }

        /// <summary>
        /// Opens the loyalty dialog at most once per form, stores its outcome in the public loyalty
        /// properties, and lowers the amount due by the discount.
        /// </summary>
        private void OpenLoyaltyTender(int row)
        {
            // GotFocus can fire again on the points row, so this guard keeps a second redemption
            // from happening.
            if (LoyaltyPointsRedeemed > 0) return; // already done

            var settings = Program.Database.LoadSettings();
            if (!settings.LoyaltyEnabled) return;

            // Passes the gross transaction total, not the already reduced _totalAmount, so the
            // discount is computed on the full sale.
            using var dlg = new LoyaltyPointsTenderForm(
                _transactionTotal,
                settings.LoyaltyKesPerPoint,
                settings.LoyaltyRedemptionRate,
                settings.LoyaltyMinRedeemPoints);

            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                LoyaltyPointsRedeemed    = dlg.PointsRedeemed;
                LoyaltyDiscountApplied   = dlg.DiscountKes;
                LoyaltyCustomerId        = dlg.CustomerId;
                LoyaltyCustomerName      = dlg.CustomerName;
                IncludePotentialPoints   = dlg.IncludedPotentialPoints;
                PotentialPointsEarned    = dlg.PotentialPointsEarned;

                // Shows the discount in the read-only points box; RecalcTotals and ConfirmPayment
                // skip it.
                _amountBoxes[row].Text = dlg.DiscountKes.ToString("N2");
                _tenderRefs[row] = $"{dlg.PointsRedeemed} pts → KES {dlg.DiscountKes:N2}";
                UpdateRefBadge(row, $"⭐ {dlg.PointsRedeemed} pts");

                // Recalc: loyalty discount reduces total due
                _totalAmount            = _transactionTotal - dlg.DiscountKes;
                // E.g. a transaction of 2000 with a 150 discount leaves 1850 due, shown as "KES
                // 1,850.00  (-150.00 pts)".
                lblTotalDue.Text        = $"KES {_totalAmount:N2}  (-{dlg.DiscountKes:N2} pts)";
                RecalcTotals();

                // Move focus off POINTS row so user can add cash/mpesa too
                _amountBoxes[0].Focus();
                _amountBoxes[0].SelectAll();
            }
            else
            {
                // Cancelled — clear the box
                _amountBoxes[row].Text = "";
                // Clearing the box and moving focus to the cash row takes focus off the points
                // row.
                _amountBoxes[0].Focus();
            }
        }

        /// <summary>
        /// Returns false only when an M-Pesa or card dialog was shown and not accepted. Points
        /// rows, rows with a zero or unparseable amount, rows that already hold a reference, and
        /// cash or credit rows all return true without prompting.
        /// </summary>
        private bool CollectRowDetails(int row)
        {
            string code = _tenderCodes[row];
            if (code == "POINTS") return true; // handled separately

            decimal val = 0;
            // A failed parse leaves val at 0, so a non-numeric box is treated like an empty one.
            decimal.TryParse(_amountBoxes[row].Text.Replace(",", ""), out val);
            if (val <= 0) return true; // empty row, skip

            if (code == "MPESA" && string.IsNullOrEmpty(_tenderRefs[row]))
            {
                using var dlg = new MpesaDetailsForm(val);
                // On OK the phone number is kept as the row's reference and shown on the badge.
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    _tenderRefs[row] = dlg.PhoneNumber;
                    UpdateRefBadge(row, "📱 " + dlg.PhoneNumber);
                }
                // The dialog's result decides whether the caller may continue.
                return dlg.DialogResult == DialogResult.OK;
            }

            if (code == "CARD" && string.IsNullOrEmpty(_tenderRefs[row]))
            {
                // On OK the auth code becomes the reference and the badge shows the last four
                // digits.
                using var dlg = new CardDetailsForm(val);
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    _tenderRefs[row] = dlg.AuthCode;
                    UpdateRefBadge(row, "💳 *" + dlg.Last4);
                }
                return dlg.DialogResult == DialogResult.OK;
            }

            return true;
        }

        /// <summary>
        /// Walks the rows in order and stops at the first cancelled detail dialog. References
        /// accepted earlier are kept, so the next attempt only prompts for rows still missing one.
        /// </summary>
        private bool CollectTenderDetails()
        {
            for (int i = 0; i < _tenderCodes.Length; i++)
            {
                decimal val;
                if (!decimal.TryParse(_amountBoxes[i].Text.Replace(",", ""), out val) || val <= 0)
                    continue;
                // Rows with a non-positive or unparseable amount were skipped above.
                if (!CollectRowDetails(i)) return false;
            }
            return true;
        }

        private void UpdateRefBadge(int row, string text)
        {
            // Searches child controls recursively for the "ref_i" name that the constructor gave
            // each badge.
            var lbl = Controls.Find("ref_" + row, true).FirstOrDefault() as Label;
            if (lbl != null) lbl.Text = text;
        }

        /// <summary>
        /// F12 or Enter anywhere on the form confirms once OK is enabled; Escape cancels.
        /// </summary>
        private void Form_KeyDown(object? sender, KeyEventArgs e)
        {
            if ((e.KeyCode == Keys.F12 || e.KeyCode == Keys.Return) && btnOK.Enabled)
            {
                e.SuppressKeyPress = true;
                if (CollectTenderDetails()) ConfirmPayment();
            }
            else if (e.KeyCode == Keys.Escape)
                DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Sums the non-points boxes and compares them with _totalAmount, e.g. 1850 due with cash
        /// 1000 and M-Pesa 1000 gives 2000 tendered, change 150, OK enabled. When the sum is short,
        /// change shows 0 rather than a negative number.
        /// </summary>
        private void RecalcTotals()
        {
            decimal tendered = 0;
            for (int i = 0; i < _amountBoxes.Length; i++)
            {
                if (_tenderCodes[i] == "POINTS") continue; // loyalty handled separately
                if (decimal.TryParse(_amountBoxes[i].Text.Replace(",",""), out decimal v))
                    tendered += v;
            }
            decimal change = tendered >= _totalAmount ? tendered - _totalAmount : 0;

            lblTenderedAmt.Text = "KES " + tendered.ToString("N2");
            lblChange.Text      = "KES " + change.ToString("N2");
            // Change is shown bright green only when positive, grey otherwise.
            lblChange.ForeColor = change > 0 ? Color.FromArgb(57,255,20) : Color.FromArgb(180,180,180);

            // Enable OK when tendered >= total
            bool canOK = tendered >= _totalAmount;
            btnOK.Enabled = canOK;
            btnOK.BackColor = canOK ? Color.FromArgb(210,255,210) : Color.White;
            btnOK.FlatAppearance.BorderColor = canOK ? Color.FromArgb(39,174,96) : Color.FromArgb(189,195,199);

            // Show outstanding balance
            if (LoyaltyDiscountApplied > 0)
                lblTotalDue.Text = $"KES {_totalAmount:N2}  (-{LoyaltyDiscountApplied:N2} pts)";
            else
                lblTotalDue.Text = "KES " + _totalAmount.ToString("N2");
        }

        /// <summary>
        /// Rebuilds the payment list from the box texts, re-checks that _totalAmount is covered,
        /// and only then publishes Payments and ChangeDue.
        /// </summary>
        private void ConfirmPayment()
        {
            decimal totalCollected = 0;
            var collected = new List<SplitPayment>();

            for (int i = 0; i < _tenderLabels.Length; i++)
            {
                // Skip POINTS row — handled separately via LoyaltyPointsRedeemed
                if (_tenderCodes[i] == "POINTS") continue;

                decimal val;
                // Rows with a zero or unparseable amount are left out of the list.
                decimal.TryParse(_amountBoxes[i].Text.Replace(",", ""), out val);
                if (val <= 0) continue;
                totalCollected += val;
                // Reference is null for rows where no detail was collected, such as cash or
                // credit.
                collected.Add(new SplitPayment
                {
                    TenderType = _tenderCodes[i],
                    Amount     = val,
                    Reference  = _tenderRefs[i]
                });
            }

            // Need at least the total_amount covered (after loyalty discount already subtracted)
            if (totalCollected < _totalAmount) return;

            Payments  = collected;
            // E.g. 2000 collected against 1850 due gives ChangeDue 150.
            ChangeDue = totalCollected - _totalAmount;
            DialogResult = DialogResult.OK;
            // Close follows setting DialogResult to OK, so the caller's ShowDialog returns OK.
            Close();
        }

        // Label/Value helpers for totals grid
        internal static Label Lbl(string text, bool bold = false, int size = 10, Color? color = null) => new Label
        {
            Text      = text,
            Font      = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = color ?? Color.White,
            Dock      = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        /// <summary>
        /// Right-aligned counterpart of Lbl for the value column, white by default on the black
        /// totals panel.
        /// </summary>
        internal static Label Val(string text, bool bold = false, int size = 10, Color? color = null) => new Label
        {
            Text      = text,
            Font      = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = color ?? Color.White,
            Dock      = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight
        };
    }
}
