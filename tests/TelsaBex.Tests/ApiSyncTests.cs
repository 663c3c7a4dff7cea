/*
 * Runs the app's API, auth and sync services against the server at the configured cloud URL, with
 * one test per group of calls: login, preload, sale push and fiscalization, offline login,
 * customers with loyalty and quotes, and mobile-money payment. Every test signs in through
 * SignInAsync and signs out in a finally block. Tests that point the API at a dead port restore
 * the cloud URL before any assertion can fail, or in finally. SaveSale and Stored write a sale
 * through the local database and read it back by its offline id. The tests share the static
 * Program services, so each one leaves that state as it found it.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using TelsaBex;
using TelsaBex.Models;

namespace TelsaBex.Tests;

// Issue 5: ApiService and SyncService as Program.InitializeServices creates them, against the stand-in server,
// one test per call group. Each test signs in itself and ends signed out, with the base URL and the online flag restored.
[Collection("App")]
public class ApiSyncTests
{
    /// <summary>
    /// Gives access to the data directory, which holds the local SQLite file, and to the server URL
    /// used for direct HTTP calls.
    /// </summary>
    private readonly AppFixture _app;
    /// <summary>
    /// Read from settings on each access, so it gives the configured URL even after a test has
    /// pointed the API somewhere else.
    /// </summary>
    private static string CloudUrl => Program.Database.LoadSettings().CloudUrl;

    public ApiSyncTests(AppFixture app) => _app = app;

    /// <summary>
    /// Collects progress messages so a test can check afterwards that none of them carry a warning.
    /// </summary>
    private sealed class Log : IProgress<string>
    {
        public readonly List<string> Lines = new();
        public void Report(string value) => Lines.Add(value);
    }

    /// <summary>
    /// Sets the base URL and confirms the server answers before logging in, so the login goes
    /// online. IsOffline must be false, which proves the user came from the server and not from
    /// cached hashes.
    /// </summary>
    private static async Task<User> SignInAsync()
    {
        Program.Api.SetBaseUrl(CloudUrl);
        Assert.True(await Program.Api.CheckOnlineAsync(), "stand-in server not reachable");
        var result = await Program.Auth.LoginAsync("cashier", "Demo123");
        Assert.True(result.Success, result.Message);
        Assert.False(result.IsOffline);
        return result.User!;
    }

    /// <summary>
    /// Port 0 makes the OS pick a free port. The listener is stopped at once, so nothing listens
    /// there and requests to the URL fail to connect, which makes the API look offline.
    /// </summary>
    private static string ClosedPortUrl()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return "http://127.0.0.1:" + port;
    }

    // A cash sale of 2 × Coca-Cola 500ml (KES 80, 16% inclusive) at the shop floor, built as MainPOSForm.ProcessPaymentAsync builds it.
    private static Transaction SaveSale()
    {
        var settings = Program.Database.LoadSettings();
        // The price includes 16% tax, so tax = 160 × 16 / 116 = 22.0689…, rounded to 22.07. That
        // leaves a subtotal of 137.93. Tendering 200 against 160 gives change of 40.
        decimal lineTotal = 160m, tax = Math.Round(lineTotal * 16m / 116m, 2);
        var txn = new Transaction
        {
            OfflineId         = $"POS-{DateTime.Now:yyyyMMddHHmmssfff}-{settings.RegisterId}",
            TransactionNumber = $"TXN-{DateTime.Now:yyyyMMddHHmmss}",
            BranchId          = settings.BranchId,
            LocationId        = 31,
            RegisterId        = settings.RegisterId,
            CashierId         = Program.Auth.CurrentUser!.Id,
            TransactionDate   = DateTime.Now,
            CustomerName      = "",
            Subtotal          = lineTotal - tax,
            TaxTotal          = tax,
            TotalAmount       = lineTotal,
            TenderType        = "CASH",
            AmountTendered    = 200m,
            ChangeDue         = 40m,
            Status            = "COMPLETED",
            SyncStatus        = "PENDING",
            CreatedOffline    = !Program.Api.IsOnline,
            Items = new List<TransactionItem>
            {
                new() { ProductId = 101, ProductName = "Coca-Cola 500ml", Sku = "COKE-500", LocationId = 31, LocationName = "Shop Floor",
                        Quantity = 2, UnitPrice = 80m, TaxAmount = tax, TaxRate = 16m, EtimsTaxCode = "B", LineTotal = lineTotal }
            }
        };
        // The sale is stored with sync status PENDING, so the next sync picks it up.
        Program.Database.SaveTransaction(txn);
        // The offline id has millisecond resolution, so a sale saved in the same millisecond would
        // repeat it. Stored relies on offline ids being unique because it uses Single.
        Thread.Sleep(5); // distinct offline ids
        return txn;
    }

    // The sale as the local database now holds it (GetTransactionByOfflineId joins a transaction_items table that does not exist).
    private static Transaction Stored(Transaction sale) =>
        Program.Database.GetAllTransactions(1000).Single(t => t.OfflineId == sale.OfflineId);

    [Fact]
    public async Task Auth_OnlineLoginWorks_WrongPasswordGetsServerMessage_ExpiredTokenLogsInAgain()
    {
        // Logging out first means the refused login below starts with no signed-in user.
        try
        {
            Program.Auth.Logout();
            Program.Api.SetBaseUrl(CloudUrl);
            Assert.True(await Program.Api.CheckOnlineAsync());

            var refused = await Program.Auth.LoginAsync("cashier", "not-the-password");
            Assert.False(refused.Success);
            Assert.False(refused.IsOffline);
            // The refusal text is the server's own message, which shows the failure was decided
            // online and not by a local hash check.
            Assert.Equal("Invalid username or password", refused.Message);
            Assert.Null(Program.Auth.CurrentUser);

            var user = await SignInAsync();
            Assert.Equal(("cashier", "CASHIER", 10), (user.Username, user.Role, user.BranchId));
            Assert.Same(user, Program.Auth.CurrentUser);

            // The server no longer knows the token (expired, or the server restarted): the call is answered after a fresh login.
            Program.Api.SetToken("expired-token");
            // This call only returns users if the API reacts to the rejected token by logging in
            // again and retrying the request.
            var users = await Program.Api.FetchUsersAsync();
            Assert.Contains(users, u => u.Username == "manager" && u.Role == "MANAGER");
        }
        finally { Program.Auth.Logout(); }
    }

    [Fact]
    public async Task Preload_FillsProductsLocationsCustomersUsersAndInventory()
    {
        try
        {
            await SignInAsync();
            // Empties local inventory so that every row compared below must have been written by
            // the preload.
            Program.Database.ClearInventory();
            var log = new Log();

            await Program.Sync.PreloadDataAsync(log);

            Assert.DoesNotContain(log.Lines, l => l.StartsWith("⚠️"));
            var coke = Program.Database.GetProductByBarcode("6161001001015");   // as the scanner finds it
            Assert.NotNull(coke);
            Assert.Equal((101, "Coca-Cola 500ml", 80m), (coke.Id, coke.Name, coke.Price));
            Assert.True(Program.Database.GetProductCount() >= 5);
            Assert.Contains(Program.Database.GetLocations(10), l => l.Id == 31 && l.LocationCode == "MAIN");
            Assert.Equal("LC-10003", Program.Database.GetCustomerById(503).LoyaltyCard);
            var manager = Program.Database.GetUserByUsername("manager");
            // The preload stores password hashes that local login can check, in the pbkdf2:sha256
            // format.
            Assert.True(manager != null && manager.Role == "MANAGER" && manager.PasswordHash.StartsWith("pbkdf2:sha256:"));

            // Local inventory is the branch's stock as the server holds it now, per product and location.
            var server = (await Program.Api.FetchInventoryAsync()).Select(i => (i.productId, i.locationId, i.qty)).OrderBy(x => x).ToList();
            // Reads the inventory table straight from the app's SQLite file, so the check doesn't
            // depend on the database class's own queries.
            using var conn = new SqliteConnection("Data Source=" + Path.Combine(_app.DataDir, "TelsaBex", "solrovia_local.db"));
            conn.Open();
            var local = new List<(int, int, decimal)>();
            using (var cmd = new SqliteCommand("SELECT product_id, location_id, quantity_on_hand FROM inventory", conn))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) local.Add((r.GetInt32(0), r.GetInt32(1), r.GetDecimal(2)));
            Assert.Contains(server, x => x.productId == 105 && x.locationId == 32);
            // Both lists are sorted before they are compared. Row order doesn't matter, but a
            // missing, extra or duplicated row, or a different quantity, fails the test.
            Assert.Equal(server, local.OrderBy(x => x).ToList());
        }
        finally { Program.Auth.Logout(); }
    }

    [Fact]
    public async Task SalePush_BecomesSyncedAndFiscalized_WithInvoiceQrAndInternalDataStored()
    {
        try
        {
            await SignInAsync();
            var sale = SaveSale();

            var (synced, fiscalized, _) = await Program.Sync.SyncAllPendingAsync();

            // Other tests may have left pending sales behind, so the counts are checked only as
            // lower bounds.
            Assert.True(synced >= 1 && fiscalized >= 1, $"synced {synced}, fiscalized {fiscalized}");
            var tx = Stored(sale);
            Assert.Equal("SYNCED", tx.SyncStatus);
            Assert.StartsWith("TXN-25-", tx.TransactionNumber);          // the server's number replaces the local one
            Assert.Equal("FISCALIZED", tx.EtimsStatus);
            // The invoice number must be all digits.
            Assert.Matches(@"^\d+$", tx.EtimsInvoiceNo);
            Assert.Equal("KRACU0100012345", tx.EtimsScuId);
            Assert.StartsWith("https://etims.kra.go.ke/", tx.EtimsQrCode);

            // What was stored is what eTIMS holds for that sale.
            var (intrl, invoiceNo, cuNo, qr, _) = await Program.Api.GetTransactionIntrlDataAsync(tx.TransactionNumber);
            // An empty internal-data string would mean eTIMS had nothing for the sale, and then
            // the equality check below would prove nothing.
            Assert.NotEqual("", intrl);
            Assert.Equal((intrl, invoiceNo, cuNo, qr), (tx.EtimsIntrlData, tx.EtimsInvoiceNo, tx.EtimsCuNo, tx.EtimsQrCode));

            // A sale whose fiscalization failed is fiscalized again within Sync Now, before another sync may start.
            Program.Database.UpdateEtimsStatus(sale.OfflineId, "FAILED", "", "", "eTIMS timeout", "", "");
            await Program.Sync.SyncNowAsync();
            // Getting back the same invoice number shows the retry re-read the sale's existing
            // fiscal record. A second invoice was not issued.
            Assert.Equal(("FISCALIZED", invoiceNo), (Stored(sale).EtimsStatus, Stored(sale).EtimsInvoiceNo));
        }
        finally { Program.Auth.Logout(); }
    }

    [Fact]
    public async Task OfflineLogin_SaleStaysPending_AndSyncsWhenTheServerIsBack()
    {
        try
        {
            await SignInAsync();
            // Offline login needs the users' password hashes in the local database, and only the
            // preload puts them there.
            await Program.Sync.PreloadDataAsync(new Log());   // as LoginForm does: the users' hashes for offline login
            Program.Auth.Logout();
            Program.Api.SetBaseUrl(ClosedPortUrl());
            // This call also clears the API's online flag. SaveSale then records CreatedOffline as
            // true.
            Assert.False(await Program.Api.CheckOnlineAsync());
            var login = await Program.Auth.LoginAsync("cashier", "Demo123");
            Assert.True(login.Success && login.IsOffline, login.Message);
            var sale = SaveSale();
            Assert.True(sale.CreatedOffline);

            // Sync Now reports failure with a message naming Offline, and it leaves the sale
            // pending instead of dropping it.
            var offline = await Program.Sync.SyncNowAsync();

            Assert.False(offline.Success);
            Assert.Contains("Offline", offline.Message);
            Assert.Equal("PENDING", Stored(sale).SyncStatus);

            Program.Api.SetBaseUrl(CloudUrl);
            // No connectivity check is run before this call, so Sync Now has to find out for
            // itself that the server is back.
            var back = await Program.Sync.SyncNowAsync();

            Assert.True(back.Success, back.Message);
            var tx = Stored(sale);
            Assert.Equal("SYNCED", tx.SyncStatus);
            Assert.Equal("FISCALIZED", tx.EtimsStatus);
        }
        finally
        {
            Program.Api.SetBaseUrl(CloudUrl);
            // Refreshes the online flag, which the closed-port check left false. Without this,
            // later tests would see the API as offline.
            await Program.Api.CheckOnlineAsync();
            Program.Auth.Logout();
        }
    }

    [Fact]
    public async Task LoyaltyCustomersQuotes_CreateSearchEarnRedeemAndQuoteRoundTrip()
    {
        try
        {
            var user = await SignInAsync();
            // HHmmssfff has 9 digits. Dropping the first leaves 8, so the phone number "07" + 8
            // digits has 10 digits and differs from run to run.
            string stamp = DateTime.Now.ToString("HHmmssfff").Substring(1);   // 8 digits
            var customer = new Customer { FirstName = "Test", LastName = "Shopper" + stamp, Phone = "07" + stamp, LoyaltyCard = "LC-T" + stamp };

            // Customers: created on the server; the same phone again is refused
            var (created, id, error) = await Program.Api.CreateCustomerAsync(customer);
            Assert.True(created && id > 0, error);
            // A second customer with the same phone is refused, and the error text says so.
            var (again, _, duplicate) = await Program.Api.CreateCustomerAsync(new Customer { FirstName = "Other", Phone = customer.Phone });
            Assert.False(again);
            Assert.Contains("already exists", duplicate);
            customer.Id = id;
            // Puts the customer into the local store under the server's id, so local loyalty
            // balances can be checked later.
            Program.Database.UpsertCustomer(customer);
            Assert.Equal(id, Assert.Single(await Program.Api.SearchCustomersAsync(customer.Phone)).Id);

            // Loyalty: earn 150 on a sale, redeem the minimum 100 for KES 100, a second 100 is refused
            await Program.Api.AwardLoyaltyPointsAsync(id, 150, "TXN-T" + stamp);
            Assert.Equal(150, await Program.Api.GetCustomerLoyaltyAsync(id));
            // Redeeming 100 of the 150 points leaves 50. A second redemption of 100 asks for more
            // than the remaining 50 and is refused.
            var (redeemed, redeemError) = await Program.Api.RedeemLoyaltyPointsAsync(id, 100, 100m, "PENDING-" + stamp);
            Assert.True(redeemed, redeemError);
            Assert.Equal(50, await Program.Api.GetCustomerLoyaltyAsync(id));
            var (refused, refusal) = await Program.Api.RedeemLoyaltyPointsAsync(id, 100, 100m, "PENDING-" + stamp + "b");
            Assert.False(refused);
            Assert.Contains("at least 100 points", refusal);
            // The local balance is still 50, so the refused redemption deducted nothing.
            Assert.Equal(50, Program.Database.GetCustomerLoyaltyPointsLocal(id));   // the refused points stay with the customer
            Assert.Equal(50, await Program.Api.GetCustomerLoyaltyAsync(id));

            // The server cannot be reached during a redemption: it fails, and nothing is deducted or queued
            int queued = Program.Database.GetQueuedLoyaltySync().Count;
            Program.Api.SetBaseUrl(ClosedPortUrl());
            var (unreached, _) = await Program.Api.RedeemLoyaltyPointsAsync(id, 10, 10m, "PENDING-" + stamp + "c");
            // The URL is restored before the assertions, so a failed assertion can't leave the API
            // pointing at the dead port.
            Program.Api.SetBaseUrl(CloudUrl);
            Assert.False(unreached);
            Assert.Equal((50, queued), (Program.Database.GetCustomerLoyaltyPointsLocal(id), Program.Database.GetQueuedLoyaltySync().Count));

            // Points earned by a customer the server refuses (not there yet) wait in the queue for the next sync
            var localOnly = new Customer { Id = 7101, FirstName = "Local", LastName = "Only", Phone = "01" + stamp };
            Program.Database.UpsertCustomer(localOnly);
            await Program.Api.AwardLoyaltyPointsAsync(localOnly.Id, 12, "TXN-L" + stamp);
            var waiting = Assert.Single(Program.Database.GetQueuedLoyaltySync(), q => q.customerId == localOnly.Id);
            Assert.Equal(12, waiting.points);
            // Removes the queued entry so a later sync doesn't keep retrying points for a customer
            // the server doesn't have.
            Program.Database.DeleteQueuedLoyaltySync(waiting.id);

            // Quotes: saved locally and synced as CreateQuoteForm does, then listed from the server
            var settings = Program.Database.LoadSettings();
            // Three units at 350 give a line total of 1050, which is also the quote's subtotal and
            // total.
            var quote = new QuoteRecord
            {
                QuoteNumber = Program.Database.GenerateQuoteNumber(), CustomerName = customer.FullName, CustomerPhone = customer.Phone,
                ValidUntil = DateTime.Today.AddDays(7), CashierName = user.FullName, BranchId = settings.BranchId, BranchName = settings.BranchName ?? "",
                CreatedAt = DateTime.Now, Status = "OPEN", Subtotal = 1050m, TotalAmount = 1050m,
                Items = { new QuoteLineItem { ProductId = 104, ProductName = "Cooking Oil 1L", Sku = "OIL-1L", Quantity = 3, UnitPrice = 350m, TaxRate = 16m, LineTotal = 1050m } }
            };
            Program.Database.SaveQuote(quote);
            var (synced, remoteId, quoteError) = await Program.Api.SyncQuoteAsync(quote);
            Assert.True(synced && remoteId > 0, quoteError);
            // Records the server id against the local quote, which marks it SYNCED.
            Program.Database.SetQuoteSynced(quote.QuoteNumber, remoteId);
            Assert.Equal(("SYNCED", remoteId), (Program.Database.GetQuote(quote.QuoteNumber).SyncStatus, Program.Database.GetQuote(quote.QuoteNumber).CloudId));
            // Looking the quote up by its number must return exactly one quote, and it must have
            // the phone, total and line that were sent.
            var listed = Assert.Single(await Program.Api.GetQuotesFromServerAsync(quote.QuoteNumber));
            Assert.Equal((customer.Phone, 1050m), (listed.CustomerPhone, listed.TotalAmount));
            Assert.Equal((104, 3m), (Assert.Single(listed.Items).ProductId, listed.Items[0].Quantity));
        }
        finally { Program.Auth.Logout(); }
    }

    [Fact]
    public async Task Mpesa_StkPushStaysPending_UntilTheCustomerPays()
    {
        try
        {
            await SignInAsync();
            // The push request needs the store key and shared secret that come with the business
            // settings.
            Assert.True(await Program.Api.FetchBusinessSettingsAsync());   // the store key and shared secret
            string reference = $"POS-{DateTime.Now:HHmmssfff}";

            // The phone number has spaces in it, and the push still succeeds with a checkout id.
            var (sent, message, checkoutId) = await Program.Api.SendMpesaStkPushAsync("0712 345 678", 159.5m, reference);

            Assert.True(sent, message);
            Assert.StartsWith("ws_CO_", checkoutId);
            // Before the customer confirms, the check reports the payment as unpaid, with no
            // receipt.
            Assert.Equal((false, ""), await Program.Api.CheckMpesaPaymentAsync(reference));

            using (var http = new HttpClient())   // the customer enters the PIN on the phone
            {
                // Posting PAID with a receipt to the server's confirm endpoint for this reference
                // stands in for the customer entering the PIN.
                var resp = await http.PostAsync($"{_app.CloudUrl}/stub/mpesa/{reference}/confirm",
                    new StringContent("{\"status\":\"PAID\",\"receipt\":\"QK7TEST123\"}", Encoding.UTF8, "application/json"));
                Assert.True(resp.IsSuccessStatusCode, await resp.Content.ReadAsStringAsync());
            }

            // After confirmation the same check reports the payment as paid, with the receipt
            // number the server was given.
            Assert.Equal((true, "QK7TEST123"), await Program.Api.CheckMpesaPaymentAsync(reference));
        }
        finally { Program.Auth.Logout(); }
    }
}
