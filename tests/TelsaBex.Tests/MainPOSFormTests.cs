/*
 * Drives the real sale screen as a cashier would: each test signs in through LoginForm, works
 * MainPOSForm with keys, clicks and barcode scans, and checks the cart, labels and database
 * afterwards. All of this runs through the Ui helper. Ui.Run posts each test body to one
 * long-lived STA thread with a message loop. A 100 ms timer on that thread matches open forms
 * against answers queued with On and OnMessage. Private fields and methods are read and called by
 * reflection. A test must queue the answer before the key or click that opens a dialog, because a
 * modal dialog blocks the calling code until the timer acts on it. When the body ends, Run fails
 * on any unanswered or never-opened dialog, and CloseAll empties carts and disposes forms so the
 * next test starts from nothing open.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using TelsaBex.Forms;
using TelsaBex.Models;

namespace TelsaBex.Tests;

// The sale screen (issue 7): each test logs in through LoginForm as Program does, against the stand-in server,
// and works MainPOSForm with its keys, buttons and the dialogs it opens.
[Collection("App")]
public class MainPOSFormTests
{
    private readonly AppFixture _app;
    public MainPOSFormTests(AppFixture app) { _app = app; }

    [Fact]
    public void ScreenOpensFullSizeWithAllItsParts() => Ui.Run(() =>
    {
        var pos = Ui.Login();

        // The screen asks to be maximised; under xvfb-run no window manager grants it, so grant it as one would
        if (pos.WindowState != FormWindowState.Maximized) { pos.Bounds = Screen.PrimaryScreen.WorkingArea; Ui.Pump(300); }
        // The client area in screen coordinates, so controls at any nesting depth can be compared
        // against it directly.
        var client = pos.RectangleToScreen(pos.ClientRectangle);
        // A control counts as shown only if it is visible, has a non-zero width and its whole
        // rectangle is inside the client area, so a part pushed past the edge by layout fails.
        bool Shown(Control c) => c.Visible && c.Width > 0 && client.Contains(c.RectangleToScreen(c.ClientRectangle));
        Assert.True(Shown(Ui.Field<DataGridView>(pos, "dgvReceipt")));
        Assert.True(Shown(Ui.Field<DataGridView>(pos, "dgvCart")));
        Assert.True(Shown(Ui.Field<Label>(pos, "lblBlueTotal")));
        Assert.True(Ui.Field<List<Button>>(pos, "_locationButtons").All(Shown));
        Assert.True(Ui.Field<List<(Panel, int)>>(pos, "fkPanels").All(p => Shown(p.Item1)));
        Assert.Contains(Ui.All<Label>(pos), l => l.Text == "Sales" && l.Visible);
        Assert.Contains(Ui.All<Label>(pos), l => l.Text == "Admin" && l.Visible);
        Assert.True(Shown(Ui.Field<TextBox>(pos, "txtSearch")));
        Assert.Contains(Ui.All<Button>(pos), b => b.Text.Contains("Lookup") && b.Visible);
        // Sorting the names descending puts "Shop Floor" before "Back Store" ('S' > 'B'), so the
        // check does not depend on the order the tiles were built in.
        Assert.Equal(new[] { "Shop Floor", "Back Store" },
            Ui.Field<List<Button>>(pos, "_locationButtons").Select(b => ((Location)b.Tag).LocationName).OrderByDescending(n => n));
        Assert.Equal("Ksh0.00", Ui.Field<Label>(pos, "lblBlueTotal").Text);
        Assert.Equal("Ksh0.00", Ui.Field<Label>(pos, "lblBlueSub").Text);
        // The int in each tuple is the function-key number that the Shift test later looks tiles
        // up by.
        Assert.Equal(12, Ui.Field<List<(Panel, int)>>(pos, "fkPanels").Count);
        Assert.Equal("● Online", Ui.Field<Label>(pos, "lblStatusOnline").Text);
        Assert.Contains(Ui.All<Button>(pos), b => b.Name == "btnUnsynced" && b.Visible);
        Assert.Contains(Ui.All<Button>(pos), b => b.Text.Contains("PAYMENT") && b.Visible);
    });

    [Fact]
    public void LocationTileOrPickerChoosesWhereItemsAreSoldFrom() => Ui.Run(() =>
    {
        Program.Database.SetDefaultLocation(0, "");               // no default location set up
        var pos = Ui.Login();
        // No location chosen yet: scanning asks which one
        Ui.On<LocationPickerForm>(f => Ui.Click(f, "Back Store"));
        Ui.Scan(pos, "6161001001015");
        Assert.Equal("BACK", Ui.Cart(pos).Single().LocationCode);

        // A tile click switches the location for the next items
        Ui.Field<List<Button>>(pos, "_locationButtons").First(b => ((Location)b.Tag).LocationCode == "MAIN").PerformClick();
        Assert.Contains("Shop Floor", Ui.All<Label>(pos).Single(l => l.Name == "lblLocSel").Text);
        Ui.Scan(pos, "6161001001039");
        // The first line keeps BACK after the switch: each cart line records the location it was
        // added from.
        Assert.Equal(new[] { "BACK", "MAIN" }, Ui.Cart(pos).Select(c => c.LocationCode));
    });

    [Fact]
    public void TypingScanningAndF2BrowserAddItems() => Ui.Run(() =>
    {
        var pos = Ui.Login();
        Ui.PickLocation(pos, "MAIN");

        Ui.Scan(pos, "6161001001022");                        // barcode + Enter
        var search = Ui.Field<TextBox>(pos, "txtSearch");
        search.Text = "Maize";                                 // typing: the dropdown finds one product
        // The dropdown field turns non-null once the type-ahead search has run; Enter then adds
        // its single match.
        Ui.Until(() => Ui.Field<ListBox?>(pos, "_searchDropdown") != null, "the search dropdown");
        Ui.Key(pos, Keys.Enter, search);

        // Enter straight after typing, before the type-ahead search runs: the text as typed is what is added
        search.Text = "Fresh";
        // The dropdown for "Fresh" is open when the text changes to "Exercise". Enter comes before
        // a new search, and the cart gets the book, not the milk.
        Ui.Until(() => Ui.Field<ListBox?>(pos, "_searchDropdown") != null, "the search dropdown");
        search.Text = "Exercise";
        Ui.Key(pos, Keys.Enter, search);

        // A search in the list opened by Enter with several matches shows the chosen location's stock
        string maizeStock = "";
        // Answers the browser that Enter on "il" opens with two matches. It filters to Maize,
        // reads the stock column as text, and cancels, so nothing is added.
        Ui.On<ProductBrowserForm>(f =>
        {
            var grid = Ui.All<DataGridView>(f).First();
            Ui.Field<TextBox>(f, "txtSearch").Text = "Maize";
            maizeStock = (string)grid.Rows[0].Cells[3].Value;
            Ui.Click(f, "Cancel");
        });
        search.Text = "il";                                    // Fresh Milk (MILK-500) and Cooking Oil (OIL-1L)
        Ui.Until(() => Ui.Field<ListBox?>(pos, "_searchDropdown") != null, "the search dropdown");
        Ui.Key(pos, Keys.Enter, search);
        search.Text = "";
        // The browser's stock must equal the database search for location 31 with the same format,
        // where "0.##" drops trailing zeros (40 shows as "40", 2.5 as "2.5").
        Assert.Equal(Program.Database.SearchProducts("Maize", 31).Single().StockQty.ToString("0.##"), maizeStock);

        Ui.On<ProductBrowserForm>(f =>
        {
            var grid = Ui.All<DataGridView>(f).First();
            // Sorting before the pick means the selected row index no longer matches the original
            // list order, so Select must add the product shown in that row.
            grid.Sort(grid.Columns[1], System.ComponentModel.ListSortDirection.Descending);   // a click on the name header
            Ui.Select(grid, grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[1].Value == "Cooking Oil 1L").Index);
            Ui.Click(f, "Select");
        });
        Ui.Key(pos, Keys.F2);

        Assert.Equal(new[] { "Fresh Milk 500ml", "Maize Flour 2kg", "Exercise Book A5 96pg", "Cooking Oil 1L" }, Ui.Cart(pos).Select(c => c.Name));
        // 685 is the four lines summed. Milk is 65, flour 210 and the book 60 per the other tests,
        // which leaves 350 for the oil.
        Assert.Equal("Ksh685.00", Ui.Field<Label>(pos, "lblBlueTotal").Text);
    });

    [Fact]
    public void HoldWithF3OrF11AndRecallWithF4() => Ui.Run(() =>
    {
        var pos = Ui.Login();
        Ui.PickLocation(pos, "MAIN");
        Ui.Scan(pos, "6161001001022");

        Ui.On<HoldCartForm>(f => Ui.Click(f, "Hold Transaction"));
        Ui.Key(pos, Keys.F3);
        Assert.Empty(Ui.Cart(pos));

        Ui.Scan(pos, "6161001001039");
        Ui.On<HoldCartForm>(f => Ui.Click(f, "Hold Transaction"));
        Ui.Key(pos, Keys.F11);
        Assert.Empty(Ui.Cart(pos));

        Ui.Scan(pos, "6161001001053");
        Ui.On<HoldCartForm>(f => Ui.Click(f, "Hold Transaction"));
        Ui.Key(pos, Keys.F3);

        // The holds sorted by their total, as a click on its header sorts them: the rows picked are the holds acted on
        Ui.OnMessage("Confirm", "Yes");
        Ui.On<RecallCartForm>(f =>
        {
            var grid = Ui.All<DataGridView>(f).First();
            // Sorts again before each search, so the row found by total is one of the rows the
            // grid holds after the discard has changed it.
            int Row(string total)
            {
                grid.Sort(grid.Columns[3], System.ComponentModel.ListSortDirection.Descending);
                return grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[3].Value == total).Index;
            }
            Ui.Select(grid, Row("KES 60.00"));                    // the book
            Ui.Click(f, "Discard");
            Ui.Select(grid, Row("KES 65.00"));                    // the milk, the oldest hold
            Ui.Click(f, "Recall to Cart");
        });
        Ui.Key(pos, Keys.F4);
        Assert.Equal("Fresh Milk 500ml", Ui.Cart(pos).Single().Name);

        // A recall never drops the sale on the screen
        Ui.OnMessage("Active Transaction", "OK");
        Ui.Key(pos, Keys.F4);
        Assert.Equal("Fresh Milk 500ml", Ui.Cart(pos).Single().Name);
        // Only the flour's hold is left for the signed-in user: the book was discarded and the
        // milk recalled.
        Assert.Equal(210m, Program.Database.GetHeldCarts(Program.Auth.CurrentUser!.Id.ToString()).Single().total);   // the flour
    });

    [Fact]
    public void CartLeftOpenIsOfferedBackAtTheNextStart() => Ui.Run(() =>
    {
        var pos = Ui.Login();
        Ui.PickLocation(pos, "MAIN");
        Ui.Scan(pos, "6161001001015");
        Ui.Scan(pos, "6161001001015");
        // 144 is 2 × 80 less 10%, so the promotion is worked out on the merged quantity, not per
        // scan.
        Assert.Equal(144m, Ui.Cart(pos).Single().LineTotal);    // the 10% promotion follows the quantity
        Ui.Crash(pos);                                          // the program ends without closing the screen

        Ui.OnMessage("Restore Unsaved Transaction", "Yes");
        var next = Ui.Login();
        // The restore happens after the screen is shown, so the test waits for the cart to fill.
        Ui.Until(() => Ui.Cart(next).Count == 1, "the restored cart");
        Assert.Equal(2m, Ui.Cart(next).Single().Quantity);
    });

    [Fact]
    public void F6DiscountAsksForAManagerAndApplies() => Ui.Run(() =>
    {
        var pos = Ui.Login();
        Ui.PickLocation(pos, "MAIN");
        Ui.Scan(pos, "6161001001039");                         // 210.00

        Ui.On<ManagerAuthForm>(f => Ui.Authorise(f));
        Ui.On<DiscountForm>(f =>
        {
            Ui.All<TextBox>(f).Single().Text = "10";
            Ui.Click(f, "Apply Discount");
        });
        Ui.Key(pos, Keys.F6);

        // 10% of 210 is 21, leaving the 189 total checked next.
        Assert.Equal(21m, Ui.Cart(pos).Single().DiscountAmount);
        Assert.Equal("Ksh189.00", Ui.Field<Label>(pos, "lblBlueTotal").Text);
    });

    [Fact]
    public void RemoveAndVoidNeedAManager() => Ui.Run(() =>
    {
        var pos = Ui.Login();
        Ui.PickLocation(pos, "MAIN");
        Ui.Scan(pos, "6161001001022");
        Ui.Scan(pos, "6161001001039");
        Ui.Scan(pos, "6161001001053");

        Ui.On<ManagerAuthForm>(f => Ui.Click(f, "Cancel"));        // refused: nothing goes
        Ui.Click(pos, "VOID");
        Assert.Equal(3, Ui.Cart(pos).Count);

        Ui.On<ManagerAuthForm>(f => Ui.Authorise(f));
        var cart = Ui.Field<DataGridView>(pos, "dgvCart");
        // The header click sorts the cart grid, so the ✕ click below hits a row whose index
        // differs from its place in the cart list.
        Ui.Call(cart, "OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(0, -1, 5, 5,
            new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));                 // a click on the description header
        // Column 5 is the ✕ column; the row is found by its description after the sort.
        Ui.Call(cart, "OnCellClick", new DataGridViewCellEventArgs(5,
            cart.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "Fresh Milk 500ml").Index));   // ✕ on the milk
        Ui.Pump(100);
        Assert.Equal(new[] { "Maize Flour 2kg", "Exercise Book A5 96pg" }, Ui.Cart(pos).Select(c => c.Name));
        Ui.On<ManagerAuthForm>(f => Ui.Authorise(f));
        // Row 1 is the book here, since the flour is what remains after the VOID.
        Ui.Select(cart, 1);
        Ui.Click(pos, "VOID");

        Assert.Equal("Maize Flour 2kg", Ui.Cart(pos).Single().Name);

        // Escape voids the whole cart, and only with a manager's approval
        Ui.On<ManagerAuthForm>(f => Ui.Click(f, "Cancel"));
        Ui.Key(pos, Keys.Escape);
        Assert.Single(Ui.Cart(pos));
        Ui.On<ManagerAuthForm>(f => Ui.Authorise(f));
        Ui.Key(pos, Keys.Escape);
        Assert.Empty(Ui.Cart(pos));
    });

    [Fact]
    public void F7FindsACustomerAndQuickAddsOne() => Ui.Run(() =>
    {
        var pos = Ui.Login();
        var info = Ui.All<Label>(pos).Single(l => l.Name == "lblCustInfo");

        Ui.On<CustomerSearchForm>(f =>
        {
            // The card's children are captured before typing so the check below can see that the
            // new search disposes them.
            var card = Ui.Field<Panel>(f, "pnlCard").Controls.Cast<Control>().ToList();
            Ui.All<TextBox>(f).First().Text = "an";                 // Amina Hassan and Jane Wanjiku
            Assert.All(card, c => Assert.True(c.IsDisposed));     // the card shown before is let go
            var grid = Ui.All<DataGridView>(f).First();
            grid.Sort(grid.Columns[0], System.ComponentModel.ListSortDirection.Descending);   // a click on the name header
            Ui.Select(grid, grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "Jane Wanjiku").Index);
            Ui.Click(f, "Select Customer");
        });
        Ui.Key(pos, Keys.F7);
        Assert.Contains("Jane Wanjiku", info.Text);
        Assert.Equal(501, Ui.Field<Customer?>(pos, "_selectedCustomer")!.Id);

        // Both answers are queued before the click; each is matched to its form by type when it
        // opens.
        Ui.On<CustomerSearchForm>(f => Ui.Click(f, "New Customer"));
        Ui.On<QuickAddCustomerForm>(f =>
        {
            Ui.Field<TextBox>(f, "txtFirst").Text = "Grace";
            Ui.Field<TextBox>(f, "txtLast").Text = "Njeri";
            Ui.Field<TextBox>(f, "txtPhone").Text = "0799000111";
            Ui.Click(f, "Save Customer");
        });
        Ui.Click(pos, "+ Customer");
        var added = Ui.Field<Customer?>(pos, "_selectedCustomer")!;
        Assert.Equal("Grace Njeri", added.FullName);
        // The new customer's id must be above the highest id already known, and a phone search in
        // the database must find it.
        Assert.True(added.Id > 503);                            // the id the server gave it
        Assert.Contains(Program.Database.SearchCustomers("0799000111"), c => c.Id == added.Id);
        Assert.Contains("Grace Njeri", info.Text);
    });

    [Fact]
    public void F10CashInAndOutMoveTheTill() => Ui.Run(() =>
    {
        var pos = Ui.Login();
        Ui.Field<System.Windows.Forms.Timer>(pos, "tmrStatus").Stop();   // its 20 s refresh copies the server's balance over the till
        var before = Program.Database.GetRegisterState().CashBalance;

        Ui.On<CashDrawerForm>(f => Ui.Drawer(f, "CASH IN", "500"));
        Ui.OnMessage("Recorded", "OK");
        Ui.Key(pos, Keys.F10);
        Assert.Equal(before + 500m, Program.Database.GetRegisterState().CashBalance);

        Ui.On<CashDrawerForm>(f => Ui.Drawer(f, "CASH OUT", "200"));
        Ui.OnMessage("Recorded", "OK");
        Ui.Key(pos, Keys.F10);
        Assert.Equal(before + 300m, Program.Database.GetRegisterState().CashBalance);
    });

    [Fact]
    public void LookupListsTodaysReceiptsAndClearsEmptyUnsyncedOnes() => Ui.Run(() =>
    {
        var pos = Ui.Login();
        Ui.PickLocation(pos, "MAIN");
        Ui.Scan(pos, "6161001001053");
        Ui.QuickCash(pos);
        // Taken as the sale QuickCash just completed.
        var sold = Program.Database.GetTransactionsByDate(DateTime.Today).First();
        // A sale row without any line (the server refuses those) waits in the unsynced queue
        Program.Database.SaveTransaction(new Transaction
        {
            OfflineId = "POS-TEST-EMPTY-1", TransactionNumber = "TXN-TEST-EMPTY-1", BranchId = 10, LocationId = 31, RegisterId = 25,
            CashierId = 7, TransactionDate = DateTime.Now, TenderType = "CASH", Status = "COMPLETED", SyncStatus = "PENDING",
            Items = new List<TransactionItem>()
        });

        List<string> listed = new();
        Ui.On<ReportsForm>(f =>
        {
            // Column 1 of the report grid holds the transaction numbers.
            listed = Ui.All<DataGridView>(f).Single().Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value).ToList();
            f.Close();
        });
        Ui.Click(pos, "Lookup");

        Assert.Contains(sold.TransactionNumber, listed);
        Assert.Contains("TXN-TEST-EMPTY-1", listed);
        // Only the row without lines is voided; its local SyncStatus goes from PENDING to VOID.
        Assert.Equal("VOID", Program.Database.GetAllTransactions(1000).Single(t => t.OfflineId == "POS-TEST-EMPTY-1").SyncStatus);
    });

    [Fact]
    public void SyncButtonSyncsAndListsWhatIsStillUnsynced() => Ui.Run(() =>
    {
        // A sale made while the server could not be reached waits in the queue
        void SaveUnsynced(string n) => Program.Database.SaveTransaction(new Transaction
        {
            OfflineId = "POS-TEST-UNSYNCED-" + n, TransactionNumber = "TXN-TEST-UNSYNCED-" + n, BranchId = 10, LocationId = 31,
            RegisterId = 25, CashierId = 7, TransactionDate = DateTime.Now, TotalAmount = 60m, TaxTotal = 8.28m, Subtotal = 51.72m,
            TenderType = "CASH", AmountTendered = 60m, Status = "COMPLETED", SyncStatus = "PENDING", CreatedOffline = true,
            Items = new List<TransactionItem> { new() { ProductId = 105, ProductName = "Exercise Book A5 96pg", Sku = "BOOK-A5",
                LocationId = 31, Quantity = 1, UnitPrice = 60m, TaxRate = 16, TaxAmount = 8.28m, EtimsTaxCode = "B", LineTotal = 60m } }
        });
        SaveUnsynced("1");
        var pos = Ui.Login();
        var btn = Ui.All<Button>(pos).Single(b => b.Name == "btnUnsynced");

        // -1 marks "list not opened yet", so the wait below can tell the list appeared.
        int listedPending = -1;
        Ui.On<UnsyncedTransactionsForm>(f =>
        {
            // Read while the unsynced list is up, which is after the sync has run.
            listedPending = Program.Database.GetPendingCount();
            f.Close();
        });
        btn.PerformClick();
        // The button is re-enabled only once the sync work ends, so waiting on both avoids reading
        // its text mid-sync.
        Ui.Until(() => listedPending >= 0 && btn.Enabled, "the unsynced list after the sync");

        Assert.Equal(0, listedPending);
        Assert.Equal("↺  Sync", btn.Text);
        string SyncStatusOf(string n) => Program.Database.GetAllTransactions(500).Single(t => t.OfflineId == "POS-TEST-UNSYNCED-" + n).SyncStatus;
        Assert.Equal("SYNCED", SyncStatusOf("1"));

        // The sync dialog stays up with a summary of no failures, and its own buttons close it
        var status = Ui.Open<SyncStatusForm>().Single();
        // The summary must report at least one item OK and exactly zero errors.
        Assert.Matches("^✓ [1-9]\\d* OK .* ✗ 0 errors$", Ui.Field<Label>(status, "_lblSummary").Text);
        Assert.Equal("All data synced successfully", Ui.Field<Label>(status, "_lblSubtitle").Text);
        var dialog = status.RectangleToScreen(status.ClientRectangle);
        Assert.All(Ui.All<Button>(status).Where(b => b.Text is "Close" or "✕"), b => Assert.True(dialog.Contains(b.RectangleToScreen(b.ClientRectangle)), b.Text));

        // Re-Sync runs the sync again in the same dialog, so a sale queued since the first run is pushed
        SaveUnsynced("2");
        Ui.Click(status, "Re-Sync");
        // Each run adds a label starting "=== Complete", so two such labels mean the second run
        // has finished.
        Ui.Until(() => Ui.All<Label>(status).Count(l => l.Text.StartsWith("=== Complete")) == 2 && SyncStatusOf("2") == "SYNCED", "the second run");
        Ui.Click(status, "Close");
        Assert.Empty(Ui.Open<SyncStatusForm>());
    });

    [Fact]
    public void F1ShowsTheKeys() => Ui.Run(() =>
    {
        var pos = Ui.Login();
        List<string> keys = new();
        Ui.On<HelpForm>(f =>
        {
            keys = Ui.All<DataGridView>(f).Single().Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[0].Value} {r.Cells[1].Value}").ToList();
            Ui.Click(f, "Close");
        });
        Ui.Key(pos, Keys.F1);
        Assert.Contains("F12 Payment", keys);
        Assert.Contains("⇧ F10 Quotation", keys);
        Assert.Equal(16, keys.Count);
    });

    [Fact]
    public void F9LogsOutToTheLoginScreen() => Ui.Run(() =>
    {
        var pos = Ui.Login();
        Ui.Key(pos, Keys.F9);
        Ui.Until(() => Ui.Open<LoginForm>().Any(f => f.Visible), "the login screen");
        Assert.False(pos.Visible);
        Assert.Null(Program.Auth.CurrentUser);
    });

    [Fact]
    public void HoldingShiftTurnsF10AndF11IntoQuoteAndLayaway() => Ui.Run(() =>
    {
        var pos = Ui.Login();
        // Each panel's Tag is an (int, string, bool) tuple whose string is the caption compared
        // here.
        string Tile(int fn) => ((ValueTuple<int, string, bool>)Ui.Field<List<(Panel, int)>>(pos, "fkPanels").Single(p => p.Item2 == fn).Item1.Tag).Item2;

        // Passes ShiftKey together with the Shift modifier, as a real Shift press reaches
        // OnKeyDown.
        Ui.Key(pos, Keys.ShiftKey | Keys.Shift);
        Assert.Equal(("Quote", "Layaway", "Total"), (Tile(10), Tile(11), Tile(12)));

        // Clicking the shifted F10 tile opens the quotations
        Ui.On<QuoteForm>(f => f.Close());
        // Calls the panel's protected OnClick directly, as a mouse click would raise it.
        Ui.Call(Ui.Field<List<(Panel, int)>>(pos, "fkPanels").Single(p => p.Item2 == 10).Item1, "OnClick", EventArgs.Empty);

        Ui.KeyUp(pos, Keys.ShiftKey);
        Assert.Equal(("Drawer", "Suspend"), (Tile(10), Tile(11)));
    });
}

/// <summary>Works the program's real forms as a cashier would, on one UI thread with a message loop:
/// keys and clicks on the screen, and an answer for each dialog the program opens.</summary>
internal static class Ui
{
    /// <summary>
    /// One queued answer: What names it in failure messages, Match picks its form, and Act works
    /// that form. Optional answers may go unused, and Done marks one that has been used.
    /// </summary>
    private sealed class Answer
    {
        public string What = "";
        public Func<Form, bool> Match = _ => false;
        public Action<Form> Act = _ => { };
        public bool Optional, Done;
    }

    /// <summary>
    /// Queued answers, tried in order; the first unused one that matches a form wins.
    /// </summary>
    private static readonly List<Answer> Answers = new();
    private static readonly List<string> Unexpected = new();
    /// <summary>
    /// When each form was first seen visible and enabled; Tick times its delays from this.
    /// </summary>
    private static readonly Dictionary<Form, DateTime> Waiting = new();
    /// <summary>
    /// Answered forms receive no second answer. Cancelled forms were closed by the timer and are
    /// reported only once.
    /// </summary>
    private static readonly HashSet<Form> Answered = new(), Cancelled = new();

    public const string Manager = "manager", ManagerPassword = "Manager123";

    /// <summary>
    /// A hidden control made on the UI thread, used to post work to that thread and as the
    /// synchronisation context's invoke target.
    /// </summary>
    private static Control? _ui;

    /// <summary>Runs a test body on the UI thread (one for the whole run, pumping messages as the program's main
    /// thread does); fails on a dialog nobody answered or an answer whose dialog never opened.</summary>
    public static void Run(Action body)
    {
        // Created once and reused by every test, so forms and static services stay on one thread
        // across the run.
        StartUiThread();
        Exception? error = null;
        var done = new ManualResetEventSlim();
        // The body is posted to the UI thread, and the test's own thread blocks on done until it
        // finishes.
        _ui!.BeginInvoke(new Action(() =>
        {
            // Per-test state is cleared on the UI thread, where Tick also reads it, so the two
            // never overlap.
            Answers.Clear(); Unexpected.Clear(); Waiting.Clear(); Answered.Clear(); Cancelled.Clear();
            try
            {
                body();
                // Lets answers already posted by Tick run before the checks below.
                Pump(300);
                Assert.Empty(Unexpected);
                var missed = Answers.Where(a => !a.Done && !a.Optional).Select(a => a.What).ToList();
                Assert.True(missed.Count == 0, "never opened: " + string.Join(", ", missed));
            }
            catch (Exception ex) { error = Unexpected.Count > 0 ? new Exception("unexpected dialogs: " + string.Join(" | ", Unexpected), ex) : ex; }
            finally
            {
                // Runs even after a failure, so a left-open dialog or cart never carries into the
                // next test.
                CloseAll();
                done.Set();
            }
        }));
        if (!done.Wait(TimeSpan.FromMinutes(4))) throw new TimeoutException("the test did not finish on the UI thread");
        // Rethrows on the test thread and keeps the original stack trace.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    private static void StartUiThread()
    {
        // Only the first call starts the thread.
        if (_ui != null) return;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // The control is created on the new thread, so its handle, and every BeginInvoke on
            // it, belongs to that thread.
            _ui = new Control();
            _ui.CreateControl();
            // Mono posts every await continuation to one static control, made on whichever thread touched
            // WindowsFormsSynchronizationContext first; make it this thread's, as on the program's main thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The null-conditional skips this when the private static field is absent.
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, _ui);
            // The timer fires within whatever loop is pumping on this thread, including a modal
            // dialog's loop and DoEvents, so dialogs are answered while the code that opened them
            // is blocked.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) => Tick();
            timer.Start();
            ready.Set();
            // A message loop with no main form keeps running until the process ends.
            Application.Run();
        }) { IsBackground = true, Name = "UI" };
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Returns only after _ui is set, since Run uses it right away.
        ready.Wait();
    }

    private static void Tick()
    {
        // A copy, because answering or cancelling can close forms while the loop runs.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!f.Visible || f.IsDisposed || !f.Enabled) continue;   // disabled: a dialog is over it
            if (!Waiting.TryGetValue(f, out var since)) Waiting[f] = since = DateTime.Now;
            // For example, a form first seen at t=0 is left alone until the first tick after t=300
            // ms.
            if (DateTime.Now - since < TimeSpan.FromMilliseconds(300)) continue;   // let its Shown handlers run first
            var a = Answered.Contains(f) ? null : Answers.FirstOrDefault(x => !x.Done && x.Match(f));
            if (a != null)
            {
                a.Done = true;
                Answered.Add(f);
                // Posted, not run inline, so an act that opens another modal dialog does not block
                // the timer's Tick.
                f.BeginInvoke(new Action(() =>
                {
                    try { a.Act(f); }
                    catch (Exception ex) { Unexpected.Add($"answering {a.What}: {ex.Message}"); f.DialogResult = DialogResult.Cancel; }
                }));
                continue;
            }
            // Non-modal forms, and modal ones open less than 20 s, are left alone.
            if (!f.Modal || DateTime.Now - since < TimeSpan.FromSeconds(20)) continue;
            if (Cancelled.Contains(f)) continue;
            // A modal form nobody answered is cancelled at the first tick after 20 s; an answered
            // one still open after 60 s is cancelled too. Its label text is kept for the failure
            // message.
            if (!Answered.Contains(f) || DateTime.Now - since > TimeSpan.FromSeconds(60))   // nobody answered, or the answer left it open
            {
                Unexpected.Add($"{f.GetType().Name} '{f.Text}': " + string.Join(" ", All<Label>(f).Select(l => l.Text).Where(t => t.Length > 0)));
                Answered.Add(f);
                Cancelled.Add(f);
                f.DialogResult = DialogResult.Cancel;
            }
        }
    }

    /// <summary>Answers the next open form of type T (optionally one that matches) with act.</summary>
    public static void On<T>(Action<T> act, Func<T, bool>? match = null, bool optional = false) where T : Form =>
        Answers.Add(new Answer { What = typeof(T).Name, Match = f => f is T t && (match == null || match(t)), Act = f => act((T)f), Optional = optional });

    /// <summary>Answers the next message box whose caption contains caption by clicking button.</summary>
    public static void OnMessage(string caption, string button, bool optional = false, Action<string>? read = null) =>
        Answers.Add(new Answer
        {
            What = $"message '{caption}'", Optional = optional,
            Match = f => f.GetType().Name == "MessageBoxForm" && f.Text.Contains(caption),
            Act = f => { read?.Invoke(MessageText(f)); Click(f, button); }
        });

    /// <summary>
    /// Reads the box's private text field by reflection and falls back to the caption when that
    /// field is missing.
    /// </summary>
    public static string MessageText(Form box) =>
        box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box) as string ?? box.Text;

    /// <summary>
    /// Pumps messages while it waits, so the UI work being waited for can run; the timeout names
    /// what was awaited and any unexpected dialogs.
    /// </summary>
    public static void Until(Func<bool> done, string what, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException("waited for " + what + (Unexpected.Count > 0 ? "; unexpected: " + string.Join(" | ", Unexpected) : ""));
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Waits for a task while the UI thread keeps pumping (a blocking .Result would deadlock the
    /// program's awaits, which come back to this thread).</summary>
    public static T Await<T>(Task<T> task, int seconds = 30)
    {
        // Once the task has completed, Result returns at once and never blocks.
        Until(() => task.IsCompleted, "a call to finish", seconds);
        return task.Result;
    }

    public static void Pump(int ms)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        // Sleeps 20 ms between DoEvents calls to keep a busy loop from spinning.
        while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
    }

    public static void Select(DataGridView grid, int row)
    {
        grid.ClearSelection();
        // DataGridView refuses a hidden cell as CurrentCell, so the first visible one is used.
        grid.CurrentCell = grid.Rows[row].Cells.Cast<DataGridViewCell>().First(c => c.Visible);
        grid.Rows[row].Selected = true;
    }

    /// <summary>
    /// A snapshot list, so callers can close forms while they iterate.
    /// </summary>
    public static IEnumerable<T> Open<T>() where T : Form => Application.OpenForms.OfType<T>().ToList();

    /// <summary>
    /// Depth-first: each control comes before its own children, and siblings keep their Controls
    /// order.
    /// </summary>
    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t) yield return t;
            foreach (var d in All<T>(c)) yield return d;
        }
    }

    /// <summary>Clicks the first visible, enabled button whose caption contains text.</summary>
    public static void Click(Control root, string text)
    {
        // Ampersands are removed so a caption with a mnemonic still matches; a miss lists every
        // button caption.
        var b = All<Button>(root).FirstOrDefault(x => x.Visible && x.Enabled && x.Text.Replace("&", "").Contains(text))
                ?? throw new InvalidOperationException($"no button '{text}' on {root.Text}: " + string.Join(", ", All<Button>(root).Select(x => x.Text)));
        b.PerformClick();
    }

    public static T Field<T>(object o, string name)
    {
        // Walks base types, since a private field declared in a base class is not found through
        // the derived type.
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null) return (T)f.GetValue(o)!;
            // A field of that name is preferred; a property is tried only when no field matches.
            var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (p != null) return (T)p.GetValue(o)!;
        }
        throw new MissingMemberException(o.GetType().Name, name);
    }

    public static object? Call(object o, string name, params object?[] args)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            // Picks the first method with that name and parameter count and ignores parameter
            // types.
            var m = t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
            if (m != null) return m.Invoke(o, args);
        }
        throw new MissingMethodException(o.GetType().Name, name);
    }

    /// <summary>A key pressed on the form: the form sees it first (KeyPreview), then the focused control.</summary>
    public static void Key(Form form, Keys key, Control? focused = null)
    {
        // One args object is shared, so a Handled set by the form stops the focused control from
        // seeing the key.
        var e = new KeyEventArgs(key);
        Call(form, "OnKeyDown", e);
        if (focused != null && !e.Handled) Call(focused, "OnKeyDown", e);
        Pump(100);
    }

    public static void KeyUp(Form form, Keys key)
    {
        Call(form, "OnKeyUp", new KeyEventArgs(key));
        Pump(100);
    }

    // ── The sale screen ──────────────────────────────────────────────────────

    /// <summary>Signs in on LoginForm as a cashier; the first login of a shift opens the register with a float.</summary>
    public static MainPOSForm Login(string user = "cashier", string password = "Demo123", decimal openingFloat = 5000m)
    {
        // Screens already open are noted so the new one can be told apart from them.
        var before = Open<MainPOSForm>().ToList();
        var login = new LoginForm(null);
        login.Show();
        // Waits up to 15 s for the API to report online before credentials are entered.
        Ui.Until(() => Program.Api.IsOnline, "the stand-in server", 15);
        Field<TextBox>(login, "txtUsername").Text = user;
        Field<TextBox>(login, "txtPassword").Text = password;
        var optional = new List<Answer>();
        // Each optional answer is kept so it can be removed after login, and never matches a later
        // form.
        On<SyncStatusForm>(f => f.Close(), optional: true); optional.Add(Answers[Answers.Count - 1]);
        On<OpenRegisterForm>(f => { All<TextBox>(f).Single().Text = openingFloat.ToString("0.00"); Click(f, "Open Register"); }, optional: true);
        optional.Add(Answers[Answers.Count - 1]);
        Field<Button>(login, "btnLogin").PerformClick();
        // Waits up to 90 s; the message carries the login status and the open forms for diagnosis.
        Until(() => Open<MainPOSForm>().Any(f => f.Visible && !before.Contains(f)), "the sale screen after login (login says '"
              + Field<Label>(login, "lblStatus").Text + "'; open: " + string.Join(", ", Open<Form>().Select(f => f.GetType().Name + (f.Visible ? "" : "(hidden)"))) + ")", 90);
        foreach (var a in optional) Answers.Remove(a);
        var pos = Open<MainPOSForm>().First(f => !before.Contains(f));
        Pump(800);                                   // Shown: crash recovery, cart, register balance
        return pos;
    }

    /// <summary>
    /// The live list, not a copy: changes made through it are what the screen holds.
    /// </summary>
    public static List<CartItem> Cart(MainPOSForm pos) => Field<List<CartItem>>(pos, "_cart");

    public static void PickLocation(MainPOSForm pos, string code)
    {
        Field<List<Button>>(pos, "_locationButtons").First(b => ((Location)b.Tag).LocationCode == code).PerformClick();
        Pump(50);
    }

    /// <summary>A barcode scanner types the code and Enter into the search box.</summary>
    public static void Scan(MainPOSForm pos, string code)
    {
        var search = Field<TextBox>(pos, "txtSearch");
        // The sum of quantities, not the line count, because scanning an item already in the cart
        // raises its quantity: one line at 1 becomes one line at 2, and the sum goes from 1 to 2.
        int lines = Cart(pos).Sum(c => (int)c.Quantity);
        search.Text = code;
        Key(pos, Keys.Enter, search);
        Until(() => Cart(pos).Sum(c => (int)c.Quantity) > lines, "the scanned item in the cart");
        Pump(300);
    }

    public static void Authorise(ManagerAuthForm f, string user = Manager, string password = ManagerPassword)
    {
        Field<TextBox>(f, "txtUsername").Text = user;
        Field<TextBox>(f, "txtPassword").Text = password;
        Click(f, "Authorise");
    }

    public static void Drawer(CashDrawerForm f, string type, string amount)
    {
        Click(f, type);
        // The amount box is the right-aligned text box.
        All<TextBox>(f).First(t => t.TextAlign == HorizontalAlignment.Right).Text = amount;
        Click(f, "Record Transaction");
    }

    /// <summary>QUICK CASH for the cart, answering the finaliser's questions (no loyalty card, no KRA PIN).</summary>
    public static void QuickCash(MainPOSForm pos)
    {
        // Counted before the sale, so the check below can see exactly one new transaction.
        int count = Program.Database.GetAllTransactions(1000).Count;
        On<LoyaltyPointsForm>(f => f.DialogResult = DialogResult.No, optional: true);
        OnMessage("Customer KRA PIN", "No");
        Click(pos, "QUICK CASH");
        // The sale counts as done once the cart empties; up to 60 s is allowed.
        Until(() => Cart(pos).Count == 0, "the sale to complete", 60);
        Assert.Equal(count + 1, Program.Database.GetAllTransactions(1000).Count);
    }

    /// <summary>The program stops with the screen open (power cut, crash): no closing handlers run.</summary>
    public static void Crash(MainPOSForm pos)
    {
        // Stopped so neither timer runs on the hidden screen.
        Field<System.Windows.Forms.Timer>(pos, "tmrStatus").Stop();
        Field<System.Windows.Forms.Timer>(pos, "tmrClock").Stop();
        // Builds a delegate to the same instance method; delegate equality makes this remove the
        // form's own closing handler.
        pos.FormClosing -= (FormClosingEventHandler)Delegate.CreateDelegate(typeof(FormClosingEventHandler), pos, "MainPOSForm_FormClosing");
        // Hidden, not closed, so nothing the form does on closing runs.
        pos.Hide();
        // Signs out so the next Login starts a fresh session.
        Program.Auth.Logout();
    }

    /// <summary>Between tests: an empty cart on every screen (so no recovery copy is left behind), then everything closed.</summary>
    private static void CloseAll()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().ToList())
        {
            try
            {
                if (f is MainPOSForm pos)
                {
                    // The cart is emptied and the screen refreshed before closing, per the
                    // summary, so no recovery copy is left.
                    Cart(pos).Clear();
                    Call(pos, "RefreshCart");
                    Field<System.Windows.Forms.Timer>(pos, "tmrStatus").Stop();
                }
                // Modal dialogs are cancelled first; the pump below lets their loops unwind before
                // anything is disposed.
                if (f.Modal) f.DialogResult = DialogResult.Cancel;
            }
            catch { }
        }
        Pump(100);
        // Errors are ignored so one bad form does not stop the rest from being disposed.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList())
            try { f.Dispose(); } catch { }
        // Clears the SyncService event fields by reflection, so handlers from disposed screens are
        // not called in later tests.
        foreach (var ev in new[] { "OnSyncCompleted", "OnOnlineStatusChanged" })
            typeof(TelsaBex.Services.SyncService).GetField(ev, BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(Program.Sync, null);
        try { Program.Sync.StopAutoSync(); } catch { }
        try { Program.Auth.Logout(); } catch { }
    }
}
