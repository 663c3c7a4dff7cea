// STAND-IN, not the real services. It stands in for the two remote services TelsaBex POS talks to:
//   • the SolroVia cloud ERP at the setting cloud_url, with the eTIMS calls (KRA's fiscal service) it makes for the POS;
//   • the M-Pesa payments gateway (ApiService.MpesaGatewayUrl; run the POS with TELSABEX_MPESA_URL set to this same server).
// It serves exactly the calls in src/Services/ApiService.cs and does their work on in-memory state loaded at start
// from seed.json (beside the built dll, or --seed <path>); nothing is saved. The gateway never pays by itself: a payment
// stays PENDING until POST /stub/mpesa/{checkoutRequestId or pos_receipt_no}/confirm {"status":"PAID|FAILED|CANCELLED",
// "receipt":"optional 10 chars"} answers for the customer's phone. Knobs: --urls (default http://127.0.0.1:5000),
// --seed <path>, --token-ttl <seconds> (or env STUB_TOKEN_TTL; default 8 hours).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5000");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning).AddFilter("Microsoft.AspNetCore.Diagnostics", LogLevel.None);
builder.Services.ConfigureHttpJsonOptions(o => Db.Configure(o.SerializerOptions));
builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);
var app = builder.Build();

var seedPath = app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var db = Db.Load(seedPath);
var ttl = TimeSpan.FromSeconds(double.Parse(app.Configuration["token-ttl"] ?? Environment.GetEnvironmentVariable("STUB_TOKEN_TTL") ?? "28800", CultureInfo.InvariantCulture));
var gate = new SemaphoreSlim(1);
app.Logger.LogInformation("Stand-in ERP + eTIMS + M-Pesa gateway: seed {Seed}, token TTL {Ttl}s", seedPath, ttl.TotalSeconds);

static IResult Fail(int status, string error) => Results.Json(new { Success = false, Error = error, Message = error }, statusCode: status);
static Session SessionOf(HttpContext c) => (Session)c.Items["session"]!;

// ── Pipeline: JSON for every error, one request at a time, bearer token unless the route allows anonymous ──
app.UseExceptionHandler(e => e.Run(c =>
{
    var ex = c.Features.Get<IExceptionHandlerFeature>()?.Error;
    var status = ex is BadHttpRequestException b ? b.StatusCode : 500;
    if (status == 500) app.Logger.LogError(ex, "{Method} {Path}", c.Request.Method, c.Request.Path);
    else app.Logger.LogWarning("{Method} {Path}: {Error}", c.Request.Method, c.Request.Path, ex?.Message);
    return Fail(status, ex?.Message ?? "Server error").ExecuteAsync(c);
}));
app.UseStatusCodePages(s =>
    Fail(s.HttpContext.Response.StatusCode, $"HTTP {s.HttpContext.Response.StatusCode}: {s.HttpContext.Request.Method} {s.HttpContext.Request.Path}")
        .ExecuteAsync(s.HttpContext));
app.Use(async (c, next) => { await gate.WaitAsync(); try { await next(); } finally { gate.Release(); } });
app.UseRouting();
app.Use(async (c, next) =>
{
    if (c.GetEndpoint() is { } ep && ep.Metadata.GetMetadata<IAllowAnonymous>() is null)
    {
        var header = c.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        if (!db.Sessions.TryGetValue(token, out var session) || session.ExpiresAt <= DateTime.UtcNow)
        {
            db.Sessions.Remove(token);
            await Fail(401, token == "" ? "Missing bearer token" : "Token invalid or expired; log in again").ExecuteAsync(c);
            return;
        }
        c.Items["session"] = session;
    }
    await next();
});

// ── Session ──
app.MapGet("/api/health", () => new { Status = "ok", Service = "TelsaBex stand-in: ERP + eTIMS + M-Pesa gateway", Time = DateTime.UtcNow })
    .AllowAnonymous();

app.MapPost("/auth/token-login", (LoginIn b) =>
{
    var u = db.Users.Find(x => string.Equals(x.Username, b.Username?.Trim(), StringComparison.OrdinalIgnoreCase));
    if (u == null || !Db.VerifyPassword(b.Password ?? "", u.PasswordHash)) return Fail(401, "Invalid username or password");
    if (!u.IsActive) return Fail(403, "This user account is disabled");
    var session = new Session(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)), u.Id, u.BranchId, b.RegisterId, DateTime.UtcNow + ttl);
    db.Sessions[session.Token] = session;
    return Results.Json(new
    {
        Success = true, AccessToken = session.Token, TokenType = "Bearer", ExpiresIn = (int)ttl.TotalSeconds,
        User = new { u.Id, u.Username, u.FirstName, u.LastName, u.Email, u.Role, u.BranchId }
    });
}).AllowAnonymous();

// ── Setup lists (before login) ──
app.MapGet("/pos/api/desktop-businesses", () =>
{
    var hq = db.Branches.Where(b => b.TenantId == db.Tenant.Id).MinBy(b => b.Id);
    return new[] { new { TenantId = db.Tenant.Id, db.Tenant.Name, db.Tenant.Username, BranchId = hq?.Id, BranchName = hq?.Name } };
}).AllowAnonymous();
app.MapGet("/pos/api/desktop-branches", ([FromQuery(Name = "tenant_id")] int? tenantId) =>
    db.Branches.Where(b => tenantId == null || b.TenantId == tenantId)).AllowAnonymous();
app.MapGet("/pos/api/desktop-registers", ([FromQuery(Name = "branch_id")] int? branchId) =>
    db.Registers.Where(r => branchId == null || r.BranchId == branchId).Select(r => new { r.Id, r.Name, r.Number, r.BranchId, r.Status }))
    .AllowAnonymous();
app.MapPost("/api/register/validate-unlock", (UnlockIn b) =>
{
    var code = db.UnlockCodes.Find(x => !x.Used && string.Equals(x.Code, b.Code?.Trim(), StringComparison.OrdinalIgnoreCase)
                                        && (string.IsNullOrEmpty(x.LockKey) || x.LockKey == b.LockKey));
    if (code == null) return Results.Json(new { Valid = false, Message = "Invalid or already used unlock code" }, statusCode: 400);
    (code.Used, code.UsedAt, code.UsedLockKey) = (true, DateTime.UtcNow, b.LockKey);
    return Results.Json(new { Valid = true, Message = "Register unlocked" });
}).AllowAnonymous();

