/*
 * Collects a customer phone number for an M-Pesa STK push of a fixed amount, confirms the payment,
 * and passes the phone and receipt numbers back through two read-only properties. Send calls
 * Program.Api.SendMpesaStkPushAsync. On success a WinForms timer calls CheckMpesaPaymentAsync
 * every five seconds for up to 24 ticks, and Check runs the same query on demand before restarting
 * the poll. The timer, the tick count and the request reference are shared by the Send and Check
 * handlers, the local StartPolling function and FormClosing. A confirmed payment fills the receipt
 * box and closes the dialog with OK; the bottom buttons confirm a typed receipt, skip it or
 * cancel.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelsaBex;
using TelsaBex.Services;

namespace TelsaBex.Forms
{
    public class MpesaDetailsForm : Form
    {
        /// <summary>
        /// The caller reads this after an OK result. It is set by a successful send, by
        /// confirmation, and by Confirm or Skip.
        /// </summary>
        public string PhoneNumber     { get; private set; } = "";
        /// <summary>
        /// Empty after Skip. After Confirm it holds whatever was typed, which may also be empty.
        /// </summary>
        public string ReceiptNumber   { get; private set; } = "";

        private decimal _amount;
        /// <summary>
        /// Reference passed to the status query. It stays empty until a push succeeds, and the
        /// Check handler returns at once while it is empty.
        /// </summary>
        private string  _checkoutRequestId = "";
        /// <summary>
        /// StartPolling replaces this on each call after stopping the previous instance, so only
        /// the newest timer keeps ticking.
        /// </summary>
        private System.Windows.Forms.Timer? pollTimer = null;
        /// <summary>
        /// Counts ticks since the last StartPolling call; reaching 24 ends the poll.
        /// </summary>
        private int pollCount = 0;

        // UI refs
        private TextBox txtPhone   = null!;
        private Label   lblStatus  = null!;
        private TextBox txtReceipt = null!;
        private Button  btnSend    = null!;
        private Button  btnCheck   = null!;

        public MpesaDetailsForm(decimal amount)
        {
            _amount = amount;
            Text            = "M-Pesa Payment";
            Size            = new Size(420, 380);
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            // KeyPreview lets the form see Escape even while a text box has focus. Setting
            // DialogResult on a modal form closes it.
            KeyPreview      = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };

            // ── Header ────────────────────────────────────────────────────────
            var hdr = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(39, 174, 96) };
            hdr.Controls.Add(new Label
            {
                Text = "📱  M-Pesa STK Push", Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = Color.White, Location = new Point(15, 10), AutoSize = true
            });
            // Settings are loaded once, at construction. The shortcode is added to the header only
            // when it is not blank.
            var settings = Program.Database.LoadSettings();
            string shortcode = settings.MpesaShortcode;
            hdr.Controls.Add(new Label
            {
                Text = $"Amount: KES {amount:N2}" + (string.IsNullOrWhiteSpace(shortcode) ? "" : $"  |  Shortcode: {shortcode}"),
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(200, 255, 200), Location = new Point(15, 42), AutoSize = true
            });

            // ── Phone number ──────────────────────────────────────────────────
            var lblPhone = new Label
            {
                Text = "Customer Phone Number:", Location = new Point(20, 88), AutoSize = true,
                Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(52, 73, 94)
            };
            txtPhone = new TextBox
            {
                Location = new Point(20, 110), Size = new Size(360, 36),
                Font = new Font("Segoe UI", 13), BorderStyle = BorderStyle.FixedSingle,
                PlaceholderText = "07XXXXXXXX"
            };
            // Enter in the phone box acts as Send. btnSend is read when the key is pressed, after
            // the constructor has assigned it.
            txtPhone.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) btnSend.PerformClick(); };

            // ── Status ────────────────────────────────────────────────────────
            lblStatus = new Label
            {
                Location = new Point(20, 158), Size = new Size(360, 44),
                Font = new Font("Segoe UI", 9), ForeColor = Color.Gray,
                Text = "Enter customer phone and tap Send STK Push." 
                     + Environment.NewLine + "Customer will receive a prompt to enter M-Pesa PIN."
            };

            // ── Send + Check buttons ──────────────────────────────────────────
            pollTimer = null;
            pollCount = 0;
            btnSend = new Button
            {
                Text = "📲  Send STK Push", Location = new Point(20, 210), Size = new Size(220, 42),
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                BackColor = Color.FromArgb(39, 174, 96), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            btnSend.FlatAppearance.BorderSize = 0;
            // Starts a push for the typed number. Both buttons are locked while the request is in
            // flight so a second push or a status query cannot overlap it.
            btnSend.Click += async (s, e) =>
            {
                string phone = txtPhone.Text.Trim();
                // Only an empty or whitespace-only number is rejected here. The format is not
                // checked before the API call.
                if (string.IsNullOrEmpty(phone)) { lblStatus.Text = "Enter phone number first."; lblStatus.ForeColor = Color.Red; return; }

                btnSend.Enabled = false;
                btnSend.Text    = "Sending...";
                // Check stays disabled until a push succeeds, because there is no reference to
                // query before then.
                btnCheck.Enabled = false;

                // Stop any existing poll
                pollTimer?.Stop();

                lblStatus.ForeColor = Color.FromArgb(52, 152, 219);
                lblStatus.Text      = $"⏳ Sending STK Push to {phone}...";

                // The reference is built from the local time of day, so 14:03:07 gives
                // "POS-140307".
                string reference = "POS-" + DateTime.Now.ToString("HHmmss");
                // The third tuple value is discarded; only the local reference is kept for later
                // status queries.
                var (success, message, _) = await Program.Api.SendMpesaStkPushAsync(phone, _amount, reference);

                if (success)
                {
                    // Status queries use the reference that was sent with the push, not a value
                    // returned by the API.
                    _checkoutRequestId = reference;
                    PhoneNumber = phone;
                    lblStatus.Text = $"📱 STK Push sent! Ask customer to enter M-Pesa PIN." + Environment.NewLine
                                   + $"Auto-checking every 5 seconds...";
                    lblStatus.ForeColor = Color.FromArgb(39, 174, 96);
                    btnCheck.Enabled = true;
                    btnSend.Text  = "📲  Resend";
                    // Send is re-enabled so the cashier can resend. Resending stops the running
                    // poll and starts a new one.
                    btnSend.Enabled = true;

                    // Start polling
                    await StartPolling();
                }
                else
                {
                    // On failure no poll starts and Check stays disabled. The cashier can retry,
                    // or type a receipt and use Confirm.
                    lblStatus.Text      = $"⚠ {message}" + Environment.NewLine + "Enter receipt manually or cancel.";
                    lblStatus.ForeColor = Color.FromArgb(231, 76, 60);
                    btnSend.Enabled     = true;
                    btnSend.Text        = "📲  Retry STK Push";
                }
            };

            btnCheck = new Button
            {
                Text = "🔍 Check Status", Location = new Point(250, 210), Size = new Size(130, 42),
                Font = new Font("Segoe UI", 9), BackColor = Color.FromArgb(52, 152, 219), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Enabled = false
            };
            btnCheck.FlatAppearance.BorderSize = 0;
            btnCheck.Click += async (s, e) =>
            {
                if (string.IsNullOrEmpty(_checkoutRequestId)) return;
                // The auto-poll is stopped so a timer tick cannot run a second query while this
                // manual check is pending.
                pollTimer?.Stop();
                btnCheck.Enabled = false;
                btnCheck.Text = "Checking...";
                lblStatus.ForeColor = Color.FromArgb(52, 152, 219);
                lblStatus.Text = "⏳ Checking payment status...";

                // The reference is known to be non-empty because of the guard at the top of this
                // handler.
                var (confirmed, receipt) = await Program.Api.CheckMpesaPaymentAsync(_checkoutRequestId!);
                if (confirmed)
                {
                    ReceiptNumber    = receipt!;
                    txtReceipt.Text  = receipt!;
                    lblStatus.Text   = $"✅ Payment confirmed! Receipt: {receipt}";
                    lblStatus.ForeColor = Color.FromArgb(39, 174, 96);
                    // The one-second pause lets the cashier see the receipt before the dialog
                    // closes.
                    await Task.Delay(1000);
                    PhoneNumber      = txtPhone.Text.Trim();
                    DialogResult     = DialogResult.OK;
                    Close();
                }
                else
                {
                    // StartPolling resets pollCount, so each failed manual check restarts the full
                    // two-minute window.
                    lblStatus.Text      = "⏳ Not yet confirmed. Retrying...";
                    lblStatus.ForeColor = Color.FromArgb(243, 156, 18);
                    btnCheck.Enabled    = true;
                    btnCheck.Text       = "🔍 Check Status";
                    await StartPolling(); // resume auto-poll after manual check
                }
            };

            // ── Receipt number (auto-filled on query) ─────────────────────────
            var lblReceipt = new Label
            {
                Text = "M-Pesa Receipt # (if paid):", Location = new Point(20, 264), AutoSize = true,
                Font = new Font("Segoe UI", 9), ForeColor = Color.Gray
            };
            txtReceipt = new TextBox
            {
                Location = new Point(20, 284), Size = new Size(360, 30),
                Font = new Font("Segoe UI", 10), BorderStyle = BorderStyle.FixedSingle,
                PlaceholderText = "e.g. QHF2X1ABCD (auto-filled after check)"
            };

            // Captures the form's fields, so every caller shares one timer and one count. It only
            // builds and starts a timer and then completes, so awaiting it returns at once. The
            // queries run later in Tick handlers on the UI thread.
            async Task StartPolling()
            {
                pollTimer?.Stop();
                pollCount = 0;
                pollTimer = new System.Windows.Forms.Timer { Interval = 5000 }; // every 5 seconds
                pollTimer.Tick += async (ts, te) =>
                {
                    pollCount++;
                    // On the first tick this gives (24 - 1) * 5 = 115 seconds, and on the 24th
                    // tick it gives 0 seconds.
                    int remainingSecs = (24 - pollCount) * 5; // 24 polls * 5s = ~120 seconds
                    lblStatus.Text = $"⏳ Waiting for M-Pesa confirmation... ({remainingSecs}s remaining)";
                    lblStatus.ForeColor = Color.FromArgb(52, 152, 219);

                    // A confirmed result takes priority over the timeout, so a payment confirmed
                    // on the 24th tick still closes with OK.
                    var (confirmed, receipt) = await Program.Api.CheckMpesaPaymentAsync(_checkoutRequestId!);
                    if (confirmed)
                    {
                        pollTimer?.Stop();
                        ReceiptNumber = receipt!;
                        txtReceipt.Text = receipt!;
                        lblStatus.Text = $"✅ Payment confirmed! Receipt: {receipt}";
                        lblStatus.ForeColor = Color.FromArgb(39, 174, 96);
                        // Both buttons are disabled during the closing delay so no new push or
                        // check can start.
                        btnSend.Enabled = false;
                        btnCheck.Enabled = false;
                        await Task.Delay(1500);
                        PhoneNumber  = txtPhone.Text.Trim();
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    else if (pollCount >= 24) // ~2 minutes timeout
                    {
                        // After a timeout both buttons are available again. Check queries once and
                        // resumes polling, while Resend pushes again.
                        pollTimer?.Stop();
                        lblStatus.Text = "⚠ Timeout — no confirmation received." + Environment.NewLine + "Enter receipt manually or cancel.";
                        lblStatus.ForeColor = Color.FromArgb(231, 76, 60);
                        btnCheck.Enabled = true;
                        btnSend.Enabled = true;
                        btnSend.Text = "📲  Resend STK Push";
                    }
                };
                pollTimer.Start();
            }

            // Stopping the timer on close keeps later ticks from querying the API or updating
            // controls on a closed form.
            FormClosing += (s, e) => pollTimer?.Stop();

            // ── Bottom buttons ────────────────────────────────────────────────
            var btnBar = new Panel { Location = new Point(0, 328), Size = new Size(420, 52), BackColor = Color.FromArgb(248, 249, 250) };
            var btnConfirm = new Button
            {
                Text = "✅ Confirm", Location = new Point(12, 10), Size = new Size(120, 34),
                Font = new Font("Segoe UI", 10, FontStyle.Bold), BackColor = Color.FromArgb(39, 174, 96), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            btnConfirm.FlatAppearance.BorderSize = 0;
            // The typed receipt is accepted without validation and may be empty, so this result
            // looks like Skip to the caller except for the receipt value.
            btnConfirm.Click += (s, e) => { PhoneNumber = txtPhone.Text.Trim(); ReceiptNumber = txtReceipt.Text.Trim(); DialogResult = DialogResult.OK; Close(); };

            var btnSkip = new Button
            {
                Text = "Skip", Location = new Point(142, 10), Size = new Size(100, 34),
                Font = new Font("Segoe UI", 10), BackColor = Color.FromArgb(127, 140, 141), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            btnSkip.FlatAppearance.BorderSize = 0;
            // Returns OK with the typed phone and an empty receipt, so the caller can tell a
            // skipped payment from a confirmed one.
            btnSkip.Click += (s, e) => { PhoneNumber = txtPhone.Text.Trim(); ReceiptNumber = ""; DialogResult = DialogResult.OK; Close(); };

            var btnCancel = new Button
            {
                Text = "Cancel", Location = new Point(252, 10), Size = new Size(100, 34),
                Font = new Font("Segoe UI", 10), BackColor = Color.FromArgb(231, 76, 60), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            // There is no Close call because setting DialogResult closes a modal form. FormClosing
            // then stops the poll.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            btnBar.Controls.AddRange(new Control[] { btnConfirm, btnSkip, btnCancel });

            Controls.AddRange(new Control[] { hdr, lblPhone, txtPhone, lblStatus, btnSend, btnCheck, lblReceipt, txtReceipt, btnBar });
            // The phone box gets focus once the dialog is visible, so the cashier can type the
            // number and press Enter straight away.
            Shown += (s, e) => txtPhone.Focus();
        }
    }
}
