/*
 * Builds the shift-closing dialog, in which the cashier types the counted drawer total and then
 * closes the shift, prints an X-report or cancels. The constructor does all the work: it builds
 * the panels, wires each button's handler and loads the settings that the header and the X-report
 * handler share. Closing first hands the count to ZReportCountingForm. Only if that form returns
 * OK does the handler await a sync of pending work, close the register locally and, when online,
 * report the close to the server.
 */
using System.Drawing;
namespace TelsaBex.Forms;

using TelsaBex.Models;

public class CloseShiftForm : Form
{
    public CloseShiftForm()
    {
        // This settings snapshot is taken once, at construction, and the X-report handler prints
        // with it; the close path reloads settings later.
        var settings = Program.Database.LoadSettings();
        Text = "Close Shift";
        Size = new Size(460, 430);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        // ── HEADER ──────────────────────────────────────────────
        var hdr = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(44,62,80) };
        hdr.Controls.Add(new Label {
            Text = "🔒  Close Shift", Font = new Font("Segoe UI", 15, FontStyle.Bold),
            ForeColor = Color.White, Location = new Point(18,10), AutoSize = true
        });
        hdr.Controls.Add(new Label {
            Text = settings.BranchName + "  |  " + settings.RegisterName + "  |  " + DateTime.Now.ToString("dd MMM yyyy  HH:mm"),
            Font = new Font("Segoe UI", 8), ForeColor = Color.FromArgb(149,165,166),
            Location = new Point(18,42), AutoSize = true
        });

