using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelsaBex.Models;
using TelsaBex.Services;

namespace TelsaBex.Forms
{
    /// <summary>
    /// Terminal settings: server, branch / register / default location, printers,
    /// sync, business details, M-Pesa keys and feature switches. Saved with
    /// Program.Database.SaveSettings; returns DialogResult.OK on save.
    /// Branch, register and location are picked from the server's lists when it
    /// answers, and can always be typed in (id + name) when it does not.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Combo item: Id and Name are copied into the id and name fields, while Text is what the
        /// list shows.
        /// </summary>
        private sealed class Pick
        {
            public int Id; public string Name = ""; public string Text = "";
            public override string ToString() => Text;
        }

        private static readonly Font   BodyFont = new Font("Segoe UI", 9.5f);
        private static readonly Color  Navy     = Color.FromArgb(31, 60, 94);
        private static readonly Color  Slate    = Color.FromArgb(52, 73, 94);

        private readonly Panel _body;
        private int _y = 8;
        /// <summary>
        /// Set while Fill repopulates a picker, so the SelectedIndexChanged handlers ignore the
        /// clearing and reselection and do not overwrite the id and name fields or start another
        /// load.
        /// </summary>
        private bool _filling;
        private int _tenantId;
        private readonly string _savedUrl;

        private readonly TextBox  _txtUrl        = Entry(330, "txtCloudUrl");
        private readonly Button   _btnReload     = SmallButton("↻ Lists", 88, "btnReload");
        private readonly Label    _lblServer     = new Label { AutoSize = true, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(127, 140, 141) };
        private readonly ComboBox _cboBusiness   = Combo(430, "cboBusiness");
        private readonly ComboBox _cboBranch     = Combo(200, "cboBranch");
        private readonly ComboBox _cboRegister   = Combo(200, "cboRegister");
        private readonly ComboBox _cboLocation   = Combo(200, "cboLocation");
        private readonly NumericUpDown _numBranch   = Number(70, 0, 999999999, "numBranchId");
        private readonly NumericUpDown _numRegister = Number(70, 0, 999999999, "numRegisterId");
        private readonly NumericUpDown _numLocation = Number(70, 0, 999999999, "numLocationId");
        private readonly TextBox  _txtBranchName   = Entry(148, "txtBranchName");
        private readonly TextBox  _txtRegisterName = Entry(148, "txtRegisterName");
        private readonly TextBox  _txtLocationName = Entry(148, "txtLocationName");
        private readonly TextBox  _txtPrinter    = Entry(380, "txtPrinter");
        private readonly TextBox  _txtA4Printer  = Entry(380, "txtA4Printer");
        private readonly ComboBox _cboReceiptType = Combo(120, "cboReceiptType");
        private readonly CheckBox _chkAutoPrint  = Check("Print the receipt automatically after each sale", "chkAutoPrint");
        /// <summary>
        /// The sync interval is limited to 5–3600 seconds.
        /// </summary>
        private readonly NumericUpDown _numSync  = Number(80, 5, 3600, "numSyncInterval");
        private readonly TextBox  _txtBizName    = Entry(430, "txtBusinessName");
        private readonly TextBox  _txtBizAddress = Entry(430, "txtBusinessAddress");
        private readonly TextBox  _txtKraPin     = Entry(200, "txtKraPin");
        private readonly TextBox  _txtMpesaKey   = Entry(430, "txtMpesaStoreKey");
        private readonly TextBox  _txtMpesaCode  = Entry(200, "txtMpesaShortcode");
        private readonly TextBox  _txtMpesaSecret = Entry(430, "txtMpesaSecret");
        private readonly CheckBox _chkLoyalty    = Check("Loyalty points", "chkLoyalty");
        private readonly CheckBox _chkBatches    = Check("Batch tracking", "chkBatchTracking");

