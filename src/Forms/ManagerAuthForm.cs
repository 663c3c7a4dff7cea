/*
 * Asks for a manager's username and password before an action named by the caller, and reports
 * success through Authenticated plus an OK dialog result. Authenticate looks the user up in the
 * local database for the branch in the saved settings, then checks the typed password against the
 * stored hash through AuthService. A sync button refreshes that local user table from the server
 * API, so a failed lookup can be retried without closing the dialog. lblError is shared by both
 * paths, switching between red errors and a green sync confirmation.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelsaBex.Models;
using TelsaBex.Services;

namespace TelsaBex.Forms
{
    public class ManagerAuthForm : Form
    {
        /// <summary>
        /// Set only by a successful Authenticate, right before the OK result.
        /// </summary>
        public bool Authenticated { get; private set; } = false;
        /// <summary>
        /// These initial instances are replaced in the constructor; Authenticate reads the
        /// replacements.
        /// </summary>
        private TextBox txtUsername = new();
        private TextBox txtPassword = new();
        private Label   lblError    = new();

        /// <summary>
        /// The description only fills the header subtitle, giving "Required to: this action" when
        /// the caller passes nothing.
        /// </summary>
        public ManagerAuthForm(string actionDescription = "this action")
        {
            Text = "Manager Authorisation Required";
            Size = new Size(420, 360);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };

            var header = new Panel { Dock = DockStyle.Top, Height = 75, BackColor = Color.FromArgb(44, 62, 80) };
            header.Controls.Add(new Label
            {
                Text = "🔐", Font = new Font("Segoe UI", 22), ForeColor = Color.White,
                Location = new Point(18, 12), AutoSize = true
            });
            header.Controls.Add(new Label
            {
                Text = "Manager Authorisation", Font = new Font("Segoe UI", 13, FontStyle.Bold),
                ForeColor = Color.White, Location = new Point(65, 10), AutoSize = true
            });
            header.Controls.Add(new Label
            {
                Text = $"Required to: {actionDescription}", Font = new Font("Segoe UI", 8),
                ForeColor = Color.FromArgb(149, 165, 166), Location = new Point(65, 42), AutoSize = true
            });

            var form = new Panel { Dock = DockStyle.Fill, Padding = new Padding(30, 20, 30, 10) };
            form.Controls.Add(new Label
            {
                Text = "Manager Username:", Location = new Point(30, 20),
                AutoSize = true, Font = new Font("Segoe UI", 9), ForeColor = Color.Gray
            });
            txtUsername = new TextBox
            {
                Location = new Point(30, 42), Size = new Size(340, 32),
                Font = new Font("Segoe UI", 11), BorderStyle = BorderStyle.FixedSingle,
                PlaceholderText = "Enter manager username"
            };

            form.Controls.Add(new Label
            {
                Text = "Password:", Location = new Point(30, 88),
                AutoSize = true, Font = new Font("Segoe UI", 9), ForeColor = Color.Gray
            });
            txtPassword = new TextBox
            {
                Location = new Point(30, 110), Size = new Size(340, 32),
                Font = new Font("Segoe UI", 11), BorderStyle = BorderStyle.FixedSingle, PasswordChar = '●'
            };
            // Enter in the password box submits, the same as the Authorise button.
            txtPassword.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Authenticate(); };

            lblError = new Label
            {
                Text = "", Location = new Point(30, 152), Size = new Size(340, 22),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(231, 76, 60),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var btnOk = new Button
            {
                Text = "Authorise", Location = new Point(30, 182),
                Size = new Size(200, 44), Font = new Font("Segoe UI", 11, FontStyle.Bold),
                BackColor = Color.FromArgb(44, 62, 80), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += (s, e) => Authenticate();

            var btnCancel = new Button
            {
                Text = "Cancel", Location = new Point(242, 182),
                Size = new Size(128, 44), Font = new Font("Segoe UI", 11),
                BackColor = Color.FromArgb(189, 195, 199), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += (s, e) => DialogResult = DialogResult.Cancel;

            // Sync button for manager auth — re-downloads users from server
            var btnSyncUsers = new Button
            {
                Text = "🔄 Sync Users from Server",
                Location = new Point(30, 240), Size = new Size(340, 32),
                Font = new Font("Segoe UI", 8), BackColor = Color.FromArgb(52, 152, 219),
                ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            btnSyncUsers.FlatAppearance.BorderSize = 0;
            // The button is disabled while the request runs so it cannot be clicked again
            // mid-sync, and the await keeps the dialog responsive.
            btnSyncUsers.Click += async (s, e) =>
            {
                btnSyncUsers.Enabled = false;
                btnSyncUsers.Text = "Syncing...";
                // Starts red so the failure messages below show as errors; only the success branch
                // turns it green.
                lblError.ForeColor = Color.FromArgb(231, 76, 60);
                try
                {
                    var users = await Program.Api.FetchUsersAsync();
                    // The local table is cleared only when the server returned at least one user,
                    // so an empty reply leaves the existing cache in place.
                    if (users.Count > 0)
                    {
                        Program.Database.ClearUsers();
                        foreach (var u in users)
                            Program.Database.UpsertUser(u);
                        // Counts the roles treated as manager-level here: 12 users including 2
                        // MANAGER and 1 HQ gives "12 users synced (3 managers)".
                        var mgrCount = users.Count(u => u.Role == "MANAGER" || u.Role == "HQ" || u.Role == "SUPER_ADMIN");
                        lblError.Text = $"✅ {users.Count} users synced ({mgrCount} managers). Try again.";
                        lblError.ForeColor = Color.FromArgb(39, 174, 96);
                        // Restores the single-line height in case a failed lookup enlarged the
                        // label for its hint.
                        lblError.Size = new Size(340, 22);
                    }
                    else
                    {
                        lblError.Text = "No users returned. Check connection.";
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the fetch or the local writes are shown rather than
                    // propagated, so control always reaches the lines that re-enable the button.
                    lblError.Text = $"Sync failed: {ex.Message}";
                }
                btnSyncUsers.Enabled = true;
                btnSyncUsers.Text = "🔄 Sync Users from Server";
            };

            form.Controls.AddRange(new Control[] { txtUsername, txtPassword, lblError, btnOk, btnCancel, btnSyncUsers });
            Controls.Add(form);
            // The Fill panel is added before the Top header because WinForms docks later-added
            // controls first; the header claims its 75 pixels and the panel fills the rest.
            Controls.Add(header);
            // Replaces the earlier 360 height to make room for the sync button at y 240.
            Size = new Size(420, 400);

            Shown += (s, e) => txtUsername.Focus();
        }

        /// <summary>
        /// Checks input, looks up the manager and verifies the password, stopping at the first
        /// failure with a message in lblError; only a full pass sets Authenticated and closes with
        /// OK.
        /// </summary>
        private void Authenticate()
        {
            // The username is trimmed but the password is used exactly as typed, so surrounding
            // spaces count as part of it.
            string username = txtUsername.Text.Trim();
            string password = txtPassword.Text;
            lblError.ForeColor = Color.FromArgb(231, 76, 60);   // red again after a sync's green message

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                lblError.Text = "Please enter username and password";
                return;
            }

            var settings = Program.Database.LoadSettings();
            // The branch id from the saved settings is passed with the username; a null result
            // means no matching manager was found.
            var user = Program.Database.GetManagerUser(username, settings.BranchId);

            if (user == null)
            {
                // Point to a sync when no users are cached yet
                var cached = Program.Database.GetCachedUsernames();
                // With usernames cached the name is likely mistyped; with none at all a sync is
                // needed first.
                string hint = cached.Count > 0
                    ? "Check the username or sync users from the server"
                    : "No users in local DB — login online first to sync users";
                lblError.Text = $"Manager not found. {hint}";
                lblError.Size = new Size(340, 40); // taller for hint
                txtPassword.Clear();
                txtUsername.Focus();
                return;
            }

            // The typed password is checked against the stored hash string by AuthService, which
            // handles the Werkzeug hash format.
            if (!AuthService.VerifyWerkzeugPassword(password, user.PasswordHash))
            {
                lblError.Text = "Incorrect password";
                txtPassword.Clear();
                txtPassword.Focus();
                return;
            }

            // Set before the dialog result so it is already true when a modal caller regains
            // control.
            Authenticated = true;
            DialogResult  = DialogResult.OK;
            Close();
        }
    }
}
