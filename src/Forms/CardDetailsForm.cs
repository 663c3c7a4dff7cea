/*
 * Builds a fixed-size dialog that records a card payment already taken on a separate terminal. The
 * header shows the amount read-only, and the cashier picks a card type, types the last four digits
 * and an optional authorization code. All controls are created in the constructor. The three
 * public properties stay empty strings unless the confirm handler passes validation, so a caller
 * should read them only after an OK result. Cancel and Escape set a Cancel result without touching
 * them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelsaBex.Forms
{
    public class CardDetailsForm : Form
    {
        /// <summary>
        /// Empty until confirm succeeds; after an OK result it holds exactly four characters.
        /// </summary>
        public string Last4    { get; private set; } = "";
        public string CardType { get; private set; } = "";
        public string AuthCode { get; private set; } = "";

        /// <summary>
        /// The amount is only displayed, formatted with N2 under the current culture, so 1234.5
        /// appears as "KES 1,234.50" where comma grouping applies.
        /// </summary>
        public CardDetailsForm(decimal amount)
        {
            Text = "Card Payment";
            ClientSize = new Size(400, 360);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            // Lets the form-level KeyDown handler at the end of the constructor see Escape even
            // while a text box or the combo box has focus.
            KeyPreview = true;

            // Header
            var header = new Panel
            {
                Dock = DockStyle.Top, Height = 65, BackColor = Color.FromArgb(52, 73, 94)
            };
            header.Controls.Add(new Label
            {
                Text = "💳  Card Payment", Font = new Font("Segoe UI", 13, FontStyle.Bold),
                ForeColor = Color.White, Location = new Point(15, 10), AutoSize = true
            });
            header.Controls.Add(new Label
            {
                Text = $"Amount: KES {amount:N2}",
                Font = new Font("Segoe UI", 10), ForeColor = Color.FromArgb(180, 200, 220),
                Location = new Point(15, 38), AutoSize = true
            });

            // Card type
            var lblType = new Label { Text = "Card Type:", Location = new Point(20, 82), AutoSize = true, Font = new Font("Segoe UI", 9) };
            var cmbType = new ComboBox
            {
                Location = new Point(20, 102), Size = new Size(180, 28),
                Font = new Font("Segoe UI", 10), DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbType.Items.AddRange(new[] { "Visa", "Mastercard", "Amex", "Other" });
            // DropDownList blocks free text and index 0 makes Visa the default, so an item is
            // selected when the confirm handler reads SelectedItem.
            cmbType.SelectedIndex = 0;

            // Last 4 digits
            var lblLast4 = new Label { Text = "Last 4 Digits:", Location = new Point(20, 142), AutoSize = true, Font = new Font("Segoe UI", 9) };
            var txtLast4 = new TextBox
            {
                Location = new Point(20, 162), Size = new Size(120, 32),
                Font = new Font("Segoe UI", 14, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle,
                MaxLength = 4, TextAlign = HorizontalAlignment.Center,
                PlaceholderText = "XXXX"
            };
            // Typed keys other than digits and backspace (char code 8) are discarded; together
            // with MaxLength 4 this limits keyboard entry to four digits.
            txtLast4.KeyPress += (s, e) => { if (!char.IsDigit(e.KeyChar) && e.KeyChar != 8) e.Handled = true; };

            // Auth code
            var lblAuth = new Label { Text = "Authorization Code:", Location = new Point(20, 206), AutoSize = true, Font = new Font("Segoe UI", 9) };
            var txtAuth = new TextBox
            {
                Location = new Point(20, 226), Size = new Size(340, 32),
                Font = new Font("Segoe UI", 11), BorderStyle = BorderStyle.FixedSingle,
                PlaceholderText = "Enter authorization code"
            };

            // Note
            var note = new Panel
            {
                Location = new Point(20, 270), Size = new Size(340, 30),
                BackColor = Color.FromArgb(255, 248, 220)
            };
            note.Controls.Add(new Label
            {
                Text = "⚠ Process card on POS terminal first, then confirm here.",
                Font = new Font("Segoe UI", 8), ForeColor = Color.FromArgb(133, 100, 4),
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(5, 0, 0, 0)
            });

            // Buttons
            var btnOk = new Button
            {
                Text = "✅ Confirm Card Payment", Location = new Point(20, 312),
                Size = new Size(210, 36), Font = new Font("Segoe UI", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(52, 73, 94), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += (s, e) =>
            {
                // MaxLength caps the text at four, so this check requires exactly four characters;
                // the authorization code has no such check and may be empty.
                if (txtLast4.Text.Length < 4)
                {
                    MessageBox.Show("Enter last 4 digits of card.", "Required");
                    return;
                }
                Last4 = txtLast4.Text; CardType = cmbType.SelectedItem?.ToString() ?? "Visa";
                // The code is trimmed before storing, and all properties are assigned before
                // DialogResult so they are set by the time a modal caller regains control.
                AuthCode = txtAuth.Text.Trim(); DialogResult = DialogResult.OK; Close();
            };

            var btnCancel = new Button
            {
                Text = "Cancel", Location = new Point(242, 312),
                Size = new Size(90, 36), Font = new Font("Segoe UI", 10),
                BackColor = Color.FromArgb(231, 76, 60), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            // Only the result is set; for a modal dialog that alone closes the form, leaving the
            // properties empty.
            btnCancel.Click += (s, e) => DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[] { header, lblType, cmbType, lblLast4, txtLast4, lblAuth, txtAuth, note, btnOk, btnCancel });
            // Focus is requested on Shown because a control cannot take focus before the form is
            // visible.
            Shown += (s, e) => cmbType.Focus();

            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                    DialogResult = DialogResult.Cancel;
            };
        }
    }
}
