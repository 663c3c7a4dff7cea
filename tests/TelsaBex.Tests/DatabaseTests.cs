/*
 * Exercises the DatabaseService that Program.InitializeServices created in the fixture's data
 * folder. Tests call its methods and sometimes read or write the SQLite file directly to prepare
 * or check columns. The database is shared by the whole collection and outlives each test, so
 * tests use their own ids or GUID offline ids and filter results down to their own rows. Tests
 * that need the seeded admin first put the users table back to its fresh-install state. Tests that
 * move the API URL or XDG_DATA_HOME restore them in finally blocks for the tests that follow.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using TelsaBex;
using TelsaBex.Forms;
using TelsaBex.Models;
using TelsaBex.Services;

namespace TelsaBex.Tests;

// Issue 4: DatabaseService as Program.InitializeServices creates it on a first start, with its real SQLite file.
[Collection("App")]
public class DatabaseTests
{
    private readonly AppFixture _app;
    /// <summary>
    /// This is read on each use, so it is the instance Program holds at that moment.
    /// </summary>
    private DatabaseService Db => Program.Database;
    /// <summary>
    /// Mirrors the path the service resolves from XDG_DATA_HOME, which is the TelsaBex subfolder of
    /// the fixture's data folder.
    /// </summary>
    private string DbFile => Path.Combine(_app.DataDir, "TelsaBex", "solrovia_local.db");

    public DatabaseTests(AppFixture app) => _app = app;

    /// <summary>
    /// Returns the lowercase hex of the SHA-256 of the UTF-8 bytes, 64 characters long; a test
    /// below stores it as-is as a user's hash.
    /// </summary>
    private static string Sha256Hex(string s) =>
        string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));

    /// <summary>
    /// Yields every descendant of c depth first, each parent before its children, with c itself
    /// left out; a panel holding a text box yields the panel, then the text box.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    // An online login's preload (another test class may have run one) replaces the seeded admin with the server's
    // users, as it does in the field; give the users table back its fresh-install state (the next preload refills it).
    private void UsersAsOnAFreshInstall()
    {
        // An admin row being present counts as fresh enough; only when a preload has removed it
        // are the users cleared and the admin reseeded.
        if (Db.GetUserByUsername("admin") != null) return;
        Db.ClearUsers();
        Db.SeedDefaultAdmin();
    }

    /// <summary>
    /// Saves a sale with a unique offline id and fixed amounts; the fiscalization-queue test varies
    /// the optional sync status and return flag.
    /// </summary>
    private Transaction SaveTx(string sync = "SYNCED", bool isReturn = false)
    {
        var tx = new Transaction
        {
            OfflineId = "T-" + Guid.NewGuid().ToString("N"), BranchId = 10, LocationId = 1, RegisterId = 25, CashierId = 1,
            TransactionDate = DateTime.Now, Subtotal = 100, TotalAmount = 116, AmountTendered = 116,
            SyncStatus = sync, IsReturn = isReturn
        };
        Db.SaveTransaction(tx);
        Thread.Sleep(20); // distinct created_at
        return tx;
    }

    [Fact]
    public async Task FirstStart_SeedsAdmin_WhoLogsInOfflineWithAdminPassword()
    {
        UsersAsOnAFreshInstall();
        var admin = Db.GetUserByUsername("admin");
        Assert.NotNull(admin);
        Assert.Equal("SUPER_ADMIN", admin!.Role);
        Assert.StartsWith("pbkdf2:sha256:", admin.PasswordHash);   // salted, as the server's users are stored

        // Nothing listens on port 1 of loopback, so the online check fails and the login below can
        // only be answered from the local users table; IsOffline confirms the offline path was
        // taken.
        Program.Api.SetBaseUrl("http://127.0.0.1:1"); // server unreachable
        try
        {
            Assert.False(await Program.Api.CheckOnlineAsync());
            var result = await Program.Auth.LoginAsync("admin", "admin");
            Assert.True(result.Success, result.Message);
            Assert.True(result.IsOffline);
        }
        finally
        {
            // Logging out and restoring the URL from saved settings put the shared services back
            // for later tests, even after a failed assertion.
            Program.Auth.Logout();
            Program.Api.SetBaseUrl(Db.LoadSettings().CloudUrl);
        }
    }

    [Fact]
    public void IsFirstRun_TrueForTheProcessThatCreatedTheFile_FalseOnTheNextStart()
    {
        Assert.True(File.Exists(DbFile));
        // This is true in this process because its own DatabaseService created the file at
        // start-up.
        Assert.True(Db.IsFirstRun());
        Assert.Equal(_app.CloudUrl, Db.GetSetting("cloud_url", "")); // Program's first-run seeding ran

        // Two starts in another data folder, so the shared first-run database stays untouched
        var other = Path.Combine(_app.DataDir, "next-start");
        // New DatabaseService instances resolve their file from this variable, as the file check
        // inside the try shows. The first instance creates the file and reports a first run; the
        // second finds the file and does not.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", other);
        try
        {
            Assert.True(new DatabaseService().IsFirstRun());
            Assert.False(new DatabaseService().IsFirstRun());
            Assert.True(File.Exists(Path.Combine(other, "TelsaBex", "solrovia_local.db")));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", _app.DataDir); }
    }

    [Fact]
    public void GetManagerUser_AdminPassesTheUsernameAndPasswordDialog()
    {
        UsersAsOnAFreshInstall();
        using var form = new ManagerAuthForm("a discount");
        form.Show();
        var boxes = All(form).OfType<TextBox>().ToList();
        // The one unmasked box is the username and the one masked box is the password; Single
        // fails if the dialog has more or fewer of either.
        boxes.Single(t => t.PasswordChar == '\0').Text = "admin";
        boxes.Single(t => t.PasswordChar != '\0').Text = "admin";
        // The caption is spelt Authorise here and Authorize in the password-only dialog, and each
        // lookup must match its own form exactly.
        All(form).OfType<Button>().Single(b => b.Text == "Authorise").PerformClick();

        Assert.True(form.Authenticated);
    }

    [Fact]
    public void GetManagerPasswordHashes_AdminPassesThePasswordOnlyDialog()
    {
        UsersAsOnAFreshInstall();
        using var form = new ManagerPasswordForm("Settings");
        form.Show();
        All(form).OfType<TextBox>().Single().Text = "admin";
        All(form).OfType<Button>().Single(b => b.Text == "Authorize").PerformClick();

        Assert.True(form.Authorized);
    }

    [Fact]
    public void CustomerSavedOnTheFirstRun_KeepsItsLoyaltyPoints()
    {
        Db.UpsertCustomer(new Customer { Id = 7001, FirstName = "Wanjiku", LastName = "Kamau", Phone = "0712000111", LoyaltyPoints = 40 });
        // The local update adds a delta: the stored 40 plus 5 gives the 45 asserted below.
        Db.UpdateCustomerLoyaltyPointsLocal(7001, 5);

        var found = Db.SearchCustomers("0712000111").Single();
        Assert.Equal("Wanjiku Kamau", found.FullName);
        Assert.Equal(45, found.LoyaltyPoints);
    }

    [Fact]
    public void UpdateEtimsStatus_Failed_StoresTheErrorAndNoQrCode()
    {
        var tx = SaveTx();
        // On success the fourth argument carries the QR code, as the next test shows, but here it
        // carries the error text. With FAILED, that text lands in etims_error and the QR code
        // stays empty.
        Db.UpdateEtimsStatus(tx.OfflineId, "FAILED", "", "", "eTIMS device offline", "", "");

        var stored = Db.GetAllTransactions().Single(t => t.OfflineId == tx.OfflineId);
        Assert.Equal("FAILED", stored.EtimsStatus);
        Assert.Equal("", stored.EtimsQrCode);
        // The error column is checked with a direct query through a second connection to the same
        // file.
        using var conn = new SqliteConnection("Data Source=" + DbFile);
        conn.Open();
        using var cmd = new SqliteCommand("SELECT etims_error FROM transactions WHERE offline_id = $id", conn);
        cmd.Parameters.AddWithValue("$id", tx.OfflineId);
        Assert.Equal("eTIMS device offline", cmd.ExecuteScalar());
    }

    [Fact]
    public void MapTransactions_ReprintKeepsTheScuId()
    {
        var tx = SaveTx();
        // On reprint, the fifth and sixth arguments come back as EtimsScuId and EtimsIntrlData,
        // and the fourth comes back as the QR code.
        Db.UpdateEtimsStatus(tx.OfflineId, "FISCALIZED", "INV-9", "CU-1", "https://qr.example/9", "KRACU0300001", "INTRL-9");

        var reprint = Db.GetAllTransactions().Single(t => t.OfflineId == tx.OfflineId);
        Assert.Equal("KRACU0300001", reprint.EtimsScuId);
        Assert.Equal("https://qr.example/9", reprint.EtimsQrCode);
        Assert.Equal("INTRL-9", reprint.EtimsIntrlData);
    }

    [Fact]
    public void GetSyncedUnfiscalizedTransactions_SyncedSalesNotYetFiscalized_OldestFirst()
    {
        // Of the five, only older (synced, no eTIMS status) and newer (synced, FAILED) qualify.
        // Pending is not synced, fiscalized is already done and aReturn is a return.
        var older = SaveTx();
        var pending = SaveTx(sync: "PENDING");
        var fiscalized = SaveTx();
        Db.UpdateEtimsStatus(fiscalized.OfflineId, "FISCALIZED", "INV-1", "CU-1", "qr", "", "");
        var aReturn = SaveTx(isReturn: true);
        var newer = SaveTx();
        Db.UpdateEtimsStatus(newer.OfflineId, "FAILED", "", "", "timeout", "", "");

        var mine = new[] { older, pending, fiscalized, aReturn, newer }.Select(t => t.OfflineId).ToList();
        // Where keeps the query's own order while dropping rows that other tests left; the 20 ms
        // gaps in SaveTx make older sort before newer.
        var ids = Db.GetSyncedUnfiscalizedTransactions().Select(t => t.OfflineId).Where(mine.Contains).ToList();
        Assert.Equal(new[] { older.OfflineId, newer.OfflineId }, ids);
    }

    [Fact]
    public void UpsertUser_OnlineUserWithoutHash_KeepsTheStoredHash()
    {
        var hash = Sha256Hex("Mama123");
        Db.UpsertUser(new User { Id = 501, Username = "mama.mboga", Role = "CASHIER", BranchId = 10, PasswordHash = hash, IsActive = true });
        // A second upsert with an empty hash updates the other fields, FirstName here, but leaves
        // the stored hash in place.
        Db.UpsertUser(new User { Id = 501, Username = "mama.mboga", FirstName = "Mama", Role = "CASHIER", BranchId = 10, PasswordHash = "", IsActive = true });

        var user = Db.GetUserByUsername("mama.mboga")!;
        Assert.Equal("Mama", user.FirstName);
        Assert.Equal(hash, user.PasswordHash);
    }

    [Fact]
    public void ClearUsers_EmptiesTheTable_AndTheSeedRestoresAdmin()
    {
        Db.UpsertUser(new User { Id = 502, Username = "temp.clerk", Role = "CASHIER", BranchId = 10, PasswordHash = "x", IsActive = true });
        Db.ClearUsers();
        Assert.Equal(0, Db.GetUserCount());

        Db.SeedDefaultAdmin();
        // Cached usernames read as the name followed by the role in parentheses, and after the
        // seed the admin is the only row.
        Assert.Equal(new[] { "admin (SUPER_ADMIN)" }, Db.GetCachedUsernames());
    }

    [Fact]
    public void ClearInventory_DropsAllStock()
    {
        Db.UpsertProduct(new Product { Id = 9101, Sku = "DBT-9101", Name = "Unga 2kg", Price = 210 });
        // The last argument, 12, is what SearchProducts then reports as StockQty.
        Db.UpsertInventory(9101, 1, 10, 12);
        Assert.Equal(12m, Db.SearchProducts("DBT-9101").Single().StockQty);

        Db.ClearInventory();
        // The product itself stays listed; only its stock falls to zero.
        Assert.Equal(0m, Db.SearchProducts("DBT-9101").Single().StockQty);
    }

    [Fact]
    public void SearchProducts_ProductsWithoutSku_AreEachListed()
    {
        Db.UpsertProduct(new Product { Id = 9102, Sku = "", Name = "Sukuma Wiki bunch", Price = 20 });
        Db.UpsertProduct(new Product { Id = 9103, Sku = "", Name = "Sukuma Wiki bag", Price = 50 });

        // Two empty SKUs must not clash as one product, and the assertion also fixes the order,
        // with 9103 before 9102.
        Assert.Equal(new[] { 9103, 9102 }, Db.SearchProducts("Sukuma Wiki").Select(p => p.Id));
    }

    [Fact]
    public void GetProductByBarcode_PriceColumnsStoredEmpty_StillFindsTheProduct()
    {
        Db.UpsertProduct(new Product { Id = 9104, Sku = "DBT-9104", Barcode = "6160000009104", Name = "Mandazi", Price = 10 });
        // The using block closes this connection before the service reads the row.
        using (var conn = new SqliteConnection("Data Source=" + DbFile))
        {
            conn.Open();
            using var cmd = new SqliteCommand("UPDATE products SET price = NULL, cost_price = NULL, tax_rate = NULL WHERE id = 9104", conn);
            cmd.ExecuteNonQuery();
        }

        var found = Db.GetProductByBarcode("6160000009104");
        // NULL price columns read back as zero, and a NULL tax rate reads back as 16.
        Assert.Equal(("Mandazi", 0m, 0m, 16m), (found.Name, found.Price, found.CostPrice, found.TaxRate));
        Assert.Equal(9104, Db.SearchProducts("Mandazi").Single().Id);
    }

    [Fact]
    public void QuoteRecord_RoundTripsWithItems_AndAnExpiredOpenQuoteShowsExpired()
    {
        var number = Db.GenerateQuoteNumber();
        // Items uses a collection initializer, so the line item is added to the list the
        // QuoteRecord already holds.
        Db.SaveQuote(new QuoteRecord
        {
            QuoteNumber = number, CustomerName = "Baraka Hardware", TotalAmount = 580, CreatedAt = DateTime.Now.AddDays(-20),
            ValidUntil = DateTime.Today.AddDays(-5),
            Items = { new QuoteLineItem { ProductId = 9101, ProductName = "Unga 2kg", Sku = "DBT-9101", Quantity = 2, UnitPrice = 290, LineTotal = 580 } }
        });

        // No status is set, and a ValidUntil five days in the past makes StatusDisplay read
        // EXPIRED.
        var quote = Db.GetQuotes(search: number).Single();
        Assert.Equal("EXPIRED", quote.StatusDisplay);
        Assert.Equal("DBT-9101", quote.Items.Single().Sku);
    }
}
