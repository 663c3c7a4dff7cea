using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;
using System.Security.Cryptography;

namespace TelsaBex.Forms;

// ----------------------------------------------------------------
// LoyaltyPointsForm — asks whether to award loyalty points for a sale
// ----------------------------------------------------------------
public class LoyaltyPointsForm : Form
{
    /// <summary>
    /// True only after Award Points. Skip, or a walk-in award with an empty entry, leaves it false.
    /// </summary>
    public bool   Collect { get; private set; }
    /// <summary>
    /// Set only on the walk-in path, to the trimmed, non-empty card or phone entered.
    /// </summary>
    public string LoyaltyCardEntered { get; private set; } = "";

    /// <summary>
    /// Show the loyalty points dialog for a known customer with their current balance.
    /// Use ForWalkIn for a walk-in sale (asks for loyalty card number).
    /// </summary>
    public LoyaltyPointsForm(string customerName, int currentPoints,
        int pointsToEarn, int pointsAfter, decimal kesPerPoint)
        : this(customerName, currentPoints, pointsToEarn, pointsAfter, kesPerPoint, true) { }

    /// <summary>
    /// hasCustomer false comes only from ForWalkIn, which passes currentPoints 0 and pointsAfter
    /// equal to pointsToEarn. That layout has no banner or points table and is 40 px shorter.
    /// </summary>
    private LoyaltyPointsForm(string customerName, int currentPoints,
        int pointsToEarn, int pointsAfter, decimal kesPerPoint, bool hasCustomer)
    {
        Text             = "Loyalty Points";
        ClientSize       = new Size(460, hasCustomer ? 320 : 280);
        FormBorderStyle  = FormBorderStyle.FixedDialog;
        StartPosition    = FormStartPosition.CenterParent;
        MaximizeBox      = false; MinimizeBox = false;
        BackColor        = Color.White;
        KeyPreview       = true;

        var gold     = Color.FromArgb(180, 120,  0);
        var goldBg   = Color.FromArgb(255, 251, 230);
        var green    = Color.FromArgb( 39, 174, 96);

        // ── Header — single Dock:Top + TableLayoutPanel (no Padding on Top panel) ──
        var hdr = new TableLayoutPanel
        {
            Dock       = DockStyle.Top,
            Height     = 58,
            BackColor  = gold,
            ColumnCount = 2
            // No Padding — TableLayoutPanel must fill the panel exactly
        };
        // The icon column width equals the header height, so the star sits in a square cell.
        hdr.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58));
        hdr.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        hdr.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        hdr.Controls.Add(new Label
        {
            Text      = "⭐",
            Font      = new Font("Segoe UI Emoji", 20f),
            ForeColor = Color.White,
            Dock      = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 0);

        hdr.Controls.Add(new Label
        {
            Text      = "Loyalty Points",
            Font      = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Color.White,
            Dock      = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding   = new Padding(4, 0, 0, 0)
        }, 1, 0);

        // ── Bottom buttons ─────────────────────────────────────────────────────
        var btnPanel = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = 60,
            BackColor = Color.FromArgb(248, 249, 250),
            Padding   = new Padding(20, 10, 20, 10)
        };

        var tbl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));

        var btnSkip = new Button
        {
            Text      = "✗  Skip",
            Dock      = DockStyle.Fill,
            Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(200, 200, 200),
            ForeColor = Color.FromArgb(60, 60, 60),
            Cursor    = Cursors.Hand,
            Margin    = new Padding(0, 0, 6, 0)
        };
        btnSkip.FlatAppearance.BorderSize = 0;

        var btnAward = new Button
        {
            Text      = "✔  Award Points",
            Dock      = DockStyle.Fill,
            Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
            BackColor = green,
            ForeColor = Color.White,
            Cursor    = Cursors.Hand,
            Margin    = new Padding(6, 0, 0, 0)
        };
        btnAward.FlatAppearance.BorderSize = 0;

        // DialogResult No tells the caller the points were skipped; Award uses Yes.
        btnSkip.Click += (s, e) => { Collect = false; DialogResult = DialogResult.No; Close(); };

        tbl.Controls.Add(btnSkip,  0, 0);
        tbl.Controls.Add(btnAward, 1, 0);
        btnPanel.Controls.Add(tbl);

        // ── Content ───────────────────────────────────────────────────────────
        var content = new Panel
        {
            Dock     = DockStyle.Fill,
            Padding  = new Padding(20, 12, 20, 8),
            BackColor = Color.White
        };

        if (hasCustomer)
        {
            // Customer info banner
            var banner = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = goldBg };
            banner.Controls.Add(new Label
            {
                Text      = $"Customer: {customerName}",
                Dock      = DockStyle.Fill,
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = gold,
                TextAlign = ContentAlignment.MiddleCenter
            });

            // Points summary table
            var tblPts = new TableLayoutPanel
            {
                Dock        = DockStyle.Top,
                Height      = 108,
                ColumnCount = 2,
                BackColor   = goldBg,
                Padding     = new Padding(16, 8, 16, 8)
            };
            tblPts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
            tblPts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            // Three equal rows. Percentages are relative, so 33 each still fills the whole height.
            for (int i = 0; i < 3; i++)
                tblPts.RowStyles.Add(new RowStyle(SizeType.Percent, 33));

            void addRow(int row, string label, string value, bool bold = false)
            {
                var lbl = new Label
                {
                    Text      = label,
                    Dock      = DockStyle.Fill,
                    Font      = new Font("Segoe UI", bold ? 10f : 9.5f, bold ? FontStyle.Bold : FontStyle.Regular),
                    ForeColor = Color.FromArgb(80, 60, 0),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                var val = new Label
                {
                    Text      = value,
                    Dock      = DockStyle.Fill,
                    Font      = new Font("Segoe UI", bold ? 11f : 9.5f, bold ? FontStyle.Bold : FontStyle.Regular),
                    ForeColor = bold ? green : Color.FromArgb(80, 60, 0),
                    TextAlign = ContentAlignment.MiddleRight
                };
                tblPts.Controls.Add(lbl, 0, row);
                tblPts.Controls.Add(val, 1, row);
            }

            // Values are shown as passed in; pointsAfter is not checked against currentPoints plus
            // pointsToEarn.
            addRow(0, "Current balance:",       $"{currentPoints:N0} pts");
            addRow(1, "Points earned this sale:", $"+{pointsToEarn:N0} pts");
            addRow(2, "New balance if awarded:", $"{pointsAfter:N0} pts", bold: true);

            var msg = new Label
            {
                Dock      = DockStyle.Top,
                Height    = 34,
                Font      = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(80, 80, 80),
                TextAlign = ContentAlignment.MiddleCenter,
                Text      = "Award loyalty points to this customer?"
            };
            // Later-added Dock.Top controls take the edge first, so tblPts sits above msg.
            content.Controls.Add(msg);
            content.Controls.Add(tblPts);

            // Content is added first so its Fill gets only the space the header, banner and
            // buttons leave. hdr, added last, lands at the very top with the banner below it.
            Controls.Add(content);
            Controls.Add(btnPanel);
            Controls.Add(banner);
            Controls.Add(hdr);
        }
        else
        {
            // The word is plural for any count but 1, so 0 reads "0 loyalty points". The KES rate
            // is shown without decimals.
            var msg = new Label
            {
                Dock      = DockStyle.Top,
                Height    = 40,
                Font      = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(60, 60, 60),
                TextAlign = ContentAlignment.MiddleCenter,
                Text      = $"This sale earns {pointsToEarn:N0} loyalty point{(pointsToEarn != 1 ? "s" : "")}  (KES {kesPerPoint:0}/pt).\n" +
                            $"Enter loyalty card number to award, or Skip."
            };

            var cardPanel = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = goldBg, Padding = new Padding(16, 10, 16, 10) };
            var lblCard   = new Label { Text = "Loyalty Card / Phone Number:", Dock = DockStyle.Top, Height = 22,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = gold };
            var txtCard   = new TextBox
            {
                Dock        = DockStyle.Top,
                Font        = new Font("Segoe UI", 14f, FontStyle.Bold),
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign   = HorizontalAlignment.Center
            };
            // Added in reverse order so lblCard docks above the text box.
            cardPanel.Controls.Add(txtCard);
            cardPanel.Controls.Add(lblCard);

            // Because msg is added after the card panel, it ends up above it.
            content.Controls.Add(cardPanel);
            content.Controls.Add(msg);

            btnAward.Click += (s, e) =>
            {
                var card = txtCard.Text.Trim();
                // An empty entry keeps the dialog open; the user must type a card or click Skip.
                if (string.IsNullOrEmpty(card))
                {
                    MessageBox.Show("Please enter a loyalty card or phone number, or click Skip.",
                        "Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                LoyaltyCardEntered = card;
                Collect      = true;
                DialogResult = DialogResult.Yes;
                Close();
            };

            // Enter runs the same validation as clicking Award, and Esc acts as Skip.
            AcceptButton     = btnAward;
            CancelButton     = btnSkip;
            Shown += (s, e)  => txtCard.Focus();

            Controls.Add(content);
            Controls.Add(btnPanel);
            Controls.Add(hdr);
            // Returning here stops the unconditional Award handler below from also being attached.
            return;
        }

        // A known customer needs no input, so Award closes the dialog at once.
        btnAward.Click += (s, e) => { Collect = true; DialogResult = DialogResult.Yes; Close(); };
        AcceptButton    = btnAward;
        CancelButton    = btnSkip;
    }

    /// <summary>Walk-in customer: shows loyalty card number entry.</summary>
    public static LoyaltyPointsForm ForWalkIn(int pointsToEarn, decimal kesPerPoint)
        => new LoyaltyPointsForm("", 0, pointsToEarn, pointsToEarn, kesPerPoint, hasCustomer: false);
}
