/*
 * Collects payment for a sale total by cash, M-Pesa or customer credit; callers read the tender
 * properties once DialogResult is OK, which is set by the cash confirm button or by the M-Pesa and
 * credit tabs themselves.
 */
using System; using System.Drawing; using System.Linq; using System.Windows.Forms;
using TelsaBex.Models;

namespace TelsaBex.Forms
{
    public class PaymentForm : Form
    {
        public decimal AmountTendered { get; private set; }
        /// <summary>
        /// Goes negative while the typed cash is below the total; it is zero for M-Pesa and credit.
        /// </summary>
        public decimal ChangeDue      { get; private set; }
        public string TenderType { get; private set; } = "CASH";
        public string MpesaReceiptNumber { get; private set; }
        public string MpesaPhone         { get; private set; }

        private decimal _totalAmount;
        private Customer _customer;
        private Label lblTotal, lblChange;
        private TextBox txtAmount, txtMpesaPhone;
        private TabControl tabPayment;

        public PaymentForm(decimal totalAmount, Customer customer = null)
        {
            _totalAmount = totalAmount;
            _customer    = customer;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "Payment"; Size = new Size(420, 400); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; BackColor = Color.White;

            lblTotal = new Label { Text = $"Total: KES {_totalAmount:N2}", Font = new Font("Segoe UI",16,FontStyle.Bold),
                ForeColor=Color.FromArgb(44,62,80), Dock=DockStyle.Top, Height=55, TextAlign=ContentAlignment.MiddleCenter };
            tabPayment = new TabControl { Location=new Point(10,65), Size=new Size(380,220), Font=new Font("Segoe UI",10) };

            // ── CASH TAB ──
            var tabCash = new TabPage("💵 Cash");
            var lblAmt  = new Label { Text="Amount Tendered:", Location=new Point(15,20), AutoSize=true };
            txtAmount   = new TextBox { Font=new Font("Segoe UI",14), Location=new Point(15,45), Size=new Size(200,35), Text=_totalAmount.ToString("N2"), BorderStyle=BorderStyle.FixedSingle };
            txtAmount.TextChanged += (s, e) => {
                if (decimal.TryParse(txtAmount.Text, out decimal amt)) {
                    ChangeDue = amt - _totalAmount;
                    lblChange.Text = ChangeDue >= 0 ? $"Change: KES {ChangeDue:N2}" : $"Short: KES {Math.Abs(ChangeDue):N2}";
                    lblChange.ForeColor = ChangeDue >= 0 ? Color.FromArgb(39,174,96) : Color.Red;
                }
            };
            lblChange = new Label { Text="Change: KES 0.00", Font=new Font("Segoe UI",12,FontStyle.Bold),
                ForeColor=Color.FromArgb(39,174,96), Location=new Point(15,90), AutoSize=true };
            decimal[] denoms = { _totalAmount, Math.Ceiling(_totalAmount/100)*100, 500, 1000, 2000 };
            int x = 15;
            foreach (var d in denoms.Distinct().Take(4)) {
                var btn = new Button { Text=d.ToString("N0"), Location=new Point(x,130), Size=new Size(80,32), FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(236,240,241), Font=new Font("Segoe UI",9) };
                btn.FlatAppearance.BorderSize = 0;
                btn.Click += (s, e) => { txtAmount.Text = d.ToString("N2"); };
                tabCash.Controls.Add(btn);
                x += 88;
            }
            tabCash.Controls.AddRange(new Control[]{ lblAmt, txtAmount, lblChange });

            // ── M-PESA TAB ──
            var tabMpesa = new TabPage("📱 M-Pesa");
            var lblPhone = new Label { Text="Customer Phone (07XXXXXXXX):", Location=new Point(15,20), AutoSize=true };
            txtMpesaPhone = new TextBox { Font=new Font("Segoe UI",12), Location=new Point(15,45), Size=new Size(200,32),
                Text=_customer?.Phone??"" , BorderStyle=BorderStyle.FixedSingle, PlaceholderText="0712345678"};

            var btnSendMpesa = new Button
            {
                Text = $"Send STK Push — KES {_totalAmount:N2}",
                Location = new Point(15, 90),
                Size = new Size(300, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(39, 174, 96),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            btnSendMpesa.FlatAppearance.BorderSize = 0;


            var lblMpesaStatus = new Label { Text=Program.Api.IsOnline ? "M-Pesa requires internet connection." : "⚠ Offline — M-Pesa not available", Location=new Point(15,145), AutoSize=true, ForeColor=Program.Api.IsOnline ? Color.Gray : Color.Red };

            btnSendMpesa.Click += async (s, e) =>
            {
                if (!Program.Api.IsOnline)
                {
                    MessageBox.Show(
                        "M-Pesa requires an internet connection.",
                        "Offline",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
                string phone = txtMpesaPhone.Text.Trim();
                if (string.IsNullOrEmpty(phone)) { MessageBox.Show("Enter phone number."); return; }
                btnSendMpesa.Enabled = false;
                btnSendMpesa.Text = "Sending...";
                lblMpesaStatus.Text = "Sending STK Push...";

                var (success, checkoutId) = await Program.Api.InitiateMpesaAsync(phone, _totalAmount, "SolroVia");

                if (success) {
                    lblMpesaStatus.Text = "STK Push sent! Waiting for payment...";
                    // Poll for completion
                    for (int i = 0; i < 12; i++) // poll for 1 min
                    {
                        await Task.Delay(5000);
                        var (done, receipt) = await Program.Api.CheckMpesaStatusAsync(checkoutId);
                        if (done) {
                            MpesaReceiptNumber = receipt;
                            MpesaPhone = phone;
                            TenderType = "MPESA";
                            AmountTendered = _totalAmount;
                            ChangeDue = 0;
                            DialogResult = DialogResult.OK;
                            Close();
                            return;
                        }
                        lblMpesaStatus.Text = $"Waiting for payment... ({(i+1)*5}s)";
                    }
                    lblMpesaStatus.Text = "Payment timeout. Try again or use cash.";
                } else {
                    lblMpesaStatus.Text = "Failed: " + checkoutId;
                }
                btnSendMpesa.Enabled = true;
                btnSendMpesa.Text = $"Send STK Push — KES {_totalAmount:N2}";
            };

            tabMpesa.Controls.AddRange(new Control[]{ lblPhone, txtMpesaPhone, btnSendMpesa, lblMpesaStatus });

            // ── CREDIT TAB ──
            var tabCredit = new TabPage("📋 Credit");
            var lblCredit = new Label
            {
                Text = _customer != null
                    ? $"Customer: {_customer.FullName}\nAvailable Credit: KES {_customer.AvailableCredit:N2}\nSale Total: KES {_totalAmount:N2}"
                    : "No customer selected.\nPlease add a customer to use credit.",
                Location = new Point(15, 20),
                Size = new Size(330, 80),
                Font = new Font("Segoe UI", 10)
            };

            var btnCredit = new Button
            {
                Text = "Confirm Credit Sale",
                Location = new Point(15, 110),
                Size = new Size(180, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(52, 152, 219),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10),
                Enabled = _customer != null && _customer.AvailableCredit >= _totalAmount
            };
            btnCredit.FlatAppearance.BorderSize = 0;


            btnCredit.Click += (s, e) =>
            {
                TenderType = "CREDIT";
                AmountTendered = 0;
                ChangeDue = 0;
                DialogResult = DialogResult.OK;
                Close();
            };



            tabCredit.Controls.AddRange(new Control[]{ lblCredit, btnCredit });

            tabPayment.TabPages.AddRange(new[]{ tabCash, tabMpesa, tabCredit });

            var btnConfirm = new Button
            {
                Text = "✅  Confirm Payment",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Location = new Point(10, 300),
                Size = new Size(385, 50),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(39, 174, 96),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btnConfirm.FlatAppearance.BorderSize = 0;



            btnConfirm.Click += (s, e) => {
                if (tabPayment.SelectedIndex == 0) {
                    if (!decimal.TryParse(txtAmount.Text, out decimal tendered) || tendered < _totalAmount) {
                        MessageBox.Show("Amount tendered must be at least KES " + _totalAmount.ToString("N2")); return;
                    }
                    TenderType = "CASH"; AmountTendered = tendered; ChangeDue = tendered - _totalAmount;
                    DialogResult = DialogResult.OK; Close();
                }
                // M-Pesa / Credit confirmed on their own tabs above
            };

            Controls.AddRange(new Control[]{ lblTotal, tabPayment, btnConfirm });
        }
    }
}
