/*
 * Prints each kind of document through Program.Receipt and checks the job file that appears in the
 * print directory for the chosen queue. Job records the directory's files before printing, so each
 * call picks up only the file its own print produced. Thermal jobs are read back as Latin-1 so raw
 * control bytes compare one character per byte. Page jobs must be PostScript and are rendered to
 * text by ghostscript with runs of spaces collapsed. Pages counts the PostScript page comments, so
 * a long sale, invoice or quotation can be shown to run onto a second page.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using TelsaBex.Models;

namespace TelsaBex.Tests;

// Each document is printed through Program.Receipt and checked as it reached the printer stand-in
// (stubs/printer): POS80 is the raw thermal queue (ESC/POS bytes as sent), PDF the A4 page queue (PostScript),
// read back as the text lines ghostscript renders it to.
[Collection("App")]
public class ReceiptTests
{
    /// <summary>
    /// Must name the folder the printer queues write their .prn files to: the environment variable
    /// wins, else a folder under the temp path, the same rule SaleTests.PrintDir uses.
    /// </summary>
    private static readonly string JobDir = Environment.GetEnvironmentVariable("TELSABEX_PRINT_DIR")
                                            ?? Path.Combine(Path.GetTempPath(), "telsabex-prints");
    private const string QrUrl = "https://etims.kra.go.ke/common/link/etims/receipt/indexEtimsReceiptData?Data=P051234567A00ABCD1234EFGH5678";
    private readonly User _cashier = new() { Username = "jane", FirstName = "Jane", LastName = "Wanjiru" };

    public ReceiptTests(AppFixture app) { }

    /// <summary>
    /// Points both the receipt printer and the A4 printer at one queue, so whichever printer a
    /// document method picks, its job lands under that queue's name and Job finds it.
    /// </summary>
    private static AppSettings Settings(string printer)
    {
        var s = Program.Database.LoadSettings();
        s.PrinterName = printer;
        s.A4PrinterName = printer;
        return s;
    }

    // A fiscalised cash sale: 2 x 116.00 at 16% VAT (32.00 VAT on 200.00 taxable).
    private static Transaction Sale() => new()
    {
        TransactionNumber = "TX-RCPT-0001", TransactionDate = DateTime.Now, TenderType = "CASH",
        TotalAmount = 232m, TaxTotal = 32m, AmountTendered = 300m, ChangeDue = 68m,
        EtimsInvoiceNo = "4711", EtimsScuId = "KRACU0100001234", EtimsQrCode = QrUrl, EtimsIntrlData = "ABCD1234EFGH5678IJKL",
        Items = { new() { ProductName = "Sugar 2kg", Quantity = 2m, UnitPrice = 116m, LineTotal = 232m, TaxAmount = 32m, TaxRate = 16m } }
    };

    // The same sale with 80 lines of 11.60 at 16% VAT (1.60 each): more than one page holds.
    private static Transaction ManyItemSale()
    {
        // Starts from the fiscalised sale so the eTIMS fields stay, then swaps in 80 lines: 80 x
        // 11.60 = 928.00 total and 80 x 1.60 = 128.00 VAT, leaving 800.00 taxable.
        var tx = Sale();
        tx.Items.Clear();
        for (int i = 1; i <= 80; i++)
            tx.Items.Add(new() { ProductName = $"Item {i:00}", Quantity = 1m, UnitPrice = 11.6m, LineTotal = 11.6m, TaxAmount = 1.6m, TaxRate = 16m });
        // Tendered equals the total, so the change is 0.00.
        tx.TotalAmount = tx.AmountTendered = 928m;
        tx.TaxTotal = 128m;
        tx.ChangeDue = 0m;
        return tx;
    }

    [Fact]
    public void SaleReceipt_OnThermalQueue_IsEscPosWithItemsTotalsVatEtimsAndQr()
    {
        // Job blocks until the queue's new file has stopped growing, so the text holds the whole
        // receipt.
        var job = Job("POS80", () => Program.Receipt.PrintReceipt(Sale(), Settings("POS80"), _cashier, null));
        var text = Latin1(job);

        // ESC @, the printer-initialise command, must open the job.
        Assert.StartsWith("\x1B@", text);
        Assert.Contains("Sugar 2kg", text);
        // \s+ allows for however much padding the receipt puts between the label and the amount
        // column.
        Assert.Matches(@"TOTAL\s+232\.00", text);
        // The VAT row for 16%: taxable 232.00 - 32.00 = 200.00, then the 32.00 VAT.
        Assert.Matches(@"16%\s+200\.00\s+32\.00", text);
        // The invoice number prints as SCU id, slash, eTIMS invoice number.
        Assert.Contains("CU INVOICE NO: KRACU0100001234/4711", text);
        // The internal data prints in dash-separated groups of four characters; the test checks
        // the first four groups.
        Assert.Contains("ABCD-1234-EFGH-5678", text);
        // The QR store command carries a two-byte little-endian length of the data plus 3,
        // counting the three bytes "1P0"; a 90-character URL would give 93, sent as 93 then 0.
        int len = QrUrl.Length + 3;
        // The symbol data must be stored and then immediately printed by the second GS ( k command
        // with length 3 and "1Q0", all inside one job.
        Assert.Contains("\x1D(k" + (char)(len & 0xFF) + (char)(len >> 8) + "1P0" + QrUrl + "\x1D(k\x03\x00" + "1Q0", text);

        // A reprint whose cashier is not among the local users (GetUserById gives null): the text and the thermal job still come out
        Assert.Contains("Receipt: TX-RCPT-0001", Program.Receipt.GetReceiptText(Sale(), Settings("POS80"), null!, null!));
        Assert.Contains("Sugar 2kg", Latin1(Job("POS80", () => Program.Receipt.PrintReceipt(Sale(), Settings("POS80"), null!, null))));
    }

    [Fact]
    public void SaleReceipt_OnPageQueue_IsPostScriptTaxInvoice()
    {
        var tx = Sale();
        tx.EtimsQrCode = ""; // the eTIMS QR image comes from a web service; the offline QR is drawn locally
        var text = PageText(Job("PDF", () => Program.Receipt.PrintReceipt(tx, Settings("PDF"), _cashier, null)));

        // The page heading carries the business name from the loaded settings.
        Assert.Contains("SolroVia ERP DEMO", text);
        Assert.Contains("TOTAL 232.00", text);
        Assert.Contains("16% 200.00 32.00", text);
        Assert.Contains("KRACU0100001234/4711", text);

        // Many items: the receipt runs on over further pages, with every item, the totals and the SCU block
        var many = ManyItemSale();
        many.EtimsQrCode = "";
        // Both the PostScript path and the GDI path must break the 80 lines over pages.
        foreach (var print in new Action[] { () => Program.Receipt.PrintReceipt(many, Settings("PDF"), _cashier, null),
                                             () => Program.Receipt.PrintReceiptGdi(many, Settings("PDF"), _cashier, null!) })
        {
            var job = Job("PDF", print);
            Assert.True(Pages(job) > 1);
            text = PageText(job);
            Assert.Contains("Item 80", text);
            // The pattern accepts "TOTAL:" and "KES " variants because the two print paths lay the
            // total line out differently.
            Assert.Matches(@"TOTAL:? (KES )?928\.00", text);
            Assert.Contains("KRACU0100001234/4711", text);
        }
    }

    [Fact]
    public void A4Invoice_OnPageQueue_IsPostScriptTaxInvoice()
    {
        var tx = Sale();
        tx.EtimsQrCode = "";
        // The cashier and the last argument feed only the header, and the date must show in dd MMM
        // yyyy form.
        var text = PageText(Job("PDF", () => Program.Receipt.PrintA4Invoice(tx, Settings("PDF"), _cashier, null!)));

        Assert.Contains("Date: " + DateTime.Now.ToString("dd MMM yyyy"), text);
        Assert.Contains("TOTAL KES 232.00", text);
        Assert.Contains("16% 200.00 32.00", text);

        // Many items: the invoice runs on over further pages, with every item, the totals and the footer
        var job = Job("PDF", () => Program.Receipt.PrintA4Invoice(ManyItemSale(), Settings("PDF"), _cashier, null!));
        Assert.True(Pages(job) > 1);
        text = PageText(job);
        Assert.Contains("Item 80", text);
        Assert.Contains("TOTAL KES 928.00", text);
        // 80 lines at 16%: 800.00 taxable and 128.00 VAT on one row.
        Assert.Contains("16% 800.00 128.00", text);
        Assert.Contains("THANK YOU FOR YOUR BUSINESS", text);
    }

    [Fact]
    public void CreditNote_OnThermalQueue()
    {
        // Credit note lines come as plain tuples with their own tax group letter, here "B".
        var items = new List<(string name, decimal qty, decimal price, decimal total, string taxGroup)> { ("Sugar 2kg", 2m, 116m, 232m, "B") };
        var text = Latin1(Job("POS80", () => Program.Receipt.PrintCreditNote(Settings("POS80"), "POS80", "TX-RCPT-0001",
            "CN-0042", "Jane Wanjiru", "Walk-in", items, 232m)));

        Assert.Contains("CREDIT NOTE", text);
        Assert.Contains("CN-0042", text);
        Assert.Contains("Sugar 2kg", text);
    }

    private static QuoteRecord Quote() => new()
    {
        QuoteNumber = "QT-0007", CustomerName = "Acme Traders", CreatedAt = DateTime.Now, ValidUntil = DateTime.Today.AddDays(14),
        Subtotal = 200m, TaxTotal = 32m, TotalAmount = 232m,
        Items = { new() { ProductName = "Sugar 2kg", Quantity = 2m, UnitPrice = 116m, LineTotal = 232m } }
    };

    private static LayawayRecord Layaway() => new()
    {
        LayawayNumber = "LW-0003", CustomerName = "Amina Otieno", TotalAmount = 232m, AmountPaid = 100m, Balance = 132m,
        Items = { new() { ProductName = "Sugar 2kg", Quantity = 2m, UnitPrice = 116m, LineTotal = 232m } },
        Payments = { new() { Amount = 100m, TenderType = "CASH", PaidAt = "2026-01-05 10:00" } }
    };

    [Fact]
    public void Quotation_OnThermalQueue()
    {
        var text = Latin1(Job("POS80", () => Program.Receipt.PrintQuoteReceipt(Quote(), Settings("POS80"), "Jane Wanjiru")));

        Assert.Contains("QUOTATION", text);
        Assert.Contains("QT-0007", text);
        Assert.Contains("Sugar 2kg", text);
    }

    [Fact]
    public void LayawayReceipt_OnThermalQueue()
    {
        var text = Latin1(Job("POS80", () => Program.Receipt.PrintLayawayReceipt(Layaway(), Settings("POS80"), "Jane Wanjiru")));

        Assert.Contains("LAYAWAY RECEIPT", text);
        Assert.Contains("LW-0003", text);
        // The balance 232.00 - 100.00 paid = 132.00 must appear.
        Assert.Contains("132.00", text);
    }

    [Fact]
    public void QuotationAndLayaway_OnPageQueue_ArePostScriptPages()
    {
        Assert.Contains("TOTAL KES 232.00", PageText(Job("PDF", () => Program.Receipt.PrintQuoteReceipt(Quote(), Settings("PDF"), "Jane Wanjiru"))));
        Assert.Contains("Balance Due: KES 132.00", PageText(Job("PDF", () => Program.Receipt.PrintLayawayReceipt(Layaway(), Settings("PDF"), "Jane Wanjiru"))));

        // A quotation of 80 lines runs on over further pages, with every item, the totals and the terms
        var quote = Quote();
        quote.Items.Clear();
        for (int i = 1; i <= 80; i++)
            quote.Items.Add(new() { ProductName = $"Item {i:00}", Quantity = 1m, UnitPrice = 11.6m, LineTotal = 11.6m });
        // The totals are set by hand to match the 80 lines: 800.00 + 128.00 = 928.00.
        quote.Subtotal = 800m; quote.TaxTotal = 128m; quote.TotalAmount = 928m;
        var job = Job("PDF", () => Program.Receipt.PrintQuoteReceipt(quote, Settings("PDF"), "Jane Wanjiru"));
        Assert.True(Pages(job) > 1);
        var text = PageText(job);
        Assert.Contains("Item 80", text);
        Assert.Contains("TOTAL KES 928.00", text);
        Assert.Contains("Prices are subject to change", text);
    }

    [Fact]
    public void XReport_OnThermalQueue()
    {
        var text = Latin1(Job("POS80", () => Program.Receipt.PrintXReport(Settings("POS80"), "Jane Wanjiru",
            new Dictionary<string, decimal> { ["CASH"] = 232m }, 1, 232m, 32m, 0m, 0m, 0, 2m, 1000m, DateTime.Today)));

        Assert.Contains("X - REPORT", text);
        Assert.Contains("232.00", text);
    }

    [Fact]
    public void ZReport_OnThermalQueue()
    {
        var tenders = new Dictionary<string, decimal> { ["CASH"] = 232m };
        var text = Latin1(Job("POS80", () => Program.Receipt.PrintZReport(Settings("POS80"), "Jane Wanjiru", 12, tenders, tenders,
            1, 232m, DateTime.Today, DateTime.Now, new ZReportDetail { TotalSales = 232m, TotalTax = 32m, TxCount = 1 })));

        Assert.Contains("Z - REPORT", text);
        // Z number 12 prints zero-padded to four digits.
        Assert.Contains("Z No: 0012", text);
        Assert.Contains("232.00", text);
    }

    // Runs print and returns the one new job file that landed for the queue, once the spooler has finished writing it.
    private static byte[] Job(string queue, Action print)
    {
        // Files named queue-*.prn that already exist are remembered so an earlier job is never
        // mistaken for this one.
        var before = new HashSet<string>(Directory.GetFiles(JobDir, queue + "-*.prn"));
        print();
        long lastLen = -1;
        // Polls every 300 ms for up to 60 seconds after the print call returns.
        for (var until = DateTime.Now.AddSeconds(60); DateTime.Now < until; Thread.Sleep(300))
        {
            var file = Directory.GetFiles(JobDir, queue + "-*.prn").FirstOrDefault(f => !before.Contains(f));
            if (file == null) continue;
            long len = new FileInfo(file).Length;
            // A file counts as finished once it is non-empty and its length is unchanged between
            // two polls; a file first seen empty keeps waiting.
            if (len > 0 && len == lastLen) return File.ReadAllBytes(file);
            lastLen = len;
        }
        // No new file within the minute fails the test with the queue and folder named.
        throw new TimeoutException("no print job reached " + queue + " in " + JobDir);
    }

    /// <summary>
    /// Counts lines that start with the %%Page: comment; Multiline makes ^ match at every line
    /// start.
    /// </summary>
    private static int Pages(byte[] job) => Regex.Matches(Latin1(job), "^%%Page: ", RegexOptions.Multiline).Count;

    /// <summary>
    /// Code page 28591 is ISO-8859-1: each byte becomes the character with the same value, so 0x1D
    /// becomes '\x1D' and escape sequences can be matched as strings.
    /// </summary>
    private static string Latin1(byte[] bytes) => Encoding.GetEncoding(28591).GetString(bytes);

    // The text a PostScript job renders to (ghostscript's text device).
    private static string PageText(byte[] job)
    {
        // A page job that is not PostScript fails here before ghostscript runs.
        Assert.StartsWith("%!PS", Latin1(job));
        var ps = Path.GetTempFileName();
        File.WriteAllBytes(ps, job);
        try
        {
            // ghostscript's txtwrite device writes the rendered text to standard output; -dSAFER
            // limits file access while the job is interpreted.
            var gs = Process.Start(new ProcessStartInfo("gs", "-q -dNOPAUSE -dBATCH -dSAFER -sDEVICE=txtwrite -sOutputFile=- \"" + ps + "\"")
                { RedirectStandardOutput = true, UseShellExecute = false })!;
            // Output is read to the end before waiting, so a full pipe cannot block the process.
            var text = gs.StandardOutput.ReadToEnd();
            gs.WaitForExit();
            // Collapses spaces and tabs, so "TOTAL     232.00" is matched as "TOTAL 232.00".
            return Regex.Replace(text, "[ \t]+", " ");
        }
        finally { File.Delete(ps); }
    }
}