// ── Register ──
app.MapGet("/pos/api/desktop-register", ([FromQuery(Name = "register_id")] int? registerId, HttpContext c) =>
{
    var id = registerId ?? SessionOf(c).RegisterId;
    var r = id == null ? db.Registers.Where(x => x.BranchId == SessionOf(c).BranchId).MinBy(x => x.Id) : db.Registers.Find(x => x.Id == id);
    return r == null ? Fail(404, $"Register {id} not found") : Results.Json(db.RegisterView(r));
});
app.MapPost("/pos/api/open-register", (OpenIn b, HttpContext c) =>
{
    if (db.Registers.Find(x => x.Id == b.RegisterId) is not { } r) return Fail(404, $"Register {b.RegisterId} not found");
    if (r.Status != "OPEN" || r.OpeningCash != b.OpeningCash)   // the same open sent twice changes nothing
        (r.Status, r.OpeningCash, r.OpenedAt, r.OpenedBy, r.ClosedAt) = ("OPEN", b.OpeningCash, DateTime.UtcNow, b.UserId ?? SessionOf(c).UserId, null);
    return Results.Json(new { Success = true, Register = db.RegisterView(r) });
});
app.MapPost("/pos/api/close-register", (CloseIn b) =>
{
    if (db.Registers.Find(x => x.Id == b.RegisterId) is not { } r) return Fail(404, $"Register {b.RegisterId} not found");
    if (r.Status != "CLOSED") (r.Status, r.ClosedAt) = ("CLOSED", DateTime.UtcNow);
    return Results.Json(new { Success = true, Register = db.RegisterView(r) });
});

// ── Catalogue and people ──
app.MapGet("/pos/api/users", () => db.Users);
app.MapGet("/pos/api/desktop-settings", () => db.Settings);
app.MapGet("/pos/api/desktop-products", (HttpContext c) =>
    db.Products.Select(p => p with { QuantityOnHand = db.OnHand(p.Id, SessionOf(c).BranchId) }));
app.MapGet("/pos/api/locations-for-desktop", ([FromQuery(Name = "branch_id")] int? branchId, HttpContext c) =>
    db.Locations.Where(l => l.BranchId == (branchId ?? SessionOf(c).BranchId)));
app.MapGet("/pos/api/desktop-inventory", (HttpContext c) =>
    from i in db.Inventory
    join l in db.Locations on i.LocationId equals l.Id
    where l.BranchId == SessionOf(c).BranchId
    select new { i.ProductId, i.LocationId, l.BranchId, i.QuantityOnHand });
app.MapGet("/pos/api/batches", ([FromQuery(Name = "product_id")] int productId, [FromQuery(Name = "location_id")] int? locationId) =>
    db.Batches.Where(b => b.ProductId == productId && (locationId is null or 0 || b.LocationId == locationId) && b.QuantityRemaining > 0)
        .OrderBy(b => b.ExpiryDate ?? DateOnly.MaxValue).ThenBy(b => b.Id));
app.MapGet("/pos/api/active-promotions", () =>
{
    var today = DateOnly.FromDateTime(DateTime.Now);
    return new { Promotions = db.Promotions.Where(p => p.IsActive && (p.StartDate ?? today) <= today && today <= (p.EndDate ?? today)) };
});
app.MapGet("/pos/api/customers", () => db.Customers);
app.MapGet("/pos/api/customers/search", ([FromQuery(Name = "q")] string? q) => db.Search(q ?? ""));
app.MapPost("/pos/api/customers", (Customer b) =>
{
    if (string.IsNullOrWhiteSpace(b.FirstName)) return Fail(400, "first_name is required");
    var phone = Db.Msisdn(b.Phone);
    if (phone != "" && db.Customers.Any(x => Db.Msisdn(x.Phone) == phone)) return Fail(409, $"A customer with phone {b.Phone} already exists");
    if (!string.IsNullOrWhiteSpace(b.LoyaltyCard) && db.Customers.Any(x => string.Equals(x.LoyaltyCard, b.LoyaltyCard.Trim(), StringComparison.OrdinalIgnoreCase)))
        return Fail(409, $"Loyalty card {b.LoyaltyCard} is already issued");
    var cu = b with
    {
        Id = db.Customers.Select(x => x.Id).DefaultIfEmpty(500).Max() + 1, LastName = b.LastName ?? "", Phone = b.Phone?.Trim() ?? "",
        Email = b.Email ?? "", KraPin = b.KraPin ?? "", LoyaltyCard = b.LoyaltyCard?.Trim() ?? "", LoyaltyPoints = 0, Balance = 0,
        PaymentTerms = string.IsNullOrWhiteSpace(b.PaymentTerms) ? "CASH" : b.PaymentTerms
    };
    db.Customers.Add(cu);
    return Results.Json(new { Success = true, cu.Id, CustomerId = cu.Id, Customer = cu }, statusCode: 201);
});

// ── Loyalty ──
app.MapGet("/customers/api/{id:int}/loyalty", (int id) => db.Customers.Find(x => x.Id == id) is { } cu
    ? Results.Json(new { CustomerId = cu.Id, PointsBalance = cu.LoyaltyPoints, cu.LoyaltyCard })
    : Fail(404, $"Customer {id} not found"));
app.MapPost("/customers/{id:int}/loyalty/earn", (int id, EarnIn b) =>
{
    if (!db.Settings.LoyaltyEnabled) return Fail(400, "The loyalty programme is switched off");
    if (db.Customers.Find(x => x.Id == id) is not { } cu) return Fail(404, $"Customer {id} not found");
    var duplicate = !db.Adjust(cu, b.Points, b.SourceReference);   // a signed adjustment; replays of one reference count once
    return Results.Json(new { Success = true, CustomerId = id, b.Points, PointsBalance = cu.LoyaltyPoints, Duplicate = duplicate });
});
app.MapPost("/pos/api/loyalty/redeem", (RedeemIn b) =>
{
    var st = db.Settings;
    if (!st.LoyaltyEnabled) return Fail(400, "The loyalty programme is switched off");
    if (db.Customers.Find(x => x.Id == b.CustomerId) is not { } cu) return Fail(404, $"Customer {b.CustomerId} not found");
    if (!db.Seen(cu.Id, -b.Points, b.Where))
    {
        var worth = Math.Floor(b.Points * st.LoyaltyRedemptionRate);
        if (b.Points < 1) return Fail(400, "Redeem at least 1 point");
        if (cu.LoyaltyPoints < st.LoyaltyMinRedeemPoints)
            return Fail(400, $"A balance of at least {st.LoyaltyMinRedeemPoints} points is needed to redeem (balance {cu.LoyaltyPoints})");
        if (b.Points > cu.LoyaltyPoints) return Fail(400, $"Insufficient points: balance {cu.LoyaltyPoints}, requested {b.Points}");
        if (b.Discount < 0 || b.Discount > worth) return Fail(400, $"A discount of KES {b.Discount} is more than {b.Points} points are worth (KES {worth})");
        db.Adjust(cu, -b.Points, b.Where);
    }
    return Results.Json(new { Success = true, CustomerId = cu.Id, PointsRedeemed = b.Points, b.Discount, PointsBalance = cu.LoyaltyPoints });
});

