/*
 * Shows a dialog that records cash in, cash out and float movements against the register's stored
 * balance. The constructor reads the balance, open state and settings from Program.Database once,
 * builds the panels and wires the buttons to closures that share the local selectedType and the
 * amount box. DoTransaction is the only path that writes: it parses the amount, reads the balance
 * again, and adds or subtracts the amount. If CASH OUT would go negative it asks first, then saves
 * the new balance, reports it and closes. The balance cards show the value read at construction
 * and are not refreshed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelsaBex.Forms
{
    public class CashDrawerForm : Form
    {
        public CashDrawerForm()
        {
            Text = "Cash Drawer";
            Size = new Size(480, 500);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            // KeyPreview lets the form's own KeyDown handler see Escape even while a text box or
            // button has focus.
            KeyPreview = true;

            // This snapshot only feeds the header cards; DoTransaction reads the state again so
            // the arithmetic uses the balance current at submit time.
            var (balance, isOpen) = Program.Database.GetRegisterState();
            var settings = Program.Database.LoadSettings();

            var header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.FromArgb(44, 62, 80) };
            header.Controls.Add(new Label { Text = $"{settings.RegisterName}  |  {DateTime.Now:dd MMM yyyy  HH:mm}", Font = new Font("Segoe UI", 8F), ForeColor = Color.FromArgb(149, 165, 166), Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleLeft });
            header.Controls.Add(new Label { Text = "💰  Cash Drawer", Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = Color.White, Dock = DockStyle.Top, Height = 38, TextAlign = ContentAlignment.MiddleLeft });

            // Balance cards
            var cardPanel = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = Color.FromArgb(248, 249, 250), Padding = new Padding(10, 8, 10, 8) };
            var tlp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            var card1 = MakeDrawerCard("Cash Balance", $"KES {balance:N2}", Color.FromArgb(39, 174, 96));
            var card2 = MakeDrawerCard("Register", isOpen ? "OPEN" : "CLOSED", isOpen ? Color.FromArgb(39, 174, 96) : Color.FromArgb(231, 76, 60));
            tlp.Controls.Add(card1, 0, 0); tlp.Controls.Add(card2, 1, 0);
            cardPanel.Controls.Add(tlp);

            // Transaction type selector
            var typePanel = new Panel { Dock = DockStyle.Top, Height = 200, Padding = new Padding(20, 15, 20, 10) };
            var lblType = new Label { Text = "Transaction Type:", Location = new Point(20, 15), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(52, 73, 94) };
            var pnlTypes = new Panel { Location = new Point(20, 38), Size = new Size(420, 44) };
            string[] types = { "CASH IN", "CASH OUT", "FLOAT" };
            var typeColors = new[] { Color.FromArgb(39, 174, 96), Color.FromArgb(231, 76, 60), Color.FromArgb(52, 152, 219) };
            // DoTransaction compares selectedType to the exact button captions, so renaming an
            // entry in types changes whether it adds or subtracts. The default must match the
            // first button, which the i == 0 checks paint as selected.
            string selectedType = "CASH IN";
            for (int i = 0; i < types.Length; i++)
            {
                // The lambdas need per-iteration copies because a for-loop variable is shared
                // across iterations. Capturing i directly would leave every handler seeing 3 and
                // indexing past typeColors.
                int ti = i; string captType = types[i];
                var btn = new Button
                {
                    Text = types[i],
                    Location = new Point(i * 142, 0),
                    Size = new Size(136, 40),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    BackColor = i == 0 ? typeColors[0] : Color.FromArgb(236, 240, 241),
                    ForeColor = i == 0 ? Color.White : Color.FromArgb(52, 73, 94),
                    Cursor = Cursors.Hand
                };
                btn.FlatAppearance.BorderSize = 0;
                btn.Click += (s, e) =>
                {
                    selectedType = captType;
                    // Every button in pnlTypes is reset to grey before the clicked one is
                    // coloured, so only one button looks selected at a time.
                    foreach (Control c in pnlTypes.Controls) { if (c is Button b) { b.BackColor = Color.FromArgb(236, 240, 241); b.ForeColor = Color.FromArgb(52, 73, 94); } }
                    btn.BackColor = typeColors[ti]; btn.ForeColor = Color.White;
                };
                pnlTypes.Controls.Add(btn);
            }

            // Amount field
            var lblAmt = new Label { Text = "Amount (KES):", Location = new Point(20, 98), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(52, 73, 94) };
            var txtAmt = new TextBox { Location = new Point(20, 120), Size = new Size(200, 36), Font = new Font("Segoe UI", 14F, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle, Text = "0.00", TextAlign = HorizontalAlignment.Right };
            txtAmt.GotFocus += (s, e) => txtAmt.SelectAll();
            // Pressing Enter in the amount box submits the same way as the Record button.
            txtAmt.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) DoTransaction(); };

            var lblNote = new Label { Text = "Note (optional):", Location = new Point(240, 98), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(52, 73, 94) };
            var txtNote = new TextBox { Location = new Point(240, 120), Size = new Size(200, 36), Font = new Font("Segoe UI", 10F), BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "e.g. Opening float" };

            typePanel.Controls.AddRange(new Control[] { lblType, pnlTypes, lblAmt, txtAmt, lblNote, txtNote });

            // Quick amounts row
            var quickPanel = new Panel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(20, 6, 20, 6), BackColor = Color.FromArgb(248, 249, 250) };
            var tlpQ = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5 };
            for (int i = 0; i < 5; i++) tlpQ.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            // The foreach variable is fresh on each pass, so each quick button keeps its own
            // amount. Clicking 5000 writes "5,000.00" under a culture that groups with commas, and
            // DoTransaction strips those commas before parsing.
            foreach (var amt in new decimal[] { 500, 1000, 2000, 5000, 10000 })
            {
                var qbtn = new Button { Text = $"{amt:N0}", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(52, 73, 94), Margin = new Padding(2), Cursor = Cursors.Hand };
                qbtn.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
                qbtn.Click += (s, e) => { txtAmt.Text = amt.ToString("N2"); txtAmt.Focus(); };
                tlpQ.Controls.Add(qbtn);
            }
            quickPanel.Controls.Add(tlpQ);

            var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(20, 8, 20, 8), BackColor = Color.White };
            var tlpBtns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            tlpBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
            tlpBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            var btnOk = new Button { Text = "✅  Record Transaction", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F, FontStyle.Bold), BackColor = Color.FromArgb(44, 62, 80), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Margin = new Padding(0, 0, 6, 0) };
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += (s, e) => DoTransaction();
            var btnClose = new Button { Text = "Close", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F), BackColor = Color.FromArgb(189, 195, 199), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => Close();
            tlpBtns.Controls.Add(btnOk, 0, 0); tlpBtns.Controls.Add(btnClose, 1, 0);
            btnPanel.Controls.Add(tlpBtns);

            // Docking is laid out from the last-added control backwards, so adding header last
            // puts it at the very top, followed by cards, type panel and quick amounts. btnPanel
            // takes the bottom edge, and changing this order reshuffles the layout.
            Controls.Add(btnPanel);
            Controls.Add(quickPanel);
            Controls.Add(typePanel);
            Controls.Add(cardPanel);
            Controls.Add(header);

            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // Focus is set on Shown rather than in the constructor because a control cannot take
            // focus before the window is visible.
            Shown += (s, e) => { txtAmt.Focus(); txtAmt.SelectAll(); };

            void DoTransaction()
            {
                // Commas are removed so values formatted with N2 parse again. Text that fails to
                // parse, or any amount of zero or less such as the default "0.00", gets a warning
                // and leaves the dialog open.
                if (!decimal.TryParse(txtAmt.Text.Replace(",", ""), out decimal amt) || amt <= 0)
                { MessageBox.Show("Enter a valid amount.", "Invalid", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                
                var (currentBal, _) = Program.Database.GetRegisterState();
                // Only CASH IN and FLOAT add; any other type subtracts. For example, a balance of
                // 1,000 with CASH OUT 1,500 gives -500.
                decimal newBal = selectedType == "CASH IN" || selectedType == "FLOAT" ? currentBal + amt : currentBal - amt;

                // Negative balance warning
                if (newBal < 0 && selectedType == "CASH OUT")
                {
                    var r = MessageBox.Show($"This will make the drawer negative (KES {newBal:N2}). Proceed?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (r != DialogResult.Yes) return;
                }

                // The stored value is the absolute new balance computed from the read at the start
                // of this method, not a delta.
                Program.Database.UpdateRegisterBalance(newBal);
                MessageBox.Show($"{selectedType} of KES {amt:N2} recorded.{Environment.NewLine}New Balance: KES {newBal:N2}", "Recorded", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The dialog closes only after a successful save; validation failures and a
                // declined warning return earlier.
                Close();
            }
        }

        /// <summary>
        /// Builds one balance card: a small grey caption on top and the value filling the rest,
        /// both tinted by color.
        /// </summary>
        private Panel MakeDrawerCard(string label, string value, Color color)
        {
            var pnl = new Panel { Dock = DockStyle.Fill, Margin = new Padding(3), BackColor = Color.White };
            pnl.Paint += (s, e) =>
            {
                // The pen is created and disposed on every repaint.
                using var pen = new Pen(color, 2);
                // Width - 1 and Height - 1 keep the right and bottom edges of the rectangle inside
                // the panel's client area, where they would otherwise be clipped.
                e.Graphics.DrawRectangle(pen, 0, 0, pnl.Width - 1, pnl.Height - 1);
            };
            pnl.Controls.Add(new Label { Text = label, Dock = DockStyle.Top, Height = 20, Font = new Font("Segoe UI", 8F), ForeColor = Color.FromArgb(100, 100, 100), TextAlign = ContentAlignment.MiddleLeft });
            pnl.Controls.Add(new Label { Text = value, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = color, TextAlign = ContentAlignment.MiddleLeft });
            return pnl;
        }
    }
}
