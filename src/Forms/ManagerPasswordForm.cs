/*
 * Shows a compact dialog with one password box that grants authorization when the typed password
 * matches any manager hash in the local database, without asking which manager is entering it.
 * There is no server sync here, so an empty cache only produces a message asking for an online
 * sync. TryAuth runs from the Authorize button and from Enter through AcceptButton. On success it
 * sets Authorized and closes with OK; Cancel and Escape close with Cancel and leave Authorized
 * false.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelsaBex.Services;

namespace TelsaBex.Forms
{
    /// <summary>
    /// Simple manager authorisation dialog — single password field.
    /// Checked against all cached manager password hashes in the local database.
    /// </summary>
    public class ManagerPasswordForm : Form
    {
        /// <summary>
        /// False by default; becomes true only in TryAuth after a hash matches.
        /// </summary>
        public bool Authorized { get; private set; }
        private TextBox _txtPwd   = new();
        private Label   _lblError = new();

        /// <summary>
        /// The action text is inserted into the prompt, so "settings" gives "Enter a manager
        /// password to open settings:".
        /// </summary>
        public ManagerPasswordForm(string action)
        {
            Text            = "Manager Authorization";
            ClientSize      = new Size(400, 230);
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            KeyPreview      = true;

            var dark = Color.FromArgb(26, 35, 47);

            // ── Header ────────────────────────────────────────────────────────
            var header = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 58,
                BackColor = dark
            };
            header.Controls.Add(new Label
            {
                Text      = "🔒",
                Font      = new Font("Segoe UI Emoji", 16f),
                ForeColor = Color.White,
                AutoSize  = false,
                Size      = new Size(40, 58),
                TextAlign = ContentAlignment.MiddleCenter,
                Location  = new Point(12, 0)
            });
            header.Controls.Add(new Label
            {
                Text      = "Manager Authorization",
                Font      = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize  = false,
                Size      = new Size(330, 58),
                Location  = new Point(56, 0),
                TextAlign = ContentAlignment.MiddleLeft
            });

            // ── Form content ──────────────────────────────────────────────────
            var pnl = new Panel
            {
                Dock      = DockStyle.Fill,
                Padding   = new Padding(24, 14, 24, 10),
                BackColor = Color.White
            };

            var lbl = new Label
            {
                Text     = $"Enter a manager password to open {action}:",
                Dock     = DockStyle.Top,
                Height   = 26,
                Font     = new Font("Segoe UI", 9f)
            };

            _txtPwd = new TextBox
            {
                Dock          = DockStyle.Top,
                Font          = new Font("Segoe UI", 14f),
                BorderStyle   = BorderStyle.FixedSingle,
                UseSystemPasswordChar = true,
                Margin        = new Padding(0, 4, 0, 0)
            };

            _lblError = new Label
            {
                Text      = "",
                Dock      = DockStyle.Top,
                Height    = 24,
                Font      = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(220, 53, 69),
                Padding   = new Padding(0, 4, 0, 0)
            };

            // ── Buttons ───────────────────────────────────────────────────────
            var btnBar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.White, Padding = new Padding(24, 8, 24, 12) };
            // Two columns split 60/40 put Authorize in the wider left cell and Cancel on the
            // right, each filling its cell.
            var btnLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            btnLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            btnLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));

            var btnOk = new Button
            {
                Text                  = "Authorize",
                Dock                  = DockStyle.Fill,
                FlatStyle             = FlatStyle.Flat,
                BackColor             = dark,
                ForeColor             = Color.White,
                Font                  = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor                = Cursors.Hand,
                Margin                = new Padding(0, 0, 5, 0)
            };
            btnOk.FlatAppearance.BorderSize = 0;

            var btnCancel = new Button
            {
                Text                  = "Cancel",
                Dock                  = DockStyle.Fill,
                FlatStyle             = FlatStyle.Flat,
                BackColor             = Color.FromArgb(189, 195, 199),
                ForeColor             = Color.White,
                Font                  = new Font("Segoe UI", 10f),
                Cursor                = Cursors.Hand,
                Margin                = new Padding(5, 0, 0, 0)
            };
            btnCancel.FlatAppearance.BorderSize = 0;

            btnCancel.Click += (s, e) => DialogResult = DialogResult.Cancel;
            btnOk.Click     += (s, e) => TryAuth();

            btnLayout.Controls.Add(btnOk,     0, 0);
            btnLayout.Controls.Add(btnCancel, 1, 0);
            btnBar.Controls.Add(btnLayout);

            // All three are docked Top and WinForms docks the last-added control first, so adding
            // them in reverse puts the prompt at the top, the password box under it and the error
            // label last.
            pnl.Controls.Add(_lblError);
            pnl.Controls.Add(_txtPwd);
            pnl.Controls.Add(lbl);

            // pnl fills whatever header and btnBar leave, because they are added after it and
            // therefore docked first.
            Controls.Add(pnl);
            Controls.Add(header);
            Controls.Add(btnBar);

            // AcceptButton routes Enter to the Authorize click and CancelButton maps Escape to
            // Cancel, which the KeyDown handler below also does.
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            Shown      += (s, e) => _txtPwd.Focus();
            KeyDown    += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
        }

        /// <summary>
        /// Rejects an empty password, then an empty hash list, then a mismatch, each with its own
        /// message; only a match reaches the success lines.
        /// </summary>
        private void TryAuth()
        {
            string pwd = _txtPwd.Text;
            // The password is not trimmed, so a value of only spaces passes this check and goes on
            // to be verified.
            if (string.IsNullOrEmpty(pwd)) { _lblError.Text = "Please enter a password."; return; }

            var hashes = Program.Database.GetManagerPasswordHashes();
            // Height 40 makes room for this longer message; the label keeps that height for any
            // later message.
            if (hashes.Count == 0) { _lblError.Text = "No managers in local DB — sync users online first."; _lblError.Height = 40; return; }

            // Any stops at the first matching hash, so with three cached hashes and a match on the
            // second only two verifications run; a wrong password is tried against all of them.
            bool ok = hashes.Any(h => AuthService.VerifyWerkzeugPassword(pwd, h));
            if (!ok)
            {
                _lblError.Text = "Incorrect manager password.";
                // The box is cleared and refocused so the next attempt starts from an empty field.
                _txtPwd.Clear();
                _txtPwd.Focus();
                return;
            }

            // Set before DialogResult so it is true by the time a modal caller regains control.
            Authorized   = true;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
