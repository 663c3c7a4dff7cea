using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TelsaBex.Forms;

/// <summary>
/// Shown at shift close. Cashier declares how much is in each tender type.
/// On confirmation the receipt printer produces a printed Z-Report.
/// </summary>
public class ZReportCountingForm : Form
{
    private readonly decimal _preCashCount;
    public ZReportCountingForm(decimal preCashCount)
    {
        _preCashCount = preCashCount;
        Text = "Z-Report — Close Shift";
        Size = new Size(480, 600);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        var settings      = Program.Database.LoadSettings();
        var (systemTenders, txCount, systemTotal) = Program.Database.GetShiftTenderBreakdown();
        // With no signed-in user, the name is empty and is still shown and printed.
        var cashierName   = Program.Auth.CurrentUser?.FullName ?? "";

        // ── Title Bar ─────────────────────────────────────────────────────
        var titleBar = new Panel { Dock = DockStyle.Top, Height = 70,
            BackColor = Color.FromArgb(44, 62, 80) };
        titleBar.Controls.Add(new Label {
            Text = "📋  Z-Report — Close Shift",
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(18, 10), AutoSize = true });
        titleBar.Controls.Add(new Label {
            Text = $"{settings.BranchName}  |  {settings.RegisterName}  |  {DateTime.Now:dd MMM yyyy HH:mm}",
            Font = new Font("Segoe UI", 8f),
            ForeColor = Color.FromArgb(149, 165, 166),
            Location = new Point(18, 42), AutoSize = true });

        // ── Shift Summary ─────────────────────────────────────────────────
        var summaryBar = new Panel { Dock = DockStyle.Top, Height = 40,
            BackColor = Color.FromArgb(248, 249, 250),
            Padding = new Padding(18, 8, 18, 8) };
        summaryBar.Controls.Add(new Label {
            Text = $"{txCount} transactions this shift   |   Cashier: {cashierName}",
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(52, 73, 94),
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

        // ── Instruction ───────────────────────────────────────────────────
        var instBar = new Panel { Dock = DockStyle.Top, Height = 36,
            BackColor = Color.FromArgb(232, 244, 253),
            Padding = new Padding(18, 8, 18, 8) };
        instBar.Controls.Add(new Label {
            Text = "Count your cash drawer and enter the closing amount for each tender:",
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Color.FromArgb(31, 97, 141),
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

        // ── Tender rows — show all from system + all standard ones ────────
        var allTenders = new List<string> { "CASH", "MPESA", "CREDIT", "CARD", "SPLIT", "CHEQUE", "VOUCHER" };
        // Merge with whatever tenders actually exist in system
        foreach (var t in systemTenders.Keys)
            if (!allTenders.Contains(t.ToUpper(), StringComparer.OrdinalIgnoreCase))
                allTenders.Add(t.ToUpper());

        // Case-insensitive keys let a lookup such as "Cash" match the upper-cased "CASH" row.
        var declaredInputs = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
        int rowY = 12, lx = 18, fx = 240, inputW = 190, rowH = 52;

        var pnlTenders = new Panel { Dock = DockStyle.Top, AutoSize = false,
            BackColor = Color.White, Padding = new Padding(0) };

        // Column headers
        pnlTenders.Controls.Add(new Label { Text = "TENDER TYPE",
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Color.FromArgb(127, 140, 141),
            Location = new Point(lx, rowY), AutoSize = true });
        pnlTenders.Controls.Add(new Label { Text = "CLOSING AMOUNT (KES)",
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Color.FromArgb(127, 140, 141),
            Location = new Point(fx, rowY), AutoSize = true });
        rowY += 22;

        pnlTenders.Controls.Add(new Panel { BackColor = Color.FromArgb(220, 220, 220),
            Location = new Point(lx, rowY), Size = new Size(415, 1) });
        rowY += 10;

        foreach (var tender in allTenders)
        {
            var lbl = new Label {
                Text = tender,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
                Location = new Point(lx, rowY + 10), AutoSize = true };

            // Only CASH starts from the pre-count passed in; every other tender starts at zero.
            // The "N2" format adds thousands separators, for example 12,500.00, which is why the
            // parsers strip commas.
            string initialVal = tender.Equals("CASH", StringComparison.OrdinalIgnoreCase)
                ? _preCashCount.ToString("N2") : "0.00";

            var txt = new TextBox {
                Location = new Point(fx, rowY + 4),
                Size = new Size(inputW, 36),
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                Text = initialVal,
                TextAlign = HorizontalAlignment.Right,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };
            // Selecting all on focus lets typed digits replace the prefilled amount instead of
            // adding to it.
            txt.GotFocus  += (s, e) => { txt.SelectAll(); txt.BackColor = Color.FromArgb(235, 245, 255); };
            txt.LostFocus += (s, e) => txt.BackColor = Color.White;

            pnlTenders.Controls.Add(lbl);
            pnlTenders.Controls.Add(txt);
            declaredInputs[tender] = txt;
            rowY += rowH;
        }
        // AutoSize is off, so the height must be set by hand to cover every row. The scroll
        // wrapper then scrolls when this height is taller than the visible space.
        pnlTenders.Height = rowY + 8;

        // ── Declared total row ────────────────────────────────────────────
        var declaredTotalBar = new Panel { Dock = DockStyle.Top, Height = 42,
            BackColor = Color.FromArgb(44, 62, 80),
            Padding = new Padding(18, 8, 18, 8) };
        var lblTotal = new Label {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "Declared Total: KES 0.00"
        };
        declaredTotalBar.Controls.Add(lblTotal);

        void RecalcTotal()
        {
            decimal total = 0;
            foreach (var kv in declaredInputs)
                if (decimal.TryParse(kv.Value.Text.Replace(",", ""), out decimal v)) total += v;
            lblTotal.Text = $"Declared Total:  KES {total:N2}";
        }
        foreach (var kv in declaredInputs)
            kv.Value.TextChanged += (s, e) => RecalcTotal();
        RecalcTotal();

        // ── Buttons ───────────────────────────────────────────────────────
        var btnCancel = new Button {
            Text = "Cancel — Keep Register Open",
            Dock = DockStyle.Bottom, Height = 36,
            Font = new Font("Segoe UI", 9f),
            BackColor = Color.FromArgb(236, 240, 241),
            ForeColor = Color.FromArgb(52, 73, 94),
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
        };
        btnCancel.FlatAppearance.BorderSize = 0;
        // Setting DialogResult on a modal form closes it, so no explicit Close is needed here.
        btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

        var btnConfirm = new Button {
            Text = "🖨  Print Z-Report & Close Shift",
            Dock = DockStyle.Bottom, Height = 52,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            BackColor = Color.FromArgb(192, 57, 43),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
        };
        btnConfirm.FlatAppearance.BorderSize = 0;

        btnConfirm.Click += (s, e) =>
        {
            var declared = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in declaredInputs)
                if (decimal.TryParse(kv.Value.Text.Replace(",", ""), out decimal v))
                    declared[kv.Key] = v;

            // An empty map sums to 0, so the confirm prompt still shows a total when nothing
            // parsed.
            decimal declTotal = declared.Values.Sum();

            if (MessageBox.Show(
                $"Print Z-Report and close shift?\n\n" +
                $"Declared Total:  KES {declTotal:N2}\n\n" +
                $"The register will be locked after printing.",
                "Confirm Z-Report & Close",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // Generate Z-report number
            int zNumber = Program.Database.GetNextZReportNumber();
            DateTime closedAt = DateTime.Now;
            // When there is no earlier Z-Report, or its time does not parse, the shift is taken to
            // have opened at midnight today.
            DateTime openedAt = DateTime.TryParse(Program.Database.GetLastZReportTime(), out var lastZ)
                ? lastZ : DateTime.Today;

            // A missing or unparseable opening float is treated as 0.
            decimal openingFloat = decimal.TryParse(
                Program.Database.GetSetting("opening_float", "0"), out var fl) ? fl : 0;

            // Build full Z-report detail for printing
            var detail = Program.Database.GetZReportDetail(declared, openingFloat);

            // Print the Z-Report FIRST, before closing shift
            // If print fails and user doesn't want to close, they should see the error
            try
            {
                // Printing happens before DialogResult is set. If printing fails and the user
                // declines, the handler returns with the dialog still open and the shift not
                // closed.
                Program.Receipt.PrintZReport(
                    settings, cashierName, zNumber,
                    systemTenders, declared, txCount, systemTotal,
                    openedAt, closedAt, detail);
            }
            catch (Exception printEx)
            {
                if (MessageBox.Show(
                    $"Printer error: {printEx.Message}\n\nClose shift anyway without printing?",
                    "Print Failed",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }

            // Close shift once printing succeeded or the user chose to close anyway
            DialogResult = DialogResult.OK;
            Close();
        };

        // ── Scroll wrapper ────────────────────────────────────────────────
        var scrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        scrollPanel.Controls.Add(pnlTenders);

        // WinForms docks controls starting from the last one added, so titleBar, added last, ends
        // up outermost at the top. Changing the order of these calls moves the bars around.
        Controls.Add(btnCancel);
        Controls.Add(btnConfirm);
        Controls.Add(declaredTotalBar);
        Controls.Add(scrollPanel);
        Controls.Add(instBar);
        Controls.Add(summaryBar);
        Controls.Add(titleBar);

        // Sizing waits until Shown, when pnlTenders.Height is final and the screen is known.
        Shown += (s, e) => {
            // Size dialog to content, capped at screen height
            int headerH  = 70 + 40 + 36;
            int footerH  = 52 + 36 + 42;
            int padding  = 46;  // top + bottom padding
            // For example, with the seven standard tenders, rowY ends at 12+22+10+7×52 = 408. The
            // panel is then 416, and idealH = 146+416+130+46 = 738.
            int idealH   = headerH + pnlTenders.Height + footerH + padding;
            // The 60-pixel margin keeps the dialog smaller than the working area.
            int screenH  = Screen.FromControl(this).WorkingArea.Height - 60;
            Height = Math.Min(idealH, screenH);
            // The dialog is centred vertically, but never placed above the top edge.
            Top    = Math.Max(0, (Screen.FromControl(this).WorkingArea.Height - Height) / 2);
        };
    }
}