        public SettingsForm()
        {
            Text            = "Settings";
            ClientSize      = new Size(640, 700);
            StartPosition   = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false; MinimizeBox = false;
            BackColor       = Color.White;
            KeyPreview      = true;

            // ── Header ──
            var header = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Navy };
            header.Controls.Add(new Label { Text = "⚙  Settings", Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0) });

            // ── Buttons ──
            var btnBar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.FromArgb(248, 249, 250), Padding = new Padding(16, 10, 16, 10) };
            var tbl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            var btnSave = new Button { Name = "btnSave", Text = "💾  Save", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(39, 174, 96), ForeColor = Color.White, Cursor = Cursors.Hand, Margin = new Padding(0, 0, 6, 0) };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += (s, e) => Save();
            var btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(189, 195, 199), ForeColor = Color.White, Cursor = Cursors.Hand, Margin = new Padding(6, 0, 0, 0) };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            tbl.Controls.Add(btnSave, 0, 0);
            tbl.Controls.Add(btnCancel, 1, 0);
            btnBar.Controls.Add(tbl);
            // Esc triggers the Cancel button.
            CancelButton = btnCancel;

            _body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };

            // ── Server and store ──
            Section("🌐  Server and store");
            Row("Cloud URL", _txtUrl, _btnReload);
            // Row has already advanced _y by 34, so this places the status label just under the
            // URL row and reserves 18 pixels for it.
            _lblServer.Location = new Point(170, _y - 6); _body.Controls.Add(_lblServer); _y += 18;
            Row("Business", _cboBusiness);
            Row("Branch", _cboBranch, _numBranch, _txtBranchName);
            Row("Register", _cboRegister, _numRegister, _txtRegisterName);
            Row("Default location", _cboLocation, _numLocation, _txtLocationName);

            // ── Printing ──
            Section("🖨  Printing");
            Row("Receipt printer", _txtPrinter, PickPrinterButton(_txtPrinter, "Receipt Printer", "btnPickPrinter"));
            Row("A4 printer", _txtA4Printer, PickPrinterButton(_txtA4Printer, "A4 Printer", "btnPickA4Printer"));
            _cboReceiptType.Items.AddRange(new object[] { "thermal", "a4" });
            Row("Receipt type", _cboReceiptType);
            Row("", _chkAutoPrint);

            // ── Sync ──
            Section("🔄  Sync");
            Row("Interval (seconds)", _numSync);

            // ── Business ──
            Section("🏪  Business (receipt header)");
            Row("Name", _txtBizName);
            Row("Address", _txtBizAddress);
            Row("KRA PIN", _txtKraPin);

            // ── M-Pesa ──
            Section("📱  M-Pesa");
            // The shared secret is masked on screen.
            _txtMpesaSecret.UseSystemPasswordChar = true;
            Row("Store key", _txtMpesaKey);
            Row("Shortcode", _txtMpesaCode);
            Row("Shared secret", _txtMpesaSecret);

            // ── Features ──
            Section("✨  Features");
            Row("", _chkLoyalty);
            Row("", _chkBatches);

            // Docked controls added later are laid out first, so the header and button bar take
            // the top and bottom and the Fill body gets what is left.
            Controls.Add(_body);
            Controls.Add(btnBar);
            Controls.Add(header);

            // ── Values ──
            var st = Program.Database.LoadSettings();
            // A missing or unparsable value leaves _tenantId at 0, meaning no business chosen.
            int.TryParse(Program.Database.GetSetting("tenant_id", "0"), out _tenantId);
            _txtUrl.Text          = _savedUrl = st.CloudUrl.TrimEnd('/');
            SetNumber(_numBranch, st.BranchId);           _txtBranchName.Text   = st.BranchName;
            SetNumber(_numRegister, st.RegisterId);       _txtRegisterName.Text = st.RegisterName;
            SetNumber(_numLocation, st.DefaultLocationId); _txtLocationName.Text = st.DefaultLocationName;
            _txtPrinter.Text      = st.PrinterName;
            _txtA4Printer.Text    = st.A4PrinterName;
            // Any stored value other than "a4" shows as thermal, so the receipt type always has a
            // selection.
            _cboReceiptType.SelectedItem = st.ReceiptType == "a4" ? "a4" : "thermal";
            _chkAutoPrint.Checked = st.PrintReceiptAutomatically;
            SetNumber(_numSync, st.SyncIntervalSeconds);
            _txtBizName.Text      = st.BusinessName;
            _txtBizAddress.Text   = st.BusinessAddress;
            _txtKraPin.Text       = st.BusinessKraPin;
            _txtMpesaKey.Text     = st.MpesaStoreKey;
            _txtMpesaCode.Text    = st.MpesaShortcode;
            _txtMpesaSecret.Text  = st.MpesaSharedSecret;
            _chkLoyalty.Checked   = st.LoyaltyEnabled;
            _chkBatches.Checked   = st.BatchTrackingEnabled;

            // ── Server lists: pickers that fill the id + name fields ──
            _cboBusiness.SelectedIndexChanged += async (s, e) =>
            {
                // Choosing a business replaces the tenant and reloads branches, which in turn
                // reload registers and locations.
                if (_filling || _cboBusiness.SelectedItem is not Pick b) return;
                _tenantId = b.Id;
                await LoadBranchesAsync(NewApi());
            };
            _cboBranch.SelectedIndexChanged += async (s, e) =>
            {
                if (_filling || _cboBranch.SelectedItem is not Pick b) return;
                // The id and name fields are written before the await, so they hold the pick even
                // if the form closes during the reload.
                SetNumber(_numBranch, b.Id); _txtBranchName.Text = b.Name;
                await LoadBranchListsAsync(NewApi(), b.Id);
            };
            _cboRegister.SelectedIndexChanged += (s, e) =>
            {
                if (!_filling && _cboRegister.SelectedItem is Pick r) { SetNumber(_numRegister, r.Id); _txtRegisterName.Text = r.Name; }
            };
            _cboLocation.SelectedIndexChanged += (s, e) =>
            {
                if (!_filling && _cboLocation.SelectedItem is Pick l) { SetNumber(_numLocation, l.Id); _txtLocationName.Text = l.Name; }
            };
            _btnReload.Click += async (s, e) => await LoadListsAsync();
            // Lists load once the dialog is visible, so a slow server does not delay opening it.
            Shown += async (s, e) => await LoadListsAsync();
        }

        // ── Save ──
        private void Save()
        {
            var url = _txtUrl.Text.Trim().TrimEnd('/');
            // Only absolute http or https addresses are accepted; anything else keeps the dialog
            // open with focus on the URL.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                MessageBox.Show("Enter the server address, e.g. http://server:5000", "Cloud URL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtUrl.Focus();
                return;
            }

            // Reloading keeps settings this form does not edit; only the fields below are
            // overwritten.
            var st = Program.Database.LoadSettings();   // keeps what this form does not edit
            st.CloudUrl                  = url;
            // The numeric ranges top out at 999999999, so the decimal-to-int casts cannot
            // overflow.
            st.BranchId                  = (int)_numBranch.Value;
            st.BranchName                = _txtBranchName.Text.Trim();
            st.RegisterId                = (int)_numRegister.Value;
            st.RegisterName              = _txtRegisterName.Text.Trim();
            st.DefaultLocationId         = (int)_numLocation.Value;
            // The location name is dropped when no location id is set, so a name is never saved
            // without an id.
            st.DefaultLocationName       = st.DefaultLocationId > 0 ? _txtLocationName.Text.Trim() : "";
            st.PrinterName               = _txtPrinter.Text.Trim();
            st.A4PrinterName             = _txtA4Printer.Text.Trim();
            st.ReceiptType               = _cboReceiptType.SelectedItem as string ?? "thermal";
            // Both auto-print properties get the same value.
            st.PrintReceiptAutomatically = st.AutoPrintReceipt = _chkAutoPrint.Checked;
            st.SyncIntervalSeconds       = (int)_numSync.Value;
            st.BusinessName              = _txtBizName.Text.Trim();
            st.BusinessAddress           = _txtBizAddress.Text.Trim();
            st.BusinessKraPin            = _txtKraPin.Text.Trim();
            st.MpesaStoreKey             = _txtMpesaKey.Text.Trim();
            st.MpesaShortcode            = _txtMpesaCode.Text.Trim();
            st.MpesaSharedSecret         = _txtMpesaSecret.Text.Trim();
            st.LoyaltyEnabled            = _chkLoyalty.Checked;
            st.BatchTrackingEnabled      = _chkBatches.Checked;

            Program.Database.SaveSettings(st);
            // A tenant of 0 is never written, so the stored value survives when no business was
            // picked.
            if (_tenantId > 0) Program.Database.SetSetting("tenant_id", _tenantId.ToString());
            Program.Api.SetBaseUrl(st.CloudUrl);   // the base URL is otherwise only applied at start-up

            DialogResult = DialogResult.OK;
            Close();
        }

        // ── Server lists ──
        private ApiService NewApi()
        {
            // The saved address is Program.Api's (signed in on the main screen: its token
            // reaches the locations list); an address typed but not saved yet gets its own client.
            var url = _txtUrl.Text.Trim().TrimEnd('/');
            // Exact string comparison; any difference from the saved address, even in case, gets a
            // separate client.
            if (url == _savedUrl) return Program.Api;
            var api = new ApiService();
            api.SetBaseUrl(url);
            return api;
        }

        private async Task LoadListsAsync()
        {
            // Disabled during a load so Reload cannot start an overlapping one; the finally
            // re-enables it unless the form is gone.
            _btnReload.Enabled = false;
            _lblServer.Text = "Contacting server…";
            try
            {
                var api = NewApi();
                // A malformed address skips the network check entirely and is treated as offline.
                bool online = Uri.IsWellFormedUriString(_txtUrl.Text.Trim(), UriKind.Absolute) && await api.CheckOnlineAsync();
                // The form can be closed while awaiting; every await is followed by an IsDisposed
                // check before any control is touched.
                if (IsDisposed) return;
                // All four pickers are emptied before the online check result is used, so lists
                // from an earlier address never linger; Fill disables a picker left empty.
                Fill(_cboBusiness, new List<Pick>(), 0);
                Fill(_cboBranch, new List<Pick>(), 0);
                Fill(_cboRegister, new List<Pick>(), 0);
                Fill(_cboLocation, new List<Pick>(), 0);
                if (!online) { _lblServer.Text = "Server not answering — type the ids and names."; return; }

                var businesses = await api.FetchBusinessesAsync();
                if (IsDisposed) return;
                // A business is chosen automatically only when none is stored and the server lists
                // exactly one.
                if (_tenantId == 0 && businesses.Count == 1) _tenantId = businesses[0].TenantId;
                Fill(_cboBusiness, businesses.Select(b => new Pick { Id = b.TenantId, Name = b.Name, Text = b.Name }).ToList(), _tenantId);
                await LoadBranchesAsync(api);
                if (!IsDisposed) _lblServer.Text = "Connected — pick from the lists or type the ids.";
            }
            finally { if (!IsDisposed) _btnReload.Enabled = true; }
        }

        private async Task LoadBranchesAsync(ApiService api)
        {
            // With no tenant the branch list is empty, but registers and locations are still
            // fetched for the typed branch id.
            var branches = _tenantId > 0 ? await api.FetchBranchesForTenantAsync(_tenantId) : new List<(int Id, string Name, string Code)>();
            if (IsDisposed) return;
            // The branch already in the id field is preselected; Fill's guard keeps this from
            // firing the branch handler.
            Fill(_cboBranch, branches.Select(b => new Pick { Id = b.Id, Name = b.Name, Text = $"{b.Name}  ({b.Id})" }).ToList(), (int)_numBranch.Value);
            await LoadBranchListsAsync(api, (int)_numBranch.Value);
        }

        private async Task LoadBranchListsAsync(ApiService api, int branchId)
        {
            var registers = await api.FetchRegistersAsync(branchId);
            var locations = await api.FetchLocationsForBranchAsync(branchId);
            if (IsDisposed) return;
            Fill(_cboRegister, registers.Select(r => new Pick { Id = r.Id, Name = r.Name, Text = $"{r.Name}  ({r.Id})" }).ToList(), (int)_numRegister.Value);
            Fill(_cboLocation, locations.Select(l => new Pick { Id = l.Id, Name = l.LocationName, Text = $"{l.LocationName}  ({l.Id})" }).ToList(), (int)_numLocation.Value);
        }

        private void Fill(ComboBox cbo, List<Pick> items, int selectId)
        {
            _filling = true;
            cbo.Items.Clear();
            foreach (var p in items) cbo.Items.Add(p);
            // When no item has selectId, the selection is null and the id and name fields keep
            // what was typed.
            cbo.SelectedItem = items.FirstOrDefault(p => p.Id == selectId);
            cbo.Enabled = items.Count > 0;
            _filling = false;
        }

        // ── Layout helpers ──
        private void Section(string title)
        {
            _y += 6;
            _body.Controls.Add(new Label { Text = title, Location = new Point(14, _y), AutoSize = true,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Navy });
            _y += 28;
        }

        /// <summary>
        /// Captions sit at x 24; controls start at x 170 with 6 pixels between them, and rows are
        /// 34 apart. An empty caption adds no label.
        /// </summary>
        private void Row(string caption, params Control[] controls)
        {
            if (caption.Length > 0)
                _body.Controls.Add(new Label { Text = caption, Location = new Point(24, _y + 4), Size = new Size(140, 20), Font = BodyFont, ForeColor = Slate });
            int x = 170;
            foreach (var c in controls) { c.Location = new Point(x, _y); _body.Controls.Add(c); x += c.Width + 6; }
            _y += 34;
        }

        private Button PickPrinterButton(TextBox target, string title, string name)
        {
            var btn = SmallButton("…", 44, name);
            btn.Click += (s, e) =>
            {
                using var picker = new PrinterPickerForm(title);
                // Cancelling the picker leaves the printer name unchanged.
                if (picker.ShowDialog(this) == DialogResult.OK) target.Text = picker.SelectedPrinter;
            };
            return btn;
        }

        /// <summary>
        /// NumericUpDown.Value throws outside Minimum..Maximum, so stored values are clamped first;
        /// a sync interval of 2 shows as 5, and 5000 shows as 3600.
        /// </summary>
        private static void SetNumber(NumericUpDown n, int v) => n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, v));

        private static TextBox Entry(int width, string name) =>
            new TextBox { Name = name, Width = width, Font = BodyFont, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(245, 246, 250) };

        private static ComboBox Combo(int width, string name) =>
            new ComboBox { Name = name, Width = width, Font = BodyFont, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };

        private static NumericUpDown Number(int width, int min, int max, string name) =>
            new NumericUpDown { Name = name, Width = width, Font = BodyFont, Minimum = min, Maximum = max, BorderStyle = BorderStyle.FixedSingle };

        private static CheckBox Check(string text, string name) =>
            new CheckBox { Name = name, Text = text, AutoSize = true, Font = BodyFont, ForeColor = Slate };

        private static Button SmallButton(string text, int width, string name)
        {
            var b = new Button { Name = name, Text = text, Width = width, Height = 26, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(236, 240, 241), ForeColor = Slate, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }
    }
}
