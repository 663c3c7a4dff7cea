/*
 * Runs a modal dialog that lets the cashier settle part or all of a sale total with a customer's
 * loyalty points. The cashier searches by phone or card, which tries the server first and then the
 * local database. The dialog then shows the balance and the points this sale would earn, and keeps
 * a spinner capped at the most that can be redeemed. Every change to the spinner or the
 * include-potential box re-prices the discount through UpdateRedemptionCalc and
 * UpdateDiscountDisplay. ApplyRedemption sends the redemption to the server and, only when it
 * succeeds, fills the public result properties and closes with OK. The customer, balance and
 * potential-points fields are shared by all these steps and stay unset until a search succeeds, so
 * each handler returns early while _customer is null.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelsaBex.Models;

namespace TelsaBex.Forms
{
    public class LoyaltyPointsTenderForm : Form
    {
        /// <summary>
        /// Sale total in KES; it caps both the discount given and the number of points that may be
        /// redeemed.
        /// </summary>
        private readonly decimal _txTotal;
        /// <summary>
        /// KES spent per point earned; non-positive input falls back to 100, so a 2,550.00 total
        /// earns floor(2550 / 100) = 25 points.
        /// </summary>
        private readonly decimal _earnRate;
        /// <summary>
        /// KES value of one point; non-positive input falls back to 1.
        /// </summary>
        private readonly decimal _redemptionRate;
        /// <summary>
        /// Minimum current balance, not counting this sale's potential points, before any
        /// redemption is allowed; never below 1.
        /// </summary>
        private readonly int _minRedeem;
        /// <summary>
        /// Null until a search picks a customer; the balance and potential-points fields are only
        /// meaningful after that.
        /// </summary>
        private Customer? _customer;
        private int _currentPoints;
        private int _potentialPoints;

        /// <summary>
        /// The result properties are written only after the server accepts the redemption, just
        /// before the dialog closes with OK; after a cancel they keep their defaults (0, empty
        /// name, false).
        /// </summary>
        public int    PointsRedeemed { get; private set; }
        public decimal DiscountKes  { get; private set; }
        public int    CustomerId    { get; private set; }
        public string CustomerName  { get; private set; } = "";
        public bool   IncludedPotentialPoints { get; private set; }
        /// <summary>
        /// Holds this sale's computed earn points whether or not the cashier chose to include them.
        /// </summary>
        public int    PotentialPointsEarned   { get; private set; }

        // Palette
        private static Color Gold  = Color.FromArgb(217,119,6);
        private static Color GoldL = Color.FromArgb(254,243,199);
        private static Color Teal  = Color.FromArgb(13,148,136);
        private static Color Navy  = Color.FromArgb(15,23,42);
        private static Color Slate = Color.FromArgb(100,116,139);
        private static Color Green = Color.FromArgb(22,163,74);
        private static Color Red   = Color.FromArgb(220,38,38);
        private static Color Bg    = Color.FromArgb(248,250,252);
        private static Color Bdr   = Color.FromArgb(226,232,240);

        // Controls
        private TextBox   txtSearch  = new TextBox();
        private Button    btnSearch  = new Button();
        private Panel     pnlResult  = new Panel();
        private Label     lblCustName= new Label();
        private Label     lblBalance = new Label();
        private Label     lblPotential=new Label();
        private Label     lblMaxDisc = new Label();
        private CheckBox  chkInclude = new CheckBox();
        private NumericUpDown nudPoints = new NumericUpDown();
        private Label     lblDiscVal = new Label();
        private Label     lblAfter   = new Label();
        private Button    btnRedeem  = new Button();
        private Button    btnCancel  = new Button();

        public LoyaltyPointsTenderForm(decimal txTotal, decimal earnRate, decimal redemptionRate, int minRedeem)
        {
            _txTotal       = txTotal;
            // Rates and minimum are normalised before BuildUI runs, because the header formats the
            // total and the later arithmetic divides by these rates.
            _earnRate      = earnRate > 0 ? earnRate : 100m;
            _redemptionRate= redemptionRate > 0 ? redemptionRate : 1m;
            _minRedeem     = minRedeem > 0 ? minRedeem : 1;

            Text = "Pay with Loyalty Points";
            Size = new Size(520, 580);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Bg; Font = new Font("Segoe UI", 9.5f);
            KeyPreview = true;
            // Escape cancels only while the Cancel button is enabled, so it is ignored while a
            // redemption request is in flight. The FormClosing handler below blocks the close box
            // in the same window, but lets an OK close through, which ApplyRedemption needs
            // because its own Close() call is treated as a user close.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && btnCancel.Enabled) { DialogResult = DialogResult.Cancel; Close(); } };
            // While the server takes the points the dialog cannot be cancelled (Cancel is disabled then)
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing && !btnCancel.Enabled && DialogResult != DialogResult.OK) e.Cancel = true; };

            BuildUI();
        }

        private void BuildUI()
        {
            // ── Top bar ──────────────────────────────────────────────────────
            var top = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Gold };
            top.Controls.Add(new Label {
                Text = "⭐  Pay with Loyalty Points",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(16,10), AutoSize = true
            });
            top.Controls.Add(new Label {
                Text = $"Transaction Total: KES {_txTotal:N2}",
                Font = new Font("Segoe UI", 9),
                ForeColor = GoldL,
                Location = new Point(18,42), AutoSize = true
            });

            // ── Body ─────────────────────────────────────────────────────────
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0), BackColor = Bg };

            // Running vertical offset inside the body panel, captured by the local
            // AddSectionLabel; each section is placed at y and then y is advanced past it, so the
            // increments must match the section heights.
            int y = 14;

            // Step 1: Customer search
            void AddSectionLabel(string t, Color c, bool bold = false) {
                body.Controls.Add(new Label {
                    Text = t, AutoSize = true,
                    Location = new Point(20, y),
                    Font = new Font("Segoe UI", bold ? 9.5f : 8.5f,
                        bold ? FontStyle.Bold : FontStyle.Regular),
                    ForeColor = c
                });
            }
            AddSectionLabel("Step 1: Enter customer phone or loyalty card number", Slate);
            y += 20;

            var searchRow = new Panel { Location = new Point(20,y), Width=460, Height=36, BackColor=Bg };
            txtSearch.Dock = DockStyle.Fill;
            txtSearch.Font = new Font("Segoe UI", 10.5f);
            txtSearch.BorderStyle = BorderStyle.FixedSingle;
            txtSearch.PlaceholderText = "07XX XXX XXX or loyalty card #";
            // Enter starts the same search as the Find button and is marked handled so the key
            // goes no further.
            txtSearch.KeyDown += (s,e) => { if (e.KeyCode==Keys.Enter) { SearchCustomer(); e.Handled=true; } };

            btnSearch.Text = "Find"; btnSearch.Dock = DockStyle.Right; btnSearch.Width = 70;
            btnSearch.BackColor = Teal; btnSearch.ForeColor = Color.White; btnSearch.FlatStyle = FlatStyle.Flat;
            btnSearch.FlatAppearance.BorderSize = 0; btnSearch.Font = new Font("Segoe UI",9,FontStyle.Bold);
            btnSearch.Click += (s,e) => SearchCustomer();
            searchRow.Controls.AddRange(new Control[] { txtSearch, btnSearch });
            body.Controls.Add(searchRow);
            y += 44;

            // Result panel
            pnlResult.Location = new Point(20,y); pnlResult.Width=460; pnlResult.Height=120;
            // Hidden until a customer is found. The paint handler draws a one-pixel border inset
            // by one so the right and bottom edges land inside the panel.
            pnlResult.BackColor=Color.White; pnlResult.Visible=false;
            pnlResult.Paint += (s,e2) => {
                using var pen = new Pen(Bdr);
                e2.Graphics.DrawRectangle(pen,0,0,pnlResult.Width-1,pnlResult.Height-1);
            };

            lblCustName.Location=new Point(12,8); lblCustName.AutoSize=true;
            lblCustName.Font=new Font("Segoe UI",11,FontStyle.Bold); lblCustName.ForeColor=Navy;
            lblBalance.Location=new Point(12,30); lblBalance.AutoSize=true;
            lblBalance.Font=new Font("Segoe UI",10); lblBalance.ForeColor=Gold;
            lblPotential.Location=new Point(12,52); lblPotential.AutoSize=true;
            lblPotential.Font=new Font("Segoe UI",9); lblPotential.ForeColor=Teal;
            lblMaxDisc.Location=new Point(12,72); lblMaxDisc.AutoSize=true;
            lblMaxDisc.Font=new Font("Segoe UI",9); lblMaxDisc.ForeColor=Green;

            // "Include potential" checkbox
            chkInclude.Location = new Point(12,96);
            chkInclude.AutoSize = false; chkInclude.Width=436;
            chkInclude.Text = "Include this transaction's potential points in redemption";
            chkInclude.Font = new Font("Segoe UI",8.5f);
            chkInclude.ForeColor = Navy;
            // Toggling the box changes the available points, so the redeemable maximum and the
            // spinner are recomputed.
            chkInclude.CheckedChanged += (s,e2) => UpdateRedemptionCalc();

            pnlResult.Controls.AddRange(new Control[] { lblCustName, lblBalance, lblPotential, lblMaxDisc, chkInclude });
            body.Controls.Add(pnlResult);
            y += 128;

            // Points input (shown after customer found)
            var pnlPts = new Panel { Location=new Point(20,y), Width=460, Height=110, BackColor=Bg, Visible=false, Name="pnlPts" };

            // pnlPts is a local variable, so it is given a Name and ShowCustomerResult locates it
            // later with Controls.Find.
            var lblPtsLabel = new Label { Text="Step 2: How many points to redeem?", Location=new Point(0,0), AutoSize=true, Font=new Font("Segoe UI",8.5f,FontStyle.Bold), ForeColor=Slate };

            nudPoints.Location=new Point(0,22); nudPoints.Width=160; nudPoints.Height=36;
            nudPoints.DecimalPlaces=0; nudPoints.Minimum=0;
            nudPoints.Font=new Font("Segoe UI",14,FontStyle.Bold); nudPoints.ForeColor=Gold;
            // Any spinner change re-prices the discount and updates the Redeem button.
            nudPoints.ValueChanged += (s,e2) => UpdateDiscountDisplay();

            lblDiscVal.Location=new Point(170,26); lblDiscVal.AutoSize=true;
            lblDiscVal.Font=new Font("Segoe UI",12,FontStyle.Bold); lblDiscVal.ForeColor=Teal;
            lblDiscVal.Text="= KES 0.00 off";

            lblAfter.Location=new Point(0,68); lblAfter.AutoSize=false; lblAfter.Width=460;
            lblAfter.Font=new Font("Segoe UI",8.5f); lblAfter.ForeColor=Slate;

            pnlPts.Controls.AddRange(new Control[] { lblPtsLabel, nudPoints, lblDiscVal, lblAfter });
            body.Controls.Add(pnlPts);
            y += 108;

            // ── Bottom buttons ────────────────────────────────────────────────
            var bottom = new Panel { Dock=DockStyle.Bottom, Height=52, BackColor=Color.White };
            // Draws a separator line along the top edge of the button bar.
            bottom.Paint += (s,e2) => { using var pen = new Pen(Bdr); e2.Graphics.DrawLine(pen,0,0,((Panel)s)!.Width,0); };

            btnCancel.Text="Cancel"; btnCancel.Dock=DockStyle.Right; btnCancel.Width=100;
            btnCancel.FlatStyle=FlatStyle.Flat; btnCancel.BackColor=Color.FromArgb(226,232,240);
            btnCancel.Font=new Font("Segoe UI",9);
            btnCancel.Margin=new Padding(0,10,10,10);
            btnCancel.FlatAppearance.BorderSize=0;
            btnCancel.Click += (s,e2) => { DialogResult=DialogResult.Cancel; Close(); };

            btnRedeem.Text="✔  Apply Points Discount"; btnRedeem.Dock=DockStyle.Right; btnRedeem.Width=200;
            btnRedeem.FlatStyle=FlatStyle.Flat; btnRedeem.BackColor=Gold; btnRedeem.ForeColor=Color.White;
            // Starts disabled; only UpdateDiscountDisplay turns it on, once a valid point count is
            // chosen.
            btnRedeem.Enabled=false;
            btnRedeem.Font=new Font("Segoe UI",9.5f,FontStyle.Bold);
            btnRedeem.Margin=new Padding(0,10,4,10);
            btnRedeem.FlatAppearance.BorderSize=0;
            btnRedeem.Click += (s,e2) => ApplyRedemption();

            bottom.Controls.AddRange(new Control[] { btnRedeem, btnCancel });

            // The Fill panel goes first in the collection so it takes only the space left by the
            // docked top and bottom bars.
            Controls.AddRange(new Control[] { body, bottom, top });
        }

        /// <summary>
        /// Async void event handler; Find is disabled during the lookup and restored in the finally
        /// block, including on the not-found return.
        /// </summary>
        private async void SearchCustomer()
        {
            string q = txtSearch.Text.Trim();
            // A blank query does nothing.
            if (string.IsNullOrEmpty(q)) return;

            btnSearch.Text = "…"; btnSearch.Enabled = false;
            try
            {
                // Try online first
                var matches = new List<Customer>();
                // Server errors are swallowed. Any empty result, whether the client is offline or
                // the server found nothing, falls back to the local database search.
                if (Program.Api.IsOnline)
                {
                    try { matches = await Program.Api.SearchCustomersAsync(q); } catch {}
                }
                if (matches.Count == 0)
                    matches = Program.Database.SearchCustomers(q);

                // An exact match wins: the phone compared with spaces stripped on both sides, or
                // the loyalty card, both case-insensitive. For example, "0712 345 678" matches a
                // stored "0712345678". Otherwise a lone result is taken; several inexact results
                // count as not found.
                _customer = matches.FirstOrDefault(c =>
                    string.Equals((c.Phone ?? "").Replace(" ",""), q.Replace(" ",""), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.LoyaltyCard, q, StringComparison.OrdinalIgnoreCase))
                    ?? (matches.Count==1 ? matches[0] : null);

                if (_customer == null)
                {
                    MessageBox.Show("No customer found for: " + q + "\nTry phone number or loyalty card.",
                        "Not Found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Starts from the balance on the customer record. If the server refresh throws,
                // the higher of that value and the local database balance is kept.
                _currentPoints = _customer.LoyaltyPoints;
                // Refresh balance, falling back to the local copy
                try { _currentPoints = await Program.Api.GetCustomerLoyaltyAsync(_customer.Id); }
                catch { _currentPoints = Math.Max(_currentPoints, Program.Database.GetCustomerLoyaltyPointsLocal(_customer.Id)); }
                // Points this sale would earn, rounded down: a 999.00 total at 100 KES per point
                // earns 9.
                _potentialPoints = (int)Math.Floor(_txTotal / _earnRate);

                ShowCustomerResult();
            }
            finally { btnSearch.Text = "Find"; btnSearch.Enabled = true; }
        }

        /// <summary>
        /// Fills and reveals the result and points panels, then hands off to UpdateRedemptionCalc,
        /// which also overwrites the max-discount line set here.
        /// </summary>
        private void ShowCustomerResult()
        {
            if (_customer == null) return;

            lblCustName.Text = "✓  " + _customer.FullName;
            lblBalance.Text  = $"⭐ Current balance: {_currentPoints:N0} points";
            lblPotential.Text = _potentialPoints > 0
                ? $"🔄 This transaction will earn: +{_potentialPoints} points"
                : "This transaction earns 0 points";

            // Value of the current balance alone, rounded down: 1,234 points at 0.5 KES gives
            // 617.00.
            decimal maxDiscCurrent = Math.Floor(_currentPoints * _redemptionRate);
            lblMaxDisc.Text = $"Max discount (current only): KES {maxDiscCurrent:N2}";

            chkInclude.Visible = _potentialPoints > 0;
            // With nothing to earn, the checkbox is hidden and the panel shrinks to drop its row.
            pnlResult.Height = _potentialPoints > 0 ? 120 : 98;
            pnlResult.Visible = true;

            var pnlPts = Controls.Find("pnlPts", true).FirstOrDefault() as Panel;
            if (pnlPts != null) pnlPts.Visible = true;

            UpdateRedemptionCalc();
        }

        /// <summary>
        /// Recomputes the redeemable ceiling and resets the spinner to it, so a new customer or a
        /// toggled checkbox always starts at the maximum.
        /// </summary>
        private void UpdateRedemptionCalc()
        {
            if (_customer == null) return;

            // Potential points count only when the box is ticked and the sale earns some.
            bool includePotential = chkInclude.Checked && _potentialPoints > 0;
            int  availablePoints  = _currentPoints + (includePotential ? _potentialPoints : 0);
            // Eligibility is judged on the current balance only; potential points cannot lift a
            // customer over the minimum.
            bool hasMinBalance    = _currentPoints >= _minRedeem;

            // Points needed to cover the whole total, rounded up: 1,000.50 at rate 1 needs 1,001
            // points. The resulting 1,001.00 discount is then capped at the total in
            // UpdateDiscountDisplay.
            int  maxRedeemPts     = (int)Math.Ceiling((double)_txTotal / (double)_redemptionRate);
            // With 800 current points, 25 potential points ticked and a ceiling of 1,001, the
            // spinner maximum is 825; if the customer is below the minimum it is 0.
            int  maxRedeemableNow = hasMinBalance ? Math.Min(availablePoints, maxRedeemPts) : 0;

            lblMaxDisc.Text = hasMinBalance
                ? (includePotential
                    ? $"Max discount (incl. potential): KES {Math.Floor(maxRedeemableNow * _redemptionRate):N2}"
                    : $"Max discount: KES {Math.Floor(Math.Min(_currentPoints, maxRedeemPts) * _redemptionRate):N2}")
                : $"Need {_minRedeem:N0} pts minimum balance to redeem";

            // Maximum is set before Value so the assigned value is in range. The explicit display
            // call covers the case where Value does not change and ValueChanged does not fire.
            nudPoints.Increment = 1m;
            nudPoints.Minimum    = 0m;
            nudPoints.Maximum    = maxRedeemableNow;
            nudPoints.Value      = maxRedeemableNow;
            UpdateDiscountDisplay();
        }

        private void UpdateDiscountDisplay()
        {
            if (_customer == null) return;
            int  pts  = (int)nudPoints.Value;
            // Discount is points times rate, rounded down and capped at the total. With rate 0.5,
            // 3 points give floor(1.5) = 1.00, and 1 point gives 0.
            decimal disc = pts > 0 ? Math.Min(Math.Floor(pts * _redemptionRate), _txTotal) : 0m;

            bool includePot = chkInclude.Checked && _potentialPoints > 0;
            int  availPts = _currentPoints + (includePot ? _potentialPoints : 0);
            int  newBal   = availPts - pts;

            lblDiscVal.Text = $"= KES {disc:N2} off";
            lblDiscVal.ForeColor = disc > 0 ? Teal : Slate;

            // With points chosen, shows the balance left and the amount still due. With none
            // chosen, it either explains the minimum-balance shortfall or shows the available
            // points.
            lblAfter.Text = pts > 0
                ? $"Remaining balance after: {newBal:N0} pts  |  Amount still due: KES {(_txTotal - disc):N2}"
                : (_currentPoints < _minRedeem
                    ? $"Insufficient balance — need {_minRedeem:N0} pts to redeem (you have {_currentPoints:N0})"
                    : $"Available: {availPts:N0} pts");

            bool eligible      = _currentPoints >= _minRedeem;
            // Redeem is enabled only for an eligible balance, at least one point and a positive
            // discount; at rate 0.5, a single point floors to 0.00 and keeps the button disabled.
            bool valid         = eligible && pts >= 1 && disc > 0;
            btnRedeem.Enabled  = valid;
            btnRedeem.Text     = valid
                ? $"✔  Apply KES {disc:N2} Discount"
                : (!eligible ? $"Need {_minRedeem:N0} pts balance to redeem" : "✔  Apply Points Discount");
        }

        private async void ApplyRedemption()
        {
            if (_customer == null) return;
            int pts  = (int)nudPoints.Value;
            // Same pricing as UpdateDiscountDisplay, so the amount sent matches what the button
            // showed.
            decimal disc = Math.Min(Math.Floor(pts * _redemptionRate), _txTotal);

            // Safety check: customer must have minimum balance
            if (_currentPoints < _minRedeem)
            {
                MessageBox.Show($"Customer needs at least {_minRedeem:N0} points balance to redeem.\nCurrent balance: {_currentPoints:N0} pts",
                    "Insufficient Balance", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The checks are repeated here, independent of the button state, before anything
            // reaches the server.
            if (pts < 1) {
                MessageBox.Show("Select at least 1 point to redeem.", "No Points Selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The requested points may include this sale's potential points only when the box is
            // ticked.
            if (pts > _currentPoints + (_potentialPoints > 0 && chkInclude.Checked ? _potentialPoints : 0)) {
                MessageBox.Show($"Insufficient points.\nAvailable: {_currentPoints} pts\nRequested: {pts} pts",
                    "Insufficient Points", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Disabling Cancel also blocks Escape and the close box through the constructor
            // handlers, until the request settles.
            btnRedeem.Enabled = false; btnCancel.Enabled = false; btnRedeem.Text = "Processing…";
            try
            {
                // The reference is "PENDING-" followed by the local time to the second.
                var (ok, err) = await Program.Api.RedeemLoyaltyPointsAsync(_customer.Id, pts, disc, $"PENDING-{DateTime.Now:yyyyMMddHHmmss}");
                // A refused redemption leaves the result properties untouched and re-enables both
                // buttons so the cashier can retry or cancel.
                if (!ok) {
                    // Show error — do NOT proceed with tender
                    MessageBox.Show($"Redemption failed: {err}\n\nTransaction cannot be completed with points.",
                        "Redemption Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    btnRedeem.Enabled = true; btnCancel.Enabled = true;
                    btnRedeem.Text = $"✔  Apply KES {disc:N2} Discount";
                    return;
                }

                // Results are stored before DialogResult is set, so a caller that sees OK can read
                // them.
                PointsRedeemed          = pts;
                DiscountKes             = disc;
                CustomerId              = _customer.Id;
                CustomerName            = _customer.FullName;
                IncludedPotentialPoints = chkInclude.Checked && _potentialPoints > 0;
                PotentialPointsEarned   = _potentialPoints;

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) {
                MessageBox.Show("Error processing redemption: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnRedeem.Enabled = true; btnCancel.Enabled = true;
                btnRedeem.Text = $"✔  Apply KES {disc:N2} Discount";
            }
        }
    }
}