// ── Sales push and eTIMS ──
app.MapPost("/api/sync/desktop-push", (Sale sale, HttpContext c) =>
{
    if (string.IsNullOrWhiteSpace(sale.OfflineId)) return Fail(400, "offline_id is required");
    if (db.Sales.Find(x => x.OfflineId == sale.OfflineId) is { } known) return Results.Json(db.EtimsView(known));   // idempotent
    if (sale.Items is not { Count: > 0 }) return Fail(400, "A sale needs at least one item");
    if (!db.Branches.Any(b => b.Id == sale.BranchId)) sale.BranchId = SessionOf(c).BranchId;
    if (sale.TransactionDate == default) sale.TransactionDate = DateTimeOffset.Now;
    sale.TransactionNumber = $"TXN-{sale.RegisterId}-{db.Sales.Count + 1:D6}";
    sale.ReceivedAt = DateTime.UtcNow;
    foreach (var i in sale.Items)
    {
        i.LocationId = db.Place(sale.BranchId, i.LocationId, sale.LocationId);
        db.Move(i.ProductId, i.LocationId, -i.Quantity, i.BatchId, i.BatchNumber);
    }
    if (string.Equals(sale.TenderType, "CASH", StringComparison.OrdinalIgnoreCase))
        db.Cash.Add(new CashMove(sale.RegisterId, sale.TotalAmount, sale.TransactionDate.UtcDateTime, sale.TransactionNumber));
    db.Sales.Add(sale);
    if (sale.FiscalizeNow && db.EtimsReady && sale.TotalAmount >= 0)
        sale.Fiscal = db.Sign(sale.BranchId, sale.TransactionNumber, sale.TotalAmount, sale.TransactionDate);
    return Results.Json(db.EtimsView(sale));
});
app.MapGet("/pos/api/transaction-etims/{number}", (string number) => db.FindSale(number) is { } s
    ? Results.Json(db.EtimsView(s))
    : db.FindCreditNote(number) is { } cn
        ? Results.Json(new { Found = true, TransactionNumber = cn.ReturnTxNumber, EtimsStatus = "FISCALIZED", EtimsInvoiceNo = cn.Fiscal.InvoiceNo,
                             EtimsCuNo = cn.Fiscal.CuNo, EtimsQrCode = cn.Fiscal.QrCode, EtimsScuId = cn.Fiscal.ScuId, EtimsIntrlData = cn.Fiscal.IntrlData })
        : Fail(404, $"Transaction {number} not found"));
app.MapGet("/pos/api/transaction-intrl/{number}", (string number) => db.FindSale(number) is { } s
    ? Results.Json(Db.FiscalView(s.TransactionNumber, db.EtimsStatus(s), s.Fiscal))
    : db.FindCreditNote(number) is { } cn
        ? Results.Json(Db.FiscalView(cn.ReturnTxNumber, "FISCALIZED", cn.Fiscal))
        : Fail(404, $"Transaction {number} not found"));
app.MapGet("/etims/pos/settings", () => new
{
    Enabled = db.Settings.EtimsEnabled, Configured = db.EtimsConfigured, db.Settings.EtimsScuId, KraPin = db.Settings.BusinessKraPin, db.Etims.NextInvoiceNo
});
app.MapPost("/etims/pos/fiscalize", (FiscalizeIn b) =>
{
    if (!db.EtimsReady) return Fail(400, "eTIMS is not enabled and configured for this business");
    if ((db.FindSale(b.TransactionNumber) ?? db.FindSale(b.OfflineId)) is not { } s) return Fail(404, $"Transaction {b.TransactionNumber} not found");
    if (s.TotalAmount < 0) return Fail(400, "A return goes to eTIMS as a credit note (/etims/pos/credit-note)");
    s.Fiscal ??= db.Sign(s.BranchId, s.TransactionNumber, s.TotalAmount, s.TransactionDate);   // idempotent
    return Results.Json(Db.FiscalView(s.TransactionNumber, "FISCALIZED", s.Fiscal));
});
app.MapPost("/etims/pos/credit-note", (CreditNoteIn b, HttpContext c) =>
{
    if (db.CreditNotes.Find(x => x.ReturnTxNumber == b.ReturnTxNumber) is { } done) return Results.Json(db.CreditNoteView(done));
    if (!db.EtimsReady) return Fail(400, "eTIMS is not enabled and configured for this business");
    if (db.FindSale(b.OriginalTxNumber) is not { Fiscal: not null } orig)
        return Fail(404, $"Original invoice {b.OriginalTxNumber} not found on eTIMS (unknown or not fiscalized)");
    if (string.IsNullOrWhiteSpace(b.ReturnTxNumber) || b.Items is not { Count: > 0 }) return Fail(400, "return_tx_number and items are required");
    var taken = new Dictionary<SaleItem, decimal>();
    var lines = new List<CreditLine>();
    foreach (var i in b.Items)
    {
        if (i.Quantity <= 0) return Fail(400, $"Quantity for '{i.SupplierCode}' must be positive");
        var candidates = orig.Items.Where(x => x.Quantity > 0 && db.Matches(x, i.SupplierCode)).ToList();
        if (candidates.Count == 0) return Fail(400, $"Item '{i.SupplierCode}' is not on {orig.TransactionNumber}");
        var line = candidates.FirstOrDefault(x => x.Quantity - x.Credited - taken.GetValueOrDefault(x) > 0);
        if (line == null) return Fail(409, $"'{i.SupplierCode}' on {orig.TransactionNumber} is already fully credited");
        var qty = Math.Min(i.Quantity, line.Quantity - line.Credited - taken.GetValueOrDefault(line));   // cap at what is still returnable
        taken[line] = taken.GetValueOrDefault(line) + qty;
        lines.Add(new CreditLine(i.SupplierCode ?? "", line.ProductId, qty, i.Amount, i.ReasonCode ?? b.ReasonCode ?? "06"));
    }
    foreach (var (line, qty) in taken)
    {
        line.Credited += qty;
        db.Move(line.ProductId, line.LocationId, qty, line.BatchId, line.BatchNumber);   // restock where it was sold from
    }
    var total = lines.Sum(l => l.Quantity * l.Amount);
    var cn = new CreditNote
    {
        ReturnTxNumber = b.ReturnTxNumber, OriginalTxNumber = orig.TransactionNumber, OriginalInvoiceNo = orig.Fiscal.InvoiceNo,
        CreditNoteNo = $"CN-{db.CreditNotes.Count + 1:D6}", PaymentMode = b.PaymentMode ?? "01", TotalAmount = total, Items = lines,
        Fiscal = db.Sign(orig.BranchId, b.ReturnTxNumber, -total, DateTimeOffset.Now), CreatedAt = DateTime.UtcNow
    };
    db.CreditNotes.Add(cn);
    if (cn.PaymentMode == "01") db.Cash.Add(new CashMove(SessionOf(c).RegisterId ?? orig.RegisterId, -total, cn.CreatedAt, cn.CreditNoteNo));   // cash refund
    return Results.Json(db.CreditNoteView(cn));
});

