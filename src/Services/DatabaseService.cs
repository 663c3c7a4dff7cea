/*
 * Owns the SQLite database file under the user's local application data folder and hands opened
 * connections to the other DatabaseService parts. Construction first records whether the file
 * existed, then runs InitializeDatabase to create the tables and apply RunMigrations. After that
 * it creates the inventory table and adds product and transaction columns that older files lack.
 * Each public method opens its own connection and disposes it on return, so no connection is
 * shared between calls. Inventory rows are keyed by product and location and are set, cleared or
 * decremented locally.
 */
using System;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        private readonly string _dbPath;
        private readonly string _connectionString;
        /// <summary>
        /// This is captured before InitializeDatabase runs, because opening the first connection
        /// creates the file, and File.Exists would then always report true.
        /// </summary>
        private readonly bool _isFirstRun;

        public DatabaseService()
        {
            // CreateDirectory does nothing when the folder already exists. It ensures the database
            // file can be created inside it on first open.
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelsaBex");
            Directory.CreateDirectory(appData);
            _dbPath = Path.Combine(appData, "solrovia_local.db");
            // A bare Data Source string uses Microsoft.Data.Sqlite's default read-write-create
            // mode, so the file is created on first open.
            _connectionString = $"Data Source={_dbPath}";
            _isFirstRun = !File.Exists(_dbPath);
            InitializeDatabase();

            // ── Always-run migrations: add any columns added after a DB was first created ──
            using var conn = new SqliteConnection(_connectionString);
            // This is a separate connection rather than one from GetConnection. The using
            // declaration keeps it open until the constructor returns.
            conn.Open();

            // inventory table — must exist before any migration that references it
            conn.Execute(@"CREATE TABLE IF NOT EXISTS inventory (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    product_id INTEGER NOT NULL,
                    location_id INTEGER DEFAULT 0,
                    branch_id INTEGER DEFAULT 1,
                    quantity_on_hand REAL DEFAULT 0,
                    last_updated TEXT,
                    UNIQUE(product_id, location_id))");

            // Migrate products: add new columns if absent
            var productCols = conn.Query("PRAGMA table_info(products)").Select(r => (string)r.name).ToList();
            if (!productCols.Contains("etims_item_code"))
                conn.Execute("ALTER TABLE products ADD COLUMN etims_item_code TEXT");
            if (!productCols.Contains("etims_tax_code"))
                conn.Execute("ALTER TABLE products ADD COLUMN etims_tax_code TEXT DEFAULT 'B'");
            if (!productCols.Contains("etims_item_class"))
                conn.Execute("ALTER TABLE products ADD COLUMN etims_item_class TEXT");
            if (!productCols.Contains("purchase_limit_enabled"))
                conn.Execute("ALTER TABLE products ADD COLUMN purchase_limit_enabled INTEGER DEFAULT 0");
            if (!productCols.Contains("max_qty_per_transaction"))
                conn.Execute("ALTER TABLE products ADD COLUMN max_qty_per_transaction INTEGER DEFAULT 0");

            // Migrate transactions: add all columns added after the original schema
            var txCols = conn.Query("PRAGMA table_info(transactions)").Select(r => (string)r.name).ToList();
            // This uses the same guard for transactions. Unlike RunMigrations, these ALTERs are
            // not wrapped in try/catch, so an error here throws out of the constructor.
            if (!txCols.Contains("is_return"))
                conn.Execute("ALTER TABLE transactions ADD COLUMN is_return INTEGER DEFAULT 0");
            if (!txCols.Contains("original_transaction_number"))
                conn.Execute("ALTER TABLE transactions ADD COLUMN original_transaction_number TEXT");
            if (!txCols.Contains("etims_status"))
                conn.Execute("ALTER TABLE transactions ADD COLUMN etims_status TEXT");
            if (!txCols.Contains("etims_invoice_no"))
                conn.Execute("ALTER TABLE transactions ADD COLUMN etims_invoice_no TEXT");
            if (!txCols.Contains("etims_cu_no"))
                conn.Execute("ALTER TABLE transactions ADD COLUMN etims_cu_no TEXT");
            if (!txCols.Contains("etims_qr_code"))
                conn.Execute("ALTER TABLE transactions ADD COLUMN etims_qr_code TEXT");
            if (!txCols.Contains("etims_scu_id"))
                conn.Execute("ALTER TABLE transactions ADD COLUMN etims_scu_id TEXT");
            if (!txCols.Contains("etims_intrl_data"))
                conn.Execute("ALTER TABLE transactions ADD COLUMN etims_intrl_data TEXT");
            if (!txCols.Contains("etims_error"))
                conn.Execute("ALTER TABLE transactions ADD COLUMN etims_error TEXT");
        }

        /// <summary>
        /// This is the list-driven counterpart to the constructor checks. InitializeDatabase calls
        /// it after every CREATE, so each table it names already exists.
        /// </summary>
        private void RunMigrations(SqliteConnection conn)
        {
            // List of (table, column, sql) — safe to run repeatedly
            var migrations = new[] {
                ("users",        "is_active",             "ALTER TABLE users ADD COLUMN is_active INTEGER DEFAULT 1"),
                ("users",        "last_updated",          "ALTER TABLE users ADD COLUMN last_updated TEXT"),
                ("products",     "is_active",             "ALTER TABLE products ADD COLUMN is_active INTEGER DEFAULT 1"),
                ("products",     "tax_method",            "ALTER TABLE products ADD COLUMN tax_method TEXT DEFAULT 'inclusive'"),
                ("products",     "quantity_on_hand",      "ALTER TABLE products ADD COLUMN quantity_on_hand REAL DEFAULT 0"),
                ("locations",    "is_active",             "ALTER TABLE locations ADD COLUMN is_active INTEGER DEFAULT 1"),
                ("transactions", "mpesa_phone",           "ALTER TABLE transactions ADD COLUMN mpesa_phone TEXT"),
                ("transactions", "credit_note_status",    "ALTER TABLE transactions ADD COLUMN credit_note_status TEXT DEFAULT 'NONE'"),
                ("transactions", "credited_items_json",   "ALTER TABLE transactions ADD COLUMN credited_items_json TEXT"),
                ("transactions", "is_fully_credited",     "ALTER TABLE transactions ADD COLUMN is_fully_credited INTEGER DEFAULT 0"),
                ("transactions", "customer_kra_pin",      "ALTER TABLE transactions ADD COLUMN customer_kra_pin TEXT"),
                ("customers",    "loyalty_points",        "ALTER TABLE customers ADD COLUMN loyalty_points INTEGER DEFAULT 0"),
                ("transactions", "credit_note_no",        "ALTER TABLE transactions ADD COLUMN credit_note_no TEXT"),
            };

            foreach (var (table, col, sql) in migrations)
            {
                // Each entry has its own try/catch, so a failing ALTER is skipped silently and the
                // remaining entries still run in list order.
                try
                {
                    var cols = conn.ExecuteScalar<int>(
                        $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = '{col}'");
                    // Only an absent column triggers the ALTER, so an already migrated file costs
                    // one count query per entry.
                    if (cols == 0) conn.Execute(sql);
                }
                catch { }
            }
        }

        // True for the whole process that created the database file
        public bool IsFirstRun() => _isFirstRun;

        /// <summary>
        /// Returns a connection that is already open and that the caller owns and must dispose.
        /// Every method here uses a using declaration for that.
        /// </summary>
        private SqliteConnection GetConnection()
        {
            var conn = new SqliteConnection(_connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Can be rerun safely, because every table uses IF NOT EXISTS and the single
        /// register_state row with id 1 is seeded with INSERT OR IGNORE, so an existing file only
        /// gains absent tables. The loyalty_sync_queue call also creates app_settings in the same
        /// Execute. The inventory table is created in the constructor, not here.
        /// </summary>
        public void InitializeDatabase()
        {
            using var conn = GetConnection();
            
            // Users Table
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS users (
                    id INTEGER PRIMARY KEY,
                    username TEXT UNIQUE NOT NULL,
                    email TEXT,
                    first_name TEXT,
                    last_name TEXT,
                    role TEXT,
                    branch_id INTEGER,
                    password_hash TEXT,
                    is_active INTEGER DEFAULT 1,
                    last_updated TEXT
                )");

            // Products Table
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS products (
                    id INTEGER PRIMARY KEY,
                    sku TEXT,
                    name TEXT NOT NULL,
                    price REAL DEFAULT 0,
                    cost_price REAL DEFAULT 0,
                    tax_rate REAL DEFAULT 16.0,
                    tax_method TEXT DEFAULT 'inclusive',
                    barcode TEXT,
                    category TEXT,
                    brand TEXT,
                    is_active INTEGER DEFAULT 1,
                    quantity_on_hand REAL DEFAULT 0,
                    product_data TEXT,
                    last_updated TEXT,
                    etims_item_code TEXT DEFAULT '',
                    etims_tax_code TEXT DEFAULT 'B',
                    etims_item_class TEXT,
                    purchase_limit_enabled INTEGER DEFAULT 0,
                    max_qty_per_transaction INTEGER DEFAULT 0
                )");

            // Locations Table
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS locations (
                    id INTEGER PRIMARY KEY,
                    location_code TEXT,
                    location_name TEXT,
                    location_type TEXT,
                    branch_id INTEGER,
                    is_active INTEGER DEFAULT 1,
                    last_updated TEXT
                )");

            // Promotions Table
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS promotions (
                    id             INTEGER PRIMARY KEY,
                    name           TEXT NOT NULL,
                    discount_type  TEXT DEFAULT 'PERCENT',
                    discount_value REAL DEFAULT 0,
                    applies_to     TEXT DEFAULT 'ALL',
                    last_updated   TEXT
                )");

            // Promotion Items Table
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS promotion_items (
                    id           INTEGER PRIMARY KEY AUTOINCREMENT,
                    promotion_id INTEGER NOT NULL,
                    product_id   INTEGER,
                    category_id  INTEGER
                )");

            // Customers Table
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS customers (
                    id INTEGER PRIMARY KEY,
                    first_name TEXT,
                    last_name TEXT,
                    phone TEXT,
                    email TEXT,
                    loyalty_card TEXT,
                    balance REAL DEFAULT 0,
                    credit_limit REAL DEFAULT 0,
                    payment_terms TEXT DEFAULT 'CASH',
                    last_updated TEXT
                )");

            // Transactions Table
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS transactions (
                    offline_id TEXT PRIMARY KEY,
                    transaction_number TEXT,
                    is_return INTEGER DEFAULT 0,
                    original_transaction_number TEXT,
                    branch_id INTEGER,
                    location_id INTEGER,
                    register_id INTEGER,
                    cashier_id INTEGER,
                    customer_id INTEGER,
                    transaction_date TEXT,
                    subtotal REAL,
                    tax_total REAL,
                    discount_total REAL,
                    total_amount REAL,
                    tender_type TEXT,
                    amount_tendered REAL,
                    change_due REAL,
                    status TEXT DEFAULT 'COMPLETED',
                    sync_status TEXT DEFAULT 'PENDING',
                    created_offline INTEGER DEFAULT 1,
                    mpesa_receipt_number TEXT,
                    mpesa_phone TEXT,
                    customer_kra_pin TEXT,
                    credit_note_no TEXT,
                    credit_note_status TEXT DEFAULT 'NONE',
                    credited_items_json TEXT,
                    is_fully_credited INTEGER DEFAULT 0,
                    etims_status TEXT,
                    etims_invoice_no TEXT,
                    etims_cu_no TEXT,
                    etims_scu_id TEXT,
                    etims_intrl_data TEXT,
                    etims_qr_code TEXT,
                    etims_error TEXT,
                    items_json TEXT,
                    created_at TEXT
                )");

            // Register State Table
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS register_state (
                    id INTEGER PRIMARY KEY DEFAULT 1,
                    cash_balance REAL DEFAULT 0,
                    is_open INTEGER DEFAULT 0,
                    opened_at TEXT,
                    opened_by_id INTEGER,
                    last_z_report TEXT
                )");

            // Loyalty Sync Queue Table
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS loyalty_sync_queue (
                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    customer_id INTEGER NOT NULL,
                    points      INTEGER NOT NULL,
                    tx_ref      TEXT,
                    created_at  TEXT DEFAULT (datetime('now'))
                );
                CREATE TABLE IF NOT EXISTS app_settings (
                    key TEXT PRIMARY KEY,
                    value TEXT
                )");

            // Held Carts Table
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS held_carts (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    cashier_id TEXT NOT NULL,
                    label TEXT,
                    cart_json TEXT NOT NULL,
                    item_count INTEGER DEFAULT 0,
                    total REAL DEFAULT 0,
                    held_at TEXT NOT NULL
                )");

            // Seed initial cash balance if row doesn't exist
            conn.Execute(@"
                INSERT OR IGNORE INTO register_state (id, cash_balance, is_open)
                VALUES (1, 0, 0)");

            // Quotes Table
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS quotes (
                    id               INTEGER PRIMARY KEY AUTOINCREMENT,
                    quote_number     TEXT NOT NULL UNIQUE,
                    customer_name    TEXT NOT NULL DEFAULT '',
                    customer_phone   TEXT NOT NULL DEFAULT '',
                    customer_email   TEXT NOT NULL DEFAULT '',
                    subtotal         REAL NOT NULL DEFAULT 0,
                    tax_total        REAL NOT NULL DEFAULT 0,
                    discount_total   REAL NOT NULL DEFAULT 0,
                    total_amount     REAL NOT NULL DEFAULT 0,
                    status           TEXT NOT NULL DEFAULT 'OPEN',
                    notes            TEXT NOT NULL DEFAULT '',
                    items_json       TEXT NOT NULL DEFAULT '[]',
                    created_at       TEXT NOT NULL,
                    valid_until      TEXT NOT NULL,
                    cashier_name     TEXT NOT NULL DEFAULT '',
                    branch_id        INTEGER NOT NULL DEFAULT 0,
                    branch_name      TEXT NOT NULL DEFAULT '',
                    cloud_id         INTEGER NOT NULL DEFAULT 0,
                    sync_status      TEXT NOT NULL DEFAULT 'PENDING'
                )");

            // Run migrations once every table exists
            RunMigrations(conn);
        }

        // Inventory quantities are managed locally; the POS deducts per sale.

        public void UpsertInventory(int productId, int locationId, int branchId, decimal qty)
        {
            // INSERT OR REPLACE matches on UNIQUE(product_id, location_id), not on branch. An
            // existing row for that pair is deleted and re-inserted with a new id, so the quantity
            // is set, not added: a row at 7 upserted with qty 3 then holds 3.
            using var conn = GetConnection();
            // last_updated uses local time in round-trip ISO 8601 format.
            conn.Execute(@"
                INSERT OR REPLACE INTO inventory (product_id, location_id, branch_id, quantity_on_hand, last_updated)
                VALUES (@productId, @locationId, @branchId, @qty, @updated)",
                new { productId, locationId, branchId, qty, updated = DateTime.Now.ToString("O") });
        }

        /// <summary>
        /// Removes every inventory row for all branches and locations.
        /// </summary>
        public void ClearInventory()
        {
            using var conn = GetConnection();
            conn.Execute("DELETE FROM inventory");
        }

        /// <summary>Deduct sold quantity from local inventory (no network call).</summary>
        public void DeductInventory(int productId, int locationId, int branchId, decimal qty)
        {
            // The lookup and the write below run as separate statements on one connection, with no
            // transaction around them.
            using var conn = GetConnection();
            // Look up an existing row to deduct from
            var existing = conn.QueryFirstOrDefault<dynamic>(
                "SELECT id, quantity_on_hand FROM inventory WHERE product_id = @productId AND location_id = @locationId AND branch_id = @branchId",
                new { productId, locationId, branchId });

            // When a row matches all three keys, it is decremented in place, so 5 on hand with qty
            // 2 gives 3. Otherwise a row is inserted holding -qty, so qty 2 gives -2. The lookup
            // filters on branch but the unique key does not, so a row for the same product and
            // location under another branch makes that insert conflict, and ON CONFLICT then
            // decrements that row instead.
            if (existing != null)
            {
                // The subtraction runs in SQL against the stored value, so nothing is clamped and
                // the quantity can go negative.
                conn.Execute(
                    "UPDATE inventory SET quantity_on_hand = quantity_on_hand - @qty, last_updated = @updated WHERE id = @id",
                    new { id = (int)existing.id, qty, updated = DateTime.Now.ToString("O") });
            }
            else
            {
                // No row yet — create with net negative quantity (sold without refill)
                conn.Execute(
                    @"INSERT INTO inventory (product_id, location_id, branch_id, quantity_on_hand, last_updated) 
                      VALUES (@productId, @locationId, @branchId, -@qty, @updated)
                      ON CONFLICT(product_id, location_id) DO UPDATE SET
                      quantity_on_hand = quantity_on_hand - @qty,
                      last_updated = @updated",
                    new { productId, locationId, branchId, qty, updated = DateTime.Now.ToString("O") });
            }
        }
    }
}
