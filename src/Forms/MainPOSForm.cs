/*
 * Main POS window: holds the cart, settings, selected location and customer, plus the form's
 * controls and timers, and wires startup. The constructor loads settings, builds the layout, hooks
 * closing, keyboard and sync handlers, and adds a trial banner for a valid trial license.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TelsaBex.Models;
using TelsaBex.Helpers;
using TelsaBex.Services;
using System.Timers;
using Microsoft.Data.Sqlite;
using Dapper;

namespace TelsaBex.Forms
{
    public partial class MainPOSForm : Form
    {
        private AppSettings _settings;
        private Location _selectedLocation;
        private Customer? _selectedCustomer = null; // null = Walk-in
        private ListBox _searchDropdown = null!;
        private System.Windows.Forms.Timer _searchTimer = null!;
        private string? _returnOriginalTxNumber = null;
        private System.Windows.Forms.Timer _toastTimer = null!;

        // ── State ─────────────────────────────────────────────────
        private List<CartItem> _cart = new();
        private List<Button>   _locationButtons = new();
        /// <summary>
        /// Panels paired with a number, and function-key definitions that start as an empty array.
        /// </summary>
        private List<(Panel,int)> fkPanels = new();
        private (string Key,string Label,int Number)[] fkeyDefs = new (string,string,int)[0];
        private Dictionary<int,string> shiftFkeyDefs = new();
        private string? _currentTxnId => _cart.Count > 0 ? "cart" : null; // a sale is in progress

        // ── Controls ──────────────────────────────────────────────
        private Panel          pnlLocations  = new();
        private TextBox        txtSearch     = new();
        private DataGridView   dgvCart        = new();
        private Label          lblSubtotalVal = new();
        private Label          lblVatVal      = new();
        private Label          lblDiscountVal = new();
        private Label          lblTotalVal    = new();
        private Label          lblBlueSub     = new();
        private Label          lblBlueVat     = new();
        private Label          lblBlueTotal   = new();
        private Label          lblReceiptEcho = new();
        private Label          lblDiscInfo    = new();
        private DataGridView   dgvReceipt     = new();
        private Label          lblStatusOnline = new();
        private Label          lblStatusTime   = new();
        private Label          lblStatusTx     = new();
        private Label          lblCashBal     = new();
        private Label          lblRegInfo     = new();
        private System.Windows.Forms.Timer tmrClock  = new();
        private System.Windows.Forms.Timer tmrStatus = new();
        private List<Product> _searchResults = new();

        public MainPOSForm(SolroVia.Licensing.LicenseInfo? licenseInfo = null)
        {
            // Settings are loaded before InitializeComponent runs.
            _settings = Program.Database.LoadSettings();
            InitializeComponent();
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1024, 600);
            ScreenScale.Initialize(this);
            FormClosing += MainPOSForm_FormClosing;
            // Both Shown handlers run on first display; this one yields at its first await, so the
            // second may start before the unsaved sale is restored.
            Shown += async (s, e) => await RestoreUnsavedSaleAsync();
            KeyDown += OnShiftKeyDown;
            KeyUp += OnShiftKeyUp;

            // Trial banner
            if (licenseInfo?.Type == SolroVia.Licensing.LicenseType.Trial && licenseInfo.IsValid)
            {
                Controls.Add(new TrialBannerPanel(licenseInfo));
            }

            LoadLocations();
            SetupSyncEvents();
            UpdateTotals();
            Shown += async (s, e) =>
            {
                RefreshCart();
                txtSearch.Focus();
                // Register data is fetched after the cart and focus are set, and only when online.
                await UpdateRegisterBalance();
            };
            // Redraws the cart once a resize finishes, not during the drag.
            ResizeEnd += (s, e) => RefreshCart();
        }
    }
}