        // ── CASHIER INFO ─────────────────────────────────────────
        var infoBar = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.FromArgb(248,249,250) };
        // When there is no current user, the null name concatenates as an empty string, so the
        // label still renders with a blank name.
        infoBar.Controls.Add(new Label {
            Text = "Cashier: " + Program.Auth.CurrentUser?.FullName + "   |   " + DateTime.Now.ToString("hh:mm tt"),
            Font = new Font("Segoe UI", 10), ForeColor = Color.FromArgb(52,73,94),
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
        });
        // The padding insets the Fill-docked label from the panel edges.
        infoBar.Padding = new Padding(18,10,18,10);

        // ── CASH COUNT INPUT ─────────────────────────────────────
        var pnlInput = new Panel { Dock = DockStyle.Top, Height = 160, Padding = new Padding(25,20,25,10) };
        pnlInput.Controls.Add(new Label {
            Text = "Count Your Cash Drawer", Font = new Font("Segoe UI", 12, FontStyle.Bold),
            ForeColor = Color.FromArgb(44,62,80), Location = new Point(25,20), AutoSize = true
        });
        pnlInput.Controls.Add(new Label {
            Text = "Enter the total cash you have physically counted:",
            Font = new Font("Segoe UI", 9), ForeColor = Color.Gray,
            Location = new Point(25,48), AutoSize = true
        });

        var txtCashCount = new TextBox {
            Location = new Point(25,75), Size = new Size(200,44),
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            Text = "0.00", TextAlign = HorizontalAlignment.Center,
            BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White
        };
        // Selecting all on focus lets typed digits replace the default "0.00" instead of adding to
        // it.
        txtCashCount.GotFocus += (_, _) => { txtCashCount.SelectAll(); };
        pnlInput.Controls.Add(new Label {
            Text = "KES", Font = new Font("Segoe UI", 13), ForeColor = Color.FromArgb(127,140,141),
            Location = new Point(233,85), AutoSize = true
        });
        pnlInput.Controls.Add(txtCashCount);

        // The pending count is read once, so the warning banner does not update while the dialog
        // stays open.
        int unsyncedCount = Program.Database.GetPendingCount();
        // With nothing pending, height 0 and Visible false make the docked stack collapse as if
        // the banner were absent.
        var pnlUnsynced = new Panel { Dock = DockStyle.Top, Height = unsyncedCount > 0 ? 38 : 0,
            BackColor = Color.FromArgb(255,243,205), Padding = new Padding(15,8,15,8), Visible = unsyncedCount > 0 };
        if (unsyncedCount > 0)
            pnlUnsynced.Controls.Add(new Label { Text = "⚠  " + unsyncedCount + " transaction(s) not yet synced", Font = new Font("Segoe UI",9,FontStyle.Bold), ForeColor = Color.FromArgb(133,100,4), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

        // ── BUTTONS ──────────────────────────────────────────────
        var btnCancel = new Button {
            Text = "Cancel — Keep Register Open", Dock = DockStyle.Bottom, Height = 34,
            Font = new Font("Segoe UI", 9), BackColor = Color.FromArgb(236,240,241),
            ForeColor = Color.FromArgb(52,73,94), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            FlatAppearance = { BorderSize = 0 }
        };
        // Setting DialogResult on a modal form closes it and returns Cancel to the caller.
        btnCancel.Click += (_, _) => { this.DialogResult = DialogResult.Cancel; };

        var btnXReport = new Button {
            Text="🖨  X-Report (Manager Only)", Dock=DockStyle.Bottom, Height=40,
            Font = new Font("Segoe UI", 9), BackColor = Color.FromArgb(52, 152, 219),
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, FlatAppearance = { BorderSize = 0 }
        };
        // X-report uses manager auth before printing
        btnXReport.Click += (_, _) => {
            var authDlg = new ManagerAuthForm("print X-Report");
            // Printing goes ahead only if the manager dialog returns OK and also reports
            // Authenticated.
            if (authDlg.ShowDialog() != DialogResult.OK || !authDlg.Authenticated) return;
            // The last three values come back as a nested tuple and are unpacked inline.
            var (byMethod, txCount, sales, taxTotal, discounts, refunds, refCount, (dnTotal, crTotal, openTime)) = Program.Database.GetShiftFullDetail();
            var xCashier = Program.Auth.CurrentUser?.FullName ?? "";
            // Only printing is guarded here; the details were already fetched above, outside the
            // try.
            try {
                Program.Receipt.PrintXReport(settings, xCashier, byMethod, txCount, sales, taxTotal, discounts, refunds, refCount, dnTotal, crTotal, openTime);
                MessageBox.Show("X-Report sent to printer.\nRegister remains open.", "X-Report Printed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) { MessageBox.Show("Print error: " + ex.Message, "Print Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };

        var btnClose = new Button {
            Text = "🔒  Close Shift  &  Lock Register", Dock = DockStyle.Bottom, Height = 52,
            Font = new Font("Segoe UI", 12, FontStyle.Bold), BackColor = Color.FromArgb(231,76,60),
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, FlatAppearance = { BorderSize = 0 }
        };
        btnClose.Click += async (_, _) => {
            // The TryParse result is ignored, so text that will not parse yields counted = 0.
            // Commas are stripped first, so "12,500.00" becomes 12500.00.
            decimal.TryParse(txtCashCount.Text.Replace(",",""), out decimal counted);
            var zForm = new ZReportCountingForm(counted);
            // Any result other than OK leaves the shift open and this dialog still showing.
            if (zForm.ShowDialog() != DialogResult.OK) return;

            // ── SYNC PENDING BEFORE CLOSING ─────────────────
            await Program.Sync.SyncNowAsync();
            // This runs only after SyncNowAsync has completed.
            Program.Database.CloseRegister();
            // ── PUSH CLOSE TO SERVER ────────────────────────
            if (Program.Api.IsOnline)
            {
                // Failures are swallowed, and the local close has already happened, so the
                // register stays closed locally even if the server is never told.
                try {
                    // Settings are read again here to get RegisterId, instead of using the
                    // constructor's snapshot.
                    var latestSettings = Program.Database.LoadSettings();
                    await Program.Api.SyncRegisterCloseAsync(latestSettings.RegisterId);
                } catch { /* ignore */ }
            }
            MessageBox.Show(
                "Shift closed successfully.\n" +
                "Register is now locked.\n\n" +
                "The next cashier will open a new shift on login.",
                "Shift Closed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // OK tells the caller the shift was closed; Cancel and the X-report path never set it.
            this.DialogResult = DialogResult.OK;
            Close();
        };
        // Docked controls added later are placed first, at the outer edge. So hdr ends up topmost,
        // followed by infoBar, pnlInput and the banner, while btnClose sits at the very bottom,
        // with X-Report and then Cancel stacked above it.
        Controls.Add(btnCancel);
        Controls.Add(btnXReport);
        Controls.Add(btnClose);
        Controls.Add(pnlUnsynced);
        Controls.Add(pnlInput);
        Controls.Add(infoBar);
        Controls.Add(hdr);

// Focus is requested once the window is shown, because the text box cannot take focus before the
// form is displayed.
this.Shown += (_, _) => { txtCashCount.Focus(); };

    }
}
