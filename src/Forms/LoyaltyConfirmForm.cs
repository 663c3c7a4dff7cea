/*
 * Shows a fixed-size dialog that lays out a customer's name and phone, then three badges for the
 * current, earned and new loyalty points, and asks whether to award them. The caller supplies all
 * five values; none is computed here. The caller reads the answer from DialogResult: Yes to award,
 * No to skip. Layout depends on the order in which docked panels are added. MakeBadge builds each
 * badge as a caption label docked above a large value label.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TelsaBex.Forms
{
    // Loyalty dialog — shows customer name, phone, current pts and asks whether to award the points
    public class LoyaltyConfirmForm : Form
    {
        public LoyaltyConfirmForm(string name, string phone, int currentPts, int earnPts, int newPts)
        {
            // The layout below uses fixed pixel heights, so the border is fixed and maximize and
            // minimize are turned off.
            this.Text            = "Confirm Loyalty Award";
            // Header 62 + info 72 + footer 62 = 196 px of the 340-px client height are fixed,
            // leaving 144 px for the fill-docked points area.
            this.ClientSize      = new Size(440, 340);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition   = FormStartPosition.CenterParent;
            this.MaximizeBox     = false;
            this.MinimizeBox     = false;
            this.BackColor       = Color.White;

            // Each accent comes as a strong shade for text or fills and a light "L" shade for
            // badge backgrounds, and MakeBadge receives them in such pairs.
            var amber  = Color.FromArgb(180, 120,  0);
            var amberL = Color.FromArgb(255, 251, 230);
            var blue   = Color.FromArgb( 30, 100, 200);
            var blueL  = Color.FromArgb(232, 245, 255);
            var green  = Color.FromArgb( 39, 174,  96);
            var navy   = Color.FromArgb( 15,  52,  96);
            var greenL = Color.FromArgb(232, 250, 239);

            // ── Header ──────────────────────────────────────
            var header = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = amber };
            header.Controls.Add(new Label
            {
                Text      = "⭐  Customer Found",
                Font      = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Color.White, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            });

            // ── Customer info row ────────────────────────────
            var infoPanel = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 72,
                BackColor = navy,
                Padding   = new Padding(20, 10, 20, 10)
            };
            // An 80-px caption column sits beside a value column that takes the rest of the width.
            // The two 50% rows split the panel's 72 px less its 20 px of vertical padding, about
            // 26 px each.
            var tblCust = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Color.Transparent };
            tblCust.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            tblCust.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tblCust.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            tblCust.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            // This local function captures tblCust and puts a small caption in column 0 and the
            // value in column 1 of the given row. The big flag switches the value to 13-pt bold
            // and is used for the name.
            void AddCustRow(int row, string label, string value, bool big = false)
            {
                tblCust.Controls.Add(new Label
                {
                    Text      = label,
                    Font      = new Font("Segoe UI", 8f),
                    ForeColor = Color.FromArgb(160, 190, 220),
                    Dock      = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
                }, 0, row);
                tblCust.Controls.Add(new Label
                {
                    Text      = value,
                    Font      = new Font("Segoe UI", big ? 13f : 10f, big ? FontStyle.Bold : FontStyle.Regular),
                    ForeColor = Color.White,
                    Dock      = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
                }, 1, row);
            }

            AddCustRow(0, "NAME", name, big: true);
            // A null or empty phone shows a dash instead of a blank cell, while the name is shown
            // exactly as passed.
            AddCustRow(1, "PHONE", string.IsNullOrEmpty(phone) ? "—" : phone);
            infoPanel.Controls.Add(tblCust);

            // ── Points breakdown ─────────────────────────────
            var pointsPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White,
                Padding = new Padding(20, 14, 20, 8) };

            // The three badge columns are set at 33/34/33 percent so the percentages total 100,
            // with the middle badge taking the extra point.
            var tblBadges = new TableLayoutPanel { Dock = DockStyle.Top, Height = 100, ColumnCount = 3, BackColor = Color.White };
            tblBadges.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            tblBadges.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            tblBadges.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            tblBadges.Controls.Add(MakeBadge("Current Balance",  $"{currentPts}", amberL, amber),  0, 0);
            // The plus sign is literal text prefixed to earnPts whatever its value. newPts is
            // shown as given rather than derived from the other two values.
            tblBadges.Controls.Add(MakeBadge("Points Earned",    $"+{earnPts}",   blueL,  blue),   1, 0);
            tblBadges.Controls.Add(MakeBadge("New Balance",      $"{newPts}",     greenL, green,   bold: true), 2, 0);

            var labelPanel = new Label
            {
                Dock      = DockStyle.Top, Height = 36,
                Font      = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(70, 70, 70),
                TextAlign = ContentAlignment.MiddleCenter,
                Text      = $"Award these loyalty points to this customer?"
            };

            // Both children dock Top, and WinForms docks the last-added control first. So
            // tblBadges takes the top and the question label sits beneath it.
            pointsPanel.Controls.Add(labelPanel);
            pointsPanel.Controls.Add(tblBadges);

            // ── Footer buttons ───────────────────────────────
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.FromArgb(248,249,250),
                Padding = new Padding(20, 10, 20, 10) };
            var tblBtns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            tblBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            tblBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));

            var btnNo = new Button
            {
                Text = "✗  No, Skip", Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                BackColor = Color.FromArgb(200,200,200), ForeColor = Color.FromArgb(60,60,60),
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                Margin = new Padding(0,0,6,0)
            };
            btnNo.FlatAppearance.BorderSize = 0;
            // Setting DialogResult tells the ShowDialog caller that the award was declined.
            btnNo.Click += (s, e) => { this.DialogResult = DialogResult.No; this.Close(); };

            var btnYes = new Button
            {
                Text = "⭐  Yes, Award Points", Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                BackColor = green, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                Margin = new Padding(6,0,0,0)
            };
            btnYes.FlatAppearance.BorderSize = 0;
            btnYes.Click += (s, e) => { this.DialogResult = DialogResult.Yes; this.Close(); };

            tblBtns.Controls.Add(btnNo,  0, 0);
            tblBtns.Controls.Add(btnYes, 1, 0);
            footer.Controls.Add(tblBtns);

            // Add order drives docking. The footer, added last, is docked first at the bottom,
            // then the header and infoPanel stack at the top. pointsPanel, added first, fills what
            // remains.
            this.Controls.Add(pointsPanel);
            this.Controls.Add(infoPanel);
            this.Controls.Add(header);
            this.Controls.Add(footer);

            // Enter clicks Yes and Esc clicks No, so Esc returns DialogResult.No. Closing from the
            // title bar bypasses both buttons and leaves DialogResult.Cancel.
            this.AcceptButton = btnYes;
            this.CancelButton = btnNo;
        }

        // MakeBadge: creates a coloured stat panel
        internal static Panel MakeBadge(string label, string value, Color bg, Color fg, bool bold = false)
        {
            // The 4-px side margins keep neighbouring badges in the three-column table apart.
            var p = new Panel { Dock = DockStyle.Fill, BackColor = bg, Margin = new Padding(4, 0, 4, 0) };
            var lbl = new Label
            {
                Text      = label, Font = new Font("Segoe UI", 7.5f),
                ForeColor = Color.FromArgb(100,100,100),
                Dock      = DockStyle.Top, Height = 30,
                TextAlign = ContentAlignment.BottomCenter,
                BackColor = Color.Transparent
            };
            var val = new Label
            {
                Text      = value, Font = new Font("Segoe UI", bold ? 18f : 16f,
                              bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = fg,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.TopCenter,
                BackColor = Color.Transparent
            };
            // The Fill label must be added before the Top label. The caption then claims its 30 px
            // first and the value fills only the space left below it.
            p.Controls.Add(val);
            p.Controls.Add(lbl);
            return p;
        }
    }
}