// ── Quotes ──
app.MapPost("/quotes/pos/create", (Quote q, HttpContext c) =>
{
    if (string.IsNullOrWhiteSpace(q.QuoteNumber)) return Fail(400, "quote_number is required");
    var old = db.Quotes.FindIndex(x => x.QuoteNumber == q.QuoteNumber);   // upsert by quote_number
    q.Id = old >= 0 ? db.Quotes[old].Id : db.Quotes.Count + 1;
    q.Status = string.IsNullOrWhiteSpace(q.Status) ? "OPEN" : q.Status;
    (q.SyncedBy, q.SyncedAt) = (SessionOf(c).UserId, DateTime.UtcNow);
    if (old >= 0) db.Quotes[old] = q; else db.Quotes.Add(q);
    return Results.Json(new { Success = true, QuoteId = q.Id, q.QuoteNumber });
});
app.MapGet("/quotes/pos/list", ([FromQuery(Name = "search")] string? search) => new
{
    Quotes = db.Quotes.Where(q => string.IsNullOrWhiteSpace(search)
                                  || new[] { q.QuoteNumber, q.CustomerName, q.CustomerPhone }.Any(f => f?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true))
        .OrderByDescending(q => q.Id)
});

// ── Layaway ──
app.MapPost("/layaway/pos/create", (Layaway l, HttpContext c) =>
{
    if (l.Items is not { Count: > 0 } || l.Items.Any(i => i.Quantity <= 0)) return Fail(400, "A layaway needs items with a positive quantity");
    if (string.IsNullOrWhiteSpace(l.CustomerName) && string.IsNullOrWhiteSpace(l.CustomerPhone)) return Fail(400, "customer_name or customer_phone is required");
    foreach (var i in l.Items)
    {
        var p = db.Products.Find(x => x.Id == i.ProductId || (i.ProductId == null && x.Sku == i.Sku));
        i.ProductId ??= p?.Id;
        if (string.IsNullOrEmpty(i.ProductName)) i.ProductName = p?.Name ?? "";
        if (string.IsNullOrEmpty(i.Sku)) i.Sku = p?.Sku ?? "";
        if (i.UnitPrice == 0) i.UnitPrice = p?.PriceStandard ?? 0;
        if (i.LineTotal == 0) i.LineTotal = i.Quantity * i.UnitPrice;
    }
    if (l.TotalAmount <= 0) l.TotalAmount = l.Items.Sum(i => i.LineTotal);
    if (l.DepositAmount < 0 || l.DepositAmount > l.TotalAmount) return Fail(400, $"deposit_amount must be between 0 and {l.TotalAmount}");
    (l.Id, l.Status, l.BranchId, l.CreatedAt, l.Payments) = (db.Layaways.Count + 1, "ACTIVE", SessionOf(c).BranchId, DateTime.UtcNow, []);
    l.LayawayNumber = $"LAY-{l.Id:D6}";
    if (l.DepositAmount > 0) db.Pay(l, l.DepositAmount, l.TenderType, l.Reference ?? "DEPOSIT", SessionOf(c).RegisterId);
    db.Layaways.Add(l);
    return Results.Json(new { Success = true, l.LayawayNumber, Layaway = l });
});
app.MapGet("/layaway/pos/list", ([FromQuery(Name = "status")] string? status) => new
{
    Layaways = db.Layaways.Where(l => string.IsNullOrWhiteSpace(status) || string.Equals(l.Status, status, StringComparison.OrdinalIgnoreCase))
});
app.MapGet("/layaway/pos/get", ([FromQuery(Name = "number")] string? number) => db.Layaways.Find(l => l.LayawayNumber == number) is { } l
    ? Results.Json(new { Success = true, Layaway = l })
    : Fail(404, $"Layaway {number} not found"));
app.MapPost("/layaway/pos/{id:int}/payment", (int id, LayawayPayIn b, HttpContext c) =>
{
    if (db.Layaways.Find(x => x.Id == id) is not { } l) return Fail(404, $"Layaway {id} not found");
    if (l.Status != "ACTIVE") return Fail(409, $"Layaway {l.LayawayNumber} is {l.Status}");
    if (b.Amount <= 0 || b.Amount > l.Balance) return Fail(400, $"amount must be between 0 and the balance of KES {l.Balance}");
    db.Pay(l, b.Amount, b.TenderType, b.Reference, SessionOf(c).RegisterId);
    return Results.Json(new { Success = true, Layaway = l });
});
app.MapPost("/layaway/pos/{id:int}/collect", (int id) =>
{
    if (db.Layaways.Find(x => x.Id == id) is not { } l) return Fail(404, $"Layaway {id} not found");
    if (l.Status != "ACTIVE") return Fail(409, $"Layaway {l.LayawayNumber} is {l.Status}");
    if (l.Balance > 0) return Fail(400, $"KES {l.Balance} is still owed on {l.LayawayNumber}");
    foreach (var i in l.Items.Where(i => i.ProductId != null))   // from the layaway's location, else where the branch holds most
    {
        var most = db.Inventory.Where(s => s.ProductId == i.ProductId && db.Locations.Any(x => x.Id == s.LocationId && x.BranchId == l.BranchId)).MaxBy(s => s.QuantityOnHand);
        db.Move(i.ProductId!.Value, db.Place(l.BranchId, l.LocationId, most?.LocationId), -i.Quantity, null);
    }
    (l.Status, l.CollectedAt) = ("COLLECTED", DateTime.UtcNow);
    return Results.Json(new { Success = true, Layaway = l });
});

