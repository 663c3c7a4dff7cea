/*
 * Builds a sign-in window with a branding panel on the left and a login card on the right, then
 * runs the sign-in sequence. The constructor lays out the controls and starts a connection check
 * that recolours the status label when it finishes. On load, a first-run database fills in demo
 * credentials. A successful sign-in syncs data if the login was online, keeps the local password
 * hash, asks for an opening balance if no register is open, then starts auto-sync and hands over
 * to the POS form.
 */
using SolroVia.Licensing;
using TelsaBex.Models;

namespace TelsaBex.Forms;

public class LoginForm : Form
{
    /// <summary>
    /// Passed through unchanged to the POS form; null when the caller supplies none.
    /// </summary>
    private readonly LicenseInfo? _licenseInfo;
    private TextBox txtUsername = new();
    private TextBox txtPassword = new();
    private Button btnLogin = new();
    private Label lblStatus = new();
    private Label lblOnlineStatus = new();
    private Panel pnlCard = new();

    public LoginForm(LicenseInfo? licenseInfo = null)
    {
        _licenseInfo = licenseInfo;
        InitializeComponent();
        // Must follow InitializeComponent because it writes to lblOnlineStatus, which that method
        // creates. Being async void, the constructor does not wait for it.
        CheckOnlineStatus();
    }

    /// <summary>
    /// The footer and version label are repositioned from pnlLeft's height on both Resize and
    /// Shown. The card is recentred on every Resize of pnlRight: with a width of 420 and a card
    /// width of 340, x = 40.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "RMS Plus ERP - POS";
        Size = new Size(1024, 640);
        MinimumSize = new Size(800, 500);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(26, 35, 47);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;

        if (AppResources.AppIcon != null) Icon = AppResources.AppIcon;

