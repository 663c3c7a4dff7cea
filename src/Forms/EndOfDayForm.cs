/*
 * Shows a closing-time summary of the register (date, branch, cashier, cash balance and how many
 * transactions still await sync) and lets the cashier sync or close. The pending count drives the
 * message, the text colour and whether closing asks for confirmation. Closing sets DialogResult to
 * OK so the caller can tell a confirmed close from a dismissed dialog.
 */
namespace TelsaBex.Forms;

public class EndOfDayForm : Form
{
    public EndOfDayForm()
    {
        Text = "End of Day — Z-Report"; Size = new Size(500, 450);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
        BackColor = Color.White; MaximizeBox = false;
        var lbl = new Label { Text="End of Day Report", Font=new Font("Segoe UI",14,FontStyle.Bold), Dock=DockStyle.Top, Height=50, TextAlign=ContentAlignment.MiddleCenter, BackColor=Color.FromArgb(44,62,80), ForeColor=Color.White };
        int pending = Program.Database.GetPendingCount();
        var settings = Program.Database.LoadSettings();
        var reg = Program.Database.GetRegisterState();
        // A local function rather than a fixed string, because it reads the captured pending
        // variable each time it runs. The sync handler can then rebuild the text after updating
        // pending. Settings and register state are read once above, so only the pending line and
        // warning change on refresh.
        string Report() => $"Date: {DateTime.Now:dd MMM yyyy}\n" +
                   $"Branch: {settings.BranchName}\n" +
                   $"Cashier: {Program.Auth.CurrentUser?.FullName}\n\n" +
                   $"Cash Balance: KES {reg.CashBalance:N2}\n" +
                   $"Pending Sync: {pending} transaction(s)\n\n" +
                   (pending > 0 ? "⚠ There are unsynchronised transactions.\nConnect to internet and sync before closing." : "✅ All transactions synced.");
        var info = new Label
        {
            Text = Report(),
            Font = new Font("Segoe UI", 11),
            Location = new Point(30,70), Size = new Size(440,220),
            ForeColor = pending > 0 ? Color.FromArgb(231,76,60) : Color.FromArgb(39,174,96)
        };
        var btnSync  = new Button { Text="🔄 Sync Now Before Closing", Font=new Font("Segoe UI",10), Location=new Point(30,310), Size=new Size(200,40), FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(52,152,219), ForeColor=Color.White };
        btnSync.FlatAppearance.BorderSize=0;
        // The button is disabled during the await so it cannot start a second sync. Afterwards the
        // pending count is re-read from the database and the label's text and colour are
        // recomputed from it.
        btnSync.Click += async (s,e) => { btnSync.Enabled=false; btnSync.Text="Syncing..."; var r=await Program.Sync.SyncNowAsync(); MessageBox.Show(r.Message,"Sync Result"); btnSync.Enabled=true; btnSync.Text="🔄 Sync Now"; pending = Program.Database.GetPendingCount(); info.Text = Report(); info.ForeColor = pending > 0 ? Color.FromArgb(231,76,60) : Color.FromArgb(39,174,96); };
        var btnClose = new Button { Text="Close Register", Font=new Font("Segoe UI",10,FontStyle.Bold), Location=new Point(250,310), Size=new Size(180,40), FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(231,76,60), ForeColor=Color.White };
        btnClose.FlatAppearance.BorderSize=0;
        // Only when pending is above zero does the cashier get a Yes/No prompt; any answer but Yes
        // returns and leaves the dialog open. With nothing pending it closes with OK straight
        // away.
        btnClose.Click += (s,e) => { if (pending>0 && MessageBox.Show($"There are {pending} unsynchronised transactions.\nAre you sure you want to close?","Unsynchronised Data",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return; DialogResult=DialogResult.OK; Close(); };
        Controls.AddRange([lbl, info, btnSync, btnClose]);
    }
}