// ── M-Pesa through the ERP (ApiService.InitiateMpesaAsync / CheckMpesaStatusAsync) ──
app.MapPost("/mpesa/stk-push", (StkIn b) =>
{
    if (db.CheckStk(b) is { } problem) return Fail(400, problem);
    var p = db.NewPayment(b, "ERP");
    return Results.Json(new { Success = true, p.CheckoutRequestId, CustomerMessage = "Success. Request accepted for processing", p.Status });
});
app.MapGet("/mpesa/status/{id}", (string id) => db.Payments.Find(p => p.CheckoutRequestId == id) is { } p
    ? Results.Json(new { p.CheckoutRequestId, p.Status, MpesaReceiptNumber = p.MpesaReceipt, p.ResultDesc, p.Amount, p.Phone })
    : Fail(404, $"Checkout request {id} not found"));

// ── M-Pesa payments gateway (x-pos-secret instead of a bearer token) ──
app.MapPost("/api/pos/stk-push", (StkIn b, HttpContext c) =>
{
    if (db.GatewayDenied(c, b.StoreKey) is { } denied) return denied;
    if (db.CheckStk(b) is { } problem) return Fail(400, problem);
    var p = db.NewPayment(b, "POS");
    return Results.Json(new { p.Status, p.CheckoutRequestId, p.PosReceiptNo, CustomerMessage = "Success. Request accepted for processing" });
}).AllowAnonymous();
app.MapGet("/api/business/transactions", ([FromQuery(Name = "store_key")] string? storeKey, HttpContext c) =>
    db.GatewayDenied(c, storeKey) ?? Results.Json(Enumerable.Reverse(db.Payments).Where(p => p.StoreKey == storeKey)))   // newest first
    .AllowAnonymous();

// ── Stand-in only: the customer's phone answers the STK prompt ──
app.MapPost("/stub/mpesa/{id}/confirm", (string id, ConfirmIn b) =>
{
    var p = db.Payments.Find(x => x.CheckoutRequestId == id) ?? db.Payments.LastOrDefault(x => x.PosReceiptNo == id && x.Status == "PENDING");
    if (p == null) return Fail(404, $"No payment {id}");
    if (p.Status != "PENDING") return Fail(409, $"Payment {p.CheckoutRequestId} is already {p.Status}");
    // A receipt that is not sent in is made up at random here. A real M-Pesa receipt number is
    // issued by M-Pesa once the customer pays.
    var receipt = b.Receipt?.Trim().ToUpperInvariant() ?? RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ", 1)
                  + RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 9);
    (p.Status, p.ResultDesc) = b.Status?.Trim().ToUpperInvariant() switch
    {
        "PAID" or "SUCCESS" or "COMPLETED" => ("COMPLETED", "The service request is processed successfully."),
        "FAILED" => ("FAILED", "The initiator information is invalid."),
        "CANCELLED" or "CANCELED" => ("CANCELLED", "Request cancelled by user"),
        _ => (p.Status, null)
    };
    if (p.Status == "PENDING") return Fail(400, "status must be PAID, FAILED or CANCELLED");
    if (p.Status == "COMPLETED") p.MpesaReceipt = receipt;
    p.UpdatedAt = DateTime.UtcNow;
    return Results.Json(p);
}).AllowAnonymous();

app.Run();

// ── State ──
class Db
{
    public Tenant Tenant { get; set; } = new();
    public Settings Settings { get; set; } = new();
    public EtimsState Etims { get; set; } = new();
    public List<Branch> Branches { get; set; } = [];
    public List<Register> Registers { get; set; } = [];
    public List<UnlockCode> UnlockCodes { get; set; } = [];
    public List<User> Users { get; set; } = [];
    public List<Location> Locations { get; set; } = [];
    public List<Product> Products { get; set; } = [];
    public List<Stock> Inventory { get; set; } = [];
    public List<Batch> Batches { get; set; } = [];
    public List<Customer> Customers { get; set; } = [];
    public List<Promotion> Promotions { get; set; } = [];
    public List<Sale> Sales { get; set; } = [];
    public List<CreditNote> CreditNotes { get; set; } = [];
    public List<Quote> Quotes { get; set; } = [];
    public List<Layaway> Layaways { get; set; } = [];
    public List<Payment> Payments { get; set; } = [];
    public List<LoyaltyEntry> Ledger { get; set; } = [];
    public List<CashMove> Cash { get; set; } = [];
    [JsonIgnore] public Dictionary<string, Session> Sessions { get; } = [];

    public static JsonSerializerOptions Configure(JsonSerializerOptions o)
    {
        o.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
        o.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;   // never a JSON null: the key is left out
        return o;
    }

    public static Db Load(string path) =>
        JsonSerializer.Deserialize<Db>(File.ReadAllText(path), Configure(new JsonSerializerOptions(JsonSerializerDefaults.Web)))
        ?? throw new InvalidDataException($"Empty seed file {path}");

