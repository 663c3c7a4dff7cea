/*
 * Entry point that prepares WinForms, makes startup wait on the license check, then builds the
 * shared services before showing a splash screen and the login form. The license dialog runs
 * before InitializeServices, so a refused or cancelled activation ends the program without
 * creating the database service. ApplicationConfiguration supplies the visual-style and DPI
 * settings that have to be applied before the first window exists.
 */
using System;
using System.Windows.Forms;
using TelsaBex.Forms;
using TelsaBex.Models;
using TelsaBex.Services;

namespace TelsaBex
{
    internal static class Program
    {
        /// <summary>
        /// The null! initializers silence nullable warnings. Each property stays null until
        /// InitializeServices assigns it.
        /// </summary>
        public static DatabaseService Database { get; private set; } = null!;
        public static ApiService       Api      { get; private set; } = null!;
        public static AuthService      Auth     { get; private set; } = null!;
        public static SyncService      Sync     { get; private set; } = null!;
        public static ReceiptService   Receipt  { get; private set; } = null!;

        [STAThread]
        private static void Main()
        {
            // Register the code-page encoding provider (e.g. Windows-1252).
            System.Text.Encoding.RegisterProvider(
                System.Text.CodePagesEncodingProvider.Instance);

            ApplicationConfiguration.Initialize();

            // License check BEFORE anything else
            var (licensed, licInfo) = LicenseCheck.RunCheck();
            // The return is what actually stops startup here, since no message loop is running yet
            // for Application.Exit to end.
            if (!licensed) { Application.Exit(); return; }

            // Runs only after a successful license check. The license info returned by that check
            // is then handed to LoginForm.
            InitializeServices();

            using (var splash = new SplashForm(2500)) splash.ShowDialog();
            Application.Run(new LoginForm(licInfo));
        }

        internal static void InitializeServices()
        {
            // Initialize services
            Database = new DatabaseService();
            Database.SeedDefaultAdmin();

            // First-run bootstrap points at a demo backend and seeds the demo
            // tenant / branch / register configuration.
            const string demoCloud = "http://203.0.113.10:5000";
            // On first run the settings are written before LoadSettings below, so Api receives the
            // stored cloud_url. TELSABEX_CLOUD_URL replaces the built-in address, but only when
            // that first run happens.
            if (Database.IsFirstRun())
            {
                Database.SetSetting("cloud_url",         Environment.GetEnvironmentVariable("TELSABEX_CLOUD_URL") ?? demoCloud);
                Database.SetSetting("branch_id",         "10");
                Database.SetSetting("branch_name",       "SolroVia ERP DEMO HQ");
                Database.SetSetting("register_id",       "25");
                Database.SetSetting("register_name",     "Register 1");
                Database.SetSetting("tenant_id",         "29");
                Database.SetSetting("business_name",     "SolroVia ERP DEMO");
                Database.SetSetting("demo_defaults_seeded", "true");
            }

            Api          = new ApiService();
            var settings = Database.LoadSettings();
            Api.SetBaseUrl(settings.CloudUrl);
            // Auth and Sync are given the same Database and Api instances, so they share one
            // connection setup and base URL.
            Auth         = new AuthService(Database, Api);
            Sync         = new SyncService(Database, Api);
            Receipt      = new ReceiptService();
        }
    }

    internal static class ApplicationConfiguration
    {
        /// <summary>
        /// SetCompatibleTextRenderingDefault and SetHighDpiMode must be called before any window is
        /// created, which is why Main calls this before LicenseCheck can show its dialog.
        /// </summary>
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
        }
    }
}
