using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public class ApiService
    {
        /// <summary>
        /// The single client for all backend calls. Requests pass through AuthRetryHandler before
        /// reaching the network, so any 401 here may trigger a login and a replay. The gateway
        /// methods build their own clients instead.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Read once when the type is initialised. The environment variable overrides the built-in
        /// gateway base, and changing the variable afterwards has no effect in the running process.
        /// </summary>
        private static readonly string MpesaGatewayUrl = Environment.GetEnvironmentVariable("TELSABEX_MPESA_URL") ?? "https://payments-gateway.example";
        /// <summary>
        /// Backend root that every request path below is appended to; SetBaseUrl replaces it.
        /// </summary>
        private string _baseUrl = "http://203.0.113.10:5000";
        /// <summary>
        /// Bearer token from the last successful login, or empty. SetToken also keeps it as the
        /// default header, some methods copy it onto their own request messages, and the retry
        /// handler puts it on replayed requests.
        /// </summary>
        private string _token = "";
        /// <summary>
        /// Credentials the retry handler logs in with. While the username is empty, a 401 goes back
        /// to the caller with no retry.
        /// </summary>
        private string _cachedUsername = "";
        private string _cachedPassword = "";
        /// <summary>
        /// Set only while the retry handler's own login is in flight. The login request passes
        /// through the same handler, so this flag stops it from starting a second login if it also
        /// gets 401.
        /// </summary>
        private bool _isReauthenticating;

        /// <summary>
        /// Cached reachability, written by CheckOnlineAsync and LoginAsync. The loyalty methods
        /// read it to decide between server calls and the local queue.
        /// </summary>
        public bool IsOnline { get; private set; } = false;

        public ApiService()
        {
            // AuthRetryHandler wraps a plain HttpClientHandler, so every call on _http passes
            // through the retry logic, including the call inside LoginAsync. The 120-second
            // timeout is the upper limit; CheckOnlineAsync and several other methods cut it
            // shorter with their own cancellation tokens.
            _http = new HttpClient(new AuthRetryHandler(this) { InnerHandler = new HttpClientHandler() })
            { Timeout = TimeSpan.FromSeconds(120) };
        }

        /// <summary>
        /// TrimEnd removes every trailing slash, so a base entered with one or more '/' at the end
        /// still joins cleanly with the paths below, which all start with '/'.
        /// </summary>
        public void SetBaseUrl(string url) => _baseUrl = url.TrimEnd('/');

        /// <summary>
        /// Stores the token and makes it the client's default Authorization header. An empty token
        /// removes the header altogether, which is how ClearToken logs out.
        /// </summary>
        public void SetToken(string token)
        {
            _token = token;
            // Ensure we don't accumulate multiple Authorization headers over time
            _http.DefaultRequestHeaders.Remove("Authorization");
            if (!string.IsNullOrEmpty(token))
            {
                _http.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
            }
        }

        // An offline login keeps the credentials, so the retry handler can log in once the server is back
        public void SetCredentials(string username, string password)
        {
            _cachedUsername = username;
            _cachedPassword = password;
        }

        /// <summary>
        /// Logs out completely. It drops the token and header and wipes the cached credentials,
        /// which also turns off automatic re-login in the retry handler.
        /// </summary>
        public void ClearToken()
        {
            SetToken("");
            _cachedUsername = "";
            _cachedPassword = "";
        }

        // ===== ONLINE CHECK =====
        public async Task<bool> CheckOnlineAsync()
        {
            // Probes the health endpoint and stores the result in IsOnline. Any failure, including
            // the two-second cancellation, counts as offline instead of throwing.
            try
            {
                // Use a very short timeout so we don't block the UI thread waiting for a health check
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                var resp = await _http.GetAsync(_baseUrl + "/api/health", cts.Token);
                // Only a 2xx status counts as online, so a server that answers with 500 is treated
                // as offline.
                IsOnline = resp.IsSuccessStatusCode;
            }
            catch
            {
                IsOnline = false;
            }
            return IsOnline;
        }

        // Quick check without network call (for UI)
        public bool IsKnownOnline => IsOnline;

        // ===== AUTH =====
        public async Task<LoginResult> LoginAsync(string username, string password)
        {
            // Posts the credentials, plus the register id from local settings when one is set. On
            // success it installs the token, caches the credentials for the retry handler and
            // marks the service online. Any exception, including a reply that is not JSON, is
            // reported with the 'Cannot reach server' prefix and marks the service offline.
            try
            {
                var settings = Program.Database.LoadSettings();
                // A register id of zero or less is sent as JSON null, not 0.
                var content = new StringContent(
                    JsonConvert.SerializeObject(new
                    {
                        username,
                        password,
                        register_id = settings.RegisterId > 0 ? (int?)settings.RegisterId : null
                    }),
                    Encoding.UTF8, "application/json");

                var response = await _http.PostAsync(_baseUrl + "/auth/token-login", content);
                // The body is parsed before the status is checked, so a reply that is not JSON
                // throws here and is handled by the catch below.
                var body = JObject.Parse(await response.Content.ReadAsStringAsync());

                if (response.IsSuccessStatusCode)
                {
                    var token = body["access_token"]?.ToString() ?? "";
                    // Updates both _token and the default header. The retry handler reads _token
                    // right after this method returns when it rebuilds the failed request.
                    SetToken(token);
                    _cachedUsername = username;
                    _cachedPassword = password;
                    // Missing user fields fall back to defaults: id 0, the username as typed,
                    // branch 1, and empty strings elsewhere. The password hash is never filled
                    // from this reply.
                    var u = body["user"];
                    var user = new User
                    {
                        Id = u?["id"]?.Value<int>() ?? 0,
                        Username = u?["username"]?.ToString() ?? username,
                        FirstName = u?["first_name"]?.ToString() ?? "",
                        LastName = u?["last_name"]?.ToString() ?? "",
                        Email = u?["email"]?.ToString() ?? "",
                        Role = u?["role"]?.ToString() ?? "",
                        BranchId = u?["branch_id"]?.Value<int>() ?? 1,
                        PasswordHash = "",
                        IsActive = true,
                        Token = token
                    };
                    IsOnline = true;
                    return new LoginResult { Success = true, User = user };
                }

                // The failure text uses 'message' first, then 'error', then a generic
                // invalid-credentials line.
                return new LoginResult { Success = false, Message = body["message"]?.ToString() ?? body["error"]?.ToString() ?? "Invalid credentials." };
            }
            catch (Exception ex)
            {
                IsOnline = false;
                return new LoginResult { Success = false, Message = "Cannot reach server: " + ex.Message };
            }
        }

        // ===== PRODUCTS =====
        public async Task<List<Product>> FetchProductsAsync()
        {
            // Attaches the current token to this request directly whenever one exists.
            var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/pos/api/desktop-products");
            if (!string.IsNullOrEmpty(_token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

            var response = await _http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();

            // Non-2xx replies throw, quoting at most the first 200 characters of the body; a
            // 5,000-character error page is cut to 200.
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Products endpoint failed ({response.StatusCode}): {body.Substring(0, Math.Min(200, body.Length))}");

            // Leading whitespace is ignored. Anything that does not start with '[' or '{', such as
            // an HTML page, is rejected before JSON parsing.
            var trimmed = body.TrimStart();
            if (!trimmed.StartsWith("[") && !trimmed.StartsWith("{"))
                throw new Exception("Products returned unexpected content: " + body.Substring(0, Math.Min(200, body.Length)));

            // Handle both plain array and {"products": [...]} wrapper
            if (trimmed.StartsWith("{"))
            {
                // An object reply may carry an 'error' key, which is raised as an exception. A
                // missing or non-array 'products' value yields an empty list.
                var obj = JObject.Parse(body);
                if (obj["error"] != null) throw new Exception($"Products error: {obj["error"]}");
                var arr = obj["products"] as JArray ?? new JArray();
                return ParseProducts(arr);
            }
            return ParseProducts(JArray.Parse(body));
        }

        private List<Product> ParseProducts(JArray arr)
        {
            // Maps each entry with these fallbacks: price_standard before price, upc before
            // barcode, tax rate 16, tax code 'B', inclusive tax method, and active unless stated.
            // StockQty and QuantityOnHand both come from quantity_on_hand, and QuantityOnHand also
            // falls back to 'stock'. Entries without a positive id or with an empty name are
            // dropped.
            return arr.Select(p => new Product
            {
                Id = p["id"]?.Value<int>() ?? 0,
                Sku = p["sku"]?.ToString() ?? "",
                Name = p["name"]?.ToString() ?? "",
                Price = p["price_standard"]?.Value<decimal>() ?? p["price"]?.Value<decimal>() ?? 0,
                CostPrice = p["cost_price"]?.Value<decimal>() ?? 0,
                TaxRate = p["tax_rate"]?.Value<decimal>() ?? 16,
                EtimsItemCode = p["etims_item_code"]?.ToString() ?? "",
                EtimsTaxCode = p["etims_tax_code"]?.ToString() ?? "B",
                EtimsItemClass = p["etims_item_class"]?.ToString() ?? "",
                StockQty = p["quantity_on_hand"]?.Value<decimal>() ?? 0,
                TaxMethod = p["tax_method"]?.ToString() ?? "inclusive",
                Barcode = p["upc"]?.ToString() ?? p["barcode"]?.ToString() ?? "",
                Category = p["category"]?.ToString() ?? "",
                Brand = p["brand"]?.ToString() ?? "",
                IsActive = p["is_active"]?.Value<bool>() ?? true,
                QuantityOnHand = p["quantity_on_hand"]?.Value<decimal>() ?? p["stock"]?.Value<decimal>() ?? 0,
                PurchaseLimitEnabled = p["purchase_limit_enabled"]?.Value<bool>() ?? false,
                MaxQtyPerTransaction = p["max_qty_per_transaction"]?.Value<int>() ?? 0
            }).Where(p => p.Id > 0 && !string.IsNullOrEmpty(p.Name)).ToList();
        }

        // ===== LOCATIONS =====
        public async Task<List<Location>> FetchLocationsForBranchAsync(int branchId)
        {
            // Branch-specific variant that never throws. A non-2xx status, bad JSON or a network
            // failure all return an empty list, so callers cannot tell no locations from a failed
            // request.
            try
            {
                var resp = await _http.GetAsync(_baseUrl + "/pos/api/locations-for-desktop?branch_id=" + branchId);
                if (!resp.IsSuccessStatusCode) return new List<Location>();
                var body = await resp.Content.ReadAsStringAsync();
                // An object reply is read from its 'locations' array. Unlike FetchLocationsAsync,
                // this path does not check for an 'error' key.
                if (body.TrimStart().StartsWith("{"))
                {
                    var obj = JObject.Parse(body);
                    var arr = obj["locations"] as JArray ?? new JArray();
                    return ParseLocations(arr);
                }
                return ParseLocations(JArray.Parse(body));
            }
            catch { return new List<Location>(); }
        }

        public async Task<List<Location>> FetchLocationsAsync()
        {
            // Throwing counterpart of FetchLocationsForBranchAsync. The branch filter comes from
            // local settings and is left off when no branch is set, so the server decides the
            // scope.
            var settings = Program.Database.LoadSettings();
            string url = _baseUrl + "/pos/api/locations-for-desktop";
            if (settings.BranchId > 0) url += $"?branch_id={settings.BranchId}";

            var response = await _http.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();

            // Follows the same status, prefix and 'error' checks as FetchProductsAsync, including
            // the 200-character cut in messages.
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Locations endpoint failed ({response.StatusCode}): {body.Substring(0, Math.Min(200, body.Length))}");

            var trimmed = body.TrimStart();
            if (!trimmed.StartsWith("[") && !trimmed.StartsWith("{"))
                throw new Exception("Locations returned unexpected content: " + body.Substring(0, Math.Min(200, body.Length)));

            if (trimmed.StartsWith("{"))
            {
                var obj = JObject.Parse(body);
                if (obj["error"] != null) throw new Exception($"Locations error: {obj["error"]}");
                var arr = obj["locations"] as JArray ?? new JArray();
                return ParseLocations(arr);
            }
            return ParseLocations(JArray.Parse(body));
        }

        private List<Location> ParseLocations(JArray arr)
        {
            // Code and name each try the long key first and the short one second. Type defaults to
            // STORE and branch to 1, and entries without a positive id are dropped.
            return arr.Select(l => new Location
            {
                Id = l["id"]?.Value<int>() ?? 0,
                LocationCode = l["location_code"]?.ToString() ?? l["code"]?.ToString() ?? "",
                LocationName = l["location_name"]?.ToString() ?? l["name"]?.ToString() ?? "",
                LocationType = l["location_type"]?.ToString() ?? "STORE",
                BranchId = l["branch_id"]?.Value<int>() ?? 1
            }).Where(l => l.Id > 0).ToList();
        }

        // ===== CUSTOMERS =====
        public async Task<List<Customer>> SearchCustomersAsync(string query)
        {
            try
            {
                // A blank or whitespace-only query returns an empty list without sending a
                // request.
                if (string.IsNullOrWhiteSpace(query)) return new List<Customer>();
                // The query is escaped, so a search like 'Ann & co' stays one parameter instead of
                // splitting at '&'.
                var response = await _http.GetAsync(
                    _baseUrl + "/pos/api/customers/search?q=" + Uri.EscapeDataString(query));
                if (!response.IsSuccessStatusCode) return new List<Customer>();
                var json = await response.Content.ReadAsStringAsync();
                // An empty body or a literal empty array returns early. Any other parse failure
                // falls to the catch and also returns an empty list.
                if (string.IsNullOrEmpty(json) || json.Trim() == "[]")
                    return new List<Customer>();
                // Maps only the fields a search result needs, loyalty points included. Unlike
                // ParseCustomers, no id filter is applied, so entries with id 0 are kept.
                return JArray.Parse(json).Select(c => new Customer
                {
                    Id = c["id"]?.Value<int>() ?? 0,
                    FirstName = c["first_name"]?.ToString() ?? "",
                    LastName = c["last_name"]?.ToString() ?? "",
                    Phone = c["phone"]?.ToString() ?? "",
                    LoyaltyCard = c["loyalty_card"]?.ToString() ?? "",
                    LoyaltyPoints = c["loyalty_points"]?.Value<int>() ?? 0
                }).ToList();
            }
            catch { return new List<Customer>(); }
        }

        public async Task<List<Customer>> FetchCustomersAsync()
        {
            // Full customer download. Errors throw in the same pattern as FetchProductsAsync, and
            // an object reply is read from its 'customers' array.
            var response = await _http.GetAsync(_baseUrl + "/pos/api/customers");
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                throw new Exception($"Customers endpoint failed ({response.StatusCode}): {body.Substring(0, Math.Min(200, body.Length))}");

            var trimmed = body.TrimStart();
            if (!trimmed.StartsWith("[") && !trimmed.StartsWith("{"))
                throw new Exception("Customers returned unexpected content: " + body.Substring(0, Math.Min(200, body.Length)));

            if (trimmed.StartsWith("{"))
            {
                var obj = JObject.Parse(body);
                if (obj["error"] != null) throw new Exception($"Customers error: {obj["error"]}");
                var arr = obj["customers"] as JArray ?? new JArray();
                return ParseCustomers(arr);
            }
            return ParseCustomers(JArray.Parse(body));
        }

        private List<Customer> ParseCustomers(JArray arr)
        {
            // Balance uses 'balance' first and 'current_balance' second, and payment terms default
            // to CASH. Entries without a positive id are dropped.
            return arr.Select(c => new Customer
            {
                Id = c["id"]?.Value<int>() ?? 0,
                FirstName = c["first_name"]?.ToString() ?? "",
                LastName = c["last_name"]?.ToString() ?? "",
                Phone = c["phone"]?.ToString() ?? "",
                Email = c["email"]?.ToString() ?? "",
                LoyaltyCard = c["loyalty_card"]?.ToString() ?? "",
                Balance = c["balance"]?.Value<decimal>() ?? c["current_balance"]?.Value<decimal>() ?? 0,
                CreditLimit = c["credit_limit"]?.Value<decimal>() ?? 0,
                PaymentTerms = c["payment_terms"]?.ToString() ?? "CASH"
            }).Where(c => c.Id > 0).ToList();
        }

        public async Task<int> GetCustomerLoyaltyAsync(int customerId)
        {
            // When offline, the local copy answers and no request is sent.
            if (!IsOnline)
                return Program.Database.GetCustomerLoyaltyPointsLocal(customerId);
            try
            {
                // A three-second limit keeps a slow server from holding up the caller. A timeout,
                // an error status or bad JSON all fall back to the local balance.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var resp = await _http.GetAsync($"{_baseUrl}/customers/api/{customerId}/loyalty", cts.Token);
                if (!resp.IsSuccessStatusCode)
                    return Program.Database.GetCustomerLoyaltyPointsLocal(customerId);
                var obj = JObject.Parse(await resp.Content.ReadAsStringAsync());
                int balance = obj["points_balance"]?.Value<int>() ?? 0;
                // A successful reply overwrites the local balance, so the cache follows the
                // server. A missing field stores and returns 0.
                Program.Database.SetCustomerLoyaltyPointsLocal(customerId, balance);
                return balance;
            }
            catch { return Program.Database.GetCustomerLoyaltyPointsLocal(customerId); }
        }

        public async Task AwardLoyaltyPointsAsync(int customerId, int points, string txRef)
        {
            // The local balance is credited first, whatever happens next. A server failure queues
            // the same points for SyncQueuedLoyaltyAsync and does not undo the local credit.
            Program.Database.UpdateCustomerLoyaltyPointsLocal(customerId, points);
            if (!IsOnline)
            {
                // Offline awards are queued with the sale reference so they can be replayed later.
                Program.Database.QueueLoyaltySync(customerId, points, txRef);
                return;
            }
            try
            {
                var content = new StringContent(
                    JsonConvert.SerializeObject(new { points = points, source_reference = "Sale " + txRef }),
                    Encoding.UTF8, "application/json");
                // Any non-2xx status or exception queues the award; the local credit is never
                // reversed in this method.
                var resp = await _http.PostAsync($"{_baseUrl}/customers/{customerId}/loyalty/earn", content);
                if (!resp.IsSuccessStatusCode)
                    Program.Database.QueueLoyaltySync(customerId, points, txRef);
            }
            catch
            {
                Program.Database.QueueLoyaltySync(customerId, points, txRef);
            }
        }

        /// <summary>
        /// Deducts the points locally first, then confirms with the server. Offline, the deduction
        /// is queued as a negative amount and reported as success. Online, any refusal or exception
        /// adds the points back locally and returns the server's error or the exception text. For
        /// example, a balance of 500 redeeming 200 shows 300 at once, and a refusal restores 500.
        /// </summary>
        public async Task<(bool Success, string Error)> RedeemLoyaltyPointsAsync(
            int customerId, int pointsToRedeem, decimal discountKes, string txRef)
        {
            Program.Database.UpdateCustomerLoyaltyPointsLocal(customerId, -pointsToRedeem);
            if (!IsOnline)
            {
                Program.Database.QueueLoyaltySync(customerId, -pointsToRedeem, txRef);
                return (true, "");
            }
            try
            {
                // The discount is sent as a double and the transaction reference goes under
                // 'where'. The customer id travels in the body because this path carries none.
                var content = new StringContent(
                    JsonConvert.SerializeObject(new { customerId, points = pointsToRedeem, discount = (double)discountKes, where = txRef }),
                    Encoding.UTF8, "application/json");
                var resp = await _http.PostAsync(_baseUrl + "/pos/api/loyalty/redeem", content);
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                // Success needs both a 2xx status and success: true in the body.
                if (resp.IsSuccessStatusCode && json["success"]?.Value<bool>() == true)
                    return (true, "");
                // Adds back the points deducted at the start, undoing the early local change.
                Program.Database.UpdateCustomerLoyaltyPointsLocal(customerId, pointsToRedeem);
                return (false, json["error"]?.ToString() ?? "Redemption failed");
            }
            catch (Exception ex)
            {
                Program.Database.UpdateCustomerLoyaltyPointsLocal(customerId, pointsToRedeem);
                return (false, ex.Message);
            }
        }

        public async Task SyncQueuedLoyaltyAsync()
        {
            // Does nothing while IsOnline is false, so it only takes effect after a successful
            // CheckOnlineAsync or login.
            if (!IsOnline) return;
            // Each queued row is posted to the earn endpoint as stored, so redemptions queued
            // offline go out with negative points.
            var queued = Program.Database.GetQueuedLoyaltySync();
            foreach (var (customerId, points, txRef, rowId) in queued)
            {
                try
                {
                    var content = new StringContent(
                        JsonConvert.SerializeObject(new { points = points, source_reference = "Sale " + txRef }),
                        Encoding.UTF8, "application/json");
                    var resp = await _http.PostAsync($"{_baseUrl}/customers/{customerId}/loyalty/earn", content);
                    // Only a 2xx reply deletes the row. Failures and exceptions leave the row for
                    // the next run, and one failing row does not stop the loop.
                    if (resp.IsSuccessStatusCode)
                        Program.Database.DeleteQueuedLoyaltySync(rowId);
                }
                catch { }
            }
        }

        public async Task<(bool Success, int CustomerId, string Error)> CreateCustomerAsync(Customer customer)
        {
            try
            {
                var content = new StringContent(
                    JsonConvert.SerializeObject(new
                    {
                        first_name = customer.FirstName,
                        last_name = customer.LastName,
                        phone = customer.Phone,
                        email = customer.Email,
                        kra_pin = customer.KraPin,
                        loyalty_card = customer.LoyaltyCard,
                        credit_limit = customer.CreditLimit,
                        payment_terms = customer.PaymentTerms
                    }),
                    Encoding.UTF8, "application/json");

                var response = await _http.PostAsync(_baseUrl + "/pos/api/customers", content);
                var body = JObject.Parse(await response.Content.ReadAsStringAsync());

                // The reply counts as accepted when the status is 2xx and the body has either
                // success: true or an id. The id is read from 'id', then 'customer_id', and is 0
                // when the reply reports success without either.
                if (response.IsSuccessStatusCode && (body["success"]?.Value<bool>() == true || body["id"] != null))
                {
                    int id = body["id"]?.Value<int>() ?? body["customer_id"]?.Value<int>() ?? 0;
                    return (true, id, "");
                }

                // The error text falls back from 'error' to 'message' to the status name, for
                // example 'HTTP BadRequest'.
                string err = body["error"]?.ToString() ?? body["message"]?.ToString() ?? $"HTTP {response.StatusCode}";
                return (false, 0, err);
            }
            catch (Exception ex)
            {
                return (false, 0, ex.Message);
            }
        }

        // ===== USERS =====
        public async Task<List<User>> FetchUsersAsync()
        {
            // Unlike the other downloads, this one checks the status before reading the body, and
            // an empty body throws on its own.
            var response = await _http.GetAsync(_baseUrl + "/pos/api/users");

            if (!response.IsSuccessStatusCode)
                throw new Exception($"Users endpoint returned {response.StatusCode}");

            var body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrEmpty(body))
                throw new Exception("Users endpoint returned empty response");

            // Handle both array and single-object responses
            JArray arr;
            var trimmed = body.TrimStart();
            // An array is used as it is. A single object, unless it carries 'error', is wrapped
            // into a one-element array so the loop below handles both shapes.
            if (trimmed.StartsWith("["))
                arr = JArray.Parse(body);
            else if (trimmed.StartsWith("{"))
            {
                var obj = JObject.Parse(body);
                if (obj["error"] != null) throw new Exception($"Users endpoint error: {obj["error"]}");
                arr = new JArray(obj);
            }
            else
                throw new Exception("Unexpected users response: " + body.Substring(0, Math.Min(100, body.Length)));

            var users = new List<User>();
            foreach (var u in arr)
            {
                try
                {
                    // The explicit casts throw on values of the wrong type, and the catch drops
                    // only that entry. A missing branch defaults to 1 and a missing is_active to
                    // true; the password hash is kept as sent.
                    users.Add(new User
                    {
                        Id = u["id"] != null ? (int)u["id"] : 0,
                        Username = u["username"]?.ToString() ?? "",
                        FirstName = u["first_name"]?.ToString() ?? "",
                        LastName = u["last_name"]?.ToString() ?? "",
                        Email = u["email"]?.ToString() ?? "",
                        Role = u["role"]?.ToString() ?? "",
                        BranchId = u["branch_id"] != null ? (int)u["branch_id"] : 1,
                        PasswordHash = u["password_hash"]?.ToString() ?? "",
                        IsActive = u["is_active"] != null ? (bool)u["is_active"] : true
                    });
                }
                catch { } // skip malformed entries
            }
            // Entries without a positive id or a username are removed after parsing.
            return users.Where(u => u.Id > 0 && !string.IsNullOrEmpty(u.Username)).ToList();
        }

        // ===== eTIMS CREDIT NOTE =====
        public async Task<(bool Success, string CreditNoteNo, string CuNo, string QrCode, string Error)>
            CreateEtimsCreditNoteAsync(string originalTxNumber, string returnTxNumber,
            List<(int ProductId, string SupplierCode, decimal Qty, decimal Amount)> items,
            string reasonCode = "03")
        {
            // Posts a credit note that uses one reason code for every line and at the top level;
            // the returned note number is read from 'invoice_no'. Success comes only from the
            // body's flag, not from the HTTP status. Any exception returns a failure with its
            // message.
            try
            {
                var lineItems = items.Select(i => new { supplier_code = i.SupplierCode, quantity = i.Qty, amount = i.Amount, reason_code = reasonCode }).ToList();
                var content = new StringContent(
                    JsonConvert.SerializeObject(new
                    {
                        original_tx_number = originalTxNumber,
                        return_tx_number   = returnTxNumber,
                        items              = lineItems,
                        reason_code        = reasonCode
                    }),
                    Encoding.UTF8, "application/json");

                var resp = await _http.PostAsync(_baseUrl + "/etims/pos/credit-note", content);
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());

                bool success      = json["success"]?.Value<bool>() ?? false;
                string creditNo   = json["invoice_no"]?.ToString() ?? "";
                string cuNo       = json["cu_no"]?.ToString() ?? "";
                string qrCode     = json["qr_code"]?.ToString() ?? "";
                string error      = json["error"]?.ToString() ?? "";

                return (success, creditNo, cuNo, qrCode, error);
            }
            catch (Exception ex)
            {
                return (false, "", "", "", ex.Message);
            }
        }

        public async Task<(bool found, bool fiscalized, string invoiceNo, string cuNo, string qrCode)> GetTransactionFiscalStatus(string transactionNumber)
        {
            // Looks up the stored fiscal data for a sale. A non-2xx status or any failure returns
            // found = false with empty strings.
            try
            {
                var resp = await _http.GetAsync(_baseUrl + "/pos/api/transaction-etims/" + transactionNumber);
                if (!resp.IsSuccessStatusCode)
                    return (false, false, "", "", "");
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                bool found      = json["found"]?.Value<bool>() ?? false;
                // A sale counts as fiscalized only when the status text is exactly FISCALIZED.
                // PENDING or any other value gives false even when invoice fields are present.
                bool fiscalized = json["etims_status"]?.ToString() == "FISCALIZED";
                string invNo    = json["etims_invoice_no"]?.ToString() ?? "";
                string cuNo     = json["etims_cu_no"]?.ToString() ?? "";
                string qr       = json["etims_qr_code"]?.ToString() ?? "";
                return (found, fiscalized, invNo, cuNo, qr);
            }
            catch { return (false, false, "", "", ""); }
        }

        // ===== BATCHES (desktop) =====
        public async Task<List<InventoryBatch>> FetchBatchesAsync(int productId, int locationId)
        {
            try
            {
                // Expects a bare JSON array. An object reply makes JArray.Parse throw, and the
                // method then returns an empty list.
                var resp = await _http.GetAsync($"{_baseUrl}/pos/api/batches?product_id={productId}&location_id={locationId}");
                if (!resp.IsSuccessStatusCode) return new List<InventoryBatch>();
                var json = JArray.Parse(await resp.Content.ReadAsStringAsync());
                var batches = new List<InventoryBatch>();
                foreach (var b in json)
                {
                    DateTime? exp = null, man = null;
                    // Dates are parsed only when the key exists and is not JSON null. Text that
                    // cannot be parsed leaves the date null and does not fail the batch.
                    if (b["expiry_date"] != null && b["expiry_date"].Type != JTokenType.Null)
                        if (DateTime.TryParse(b["expiry_date"].ToString(), out var dt)) exp = dt;
                    if (b["manufacture_date"] != null && b["manufacture_date"].Type != JTokenType.Null)
                        if (DateTime.TryParse(b["manufacture_date"].ToString(), out var dt)) man = dt;
                    batches.Add(new InventoryBatch
                    {
                        Id                = b["id"]?.Value<int>() ?? 0,
                        BatchNumber       = b["batch_number"]?.ToString() ?? "",
                        QuantityRemaining = b["quantity_remaining"]?.Value<decimal>() ?? 0,
                        ExpiryDate        = exp,
                        ManufactureDate   = man,
                        SupplierBatchRef  = b["supplier_batch_ref"]?.ToString() ?? ""
                    });
                }
                // Keeps only batches with a positive remaining quantity; empty or negative ones
                // are dropped.
                return batches.Where(b => b.QuantityRemaining > 0).ToList();
            }
            catch { return new List<InventoryBatch>(); }
        }

        // ===== BUSINESS SETTINGS =====
        public async Task<bool> FetchBusinessSettingsAsync()
        {
            // Copies the server's business settings into the locally saved settings and reports
            // whether the save happened. Any failure returns false and leaves local settings
            // unchanged.
            try
            {
                var resp = await _http.GetAsync(_baseUrl + "/pos/api/desktop-settings");
                if (!resp.IsSuccessStatusCode) return false;
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                var settings = Program.Database.LoadSettings();
                string name    = json["business_name"]?.ToString() ?? "";
                string address = json["business_address"]?.ToString() ?? "";
                string kra     = json["business_kra_pin"]?.ToString() ?? "";
                string footer  = json["receipt_footer"]?.ToString() ?? "";
                string mpesaKey = json["mpesa_store_key"]?.ToString() ?? "";
                string mpesaShortcode = json["mpesa_shortcode"]?.ToString() ?? "";
                string mpesaSecret = json["mpesa_shared_secret"]?.ToString() ?? "";

                // Text fields overwrite local values only when non-empty, so a blank server value
                // keeps what was stored locally.
                if (!string.IsNullOrEmpty(name))    settings.BusinessName     = name;
                if (!string.IsNullOrEmpty(address)) settings.BusinessAddress  = address;
                if (!string.IsNullOrEmpty(kra))     settings.BusinessKraPin   = kra;
                if (!string.IsNullOrEmpty(footer))  settings.ReceiptFooter    = footer;
                if (!string.IsNullOrEmpty(mpesaKey))  settings.MpesaStoreKey     = mpesaKey;
                if (!string.IsNullOrEmpty(mpesaShortcode)) settings.MpesaShortcode = mpesaShortcode;
                if (!string.IsNullOrEmpty(mpesaSecret))  settings.MpesaSharedSecret  = mpesaSecret;

                // Flags are always overwritten, and a missing flag turns the feature off.
                settings.BatchTrackingEnabled = json["batch_tracking_enabled"]?.Value<bool>() ?? false;
                settings.LoyaltyEnabled      = json["loyalty_enabled"]?.Value<bool>() ?? false;
                // Each loyalty number defaults to 100 when it is missing, cannot be parsed, or is
                // not positive. For example, a server value of '0' or 'abc' gives 100, while '50'
                // gives 50.
                decimal kesPerPt = 100;
                if (decimal.TryParse(json["loyalty_kes_per_point"]?.ToString(), out decimal kp) && kp > 0)
                    kesPerPt = kp;
                string loyaltyRateStr = json["loyalty_redemption_rate"]?.ToString();
                decimal redemptionRate = 100;
                if (decimal.TryParse(loyaltyRateStr, out decimal rr) && rr > 0) redemptionRate = rr;
                settings.LoyaltyKesPerPoint      = kesPerPt;
                settings.LoyaltyRedemptionRate   = redemptionRate;
                int minRedeem = 100;
                if (int.TryParse(json["loyalty_min_redeem_points"]?.ToString(), out int mr) && mr > 0)
                    minRedeem = mr;
                settings.LoyaltyMinRedeemPoints  = minRedeem;
                string scuId = json["etims_scu_id"]?.ToString() ?? "";
                // The fiscal unit id follows the same non-empty rule as the text fields above.
                if (!string.IsNullOrEmpty(scuId)) settings.EtimsScuId  = scuId;
                // Everything is saved in one call at the end, so an exception before this point
                // saves nothing.
                Program.Database.SaveSettings(settings);
                return true;
            }
            catch { return false; }
        }

        // ===== eTIMS STATUS =====
        public async Task<(bool Enabled, bool Configured)> GetEtimsStatusAsync()
        {
            try
            {
                // Any non-2xx status or failure returns (false, false), the same result as a
                // server that has fiscalization turned off.
                var resp = await _http.GetAsync(_baseUrl + "/etims/pos/settings");
                if (!resp.IsSuccessStatusCode) return (false, false);
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                bool enabled    = json["enabled"]?.Value<bool>() ?? false;
                bool configured = json["configured"]?.Value<bool>() ?? false;
                return (enabled, configured);
            }
            catch { return (false, false); }
        }

        // ===== eTIMS CREDIT NOTE (full result) =====
        public async Task<(bool success, string creditNoteNo, string invoiceNo, string cuNo, string qrCode, string scuId, string intrlData, string error)>
            CreateCreditNoteAsync(string originalTxNumber, string returnTxNumber,
            List<(string SupplierCode, decimal Qty, decimal Amount, string ReasonCode)> items,
            string paymentMode = "01")
        {
            try
            {
                // Posts to the same endpoint as CreateEtimsCreditNoteAsync, but each line carries
                // its own reason code and a payment mode is sent, '01' by default. The reply is
                // read into separate credit-note and invoice numbers plus extra fiscal fields, and
                // success again comes only from the body.
                var lineItems = items.Select(i => new { supplier_code = i.SupplierCode, quantity = i.Qty, amount = i.Amount, reason_code = i.ReasonCode }).ToList();
                var content = new StringContent(
                    JsonConvert.SerializeObject(new
                    {
                        original_tx_number = originalTxNumber,
                        return_tx_number   = returnTxNumber,
                        payment_mode       = paymentMode,
                        items              = lineItems
                    }),
                    Encoding.UTF8, "application/json");

                var resp = await _http.PostAsync(_baseUrl + "/etims/pos/credit-note", content);
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());

                bool success        = json["success"]?.Value<bool>() ?? false;
                string creditNoteNo = json["credit_note_no"]?.ToString() ?? "";
                string invoiceNo    = json["invoice_no"]?.ToString() ?? "";
                string cuNo         = json["cu_no"]?.ToString() ?? "";
                string qrCode       = json["qr_code"]?.ToString() ?? "";
                string scuId        = json["scu_id"]?.ToString() ?? "";
                string intrlData    = json["intrl_data"]?.ToString() ?? "";
                string error        = json["error"]?.ToString() ?? "";

                return (success, creditNoteNo, invoiceNo, cuNo, qrCode, scuId, intrlData, error);
            }
            catch (Exception ex)
            {
                return (false, "", "", "", "", "", "", ex.Message);
            }
        }

        // ===== INVENTORY =====
        public async Task<List<InventoryRecord>> FetchInventoryAsync()
        {
            try
            {
                // Never throws. A non-2xx status, a non-array body or any error gives an empty
                // list.
                var resp = await _http.GetAsync(_baseUrl + "/pos/api/desktop-inventory");
                if (!resp.IsSuccessStatusCode) return new List<InventoryRecord>();
                var arr = JArray.Parse(await resp.Content.ReadAsStringAsync());
                // A missing branch defaults to 1 and a missing quantity to 0. Records without a
                // positive product id are dropped.
                return arr.Select(i => new InventoryRecord
                {
                    productId  = i["product_id"]?.Value<int>() ?? 0,
                    locationId = i["location_id"]?.Value<int>() ?? 0,
                    branchId   = i["branch_id"]?.Value<int>() ?? 1,
                    qty        = i["quantity_on_hand"]?.Value<decimal>() ?? 0
                }).Where(i => i.productId > 0).ToList();
            }
            catch (Exception) { return new List<InventoryRecord>(); }
        }

        // ===== REGISTER UNLOCK =====
        public async Task<(bool Valid, string Message)> ValidateRegisterUnlockCodeAsync(string code, string lockKey)
        {
            try
            {
                // The code is trimmed and upper-cased before sending, so ' ab12 ' goes out as
                // 'AB12'. The lock key is sent unchanged.
                var body = JsonConvert.SerializeObject(new { code = code.Trim().ToUpper(), lock_key = lockKey });
                var resp = await _http.PostAsync(_baseUrl + "/api/register/validate-unlock",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                // Validity comes only from the body's 'valid' flag, and the fallback message,
                // 'Unlocked' or 'Invalid code', matches it.
                bool valid = json["valid"]?.Value<bool>() ?? false;
                string message = json["message"]?.ToString() ?? (valid ? "Unlocked" : "Invalid code");
                return (valid, message);
            }
            catch (Exception ex)
            {
                // Network or parse failures never unlock. They return the exception text prefixed
                // with 'Error: '.
                return (false, "Error: " + ex.Message);
            }
        }

        // ===== M-PESA GATEWAY =====
        public async Task<(bool Success, string Message, string MpesaId)> SendMpesaStkPushAsync(string phone, decimal amount, string reference = "POS-SALE")
        {
            try
            {
                // Normalises the phone number to the 254-prefixed form: spaces and dashes are
                // removed, a leading 0 is replaced, a leading + is dropped, and 254 is added if it
                // is still missing. For example, '0712 345-678' becomes '254712345678',
                // '+254712345678' becomes '254712345678', and '712345678' gets 254 prepended.
                string msisdn = phone.Trim().Replace(" ", "").Replace("-", "");
                if (msisdn.StartsWith("0"))
                    msisdn = "254" + msisdn.Substring(1);
                else if (msisdn.StartsWith("+"))
                    msisdn = msisdn.Substring(1);
                if (!msisdn.StartsWith("254"))
                    msisdn = "254" + msisdn;

                // The amount is rounded up to whole units and never goes below 1. So 99.10 becomes
                // 100, and 0 or a negative amount becomes 1.
                int amt = (int)Math.Ceiling(amount);
                if (amt < 1) amt = 1;

                var settings = Program.Database.LoadSettings();
                // Both the store key and the shared secret must be set in local settings, which
                // FetchBusinessSettingsAsync fills. Otherwise the method fails before any network
                // call.
                if (string.IsNullOrWhiteSpace(settings.MpesaStoreKey) || string.IsNullOrWhiteSpace(settings.MpesaSharedSecret))
                    return (false, "M-Pesa not configured. Set M-Pesa Store Key and Shared Secret in Super Admin > Configuration.", "");

                // The sale reference is sent both as the reference and as the receipt number;
                // CheckMpesaPaymentAsync later matches on the receipt number.
                var payload = JsonConvert.SerializeObject(new
                {
                    amount         = amt,
                    phone          = msisdn,
                    reference,
                    store_key      = settings.MpesaStoreKey,
                    pos_receipt_no = reference,
                    payment_method = "MPESA"
                });

                // A separate short-lived client keeps the secret header and the 30-second timeout
                // off _http. Gateway calls therefore skip the retry handler and carry no backend
                // token.
                using var gatewayClient = new HttpClient();
                gatewayClient.Timeout = TimeSpan.FromSeconds(30);
                gatewayClient.DefaultRequestHeaders.Add("x-pos-secret", settings.MpesaSharedSecret);
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                var resp = await gatewayClient.PostAsync(MpesaGatewayUrl + "/api/pos/stk-push", content);
                var body = await resp.Content.ReadAsStringAsync();

                // A reply starting with '<' is treated as an HTML page instead of the gateway's
                // JSON and reported as unavailable, along with the numeric status.
                if (body.TrimStart().StartsWith("<"))
                    return (false, $"M-Pesa gateway unavailable (HTTP {(int)resp.StatusCode}). Ensure the gateway service is running.", "");

                var json = JObject.Parse(body);
                // Error text tries 'detail' first, then 'error', then the numeric status code.
                if (!resp.IsSuccessStatusCode)
                    return (false, json["detail"]?.ToString() ?? json["error"]?.ToString() ?? $"Gateway error {(int)resp.StatusCode}", "");

                string status = json["status"]?.ToString() ?? "";
                // Only PENDING or SUCCESS count as accepted. Any other status, including an empty
                // one, is a failure.
                if (status != "PENDING" && status != "SUCCESS")
                    return (false, json["detail"]?.ToString() ?? json["error"]?.ToString() ?? "STK Push failed: " + status, "");

                string message = json["customer_message"]?.ToString()
                    ?? json["message"]?.ToString()
                    ?? json["CustomerMessage"]?.ToString()
                    ?? "STK Push sent. Enter PIN on your phone.";
                // The returned id falls back through mpesa_id, id and checkout_request_id, and
                // finally to the sale reference itself.
                string mpesaId = json["mpesa_id"]?.ToString()
                    ?? json["id"]?.ToString()
                    ?? json["checkout_request_id"]?.ToString()
                    ?? reference;
                return (true, message, mpesaId);
            }
            catch (Exception ex)
            {
                return (false, ex.Message, "");
            }
        }

        public async Task<(bool Paid, string MpesaReceipt)> CheckMpesaPaymentAsync(string posReceiptNo)
        {
            try
            {
                // An empty receipt number returns unpaid without sending a request.
                if (string.IsNullOrEmpty(posReceiptNo)) return (false, "");
                var settings = Program.Database.LoadSettings();
                using var gatewayClient = new HttpClient();
                gatewayClient.Timeout = TimeSpan.FromSeconds(15);
                gatewayClient.DefaultRequestHeaders.Add("x-pos-secret", settings.MpesaSharedSecret);
                // Fetches the store's whole transaction list and searches it locally; the store
                // key is escaped into the query.
                var resp = await gatewayClient.GetAsync(MpesaGatewayUrl + "/api/business/transactions?store_key=" + Uri.EscapeDataString(settings.MpesaStoreKey));
                var body = await resp.Content.ReadAsStringAsync();
                // An HTML reply counts as unpaid, and so does a non-array body, through the catch.
                if (body.TrimStart().StartsWith("<")) return (false, "");

                foreach (var t in JArray.Parse(body))
                {
                    string receiptNo = t["pos_receipt_no"]?.ToString() ?? "";
                    string txId      = t["pos_transaction_id"]?.ToString() ?? "";
                    // The first entry whose receipt number or transaction id equals the given
                    // reference decides the result.
                    if (receiptNo == posReceiptNo || txId == posReceiptNo)
                    {
                        string status = t["status"]?.ToString() ?? "";
                        // Counts as paid for SUCCESS, COMPLETED or lower-case success. The
                        // comparison is case-sensitive, so other casings count as unpaid.
                        bool paid = status == "SUCCESS" || status == "COMPLETED" || status == "success";
                        string mpesaReceipt = t["mpesa_receipt"]?.ToString() ?? t["mpesa_id"]?.ToString() ?? "";
                        return (paid, mpesaReceipt);
                    }
                }
                // When no entry matches, the result is the same as for an unpaid entry.
                return (false, "");
            }
            catch (Exception)
            {
                return (false, "");
            }
        }

        // ===== BUSINESSES / BRANCHES / REGISTERS =====
        public async Task<List<(int TenantId, string Name, string Username, int BranchId, string BranchName)>> FetchBusinessesAsync()
        {
            try
            {
                // This download and the three after it return an empty list on any non-2xx status,
                // non-array body or exception.
                var resp = await _http.GetAsync(_baseUrl + "/pos/api/desktop-businesses");
                if (!resp.IsSuccessStatusCode) return new List<(int, string, string, int, string)>();
                var arr = JArray.Parse(await resp.Content.ReadAsStringAsync());
                // Builds named tuples so callers can read fields by name. Entries without a
                // positive tenant id are dropped.
                return arr.Select(b => (
                    TenantId:   b["tenant_id"]?.Value<int>() ?? 0,
                    Name:       b["name"]?.ToString() ?? "",
                    Username:   b["username"]?.ToString() ?? "",
                    BranchId:   b["branch_id"]?.Value<int>() ?? 0,
                    BranchName: b["branch_name"]?.ToString() ?? ""
                )).Where(b => b.TenantId > 0).ToList();
            }
            catch { return new List<(int, string, string, int, string)>(); }
        }

        public async Task<List<(int Id, string Name, string Code)>> FetchBranchesForTenantAsync(int tenantId)
        {
            try
            {
                // Fetches the branches of one tenant. The code uses 'branch_code' before 'code',
                // and entries without a positive id are dropped.
                var resp = await _http.GetAsync($"{_baseUrl}/pos/api/desktop-branches?tenant_id={tenantId}");
                if (!resp.IsSuccessStatusCode) return new List<(int, string, string)>();
                var arr = JArray.Parse(await resp.Content.ReadAsStringAsync());
                return arr.Select(b => (
                    Id:   b["id"]?.Value<int>() ?? 0,
                    Name: b["name"]?.ToString() ?? "",
                    Code: b["branch_code"]?.ToString() ?? b["code"]?.ToString() ?? ""
                )).Where(b => b.Id > 0).ToList();
            }
            catch { return new List<(int, string, string)>(); }
        }

        public async Task<List<(int Id, string Name, string Code)>> FetchBranchesAsync()
        {
            try
            {
                // Works like FetchBranchesForTenantAsync without the tenant filter; the name also
                // falls back to 'branch_name'.
                var resp = await _http.GetAsync(_baseUrl + "/pos/api/desktop-branches");
                if (!resp.IsSuccessStatusCode) return new List<(int, string, string)>();
                var arr = JArray.Parse(await resp.Content.ReadAsStringAsync());
                return arr.Select(b => (
                    Id:   b["id"]?.Value<int>() ?? 0,
                    Name: b["name"]?.ToString() ?? b["branch_name"]?.ToString() ?? "",
                    Code: b["branch_code"]?.ToString() ?? b["code"]?.ToString() ?? ""
                )).Where(b => b.Id > 0).ToList();
            }
            catch { return new List<(int, string, string)>(); }
        }

        public async Task<List<(int Id, string Name, string Number, int BranchId)>> FetchRegistersAsync(int branchId = 0)
        {
            try
            {
                string url = _baseUrl + "/pos/api/desktop-registers";
                // A branch id of zero or less sends no filter and asks for every register.
                if (branchId > 0) url += $"?branch_id={branchId}";
                var resp = await _http.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return new List<(int, string, string, int)>();
                var arr = JArray.Parse(await resp.Content.ReadAsStringAsync());
                // Register name and number each try the long key first. A missing branch id takes
                // the requested one, which is 0 when no filter was given.
                return arr.Select(r => (
                    Id:       r["id"]?.Value<int>() ?? 0,
                    Name:     r["register_name"]?.ToString() ?? r["name"]?.ToString() ?? "",
                    Number:   r["register_number"]?.ToString() ?? r["number"]?.ToString() ?? "",
                    BranchId: r["branch_id"]?.Value<int>() ?? branchId
                )).Where(r => r.Id > 0).ToList();
            }
            catch { return new List<(int, string, string, int)>(); }
        }

        public async Task SyncRegisterOpenAsync(int registerId, decimal openingCash, int userId)
        {
            try
            {
                // Tells the server that a register was opened. The five-second limit, the empty
                // catch and the unchecked response make this best effort, so the caller never
                // learns whether the server recorded it.
                var body = JsonConvert.SerializeObject(new { register_id = registerId, opening_cash = openingCash, user_id = userId });
                var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/pos/api/open-register");
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(_token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await _http.SendAsync(request, cts.Token);
            }
            catch { }
        }

        public async Task SyncRegisterCloseAsync(int registerId)
        {
            try
            {
                // Best-effort close report with the same five-second limit, ignored response and
                // swallowed errors as SyncRegisterOpenAsync.
                var body = JsonConvert.SerializeObject(new { register_id = registerId });
                var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/pos/api/close-register");
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(_token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await _http.SendAsync(request, cts.Token);
            }
            catch { }
        }

        public async Task<(decimal Balance, string Name, string Number, string Status, DateTime? OpenedAt)> FetchRegisterAsync(int registerId = 0)
        {
            try
            {
                string url = _baseUrl + "/pos/api/desktop-register";
                // A register id of zero or less sends no register filter.
                if (registerId > 0) url += $"?register_id={registerId}";
                var resp = await _http.GetAsync(url);
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                // An 'error' key returns fixed fallback values; the HTTP status itself is not
                // checked.
                if (json["error"] != null)
                    return (0, "Register 1", "REG001", "OPEN", null);

                decimal balance = json["balance"]?.Value<decimal>() ?? 0;
                string name     = json["name"]?.ToString() ?? "Register 1";
                string number   = json["number"]?.ToString() ?? "REG001";
                string status   = json["status"]?.ToString() ?? "OPEN";
                DateTime? openedAt = null;
                string openedStr = json["opened_at"]?.ToString();
                // DateTime.Parse throws on text it cannot read. That sends the whole call to the
                // catch and its fallback values, which drops the balance already read.
                if (!string.IsNullOrEmpty(openedStr))
                    openedAt = DateTime.Parse(openedStr);
                return (balance, name, number, status, openedAt);
            }
            catch { return (0, "Register 1", "REG001", "OPEN", null); }
        }

        public async Task<(string IntrlData, string InvoiceNo, string CuNo, string QrCode, string ScuId)> GetTransactionIntrlDataAsync(string txNumber)
        {
            try
            {
                // Reads the stored fiscal fields for a sale and attaches the token directly. Any
                // failure returns five empty strings. The status is not checked, so an error reply
                // without these keys also gives empty strings.
                var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/pos/api/transaction-intrl/" + txNumber);
                if (!string.IsNullOrEmpty(_token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                var resp = await _http.SendAsync(request);
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                return (json["intrl_data"]?.ToString() ?? "",
                        json["invoice_no"]?.ToString() ?? "",
                        json["cu_no"]?.ToString() ?? "",
                        json["qr_code"]?.ToString() ?? "",
                        json["scu_id"]?.ToString() ?? "");
            }
            catch { return ("", "", "", "", ""); }
        }

        // ===== eTIMS CLIENT-TRUSTED FLOW =====

        /// <summary>
        /// Tell backend to run eTIMS on this transaction (desktop trusted-client flow).
        /// Called for fiscal-required customers. If eTIMS succeeds, backend saves fiscal data.
        /// If eTIMS fails, returned error so desktop can retry.
        /// </summary>
        public async Task<(bool Success, string InvoiceNo, string CuNo, string QrCode, string IntrlData)>
            FiscalizeTransactionAsync(string transactionNumber, string offlineId)
        {
            try
            {
                var body = JsonConvert.SerializeObject(new { transaction_number = transactionNumber, offline_id = offlineId });
                var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/etims/pos/fiscalize");
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(_token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

                var resp = await _http.SendAsync(request);
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                // Success needs a 2xx status and success: true. On failure the second slot, named
                // InvoiceNo, holds the error text instead: the server's 'error', then 'message',
                // then a generic line, or the exception message.
                if (resp.IsSuccessStatusCode && json["success"]?.Value<bool>() == true)
                {
                    return (true,
                        json["invoice_no"]?.ToString() ?? "",
                        json["cu_no"]?.ToString() ?? "",
                        json["qr_code"]?.ToString() ?? "",
                        json["intrl_data"]?.ToString() ?? "");
                }
                return (false, json["error"]?.ToString() ?? json["message"]?.ToString() ?? "Fiscalization failed", "", "", "");
            }
            catch (Exception ex)
            {
                return (false, ex.Message, "", "", "");
            }
        }

        // ===== TRANSACTION SYNC =====
        public async Task<(bool Success, string Error, string InvoiceNo, string CuNo, string QrCode, string ScuId, string IntrlData)>
            SyncTransactionAsync(Transaction tx, string customerPin = null)
        {
            try
            {
                // Builds the sale payload from the transaction and its items. The date is written
                // in round-trip ISO 8601 form, and fiscalize_now is always true, so the server
                // tries to fiscalize during the push.
                var payload = new
                {
                    offline_id = tx.OfflineId,
                    branch_id = tx.BranchId,
                    location_id = tx.LocationId,
                    register_id = tx.RegisterId,
                    cashier_id = tx.CashierId,
                    customer_id = tx.CustomerId,
                    customer_name = tx.CustomerName,
                    customer_pin = customerPin,
                    transaction_date = tx.TransactionDate.ToString("O"),
                    subtotal = tx.Subtotal,
                    tax_total = tx.TaxTotal,
                    discount_total = tx.DiscountTotal,
                    total_amount = tx.TotalAmount,
                    tender_type = tx.TenderType,
                    amount_tendered = tx.AmountTendered,
                    change_due = tx.ChangeDue
                    , status = tx.Status
                    ,fiscalize_now = true,
                    mpesa_receipt = tx.MpesaReceiptNumber,
                    items = tx.Items.Select(i => new
                    {
                        product_id = i.ProductId,
                        sku = i.Sku,
                        location_id = i.LocationId,
                        batch_id = i.BatchId,
                        batch_number = i.BatchNumber,
                        quantity = i.Quantity,
                        unit_price = i.UnitPrice,
                        discount_amount = i.DiscountAmount,
                        discount_percent = i.DiscountPercent,
                        tax_amount = i.TaxAmount,
                        tax_rate = i.TaxRate,
                        etims_tax_code = i.EtimsTaxCode,
                        cost_price = i.CostPrice,
                        line_total = i.LineTotal
                    }).ToList()
                };

                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                // The push goes through the retry handler, which can log in again and replay the
                // buffered body after a 401.
                var response = await _http.PostAsync(_baseUrl + "/api/sync/desktop-push", content);
                var body = JObject.Parse(await response.Content.ReadAsStringAsync());

                // On success the second slot, named Error, holds the server's transaction number,
                // or 'Synced' when none came back. On failure it holds the error text.
                if (response.IsSuccessStatusCode && body["success"]?.Value<bool>() == true)
                {
                    string inv = body["etims_invoice_no"]?.ToString() ?? "";
                    string cu = body["etims_cu_no"]?.ToString() ?? "";
                    string qr = body["etims_qr_code"]?.ToString() ?? "";
                    string scuId = body["etims_scu_id"]?.ToString() ?? "";
                    string intrlData = body["etims_intrl_data"]?.ToString() ?? "";
                    string txNo      = body["transaction_number"]?.ToString() ?? "Synced";

                    // Backend may have set etims_status=PENDING (eTIMS call took >8s or failed).
                    // Lightweight background poll: check again in up to 3s so receipt shows INV#.
                    string bodyEtimsStatus = body["etims_status"]?.ToString() ?? "";
                    // Polling runs only when the server reported PENDING and returned a real
                    // transaction number, because the lookup path is built from that number.
                    if (bodyEtimsStatus == "PENDING" && !string.IsNullOrEmpty(txNo) && txNo != "Synced")
                    {
                        // Runs up to three checks one second apart, so a fiscal number that
                        // arrives within about three seconds still reaches the caller. A non-2xx
                        // check simply waits for the next round.
                        for (int i = 0; i < 3; i++)  // 3 * 1000ms = 3s
                        {
                            await Task.Delay(1000);
                            // An exception during a check ends polling, and the values from the
                            // push reply are returned.
                            try
                            {
                                var pollResp = await _http.GetAsync(_baseUrl + "/pos/api/transaction-etims/" + txNo);
                                if (pollResp.IsSuccessStatusCode)
                                {
                                    var pollBody = JObject.Parse(await pollResp.Content.ReadAsStringAsync());
                                    // Only a FISCALIZED poll replaces invoice, CU number, QR code
                                    // and unit id. The internal data from the push reply is kept
                                    // either way.
                                    if (pollBody["etims_status"]?.ToString() == "FISCALIZED")
                                    {
                                        inv = pollBody["etims_invoice_no"]?.ToString() ?? "";
                                        cu  = pollBody["etims_cu_no"]?.ToString() ?? "";
                                        qr  = pollBody["etims_qr_code"]?.ToString() ?? "";
                                        scuId = pollBody["etims_scu_id"]?.ToString() ?? "";
                                        break;
                                    }
                                }
                            }
                            catch { break; }
                        }
                    }

                    return (true, txNo, inv, cu, qr, scuId, intrlData);
                }

                // A reply without success: true is a failure even with a 2xx status, and its text
                // falls back to 'Sync failed'.
                return (false, body["error"]?.ToString() ?? "Sync failed", "", "", "", "", "");
            }
            catch (Exception ex)
            {
                return (false, ex.Message, "", "", "", "", "");
            }
        }

        // M-Pesa STK
        public async Task<(bool Success, string Message)> InitiateMpesaAsync(string phone, decimal amount, string reference)
        {
            try
            {
                // Variant routed through the backend. The phone number is sent as given, and the
                // amount is rounded up to whole units with no minimum, so 149.01 becomes 150.
                var content = new StringContent(
                    JsonConvert.SerializeObject(new { phone, amount = (int)Math.Ceiling(amount), reference }),
                    Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(_baseUrl + "/mpesa/stk-push", content);
                var body = JObject.Parse(await response.Content.ReadAsStringAsync());
                // On success the Message slot holds the checkout request id that
                // CheckMpesaStatusAsync expects, or empty if none came back.
                if (response.IsSuccessStatusCode)
                    return (true, body["checkout_request_id"]?.ToString() ?? "");
                return (false, body["message"]?.ToString() ?? "M-Pesa request failed");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        public async Task<(bool Success, string ReceiptNo)> CheckMpesaStatusAsync(string checkoutRequestId)
        {
            try
            {
                var response = await _http.GetAsync(_baseUrl + "/mpesa/status/" + checkoutRequestId);
                var body = JObject.Parse(await response.Content.ReadAsStringAsync());
                // The payment counts as done only when the status is exactly COMPLETED. Any
                // exception returns false with no receipt.
                bool done = body["status"]?.ToString() == "COMPLETED";
                string receipt = body["mpesa_receipt_number"]?.ToString() ?? "";
                return (done, receipt);
            }
            catch { return (false, ""); }
        }

        // ===== LAYAWAY =====
        public async Task<(bool Success, string LayawayNo, string Error)> CreateLayawayAsync(object payload)
        {
            try
            {
                // The caller's payload is serialised as given, so its property names become the
                // JSON keys.
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var resp    = await _http.PostAsync(_baseUrl + "/layaway/pos/create", content);
                var json    = JObject.Parse(await resp.Content.ReadAsStringAsync());
                // Success needs a 2xx status and success: true. The layaway number is empty if the
                // reply left it out.
                if (resp.IsSuccessStatusCode && json["success"]?.Value<bool>() == true)
                    return (true, json["layaway_number"]?.ToString() ?? "", "");
                return (false, "", json["error"]?.ToString() ?? "Failed");
            }
            catch (Exception ex) { return (false, "", ex.Message); }
        }

        // ===== PROMOTIONS =====
        public async Task<List<Promotion>> FetchActivePromotionsAsync()
        {
            try
            {
                var resp = await _http.GetAsync(_baseUrl + "/pos/api/active-promotions");
                if (!resp.IsSuccessStatusCode) return new List<Promotion>();
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                // Promotions come from the 'promotions' array of an object reply. A missing array,
                // an error status or any failure gives an empty list.
                var arr  = json["promotions"] as JArray;
                if (arr == null) return new List<Promotion>();
                // Type defaults to PERCENT and scope to ALL. Each item keeps nullable product and
                // category ids, so it can carry either one.
                return arr.Select(p => new Promotion
                {
                    Id            = p["id"]?.Value<int>() ?? 0,
                    Name          = p["name"]?.ToString() ?? "",
                    DiscountType  = p["discount_type"]?.ToString() ?? "PERCENT",
                    DiscountValue = p["discount_value"]?.Value<decimal>() ?? 0,
                    AppliesTo     = p["applies_to"]?.ToString() ?? "ALL",
                    Items         = (p["items"] as JArray ?? new JArray())
                                    .Select(i => new PromotionItem
                                    {
                                        ProductId  = i["product_id"]?.Value<int?>(),
                                        CategoryId = i["category_id"]?.Value<int?>()
                                    }).ToList()
                }).ToList();
            }
            catch { return new List<Promotion>(); }
        }

        // ===== LAYAWAY MANAGEMENT =====
        public async Task<List<LayawayRecord>> GetLayawaysAsync(string status = "ACTIVE")
        {
            try
            {
                var resp = await _http.GetAsync(_baseUrl + "/layaway/pos/list?status=" + status);
                if (!resp.IsSuccessStatusCode) return new List<LayawayRecord>();
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                // A missing 'layaways' array becomes an empty list through ParseLayawayList's null
                // check, and so does any failure.
                return ParseLayawayList(json["layaways"] as JArray);
            }
            catch { return new List<LayawayRecord>(); }
        }

        public async Task<LayawayRecord> GetLayawayAsync(string layawayNumber)
        {
            try
            {
                // The number is escaped into the query. A non-2xx status or any failure returns
                // null, so callers must check for null.
                var resp = await _http.GetAsync(_baseUrl + "/layaway/pos/get?number=" + Uri.EscapeDataString(layawayNumber));
                if (!resp.IsSuccessStatusCode) return null;
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                // The single object is wrapped in an array so it can share ParseLayawayList with
                // the list call.
                var arr  = new JArray { json["layaway"] };
                return ParseLayawayList(arr).FirstOrDefault();
            }
            catch { return null; }
        }

        public async Task<(bool Success, string Error, LayawayRecord Updated)> AddLayawayPaymentAsync(
            int layawayId, decimal amount, string tenderType, string reference)
        {
            try
            {
                var body    = JsonConvert.SerializeObject(new { amount, tender_type = tenderType, reference });
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                // Posts the payment and, on success, returns the layaway as the server now holds
                // it. Callers can replace their copy instead of working out the balance locally.
                var resp    = await _http.PostAsync(_baseUrl + "/layaway/pos/" + layawayId + "/payment", content);
                var json    = JObject.Parse(await resp.Content.ReadAsStringAsync());
                if (resp.IsSuccessStatusCode && json["success"]?.Value<bool>() == true)
                {
                    var arr = new JArray { json["layaway"] };
                    return (true, "", ParseLayawayList(arr).FirstOrDefault());
                }
                return (false, json["error"]?.ToString() ?? "Failed", null);
            }
            catch (Exception ex) { return (false, ex.Message, null); }
        }

        public async Task<(bool Success, string Error)> MarkLayawayCollectedAsync(int layawayId)
        {
            try
            {
                // Posts an empty JSON object. The body is parsed before the status is checked, so
                // a non-JSON error reply comes back as the exception text.
                var resp = await _http.PostAsync(
                    _baseUrl + "/layaway/pos/" + layawayId + "/collect",
                    new StringContent("{}", Encoding.UTF8, "application/json"));
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                return resp.IsSuccessStatusCode
                    ? (true, "")
                    : (false, json["error"]?.ToString() ?? "Failed");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        private static List<LayawayRecord> ParseLayawayList(JArray arr)
        {
            // A null array, as when the reply lacks the key, gives an empty list.
            if (arr == null) return new List<LayawayRecord>();
            // Due dates and payment dates stay as the server's strings. Tender type defaults to
            // CASH, and missing items or payments become empty lists.
            return arr.Select(l => new LayawayRecord
            {
                Id            = l["id"]?.Value<int>() ?? 0,
                LayawayNumber = l["layaway_number"]?.ToString() ?? "",
                CustomerName  = l["customer_name"]?.ToString() ?? "",
                CustomerPhone = l["customer_phone"]?.ToString() ?? "",
                TotalAmount   = l["total_amount"]?.Value<decimal>() ?? 0,
                DepositAmount = l["deposit_amount"]?.Value<decimal>() ?? 0,
                AmountPaid    = l["amount_paid"]?.Value<decimal>() ?? 0,
                Balance       = l["balance"]?.Value<decimal>() ?? 0,
                Status        = l["status"]?.ToString() ?? "",
                DueDate       = l["due_date"]?.ToString() ?? "",
                Notes         = l["notes"]?.ToString() ?? "",
                Items = (l["items"] as JArray ?? new JArray()).Select(i => new LayawayLineItem
                {
                    ProductName = i["product_name"]?.ToString() ?? "",
                    Sku         = i["sku"]?.ToString() ?? "",
                    Quantity    = i["quantity"]?.Value<decimal>() ?? 0,
                    UnitPrice   = i["unit_price"]?.Value<decimal>() ?? 0,
                    LineTotal   = i["line_total"]?.Value<decimal>() ?? 0
                }).ToList(),
                Payments = (l["payments"] as JArray ?? new JArray()).Select(p => new LayawayPaymentRecord
                {
                    Amount     = p["amount"]?.Value<decimal>() ?? 0,
                    TenderType = p["tender_type"]?.ToString() ?? "CASH",
                    Reference  = p["reference"]?.ToString() ?? "",
                    PaidAt     = p["paid_at"]?.ToString() ?? ""
                }).ToList()
            }).ToList();
        }

        // ===== QUOTES =====
        public async Task<(bool Success, int QuoteId, string Error)> SyncQuoteAsync(QuoteRecord q)
        {
            try
            {
                // Dates are sent in round-trip ISO 8601 form, and each item carries its own tax
                // and discount figures.
                var content = new StringContent(
                    JsonConvert.SerializeObject(new
                    {
                        quote_number    = q.QuoteNumber,
                        customer_name   = q.CustomerName,
                        customer_phone  = q.CustomerPhone,
                        customer_email  = q.CustomerEmail,
                        subtotal        = q.Subtotal,
                        tax_total       = q.TaxTotal,
                        discount_total  = q.DiscountTotal,
                        total_amount    = q.TotalAmount,
                        status          = q.Status,
                        notes           = q.Notes,
                        created_at      = q.CreatedAt.ToString("O"),
                        valid_until     = q.ValidUntil.ToString("O"),
                        cashier_name    = q.CashierName,
                        branch_id       = q.BranchId,
                        items           = q.Items.Select(i => new
                        {
                            product_id      = i.ProductId,
                            product_name    = i.ProductName,
                            sku             = i.Sku,
                            quantity        = i.Quantity,
                            unit_price      = i.UnitPrice,
                            discount_amount = i.DiscountAmount,
                            tax_rate        = i.TaxRate,
                            tax_amount      = i.TaxAmount,
                            line_total      = i.LineTotal
                        })
                    }),
                    Encoding.UTF8, "application/json");

                var resp = await _http.PostAsync(_baseUrl + "/quotes/pos/create", content);
                // Any 2xx status counts as success, with quote id 0 if the reply lacks one. Other
                // statuses report the numeric code, for example 'HTTP 500'.
                if (resp.IsSuccessStatusCode)
                {
                    var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                    int quoteId = json["quote_id"]?.Value<int>() ?? 0;
                    return (true, quoteId, "");
                }
                return (false, 0, $"HTTP {(int)resp.StatusCode}");
            }
            catch (Exception ex)
            {
                return (false, 0, ex.Message);
            }
        }

        public async Task<List<QuoteRecord>> GetQuotesFromServerAsync(string? search = null)
        {
            try
            {
                var url = _baseUrl + "/quotes/pos/list";
                // The search term is escaped and added only when it is non-empty.
                if (!string.IsNullOrEmpty(search))
                    url += "?search=" + Uri.EscapeDataString(search);
                var resp = await _http.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return new List<QuoteRecord>();
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                var arr = json["quotes"] as JArray;
                if (arr == null) return new List<QuoteRecord>();
                // Dates that cannot be parsed fall back to now for creation and to seven days from
                // now for validity. Status defaults to OPEN.
                return arr.Select(j => new QuoteRecord
                {
                    QuoteNumber   = j["quote_number"]?.ToString() ?? "",
                    CustomerName  = j["customer_name"]?.ToString() ?? "",
                    CustomerPhone = j["customer_phone"]?.ToString() ?? "",
                    TotalAmount   = j["total_amount"]?.Value<decimal>() ?? 0,
                    Status        = j["status"]?.ToString() ?? "OPEN",
                    CreatedAt     = DateTime.TryParse(j["created_at"]?.ToString(), out var ca) ? ca : DateTime.Now,
                    ValidUntil    = DateTime.TryParse(j["valid_until"]?.ToString(), out var vu) ? vu : DateTime.Now.AddDays(7),
                    Items         = (j["items"] as JArray ?? new JArray()).Select(i => new QuoteLineItem
                    {
                        ProductId  = i["product_id"]?.Value<int>() ?? 0,
                        ProductName = i["product_name"]?.ToString() ?? "",
                        Sku        = i["sku"]?.ToString() ?? "",
                        Quantity   = i["quantity"]?.Value<decimal>() ?? 0,
                        UnitPrice  = i["unit_price"]?.Value<decimal>() ?? 0,
                        LineTotal  = i["line_total"]?.Value<decimal>() ?? 0
                    }).ToList()
                }).ToList();
            }
            catch { return new List<QuoteRecord>(); }
        }

        /// <summary>
        /// Delegating handler that transparently re-authenticates on HTTP 401 and retries
        /// the request once.  Prevents mid-session token expiry from causing 401 storms.
        /// </summary>
        private class AuthRetryHandler : DelegatingHandler
        {
            /// <summary>
            /// The service whose token, cached credentials and re-login flag this handler reads and
            /// writes.
            /// </summary>
            private readonly ApiService _owner;

            public AuthRetryHandler(ApiService owner) => _owner = owner;

            /// <summary>
            /// Sends the request once. On a 401, when credentials are cached and no re-login is in
            /// progress, it logs in through the owner and replays the request once with the new
            /// token. If the login fails, the original 401 response is returned; the retry's
            /// response is returned as it is, even if it is another 401.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Buffer content so we can replay it on retry (StreamContent is one-shot by default)
                byte[]? bodyBytes = null;
                MediaTypeHeaderValue? contentType = null;
                if (request.Content != null)
                {
                    bodyBytes   = await request.Content.ReadAsByteArrayAsync();
                    // The content type is saved so the replayed body keeps it, for example
                    // application/json with its utf-8 charset.
                    contentType = request.Content.Headers.ContentType;
                }

                var response = await base.SendAsync(request, cancellationToken);

                // All three conditions must hold: the server answered 401, this is not the
                // handler's own login, and a username is cached.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    && !_owner._isReauthenticating
                    && !string.IsNullOrEmpty(_owner._cachedUsername))
                {
                    // Set before LoginAsync because its request comes back through this handler;
                    // without the flag, a 401 on the login would start another login.
                    _owner._isReauthenticating = true;
                    try
                    {
                        // LoginAsync never throws. On success it replaces _token and the default
                        // header before the retry is built.
                        var loginResult = await _owner.LoginAsync(_owner._cachedUsername, _owner._cachedPassword);
                        if (loginResult.Success)
                        {
                            // Rebuild the original request with fresh token
                            var retry = new HttpRequestMessage(request.Method, request.RequestUri);
                            if (bodyBytes != null)
                            {
                                retry.Content = new ByteArrayContent(bodyBytes);
                                if (contentType != null)
                                    retry.Content.Headers.ContentType = contentType;
                            }
                            // A message built inside the handler does not get the client's default
                            // headers, so the Authorization header is set here from the fresh
                            // token. Only the method, URI, body and content type are copied from
                            // the original.
                            retry.Headers.Authorization = new AuthenticationHeaderValue(
                                "Bearer", _owner._token);

                            // The 401 response is disposed before it is replaced, which releases
                            // its connection.
                            response.Dispose();
                            response = await base.SendAsync(retry, cancellationToken);
                        }
                    }
                    finally
                    {
                        // Cleared in finally so a failed or throwing login does not leave re-login
                        // switched off for the rest of the session.
                        _owner._isReauthenticating = false;
                    }
                }

                return response;
            }
        }
    }
}