    // werkzeug's pbkdf2:sha256:ITER$salt$hexhash, as AuthService.VerifyWerkzeugPassword checks it
    public static bool VerifyPassword(string password, string hash)
    {
        var parts = hash.Split('$');
        if (parts.Length != 3 || !parts[0].StartsWith("pbkdf2:sha256:") || !int.TryParse(parts[0][14..], out var iterations)) return false;
        var derived = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(parts[1]), iterations, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Convert.ToHexStringLower(derived)), Encoding.ASCII.GetBytes(parts[2]));
    }

    public static string Msisdn(string? phone)   // 0712…, +254712…, 712… → 254712…
    {
        var d = new string((phone ?? "").Where(char.IsDigit).ToArray());
        return d.Length == 10 && d[0] == '0' ? "254" + d[1..] : d.Length == 9 && d[0] is '7' or '1' ? "254" + d : d;
    }

    public object RegisterView(Register r) => new
    {
        r.Id, r.Name, r.Number, r.BranchId, r.Status, r.OpeningCash, r.OpenedAt, r.OpenedBy, r.ClosedAt,
        Balance = r.OpeningCash + Cash.Where(m => m.RegisterId == r.Id && r.OpenedAt != null && m.At >= r.OpenedAt).Sum(m => m.Amount)
    };

    public decimal OnHand(int productId, int branchId) =>
        Inventory.Where(i => i.ProductId == productId && Locations.Any(l => l.Id == i.LocationId && l.BranchId == branchId)).Sum(i => i.QuantityOnHand);

    // The first of the given locations that exists, else the branch's first location.
    public int Place(int branchId, params int?[] ids) =>
        ids.FirstOrDefault(id => Locations.Any(l => l.Id == id))
        ?? Locations.Where(l => l.BranchId == branchId).MinBy(l => l.Id)?.Id ?? Locations.MinBy(l => l.Id)?.Id ?? 0;

    // Stock movement at one location; batches follow the named batch, else FEFO.
    public void Move(int productId, int locationId, decimal delta, int? batchId, string? batchNumber = null)
    {
        if (!Products.Any(p => p.Id == productId)) return;
        var row = Inventory.Find(i => i.ProductId == productId && i.LocationId == locationId);
        if (row == null) Inventory.Add(row = new Stock { ProductId = productId, LocationId = locationId });
        row.QuantityOnHand += delta;
        var own = Batches.Where(b => b.ProductId == productId && b.LocationId == locationId).OrderBy(b => b.ExpiryDate ?? DateOnly.MaxValue).ThenBy(b => b.Id).ToList();
        var pick = own.Find(b => batchId != null ? b.Id == batchId : !string.IsNullOrEmpty(batchNumber) && b.BatchNumber == batchNumber);
        if ((pick ?? (delta > 0 ? own.FirstOrDefault() : null)) is { } target)
        {
            target.QuantityRemaining += delta;
            return;
        }
        foreach (var b in own.Where(b => b.QuantityRemaining > 0).TakeWhile(_ => delta < 0))
        {
            var take = Math.Min(b.QuantityRemaining, -delta);
            (b.QuantityRemaining, delta) = (b.QuantityRemaining - take, delta + take);
        }
    }

    public IEnumerable<Customer> Search(string q)
    {
        q = q.Trim();
        if (q == "") return [];
        var phone = Msisdn(q);
        bool Exact(Customer c) => (phone.Length >= 12 && Msisdn(c.Phone) == phone) || string.Equals(c.LoyaltyCard, q, StringComparison.OrdinalIgnoreCase);
        return Customers.Where(c => Exact(c) || $"{c.FirstName} {c.LastName}".Contains(q, StringComparison.OrdinalIgnoreCase)
                                    || c.LoyaltyCard.Contains(q, StringComparison.OrdinalIgnoreCase) || c.Phone.Contains(q))
            .OrderBy(c => Exact(c) ? 0 : 1).Take(20);
    }

    // Loyalty ledger: one reference ("Sale X" and "X" are the same) with the same points is applied once.
    static string LedgerKey(string? reference) => reference?.StartsWith("Sale ") == true ? reference[5..] : reference ?? "";
    public bool Seen(int customerId, int points, string? reference) =>
        LedgerKey(reference) is var key && key != "" && Ledger.Any(e => e.CustomerId == customerId && e.Points == points && e.Reference == key);
    public bool Adjust(Customer c, int points, string? reference)
    {
        if (Seen(c.Id, points, reference)) return false;
        c.LoyaltyPoints += points;
        Ledger.Add(new LoyaltyEntry(c.Id, points, LedgerKey(reference), DateTime.UtcNow));
        return true;
    }

    // ── eTIMS ──
    public bool EtimsConfigured => Settings.EtimsScuId != "" && Settings.BusinessKraPin != "" && Etims.SigningKey != "";
    public bool EtimsReady => Settings.EtimsEnabled && EtimsConfigured;
    public Sale? FindSale(string? key) => string.IsNullOrEmpty(key) ? null : Sales.Find(s => s.TransactionNumber == key || s.OfflineId == key);
    public CreditNote? FindCreditNote(string? key) => CreditNotes.Find(n => n.ReturnTxNumber == key || n.CreditNoteNo == key);
    public string EtimsStatus(Sale s) => s.Fiscal != null ? "FISCALIZED" : !EtimsReady ? "DISABLED" : s.TotalAmount < 0 ? "NOT_REQUIRED" : "PENDING";

    public bool Matches(SaleItem line, string? code)
    {
        var p = Products.Find(x => x.Id == line.ProductId);
        return !string.IsNullOrWhiteSpace(code) && new[] { p?.EtimsItemCode, line.Sku, p?.Sku, p?.Name }
            .Any(v => string.Equals(v, code.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    // Next receipt number on the SCU; internal data and the receipt signature are an HMAC over the receipt.
    public Fiscal Sign(int branchId, string number, decimal total, DateTimeOffset date)
    {
        var invoice = (Etims.NextInvoiceNo++).ToString(CultureInfo.InvariantCulture);
        var (scu, pin) = (Settings.EtimsScuId, Settings.BusinessKraPin);
        var bhf = Branches.Find(b => b.Id == branchId)?.EtimsBhfId ?? "00";
        var data = string.Create(CultureInfo.InvariantCulture, $"{pin}|{bhf}|{scu}|{invoice}|{number}|{total:F2}|{date:O}");
        // On real eTIMS the internal data and receipt signature come back from the KRA control
        // unit. Here they are computed locally from the seed's signing key.
        var mac = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Etims.SigningKey), Encoding.UTF8.GetBytes(data)));
        return new Fiscal
        {
            InvoiceNo = invoice, ScuId = scu, CuNo = scu.StartsWith("KRACU") ? scu[5..] : scu, IntrlData = mac[..26], Signature = mac[26..42],
            QrCode = $"https://etims.kra.go.ke/common/link/etims/receipt/indexEtimsReceiptData?Data={pin}{bhf}{mac[26..42]}", FiscalizedAt = DateTime.UtcNow
        };
    }

    public object EtimsView(Sale s) => new
    {
        Success = true, Found = true, s.TransactionNumber, s.OfflineId, EtimsStatus = EtimsStatus(s), EtimsInvoiceNo = s.Fiscal?.InvoiceNo,
        EtimsCuNo = s.Fiscal?.CuNo, EtimsQrCode = s.Fiscal?.QrCode, EtimsScuId = s.Fiscal?.ScuId, EtimsIntrlData = s.Fiscal?.IntrlData
    };

    public static object FiscalView(string number, string status, Fiscal? f) => new
    {
        Success = true, TransactionNumber = number, EtimsStatus = status, f?.InvoiceNo, f?.CuNo, f?.QrCode, f?.ScuId, f?.IntrlData
    };

    public object CreditNoteView(CreditNote n) => new
    {
        Success = true, n.CreditNoteNo, n.ReturnTxNumber, n.OriginalTxNumber, n.OriginalInvoiceNo, n.TotalAmount, n.Items,
        n.Fiscal.InvoiceNo, n.Fiscal.CuNo, n.Fiscal.QrCode, n.Fiscal.ScuId, n.Fiscal.IntrlData
    };

    // ── M-Pesa ──
    public IResult? GatewayDenied(HttpContext c, string? storeKey) =>
        Settings.MpesaSharedSecret == "" || c.Request.Headers["x-pos-secret"] != Settings.MpesaSharedSecret
            ? Results.Json(new { Detail = "Invalid x-pos-secret", Error = "Invalid x-pos-secret" }, statusCode: 401)
            : storeKey != Settings.MpesaStoreKey
                ? Results.Json(new { Detail = $"Unknown store_key {storeKey}", Error = $"Unknown store_key {storeKey}" }, statusCode: 404)
                : null;

    public string? CheckStk(StkIn b) =>
        !Regex.IsMatch(Msisdn(b.Phone), @"^254[17]\d{8}$") ? $"Phone {b.Phone} is not an M-Pesa number (2547XXXXXXXX)"
        : b.Amount < 1 || b.Amount != Math.Floor(b.Amount) ? "amount must be a whole number of shillings, at least 1"
        : string.IsNullOrWhiteSpace(b.PosReceiptNo ?? b.Reference) ? "reference is required"
        : null;

    public Payment NewPayment(StkIn b, string source)
    {
        var now = DateTime.UtcNow;
        var p = new Payment
        {
            CheckoutRequestId = $"ws_CO_{now:ddMMyyyyHHmmss}{Payments.Count + 1:D4}", StoreKey = Settings.MpesaStoreKey,
            PosReceiptNo = b.PosReceiptNo ?? b.Reference!, PosTransactionId = b.Reference ?? b.PosReceiptNo!, Phone = Msisdn(b.Phone),
            Amount = b.Amount, PaymentMethod = b.PaymentMethod ?? "MPESA", Source = source, CreatedAt = now
        };
        Payments.Add(p);
        return p;
    }

    public void Pay(Layaway l, decimal amount, string? tender, string? reference, int? registerId)
    {
        var paid = new LayawayPayment(amount, string.IsNullOrWhiteSpace(tender) ? "CASH" : tender.ToUpperInvariant(), reference ?? "", DateTime.UtcNow);
        l.Payments.Add(paid);
        if (paid.TenderType == "CASH" && registerId != null) Cash.Add(new CashMove(registerId.Value, amount, paid.PaidAt, l.LayawayNumber));
    }
}