        // ==================== LEFT PANEL ====================
        var pnlLeft = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(26, 35, 47), Padding = new Padding(50) };

        // Logo image or fallback text
        var logoImage = AppResources.Logo;
        Control logoControl;
        if (logoImage != null)
        {
            logoControl = new PictureBox
            {
                Image = logoImage,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(420, 150),
                Location = new Point(50, 110),
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
        }
        else
        {
            // Fallback text
            var logoLabel = new Panel
            {
                Size = new Size(400, 80),
                Location = new Point(50, 90),
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            logoLabel.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                using var font = new Font("Segoe UI", 34, FontStyle.Bold);
                g.DrawString("RMS", font, Brushes.White, 0, 4);
                var w = g.MeasureString("RMS", font).Width;
                using var red = new SolidBrush(Color.FromArgb(231, 76, 60));
                g.DrawString("PLUS", font, red, w - 8, 4);
            };
            logoControl = logoLabel;
        }

        var lblTagline = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 14),
            ForeColor = Color.FromArgb(149, 165, 166),
            Location = new Point(52, 175),
            AutoSize = true,
            Visible = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };

        var features = new[] {
            ("🔄", "Works online & offline"),
            ("📱", "M-Pesa integration"),
            ("🧾", "KRA eTIMS fiscalization"),
            ("🖥", "Multi-register support"),
            ("📊", "Real-time reporting"),
            ("🔒", "Secure & reliable")
        };
        int y = 280;
        foreach (var (icon, text) in features)
        {
            var lbl = new Label
            {
                Text = $"{icon}   {text}",
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.FromArgb(100, 120, 140),
                Location = new Point(52, y),
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            pnlLeft.Controls.Add(lbl);
            y += 34;
        }

        // Company footer (bottom of left panel)
        var pnlCompany = new Panel
        {
            Size = new Size(500, 88),
            BackColor = Color.Transparent,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };

        // Divider line above company info
        pnlCompany.Controls.Add(new Label
        {
            Size = new Size(360, 1),
            Location = new Point(0, 0),
            BackColor = Color.FromArgb(50, 68, 88),
            AutoSize = false
        });

        pnlCompany.Controls.Add(new Label
        {
            Text = "Sample Vendor Co",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Color.FromArgb(130, 150, 170),
            Location = new Point(0, 8),
            AutoSize = true
        });

        pnlCompany.Controls.Add(new Label
        {
            Text = "📞  +000 000 000 000",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(95, 115, 135),
            Location = new Point(0, 30),
            AutoSize = true
        });

        pnlCompany.Controls.Add(new Label
        {
            Text = "✉  info@vendor.example",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(95, 115, 135),
            Location = new Point(0, 52),
            AutoSize = true
        });

        pnlCompany.Controls.Add(new Label
        {
            Text = "🌐  www.vendor.example",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(95, 115, 135),
            Location = new Point(0, 70),
            AutoSize = true
        });

        // Position panel above version at bottom-left
        pnlLeft.Resize += (s, e) =>
        {
            pnlCompany.Location = new Point(52, pnlLeft.Height - 115);
        };
        this.Shown += (s, e) => pnlCompany.Location = new Point(52, pnlLeft.Height - 115);

        // Version + Date at bottom
        var lblVersion = new Label
        {
            Text = $"v2.0.0  |  {DateTime.Now:dd MMM yyyy}",
            Font = new Font("Segoe UI", 8),
            ForeColor = Color.FromArgb(55, 75, 95),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            AutoSize = true
        };
        pnlLeft.Resize += (s, e) =>
        {
            lblVersion.Location = new Point(52, pnlLeft.Height - 22);
        };
        this.Shown += (s, e) => lblVersion.Location = new Point(52, pnlLeft.Height - 22);

        pnlLeft.Controls.Add(logoControl);
        pnlLeft.Controls.Add(lblTagline);
        pnlLeft.Controls.Add(pnlCompany);
        pnlLeft.Controls.Add(lblVersion);

        // ==================== RIGHT PANEL (Login Card) ====================
        var pnlRight = new Panel { Dock = DockStyle.Right, Width = 420, BackColor = Color.FromArgb(32, 44, 58), Padding = new Padding(0) };

        pnlCard = new Panel
        {
            Size = new Size(340, 420),
            BackColor = Color.White,
            Anchor = AnchorStyles.None
        };

        // Card header
        var pnlHeader = new Panel { Size = new Size(340, 80), Location = new Point(0, 0), BackColor = Color.FromArgb(44, 62, 80) };
        var lblHeaderTitle = new Label { Text = "Sign In", Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.White, Location = new Point(25, 14), AutoSize = true };
        var lblHeaderSub = new Label { Text = "Enter your credentials to continue", Font = new Font("Segoe UI", 8), ForeColor = Color.FromArgb(149, 165, 166), Location = new Point(25, 52), AutoSize = true };
        pnlHeader.Controls.AddRange(new Control[] { lblHeaderTitle, lblHeaderSub });

        var lblUser = new Label { Text = "USERNAME", Font = new Font("Segoe UI", 7, FontStyle.Bold), ForeColor = Color.FromArgb(127, 140, 141), Location = new Point(25, 102), AutoSize = true };
        txtUsername = new TextBox { Location = new Point(25, 120), Size = new Size(290, 36), Font = new Font("Segoe UI", 12), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(245, 246, 250), PlaceholderText = "Enter username" };
        txtUsername.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) txtPassword.Focus(); };

        var lblPass = new Label { Text = "PASSWORD", Font = new Font("Segoe UI", 7, FontStyle.Bold), ForeColor = Color.FromArgb(127, 140, 141), Location = new Point(25, 174), AutoSize = true };
        txtPassword = new TextBox { Location = new Point(25, 192), Size = new Size(290, 36), Font = new Font("Segoe UI", 12), BorderStyle = BorderStyle.FixedSingle, PasswordChar = '●', BackColor = Color.FromArgb(245, 246, 250), PlaceholderText = "Enter password" };
        txtPassword.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) btnLogin.PerformClick(); };

        lblStatus = new Label { Text = "", Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = Color.FromArgb(231, 76, 60), Location = new Point(25, 238), Size = new Size(290, 18), TextAlign = ContentAlignment.MiddleCenter };

        btnLogin = new Button { Text = "SIGN IN", Location = new Point(25, 264), Size = new Size(290, 48), Font = new Font("Segoe UI", 11, FontStyle.Bold), BackColor = Color.FromArgb(231, 76, 60), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        btnLogin.FlatAppearance.BorderSize = 0;
        btnLogin.Click += BtnLogin_Click;

        lblOnlineStatus = new Label { Text = "⬤  Checking connection...", Font = new Font("Segoe UI", 8), ForeColor = Color.FromArgb(127, 140, 141), Location = new Point(25, 326), AutoSize = true };

        var btnSetup = new Button { Text = "⚙  Settings", Location = new Point(25, 358), Size = new Size(95, 30), Font = new Font("Segoe UI", 8), BackColor = Color.FromArgb(236, 240, 241), ForeColor = Color.FromArgb(52, 73, 94), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        btnSetup.FlatAppearance.BorderSize = 0;
        btnSetup.Click += (s, e) => {
            using var authForm = new ManagerPasswordForm("Settings");
            if (authForm.ShowDialog() == DialogResult.OK && authForm.Authorized)
            {
                using var setupForm = new SettingsForm();
                setupForm.ShowDialog();
            }
        };

        pnlCard.Controls.AddRange(new Control[] { pnlHeader, lblUser, txtUsername, lblPass, txtPassword, lblStatus, btnLogin, lblOnlineStatus, btnSetup });
        // Full-screen: card dead center
        pnlRight.Controls.Add(pnlCard);
        pnlRight.Width = 420;
        pnlCard.Location = new Point(40, 110);

        pnlRight.Resize += (s, e) =>
        {
            pnlCard.Location = new Point(
                (pnlRight.Width - pnlCard.Width) / 2,
                (pnlRight.Height - pnlCard.Height) / 2);
        };

        Controls.Add(pnlLeft);
        Controls.Add(pnlRight);

        this.Shown += (s, e) => txtUsername.Focus();
    }

    private async void CheckOnlineStatus()
    {
        var isOnline = await Program.Api.CheckOnlineAsync();
        lblOnlineStatus.Text = isOnline ? "⬤  Connected to server" : "⬤  Offline — using local data";
        lblOnlineStatus.ForeColor = isOnline ? Color.FromArgb(39, 174, 96) : Color.FromArgb(231, 76, 60);
    }

    /// <summary>
    /// Any exception from the first-run check is swallowed, so the form still opens, just with
    /// empty fields.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Auto-fill demo credentials on first launch
        try
        {
            if (Program.Database.IsFirstRun())
            {
                lblStatus.Text = "Demo mode: Connected to SolroVia ERP DEMO HQ";
                lblStatus.ForeColor = Color.FromArgb(39, 174, 96);
                txtUsername.Text = "cashier";
                txtPassword.Text = "Demo123";
            }
        }
        catch { }
    }

    private async void BtnLogin_Click(object? sender, EventArgs e)
    {
        var username = txtUsername.Text.Trim();
        var password = txtPassword.Text;
        // The username is trimmed but the password is not. An empty field shows a message and
        // returns before the button is disabled.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        { lblStatus.Text = "Please enter username and password"; return; }

        // Disabled while awaiting so a second click cannot start another login; every exit path
        // below re-enables it except the hand-off to the POS form.
        btnLogin.Enabled = false;
        btnLogin.Text = "Signing in...";
        lblStatus.Text = "";

        var result = await Program.Auth.LoginAsync(username, password);
        if (result.Success && result.User != null)
        {
            try
            {
                var settings = Program.Database.LoadSettings();
                // Sync data from API before entering POS
                if (!result.IsOffline)
                {
                    var splash = new LoadingForm("Syncing data...");
                    splash.Show();
                    // Lets the splash paint before the preload starts.
                    Application.DoEvents();
                    var syncMessages = new System.Text.StringBuilder();
                    try
                    {
                        // Created on the UI thread, so reports come back to it. Each message is
                        // both logged for the check below and shown on the splash.
                        var progress = new Progress<string>(msg => {
                            syncMessages.AppendLine(msg);
                            try { splash.UpdateStatus(msg); } catch { }
                        });
                        await Program.Sync.PreloadDataAsync(progress);
                    }
                    catch (Exception ex)
                    {
                        // A preload failure is recorded as a FATAL line instead of aborting the
                        // login.
                        syncMessages.AppendLine($"FATAL: {ex.Message}");
                    }
                    finally
                    {
                        try { splash.Close(); } catch { }
                    }

                    // Show sync status form if there were issues
                    var syncLog = syncMessages.ToString();
                    // Contains is case-sensitive. A line reading "Error syncing" would not open
                    // the status form, but "sync error" would.
                    if (syncLog.Contains("WARNING") || syncLog.Contains("FATAL") || syncLog.Contains("error") || syncLog.Contains("failed"))
                    {
                        var statusForm = new SyncStatusForm();
                        foreach (var line in syncLog.Split('\n'))
                        {
                            if (!string.IsNullOrWhiteSpace(line))
                                statusForm.AddLine(line.Trim());
                        }
                        statusForm.FinishSync();
                        statusForm.ResyncButton.Click += async (s, e) => await Program.Sync.ShowSyncDialogAsync(statusForm);
                        statusForm.ShowDialog(this);
                    }
                }

                // Keep the local password hash when storing the signed-in user
                try
                {
                    var localUser = Program.Database.GetUserByUsername(result.User.Username);
                    // The user is upserted only when a local record with a non-empty hash exists;
                    // any failure here is ignored.
                    if (localUser != null && !string.IsNullOrEmpty(localUser.PasswordHash))
                    {
                        result.User.PasswordHash = localUser.PasswordHash;
                        Program.Database.UpsertUser(result.User);
                    }
                }
                catch { }


                // Ask for the opening balance unless the register is already open
                if (!Program.Database.IsRegisterOpen())
                {
                    var openDialog = new OpenRegisterForm();
                    Hide();
                    // Cancelling the opening-balance dialog brings this form back, resets the
                    // button and logs the user out.
                    if (openDialog.ShowDialog() != DialogResult.OK)
                    {
                        Show(); btnLogin.Enabled = true; btnLogin.Text = "SIGN IN";
                        Program.Auth.Logout();
                        return;
                    }
                }

                // An auto-sync start failure does not stop entry to the POS.
                try { Program.Sync.StartAutoSync(settings.SyncIntervalSeconds); } catch { }
                var posForm = new MainPOSForm(_licenseInfo);
                Hide();
                // The login form stays hidden while the POS runs and is closed when the POS form
                // closes.
                posForm.FormClosed += (s2, e2) => Close();
                posForm.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading POS:{Environment.NewLine}{ex.Message}", "Startup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnLogin.Enabled = true; btnLogin.Text = "SIGN IN";
            }
        }
        else
        {
            // Only the password is cleared, so the username stays for another try.
            lblStatus.Text = result.Message;
            btnLogin.Enabled = true; btnLogin.Text = "SIGN IN";
            txtPassword.Clear();
            txtPassword.Focus();
        }
    }
}
