/*
 * Builds a fixed-size modal dialog that lets the user enter a license key or start a trial, with
 * banner text and colour chosen from the status of the license passed in. The constructor sets the
 * window properties and hands the license to BuildUI, which creates every control and wires the
 * Copy, WhatsApp, Exit, Activate and Trial handlers. BtnActivate_Click and BtnTrial_Click both
 * pass a key to LicenseManager.Activate and, on success, close the form with DialogResult.OK,
 * while Exit closes it with Cancel. Callers read DialogResult after ShowDialog to decide what to
 * do next.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SolroVia.Licensing;

namespace TelsaBex
{
    public class LicenseActivationForm : Form
    {
        /// <summary>
        /// Kept as fields because BtnActivate_Click reads the key box and updates the status label
        /// and activate button after BuildUI has returned.
        /// </summary>
        private TextBox txtKey;
        private Button btnActivate;
        private Label lblStatus;
        private Label lblMachineId;

        /// <summary>
        /// Only currentLicense.Status is read, inside BuildUI, so a null license throws there
        /// rather than in the constructor.
        /// </summary>
        public LicenseActivationForm(LicenseInfo currentLicense)
        {
            Text = "SolroVia ERP — License Activation";
            Size = new Size(540, 620);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;
            BuildUI(currentLicense);
        }

        /// <summary>
        /// Creates every control in one pass. Status and machine ID are read once here, so the
        /// dialog does not refresh if either changes while it is open.
        /// </summary>
        private void BuildUI(LicenseInfo lic)
        {
            // Header
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 90,
                BackColor = Color.FromArgb(44, 62, 80)
            };
            header.Controls.Add(new Label
            {
                Text = "SolroVia ERP",
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(20, 14),
                AutoSize = true
            });
            header.Controls.Add(new Label
            {
                Text = "by E-Syvaza Technology LTD",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(149, 165, 166),
                Location = new Point(22, 52),
                AutoSize = true
            });

            // Status banner
            string statusMsg;
            Color bannerColor;

            // Expired gets the red trial-expired text, Tampered or Invalid get the red file-error
            // text, and any other status, NotFound or Valid included, falls through to the blue
            // welcome text.
            if (lic.Status == LicenseStatus.Expired)
            {
                statusMsg = $"⚠  Your {LicenseManager.TRIAL_DAYS}-day trial has expired. Please activate a full license to continue.";
                bannerColor = Color.FromArgb(231, 76, 60);
            }
            else if (lic.Status == LicenseStatus.Tampered || lic.Status == LicenseStatus.Invalid)
            {
                statusMsg = "⚠  License file error. Please re-enter your license key.";
                bannerColor = Color.FromArgb(231, 76, 60);
            }
            else
            {
                statusMsg = "Welcome! Activate SolroVia ERP with a license key to get started.";
                bannerColor = Color.FromArgb(41, 128, 185);
            }

            var banner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = bannerColor,
                Padding = new Padding(18, 10, 18, 10)
            };
            banner.Controls.Add(new Label
            {
                Text = statusMsg,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            });

            // Main content
            var content = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(28, 18, 28, 18),
                BackColor = Color.White
            };

            // Fetched once and captured by the Copy and WhatsApp lambdas, so both use exactly the
            // value shown in lblMachineId.
            string machineId = LicenseManager.GetMachineId();

            // Machine ID box
            var machineBox = new Panel
            {
                BackColor = Color.FromArgb(248, 249, 250),
                Height = 52,
                Dock = DockStyle.Top,
                Padding = new Padding(12, 8, 12, 8)
            };
            machineBox.Controls.Add(new Label
            {
                Text = "Your Machine ID (share this when requesting a license):",
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.Gray,
                Location = new Point(12, 6),
                AutoSize = true
            });
            lblMachineId = new Label
            {
                Text = machineId,
                Font = new Font("Courier New", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
                Location = new Point(12, 26),
                AutoSize = true
            };
            var btnCopyId = new Button
            {
                Text = "Copy",
                Size = new Size(55, 22),
                Location = new Point(300, 24),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8),
                BackColor = Color.FromArgb(52, 152, 219),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btnCopyId.FlatAppearance.BorderSize = 0;
            // The button text changes to "Copied!" and is never set back while the form stays
            // open.
            btnCopyId.Click += (s, e) =>
            {
                Clipboard.SetText(machineId);
                btnCopyId.Text = "Copied!";
            };
            machineBox.Controls.Add(lblMachineId);
            machineBox.Controls.Add(btnCopyId);

            // Key entry
            var lblKeyLabel = new Label
            {
                Text = "Enter License Key:",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
                Dock = DockStyle.Top,
                Height = 28
            };

            // CharacterCasing.Upper converts letters as they are entered, so BtnActivate_Click
            // only trims the text and never changes its case.
            txtKey = new TextBox
            {
                Font = new Font("Courier New", 11),
                Dock = DockStyle.Top,
                Height = 36,
                BorderStyle = BorderStyle.FixedSingle,
                PlaceholderText = "RMSP-FULL-XXXXXX-XXXXXX-XXXXXX-XXXXXX...",
                CharacterCasing = CharacterCasing.Upper
            };

            lblStatus = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(231, 76, 60),
                Dock = DockStyle.Top,
                Height = 26,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Its enabled state and caption are switched by BtnActivate_Click while activation
            // runs, then restored if activation fails.
            btnActivate = new Button
            {
                Text = "🔑  Activate License",
                Dock = DockStyle.Top,
                Height = 46,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                BackColor = Color.FromArgb(39, 174, 96),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnActivate.FlatAppearance.BorderSize = 0;
            btnActivate.Click += BtnActivate_Click;

            // Trial button (only if no prior trial)
            var btnTrial = new Button
            {
                Text = $"▶  Start {LicenseManager.TRIAL_DAYS}-Day Free Trial",
                Dock = DockStyle.Top,
                Height = 38,
                Font = new Font("Segoe UI", 10),
                BackColor = Color.FromArgb(52, 152, 219),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Visible = lic.Status == LicenseStatus.NotFound
            };
            btnTrial.FlatAppearance.BorderSize = 0;
            btnTrial.Click += BtnTrial_Click;

            // Contact section
            var lblContactLabel = new Label
            {
                Text = "─── OR contact us to get a license key ───",
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 28
            };

            var contactBox = new Panel
            {
                BackColor = Color.FromArgb(232, 244, 253),
                Dock = DockStyle.Top,
                Height = 110,
                Padding = new Padding(16, 12, 16, 12)
            };
            var lblWhatsApp = new Label
            {
                Text = "📞  WhatsApp / Call:  +1 555 010 0199",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(31, 97, 141),
                Location = new Point(16, 12),
                AutoSize = true
            };
            var lblEmail1 = new Label
            {
                Text = "✉   support@vendor.example",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(31, 97, 141),
                Location = new Point(16, 36),
                AutoSize = true
            };
            var lblEmail2 = new Label
            {
                Text = "✉   sales@vendor.example",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(31, 97, 141),
                Location = new Point(16, 58),
                AutoSize = true
            };
            var btnWhatsApp = new Button
            {
                Text = "Open WhatsApp",
                Size = new Size(130, 26),
                Location = new Point(16, 82),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                BackColor = Color.FromArgb(37, 211, 102),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btnWhatsApp.FlatAppearance.BorderSize = 0;
            btnWhatsApp.Click += (s, e) =>
            {
                // Removing the plus sign and spaces leaves a digits-only number for the WhatsApp
                // URL path.
                string phone = "+1 555 010 0199".Replace("+", "").Replace(" ", "");
                // EscapeDataString percent-encodes the spaces, the newline and any symbols in the
                // machine ID, so the text is a valid query value.
                string msg = Uri.EscapeDataString($"Hi, I need a license key for SolroVia ERP.\nMy Machine ID: {machineId}");
                // UseShellExecute = true makes the operating system open the URL in the default
                // handler; with it false, Process.Start would try to run the URL as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = $"https://wa.me/{phone}?text={msg}",
                    UseShellExecute = true
                });
            };
            contactBox.Controls.Add(lblWhatsApp);
            contactBox.Controls.Add(lblEmail1);
            contactBox.Controls.Add(lblEmail2);
            contactBox.Controls.Add(btnWhatsApp);

            // Exit
            var btnExit = new Button
            {
                Text = "Exit",
                Dock = DockStyle.Bottom,
                Height = 34,
                Font = new Font("Segoe UI", 9),
                BackColor = Color.FromArgb(236, 240, 241),
                ForeColor = Color.FromArgb(52, 73, 94),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnExit.FlatAppearance.BorderSize = 0;
            // Cancel is what the caller sees after ShowDialog returns, which it treats as not
            // activated.
            btnExit.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            // Assemble content
            content.Controls.Add(contactBox);
            // Top-docked controls are laid out starting from the last one added, so machineBox
            // ends up highest and contactBox, added first, lowest. Reordering these calls reorders
            // the screen, and the two blank labels serve as fixed-height gaps.
            content.Controls.Add(lblContactLabel);
            content.Controls.Add(btnTrial);
            content.Controls.Add(lblStatus);
            content.Controls.Add(btnActivate);
            content.Controls.Add(new Label { Height = 8, Dock = DockStyle.Top }); // spacer
            content.Controls.Add(txtKey);
            content.Controls.Add(lblKeyLabel);
            content.Controls.Add(new Label { Height = 14, Dock = DockStyle.Top }); // spacer
            content.Controls.Add(machineBox);

            // content fills whatever space is left once btnExit has docked to the bottom and
            // header and banner to the top. Because header is added after banner, it sits above
            // it.
            Controls.Add(content);
            Controls.Add(banner);
            Controls.Add(header);
            Controls.Add(btnExit);
        }

        private void BtnActivate_Click(object sender, EventArgs e)
        {
            // Trimming first means a key made only of spaces is rejected by the empty check below.
            string key = txtKey.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                lblStatus.Text = "Please enter a license key.";
                lblStatus.ForeColor = Color.FromArgb(231, 76, 60);
                return;
            }

            // Disabling the button stops a second click from starting another activation before
            // this one finishes.
            btnActivate.Enabled = false;
            btnActivate.Text = "Activating...";

            // The same message is shown whether activation succeeds or fails, with only its colour
            // and the tick or cross prefix changing.
            var (success, message) = LicenseManager.Activate(key);

            if (success)
            {
                lblStatus.ForeColor = Color.FromArgb(39, 174, 96);
                lblStatus.Text = $"✓ {message}";
                MessageBox.Show(message, "Activation Successful",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // DialogResult must be set before Close so that ShowDialog returns OK to the
                // caller.
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // On failure the form stays open with the entered key intact, so the user can
                // correct it and retry.
                lblStatus.ForeColor = Color.FromArgb(231, 76, 60);
                lblStatus.Text = $"✗ {message}";
                btnActivate.Enabled = true;
                btnActivate.Text = "🔑  Activate License";
            }
        }

        private void BtnTrial_Click(object sender, EventArgs e)
        {
            // Builds a trial key on this machine for the fixed name "Trial User", bound to the
            // current machine ID, and activates it through the same path as a typed key.
            string machineId = LicenseManager.GetMachineId();
            var (success, message) = LicenseManager.Activate(
                LicenseManager.GenerateKey("Trial User", machineId,
                    LicenseType.Trial, DateTime.Today.AddDays(LicenseManager.TRIAL_DAYS + 1)));

            if (success)
            {
                MessageBox.Show(
                    $"Trial started! You have {LicenseManager.TRIAL_DAYS} days to evaluate SolroVia ERP.\n\n" +
                    $"To purchase a full license, contact:\n" +
                    $"WhatsApp/Call: +1 555 010 0199\n" +
                    $"Email: support@vendor.example",
                    "Trial Activated", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // A failed trial leaves the dialog open, so the user can still enter a key or
                // exit.
                MessageBox.Show($"Could not start trial: {message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