record Session(string Token, int UserId, int BranchId, int? RegisterId, DateTime ExpiresAt);
record CashMove(int RegisterId, decimal Amount, DateTime At, string Source);
record LoyaltyEntry(int CustomerId, int Points, string Reference, DateTime At);

class Tenant { public int Id { get; set; } public string Name { get; set; } = ""; public string Username { get; set; } = ""; }
class EtimsState { public string SigningKey { get; set; } = ""; public int NextInvoiceNo { get; set; } = 1; }
class Branch { public int Id { get; set; } public int TenantId { get; set; } public string Name { get; set; } = ""; public string BranchCode { get; set; } = ""; public string EtimsBhfId { get; set; } = "00"; }
class UnlockCode { public string Code { get; set; } = ""; public string LockKey { get; set; } = ""; public bool Used { get; set; } public DateTime? UsedAt { get; set; } public string? UsedLockKey { get; set; } }

class Settings
{
    public string BusinessName { get; set; } = "";
    public string BusinessAddress { get; set; } = "";
    public string BusinessKraPin { get; set; } = "";
    public string ReceiptFooter { get; set; } = "";
    public string MpesaStoreKey { get; set; } = "";
    public string MpesaShortcode { get; set; } = "";
    public string MpesaSharedSecret { get; set; } = "";
    public bool EtimsEnabled { get; set; }
    public string EtimsScuId { get; set; } = "";
    public bool BatchTrackingEnabled { get; set; }
    public bool LoyaltyEnabled { get; set; }
    public decimal LoyaltyKesPerPoint { get; set; } = 100;
    public decimal LoyaltyRedemptionRate { get; set; } = 1;
    public int LoyaltyMinRedeemPoints { get; set; } = 100;
}

class Register
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Number { get; set; } = "";
    public int BranchId { get; set; }
    public string Status { get; set; } = "CLOSED";
    public decimal OpeningCash { get; set; }
    public DateTime? OpenedAt { get; set; }
    public int? OpenedBy { get; set; }
    public DateTime? ClosedAt { get; set; }
}

class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "";
    public int BranchId { get; set; }
    public string PasswordHash { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

class Location
{
    public int Id { get; set; }
    public string LocationCode { get; set; } = "";
    public string LocationName { get; set; } = "";
    public string LocationType { get; set; } = "STORE";
    public int BranchId { get; set; }
}

record Product
{
    public int Id { get; init; }
    public string Sku { get; init; } = "";
    public string Name { get; init; } = "";
    public string Barcode { get; init; } = "";
    public decimal PriceStandard { get; init; }
    public decimal CostPrice { get; init; }
    public decimal TaxRate { get; init; } = 16;
    public string EtimsTaxCode { get; init; } = "B";
    public string EtimsItemCode { get; init; } = "";
    public string EtimsItemClass { get; init; } = "";
    public string TaxMethod { get; init; } = "inclusive";
    public string Category { get; init; } = "";
    public string Brand { get; init; } = "";
    public bool IsActive { get; init; } = true;
    public bool PurchaseLimitEnabled { get; init; }
    public int MaxQtyPerTransaction { get; init; }
    public decimal QuantityOnHand { get; init; }   // filled per request: the branch's stock
}

class Stock { public int ProductId { get; set; } public int LocationId { get; set; } public decimal QuantityOnHand { get; set; } }

class Batch
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public int LocationId { get; set; }
    public string BatchNumber { get; set; } = "";
    public decimal QuantityRemaining { get; set; }
    public DateOnly? ManufactureDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public string SupplierBatchRef { get; set; } = "";
}

