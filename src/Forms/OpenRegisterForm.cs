/*
 * Shows the shift-opening dialog, in which the logged-in cashier enters an opening cash amount,
 * picks a quick preset or goes back to login with Cancel. The Enter key and the Open button both
 * call OpenReg. OpenReg validates the amount, records the opening locally, then pushes it to the
 * server when online, and finishes with OK.
 */
using System.Drawing;
namespace TelsaBex.Forms;

public class OpenRegisterForm : Form
{
    public OpenRegisterForm()
    {
        var settings = Program.Database.LoadSettings();
        // Null branch or register names fall back to generic text, and both the header and the
        // info panel use the result.
        var branchName = settings.BranchName ?? "Branch";
        var registerName = settings.RegisterName ?? "Register";
        // Full name is preferred, then username, and "Cashier" is used when there is no user at
        // all.
        var cashierName = Program.Auth.CurrentUser?.FullName ?? Program.Auth.CurrentUser?.Username ?? "Cashier";

        Text = "Open Register";
        Size = new Size(480, 460);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        // With no control box the title bar offers no close button, so the dialog is left only
        // through Open or Back.
        ControlBox = false;

        var hdr = new Panel { Dock = DockStyle.Top, Height = 90, BackColor = Color.FromArgb(44, 62, 80) };
        hdr.Controls.Add(new Label { Text="🔓  Open Register", Font=new Font("Segoe UI",15,FontStyle.Bold), ForeColor=Color.White, Dock=DockStyle.Top, Height=46, TextAlign=ContentAlignment.MiddleCenter });
        hdr.Controls.Add(new Label { Text=branchName+"  ·  "+registerName, Font=new Font("Segoe UI",9), ForeColor=Color.FromArgb(149,165,166), Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleCenter });

        var pnlInfo = new Panel { Location=new Point(20,100), Size=new Size(430,80), BackColor=Color.FromArgb(248,249,250) };
        pnlInfo.BorderStyle = BorderStyle.FixedSingle;
        // Each call adds one row at vertical offset y: a grey caption from x=10 and a bold value
        // from x=130, 20px tall, so rows at 8, 30 and 52 fit the 80px panel.
        void AddInfo(int y, string icon, string label, string value, Color valColor)
        {
            pnlInfo.Controls.Add(new Label { Text=icon+" "+label, Font=new Font("Segoe UI",8), ForeColor=Color.FromArgb(127,140,141), Location=new Point(10,y), Size=new Size(120,20) });
            pnlInfo.Controls.Add(new Label { Text=value, Font=new Font("Segoe UI",9,FontStyle.Bold), ForeColor=valColor, Location=new Point(130,y), Size=new Size(285,20) });
        }
        AddInfo(8, "🏢", "Branch:", branchName, Color.FromArgb(44,62,80));
        AddInfo(30,"🖥", "Register:", registerName, Color.FromArgb(41,128,185));
        AddInfo(52, "👤", "Cashier:", cashierName, Color.FromArgb(39,174,96));

        var lastClosed = Program.Database.GetLastZReportTime();
        // An empty or null timestamp shows the placeholder; otherwise the text is parsed and
        // reformatted.
        var lblLast = new Label {
            Text = string.IsNullOrEmpty(lastClosed) ? "No previous shift recorded" : "Last shift closed: " + DateTime.Parse(lastClosed).ToString("dd MMM yyyy  HH:mm"),
            Font = new Font("Segoe UI",8.5f), ForeColor = Color.FromArgb(127,140,141),
            Location = new Point(20,190), Size = new Size(430,22), TextAlign = ContentAlignment.MiddleCenter
        };

        var lbl = new Label { Text = "Opening Cash Amount (KES):", Font = new Font("Segoe UI", 10), Location = new Point(60, 218), AutoSize = true };

        TextBox txtOpening = new TextBox {
            Font = new Font("Segoe UI", 18, FontStyle.Bold), Location = new Point(60,246), Size = new Size(345,45),
            Text = "0.00", TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.FixedSingle
        };
        txtOpening.GotFocus += (_, _) => { txtOpening.SelectAll(); };
        // Pressing Enter submits exactly as the Open button does.
        txtOpening.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) OpenReg(txtOpening); };

        // Quick amounts
        var pnlQuick = new Panel { Location = new Point(60,300), Size = new Size(345,36) };
        int qx = 0;
        // The zero preset is labelled "0"; the others use N0, so 5000 shows as "5,000" under a
        // culture with comma grouping.
        foreach (decimal amt in new[]{0m,1000m,2000m,5000m,10000m})
        {
            var q = new Button { Text=amt==0?"0":amt.ToString("N0"), Location=new Point(qx,0), Size=new Size(65,32),
                FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",8), BackColor=Color.FromArgb(236,240,241), Cursor=Cursors.Hand, FlatAppearance = { BorderSize = 1 } };
            // Each iteration captures its own amt, so each button writes its own amount, e.g.
            // "5,000.00" via N2, which OpenReg parses after dropping commas.
            q.Click += (_, _) => { txtOpening.Text = amt.ToString("N2"); };
            pnlQuick.Controls.Add(q);
            // A 65px button plus a 4px gap: the fifth button starts at 276 and ends at 341, inside
            // the 345px panel.
            qx += 69;
        }

        var btnOpen = new Button {
            Text = "🔓  Open Register  Start Shift",
            Location = new Point(60,350), Size = new Size(345,50),
            Font = new Font("Segoe UI",12,FontStyle.Bold), FlatStyle=FlatStyle.Flat,
            BackColor = Color.FromArgb(39,174,96), ForeColor=Color.White, Cursor=Cursors.Hand, FlatAppearance = { BorderSize = 0 }
        };
        btnOpen.Click += (_, _) => { OpenReg(txtOpening); };

        var btnBack = new Button {
            Text="← Back to Login", Location=new Point(60,410), Size=new Size(160,32),
            FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",9), ForeColor=Color.FromArgb(127,140,141),
            BackColor=Color.White, Cursor=Cursors.Hand, FlatAppearance = { BorderSize = 0 }
        };
        btnBack.Click += (_, _) => { this.DialogResult = DialogResult.Cancel; };

        // All controls use absolute positions, so the order they are added in does not affect
        // layout.
        Controls.AddRange(new Control[] { hdr, pnlInfo, lblLast, lbl, txtOpening, pnlQuick, btnOpen, btnBack });
        ActiveControl = txtOpening;
    }

    /// <summary>
    /// This is async void because it is called from event handlers. Text that will not parse shows
    /// a warning and keeps the dialog open; otherwise the register is opened locally before any
    /// server call.
    /// </summary>
    private async void OpenReg(TextBox txt)
    {
        if (!decimal.TryParse(txt.Text.Replace(",",""), out decimal amt))
        { MessageBox.Show("Enter a valid opening cash amount.", "Invalid", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // With no logged-in user the opening is recorded with user id 0.
        int uid = Program.Auth.CurrentUser?.Id ?? 0;
        Program.Database.OpenRegister(amt, uid);

        if (Program.Api.IsOnline)
        {
            // A failed server push is ignored; the local opening stands and the dialog still
            // closes with OK.
            try {
                var settings = Program.Database.LoadSettings();
                await Program.Api.SyncRegisterOpenAsync(settings.RegisterId, amt, uid);
            } catch (Exception) { /* sync failed — continue anyway */ }
        }

        this.DialogResult = DialogResult.OK;
        Close();
    }
}