record Customer
{
    public int Id { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string KraPin { get; set; } = "";
    public string LoyaltyCard { get; set; } = "";
    public int LoyaltyPoints { get; set; }
    public decimal Balance { get; set; }
    public decimal CreditLimit { get; set; }
    public string PaymentTerms { get; set; } = "CASH";
}

class Promotion
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string DiscountType { get; set; } = "PERCENT";
    public decimal DiscountValue { get; set; }
    public string AppliesTo { get; set; } = "ALL";
    public bool IsActive { get; set; } = true;
    public DateOnly? StartDate { get; set; }
    public DateOnly? EndDate { get; set; }
    public List<PromotionItem> Items { get; set; } = [];
}
record PromotionItem(int? ProductId, int? CategoryId);

// A sale as ApiService.SyncTransactionAsync pushes it, plus what the server adds.
class Sale
{
    public string OfflineId { get; set; } = "";
    public string TransactionNumber { get; set; } = "";
    public int BranchId { get; set; }
    public int LocationId { get; set; }
    public int RegisterId { get; set; }
    public int CashierId { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPin { get; set; }
    public DateTimeOffset TransactionDate { get; set; }
    public decimal Subtotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TotalAmount { get; set; }
    public string? TenderType { get; set; }
    public decimal AmountTendered { get; set; }
    public decimal ChangeDue { get; set; }
    public string? Status { get; set; }
    public bool FiscalizeNow { get; set; } = true;
    public string? MpesaReceipt { get; set; }
    public List<SaleItem> Items { get; set; } = [];
    public DateTime ReceivedAt { get; set; }
    public Fiscal? Fiscal { get; set; }
}

class SaleItem
{
    public int ProductId { get; set; }
    public string? Sku { get; set; }
    public int LocationId { get; set; }
    public int? BatchId { get; set; }
    public string? BatchNumber { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TaxRate { get; set; }
    public string? EtimsTaxCode { get; set; }
    public decimal CostPrice { get; set; }
    public decimal LineTotal { get; set; }
    public decimal Credited { get; set; }
}

class Fiscal
{
    public string InvoiceNo { get; set; } = "";
    public string CuNo { get; set; } = "";
    public string ScuId { get; set; } = "";
    public string IntrlData { get; set; } = "";
    public string Signature { get; set; } = "";
    public string QrCode { get; set; } = "";
    public DateTime FiscalizedAt { get; set; }
}

class CreditNote
{
    public string ReturnTxNumber { get; set; } = "";
    public string OriginalTxNumber { get; set; } = "";
    public string OriginalInvoiceNo { get; set; } = "";
    public string CreditNoteNo { get; set; } = "";
    public string PaymentMode { get; set; } = "01";
    public decimal TotalAmount { get; set; }
    public List<CreditLine> Items { get; set; } = [];
    public Fiscal Fiscal { get; set; } = new();
    public DateTime CreatedAt { get; set; }
}
record CreditLine(string SupplierCode, int ProductId, decimal Quantity, decimal Amount, string ReasonCode);

class Quote
{
    public int Id { get; set; }
    public string QuoteNumber { get; set; } = "";
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CustomerEmail { get; set; }
    public decimal Subtotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TotalAmount { get; set; }
    public string? Status { get; set; }
    public string? Notes { get; set; }
    public string? CreatedAt { get; set; }
    public string? ValidUntil { get; set; }
    public string? CashierName { get; set; }
    public int BranchId { get; set; }
    public List<QuoteItem> Items { get; set; } = [];
    public int SyncedBy { get; set; }
    public DateTime SyncedAt { get; set; }
}
record QuoteItem(int ProductId, string? ProductName, string? Sku, decimal Quantity, decimal UnitPrice, decimal DiscountAmount,
                 decimal TaxRate, decimal TaxAmount, decimal LineTotal);

class Layaway
{
    public int Id { get; set; }
    public string LayawayNumber { get; set; } = "";
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal DepositAmount { get; set; }
    public decimal AmountPaid => Payments.Sum(p => p.Amount);
    public decimal Balance => TotalAmount - AmountPaid;
    public string Status { get; set; } = "ACTIVE";
    public string? DueDate { get; set; }
    public string? Notes { get; set; }
    public int BranchId { get; set; }
    public int? LocationId { get; set; }
    public string? TenderType { get; set; }   // of the deposit
    public string? Reference { get; set; }
    public List<LayawayItem> Items { get; set; } = [];
    public List<LayawayPayment> Payments { get; set; } = [];
    public DateTime CreatedAt { get; set; }
    public DateTime? CollectedAt { get; set; }
}
class LayawayItem
{
    public int? ProductId { get; set; }
    public string? ProductName { get; set; }
    public string? Sku { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
}
record LayawayPayment(decimal Amount, string TenderType, string Reference, DateTime PaidAt);

class Payment
{
    public string CheckoutRequestId { get; set; } = "";
    public string StoreKey { get; set; } = "";
    public string PosReceiptNo { get; set; } = "";
    public string PosTransactionId { get; set; } = "";
    public string Phone { get; set; } = "";
    public decimal Amount { get; set; }
    public string PaymentMethod { get; set; } = "MPESA";
    public string Status { get; set; } = "PENDING";
    public string? MpesaReceipt { get; set; }
    public string? ResultDesc { get; set; }
    public string Source { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

// ── Request bodies ──
record LoginIn(string? Username, string? Password, int? RegisterId);
record UnlockIn(string? Code, string? LockKey);
record OpenIn(int RegisterId, decimal OpeningCash, int? UserId);
record CloseIn(int RegisterId);
record EarnIn(int Points, string? SourceReference);
record RedeemIn([property: JsonPropertyName("customerId")] int CustomerId, int Points, decimal Discount, string? Where);
record FiscalizeIn(string? TransactionNumber, string? OfflineId);
record CreditNoteIn(string? OriginalTxNumber, string? ReturnTxNumber, string? PaymentMode, string? ReasonCode, List<CreditNoteItemIn>? Items);
record CreditNoteItemIn(string? SupplierCode, decimal Quantity, decimal Amount, string? ReasonCode);
record LayawayPayIn(decimal Amount, string? TenderType, string? Reference);
record StkIn(decimal Amount, string? Phone, string? Reference, string? StoreKey, string? PosReceiptNo, string? PaymentMethod);
record ConfirmIn(string? Status, string? Receipt);
