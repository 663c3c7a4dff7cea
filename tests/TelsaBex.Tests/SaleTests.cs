/*
 * Drives the POS screens through the Ui helpers to complete sales with each tender, returns,
 * reprints, quotations and shift reports. Each test then checks the local database, the server
 * through Program.Api, and the job files in the print directory. Dialog answers are registered
 * with Ui.On or Ui.OnMessage before the key or click that opens them. Settle records the
 * transactions already saved, starts the payment, waits for the cart to empty and returns the one
 * new transaction. Completed and Printed find paper by its write time and a marker text in any
 * file of the print directory, so later jobs must be kept apart by time.
 */
using System.Net.Http;
using System.Text;
using TelsaBex.Forms;
using TelsaBex.Models;

namespace TelsaBex.Tests;

// Completing a sale (issue 8): the Pay button, QUICK CASH and the F-keys run the program's own finaliser against
// the stand-in server and its printer stand-in; each test checks the sale saved, stock, till, push, eTIMS and paper.
[Collection("App")]
public class SaleTests
{
    private readonly AppFixture _app;
    public SaleTests(AppFixture app) { _app = app; }

    // Fresh Milk 65.00 (0%, A), Maize Flour 210.00 (0%, C), Cooking Oil 350.00 (16%, B), Exercise Book 60.00 (16%, B)
    private const string Milk = "6161001001022", Flour = "6161001001039", Oil = "6161001001046", Book = "6161001001053";

    [Fact]
    public void CashWithChange() => Ui.Run(() =>
    {
        // Flour 210.00 + Oil 350.00 = 560.00.
        var pos = Sale(Flour, Oil);                               // 560.00
        // Also stops the status timer, so the balance compared afterwards is the local one.
        var till = Till(pos);
        // Product 103 at location 31; this cart holds one unit of it.
        var stock = Stock(103, 31);

        var tx = Pay(pos, f => Tender(f, ("CASH", 1000m)));

        // The receipt echo shows the total and the change while the screen is ready for the next sale
        Assert.Equal(new[] { "*** TOTAL *** 560.00", "*** CHANGE *** 440.00" },
            Ui.Field<DataGridView>(pos, "dgvReceipt").Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[0].Value} {r.Cells[2].Value}"));
        // Change is 1000.00 - 560.00 = 440.00.
        Assert.Equal(("CASH", 560m, 1000m, 440m), (tx.TenderType, tx.TotalAmount, tx.AmountTendered, tx.ChangeDue));
        // The drawer rises by 560.00, not 1000.00: 1000.00 came in and 440.00 went back out.
        Assert.Equal(till + 560m, Program.Database.GetRegisterState().CashBalance);   // the change went back out
        Assert.Equal(stock - 1, Stock(103, 31));
        // The tendered amount prints with a thousands separator.
        Completed(tx, "CASH", "1,000.00", "Change:", "440.00");
    });

    [Fact]
    public void QuickCash() => Ui.Run(() =>
    {
        // Two books at 60.00 each make 120.00.
        var pos = Sale(Book, Book);                               // 120.00
        // Called only to stop the status timer; the float is set below instead.
        Till(pos);
        var stock = Stock(105, 31);
        Program.Database.CloseRegister();                         // the shift was closed meanwhile: QUICK CASH opens it first
        // Gives the screen time to notice the register is closed before the OpenRegisterForm
        // handler is needed.
        Ui.Pump(500);
        Ui.On<OpenRegisterForm>(f => { Ui.All<TextBox>(f).Single().Text = "1000.00"; Ui.Click(f, "Open Register"); });

        var tx = Settle(pos, () => Ui.Click(pos, "QUICK CASH"));

        Assert.Equal(("CASH", 120m, 0m), (tx.TenderType, tx.TotalAmount, tx.ChangeDue));
        // The 1000.00 float plus the 120.00 sale, with no change given.
        Assert.Equal(1000m + 120m, Program.Database.GetRegisterState().CashBalance);
        Assert.Equal(stock - 2, Stock(105, 31));
        Completed(tx);
    });

    [Fact]
    public void MpesaByStkPushConfirmedOnThePhone() => Ui.Run(() =>
    {
        var pos = Sale(Oil);
        var till = Till(pos);
        // Filled from the form's own field once the server has accepted the push.
        string? checkout = null;
        Ui.On<MpesaDetailsForm>(f =>
        {
            Ui.Field<TextBox>(f, "txtPhone").Text = "0712345678";
            Ui.Click(f, "Send STK Push");
            // The assignment inside the condition keeps the last value read, so checkout holds the
            // id when the wait ends.
            Ui.Until(() => !string.IsNullOrEmpty(checkout = Ui.Field<string?>(f, "_checkoutRequestId")), "the STK push to be accepted");
            Ui.Until(() => Ui.All<Label>(f).Any(l => l.Text.Contains("STK Push sent")), "the STK prompt on the phone");
            // Marks that checkout request paid on the server, so the form's polling sees the
            // payment.
            Stub("/stub/mpesa/" + checkout + "/confirm", "{\"status\":\"PAID\",\"receipt\":\"QHF2X1ABCD\"}");   // the customer enters the PIN
        });

        var tx = Pay(pos, f => Tender(f, ("MPESA", 350m)));

        Assert.NotNull(checkout);
        Assert.Equal(("MPESA", 350m), (tx.TenderType, tx.TotalAmount));
        // A mobile-money tender leaves the cash balance where it was.
        Assert.Equal(till, Program.Database.GetRegisterState().CashBalance);          // nothing went into the drawer
        Completed(tx, "MPESA");
    });

    [Fact]
    public void MpesaWithAManualReceiptNumber() => Ui.Run(() =>
    {
        // Milk 65.00 + Flour 210.00 = 275.00.
        var pos = Sale(Milk, Flour);                              // 275.00
        Ui.On<MpesaDetailsForm>(f =>
        {
            Ui.Field<TextBox>(f, "txtPhone").Text = "0722111222";
            // A receipt number typed in confirms without any push to the phone.
            Ui.Field<TextBox>(f, "txtReceipt").Text = "QJK7Y2MNOP";
            Ui.Click(f, "Confirm");
        });

        var tx = Pay(pos, f => Tender(f, ("MPESA", 275m)));

        Assert.Equal(("MPESA", 275m), (tx.TenderType, tx.TotalAmount));
        Completed(tx, "MPESA");
    });

    [Fact]
    public void CardWithItsDetails() => Ui.Run(() =>
    {
        // Oil 350.00 + Book 60.00 = 410.00; product 104 is one of the two lines.
        var pos = Sale(Oil, Book);                                // 410.00
        var stock = Stock(104, 31);
        Ui.On<CardDetailsForm>(f =>
        {
            var boxes = Ui.All<TextBox>(f).ToList();
            boxes.Single(t => t.PlaceholderText == "XXXX").Text = "4242";
            boxes.Single(t => t.PlaceholderText.Contains("authorization")).Text = "A1B2C3";
            // Every button must lie wholly inside the dialog's client area, so none is cut off.
            Assert.All(Ui.All<Button>(f), b => Assert.True(f.ClientRectangle.Contains(b.Bounds), b.Text + " lies outside the dialog"));
            Ui.Click(f, "Confirm Card Payment");
        });

        var tx = Pay(pos, f => Tender(f, ("CARD", 410m)));

        Assert.Equal(("CARD", 410m), (tx.TenderType, tx.TotalAmount));
        Assert.Equal(stock - 1, Stock(104, 31));
        Completed(tx, "CARD");
    });

    [Fact]
    public void CreditToACustomer() => Ui.Run(() =>
    {
        var pos = Sale(Flour, Flour);                             // 420.00
        // F7 below opens the customer search this handler answers; the first text box takes the
        // search term.
        Ui.On<CustomerSearchForm>(f => { Ui.All<TextBox>(f).First().Text = "Amina"; Ui.Click(f, "Select Customer"); });
        // Must come after the handler above is registered, so the search dialog is answered when
        // it opens.
        Ui.Key(pos, Keys.F7);

        var tx = Pay(pos, f => Tender(f, ("CREDIT", 420m)));

        // A null customer id becomes 0 and fails against 503.
        Assert.Equal(("CREDIT", 420m, 503), (tx.TenderType, tx.TotalAmount, tx.CustomerId ?? 0));
        // The customer's full name must appear on the receipt.
        Completed(tx, "CREDIT", "Amina Hassan");
    });

    [Fact]
    public void SplitAcrossTwoTenders() => Ui.Run(() =>
    {
        // Oil 350.00 + Flour 210.00 = 560.00.
        var pos = Sale(Oil, Flour);                               // 560.00
        var till = Till(pos);
        Ui.On<CardDetailsForm>(f =>
        {
            Ui.All<TextBox>(f).Single(t => t.PlaceholderText == "XXXX").Text = "1881";
            Ui.All<TextBox>(f).Single(t => t.PlaceholderText.Contains("authorization")).Text = "778899";
            Ui.Click(f, "Confirm Card Payment");
        });

        // Cash 200.00 + card 360.00 = 560.00, the whole total across two rows.
        var tx = Pay(pos, f => Tender(f, ("CASH", 200m), ("CARD", 360m)));

        // Two tenders save as SPLIT, with the sum as the amount tendered.
        Assert.Equal(("SPLIT", 560m, 560m), (tx.TenderType, tx.TotalAmount, tx.AmountTendered));
        // The drawer takes 200.00, not the 560.00 total.
        Assert.Equal(till + 200m, Program.Database.GetRegisterState().CashBalance);   // only the cash part is in the drawer
        Completed(tx, "SPLIT");
    });

    [Fact]
    public void LoyaltyPointsRedeemedByACustomerWhoHasThem() => Ui.Run(() =>
    {
        var pos = Sale(Oil);                                      // 350.00
        // Customer 501's balance on the server; at least 100 points are needed for the redemption
        // below.
        int before = Points(501);                                 // Jane Wanjiku
        Assert.True(before >= 100);
        Ui.On<LoyaltyPointsTenderForm>(f =>
        {
            Ui.Field<TextBox>(f, "txtSearch").Text = "LC-10001";
            Ui.Click(f, "Find");
            Ui.Until(() => Ui.Field<Button>(f, "btnRedeem").Enabled, "the points balance");
            // 100 points are redeemed.
            Ui.Field<NumericUpDown>(f, "nudPoints").Value = 100;   // 100 points = KES 100.00
            Ui.Click(f, "Apply KES 100.00 Discount");
            Ui.Call(f, "OnKeyDown", new KeyEventArgs(Keys.Escape));   // at once, while the server takes the points: too late to cancel
        });

        var tx = Pay(pos, f =>
        {
            // Focusing the fifth amount box, the points row, makes the form take up the points
            // already redeemed.
            Ui.Call(Ui.Field<TextBox[]>(f, "_amountBoxes")[4], "OnGotFocus", EventArgs.Empty);    // the POINTS row
            // Waits until the form's LoyaltyPointsRedeemed field reads 100.
            Ui.Until(() => Ui.Field<int>(f, "LoyaltyPointsRedeemed") == 100, "the points tender");
            Tender(f, ("CASH", 250m));
        });

        // 350.00 total with 250.00 cash tendered; the remaining 100.00 came from points.
        Assert.Equal((350m, 250m), (tx.TotalAmount, tx.AmountTendered));   // KES 100 of it paid in points
        Assert.Equal(before - 100 + 3, Points(501));              // redeemed 100, earned 3 on KES 350
        Completed(tx, "CASH");
    });

    [Fact]
    public void LoyaltyPointsEarnedOnASale() => Ui.Run(() =>
    {
        // Oil 350.00 x 2 = 700.00.
        var pos = Sale(Oil, Oil);                                 // 700.00: 7 points at KES 100 a point
        int before = Points(502);                                 // Peter Otieno, a walk-in with his card
        Ui.On<LoyaltyPointsForm>(f =>
        {
            Ui.All<TextBox>(f).Single().Text = "LC-10002";
            Ui.Click(f, "Award Points");
        });
        // The award needs a second confirmation after the card is entered.
        Ui.On<LoyaltyConfirmForm>(f => Ui.Click(f, "Yes, Award Points"));

        var tx = Pay(pos, f => Tender(f, ("CASH", 700m)));

        // The award reaches the server after the sale completes, so the balance is waited for
        // rather than read once.
        Ui.Until(() => Points(502) == before + 7, "the points on the server");
        Completed(tx, "CASH");
    });

    [Fact]
    public void ATenderShortOfTheTotalDoesNotConfirm() => Ui.Run(() =>
    {
        var pos = Sale(Oil);
        // The count before, to show that no sale gets saved.
        int count = Program.Database.GetAllTransactions(1000).Count;
        bool okEnabled = true;
        Ui.On<SplitPaymentForm>(f =>
        {
            // 300.00 against a 350.00 total leaves the tender short.
            Ui.Field<TextBox[]>(f, "_amountBoxes")[0].Text = "300";
            // The OK button's state is read while the dialog is still open.
            okEnabled = Ui.Field<Button>(f, "btnOK").Enabled;
            Ui.Key(f, Keys.F12);                                   // the confirm key does nothing either
            Ui.Pump(300);
            Assert.True(f.Visible);
            Ui.Click(f, "Cancel");
        });
        // F12 opens the payment dialog the handler above answers.
        Ui.Key(pos, Keys.F12);

        Assert.False(okEnabled);
        // The cart keeps its one line and no transaction is added.
        Assert.Single(Ui.Cart(pos));
        Assert.Equal(count, Program.Database.GetAllTransactions(1000).Count);
    });

    [Fact]
    public void FullReturnIssuesACreditNoteAndPrintsIt() => Ui.Run(() =>
    {
        // Milk 65.00 + Flour 210.00 = 275.00.
        var pos = Sale(Milk, Flour);
        var sale = Settle(pos, () => Ui.Click(pos, "QUICK CASH"));
        // The server's count of product 103 at location 31, summed over all its inventory rows.
        var flourStock = ServerStock(103, 31);

        Ui.On<ManagerPasswordForm>(f => { Ui.Field<TextBox>(f, "_txtPwd").Text = Ui.ManagerPassword; Ui.Click(f, "Authorize"); });
        Ui.On<ReturnForm>(f =>
        {
            PickSale(f, sale.TransactionNumber);
            Ui.Click(f, "Full Return");
        });
        Ui.OnMessage("Confirm Full Return", "Yes");
        Ui.OnMessage("Return Complete", "OK");
        // F8 starts the return flow, and its paper is the job carrying CREDIT NOTE.
        var paper = Printed(() => Ui.Key(pos, Keys.F8), "CREDIT NOTE");

        var rtn = Program.Database.GetAllTransactions(1000).Single(t => t.IsReturn && t.OriginalTransactionNumber == sale.TransactionNumber);
        // A full return credits the whole 275.00.
        Assert.Equal(275m, rtn.TotalAmount);
        Assert.StartsWith("CN-", rtn.CreditNoteNo);
        // The credit note on the server puts the returned unit back into stock.
        Assert.Equal(flourStock + 1, ServerStock(103, 31));       // the stand-in's eTIMS restocked it
        Assert.Contains(rtn.CreditNoteNo, paper);
        ReprintedWithItsFiscalData(pos, sale.TransactionNumber, rtn);
    });

    [Fact]
    public void PartialReturnIssuesACreditNoteAndPrintsIt() => Ui.Run(() =>
    {
        // Book 60.00 + Milk 65.00 + Oil 350.00 = 475.00.
        var pos = Sale(Book, Milk, Oil);
        var sale = Settle(pos, () => Ui.Click(pos, "QUICK CASH"));

        Ui.On<ManagerPasswordForm>(f => { Ui.Field<TextBox>(f, "_txtPwd").Text = Ui.ManagerPassword; Ui.Click(f, "Authorize"); });
        Ui.On<ReturnForm>(f => { PickSale(f, sale.TransactionNumber); Ui.Click(f, "Partial Return"); });
        Ui.OnMessage("Partial Return - Select Items", "OK");
        Ui.Key(pos, Keys.F8);
        // The partial return loads all three sold lines into the cart as return lines.
        Assert.Equal(3, Ui.Cart(pos).Count(c => c.IsReturn));

        // Keep the milk (zero-rated) and the oil: the book goes back on the shelf untouched
        Ui.On<ManagerAuthForm>(f => Ui.Authorise(f));
        // A click on column 5 of row 0, the book scanned first, takes that line out of the return
        // once the manager has authorised it.
        Ui.Call(Ui.Field<DataGridView>(pos, "dgvCart"), "OnCellClick", new DataGridViewCellEventArgs(5, 0));
        Ui.Pump(200);
        Assert.Equal(new[] { "Fresh Milk 500ml", "Cooking Oil 1L" }, Ui.Cart(pos).Select(c => c.Name));

        // QUICK CASH on a return cart is the same return, never a cash sale of it
        Ui.OnMessage("Confirm Partial Return", "No");
        Ui.Click(pos, "QUICK CASH");
        Ui.Pump(300);
        // Both remaining lines are still there after the declined confirmation.
        Assert.Equal(2, Ui.Cart(pos).Count);

        Ui.OnMessage("Confirm Partial Return", "Yes");
        string done = "";
        // The completion message text is kept to check the credit note number in it.
        Ui.OnMessage("Partial Return", "OK", read: t => done = t);
        var paper = Printed(() =>
        {
            Ui.Key(pos, Keys.F12);
            // Waits up to 60 seconds for the cart to clear once the return is done.
            Ui.Until(() => Ui.Cart(pos).Count == 0, "the partial return to complete", 60);
        }, "CREDIT NOTE");

        var rtn = Program.Database.GetAllTransactions(1000).Single(t => t.IsReturn && t.OriginalTransactionNumber == sale.TransactionNumber);
        // Milk 65.00 + Oil 350.00 = 415.00 credited.
        Assert.Equal(415m, rtn.TotalAmount);
        Assert.StartsWith("CN-", rtn.CreditNoteNo);
        Assert.Contains(rtn.CreditNoteNo, done);
        Assert.Contains("350.00", paper);
        // Each line by its name and its own tax: only the oil carries 16% VAT
        Assert.Contains("Fresh Milk 500ml", paper);
        Assert.Contains("-65.00A", paper);
        Assert.Contains("Cooking Oil 1L", paper);
        Assert.Contains("-350.00B", paper);
        // Only the oil carries VAT, included in its price: 350.00 x 16 / 116 = 48.28 after
        // rounding 48.2758.
        Assert.Matches(@"TOTAL TAX +-48\.28", paper);
        ReprintedWithItsFiscalData(pos, sale.TransactionNumber, rtn);

        // A full return of the same sale afterwards credits only what is left: the book
        Ui.On<ManagerPasswordForm>(f => { Ui.Field<TextBox>(f, "_txtPwd").Text = Ui.ManagerPassword; Ui.Click(f, "Authorize"); });
        Ui.On<ReturnForm>(f => { PickSale(f, sale.TransactionNumber); Ui.Click(f, "Full Return"); });
        string confirm = "";
        Ui.OnMessage("Confirm Full Return", "Yes", read: t => confirm = t);
        Ui.OnMessage("Return Complete", "OK");
        Ui.Pump(1100);                                            // past the reprint's second
        var rest = Printed(() => Ui.Key(pos, Keys.F8), "CREDIT NOTE");

        var full = Program.Database.GetAllTransactions(1000).Single(t => t.IsReturn && t.OriginalTransactionNumber == sale.TransactionNumber && t.TransactionNumber != rtn.TransactionNumber);
        // Only the book is left to credit, so the confirmation offers 60.00.
        Assert.Contains("Refund: KES 60.00", confirm);
        Assert.Equal(60m, full.TotalAmount);
        Assert.Equal("Exercise Book A5 96pg", full.Items.Single().ProductName);
        Assert.Contains(full.CreditNoteNo, rest);
        // The oil was already credited, so it must not print again.
        Assert.DoesNotContain("Cooking Oil", rest);
    });

    [Fact]
    public void AReceiptIsReprintedFromTheList() => Ui.Run(() =>
    {
        var pos = Sale(Book);
        var sale = Settle(pos, () => Ui.Click(pos, "QUICK CASH"));

        Ui.On<ManagerPasswordForm>(f => { Ui.Field<TextBox>(f, "_txtPwd").Text = Ui.ManagerPassword; Ui.Click(f, "Authorize"); });
        Ui.On<ReturnForm>(f =>
        {
            PickSale(f, sale.TransactionNumber);
            Ui.Click(f, "Reprint Receipt");                        // printer, preview, print
            // Closing the return form lets the reprint's printer choice and preview follow.
            f.Close();
        });
        Ui.On<PrinterPickerForm>(f => Ui.Click(f, "Print"));
        Ui.On<ReceiptPreviewForm>(f => Ui.Click(f, "Print"));
        Ui.OnMessage("Printed", "OK");
        // The reprint is found by the sale's own transaction number.
        var paper = Printed(() => Ui.Key(pos, Keys.F8), sale.TransactionNumber);

        Assert.Contains("Exercise Book A5 96pg", paper);
    });

    [Fact]
    public void QuotationMadeFromTheCartIsSavedSentPrintedListedAndConverted() => Ui.Run(() =>
    {
        var pos = Sale(Oil, Flour);
        Ui.OnMessage("New Quotation", "Yes");
        bool saved = false;
        // The flag is set only once the quote is saved, so the QuoteForm handler below waits for
        // it.
        Ui.On<CreateQuoteForm>(f => { Ui.Click(f, "Save Quote"); saved = true; });
        List<string> listed = new();
        // match keeps this handler for the quote list opened after the save, not for any earlier
        // QuoteForm.
        Ui.On<QuoteForm>(match: f => saved, act: f =>
        {
            var count = Ui.Field<Label>(f, "lblCount");
            // Waits until the list has loaded at least one quote.
            Ui.Until(() => count.Text.EndsWith(" quote(s)") && count.Text != "0 quote(s)", "the quote list");
            // The first column holds the quote numbers.
            listed = Ui.Field<DataGridView>(f, "dgv").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToList();
            f.Close();
        });
        // Shift+F10 starts the quotation flow from the cart.
        var paper = Printed(() => Ui.Key(pos, Keys.F10 | Keys.Shift), "*** QUOTATION ***");

        // The newest quote by Id is the one just made.
        var quote = Program.Database.GetQuotes(null, null, 300).OrderByDescending(q => q.Id).First();
        Assert.Contains(quote.QuoteNumber, listed);
        Assert.Contains(quote.QuoteNumber, paper);
        Assert.Equal(560m, quote.TotalAmount);
        // Waits until the quote is marked synced with the server.
        Ui.Until(() => Program.Database.GetQuotes(null, null, 300).Single(q => q.QuoteNumber == quote.QuoteNumber).SyncStatus == "SYNCED",
            "the quote on the server");

        // Later: the quote is turned back into a cart
        Ui.Cart(pos).Clear();
        // Redraws the cart after its list was cleared directly.
        Ui.Call(pos, "RefreshCart");
        Ui.On<QuoteForm>(f =>
        {
            var grid = Ui.Field<DataGridView>(f, "dgv");
            // Selects the row holding this quote's number before converting it.
            Ui.Select(grid, grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == quote.QuoteNumber).Index);
            Ui.Pump(200);
            Ui.Click(f, "Convert to Sale");
        });
        Ui.OnMessage("Convert Quote to Sale", "Yes");
        Ui.OnMessage("Quote Converted", "OK");
        Ui.Key(pos, Keys.F10 | Keys.Shift);

        // Ordered by name, since only which lines came back is checked.
        Assert.Equal(new[] { "Cooking Oil 1L", "Maize Flour 2kg" }, Ui.Cart(pos).Select(c => c.Name).OrderBy(n => n));
        Assert.Equal("CONVERTED", Program.Database.GetQuotes(null, null, 300).Single(q => q.QuoteNumber == quote.QuoteNumber).Status);
    });

    [Fact]
    public void TheRegisterIsOpenedWithAFloatAtTheFirstLogin() => Ui.Run(() =>
    {
        // A closed register makes the login ask for a float.
        if (Program.Database.IsRegisterOpen()) Program.Database.CloseRegister();   // the last shift was closed
        Ui.On<OpenRegisterForm>(f => { Ui.All<TextBox>(f).Single().Text = "2500.00"; Ui.Click(f, "Open Register"); });

        var pos = Ui.Login(openingFloat: 2500m);

        Assert.True(Program.Database.IsRegisterOpen());
        // The float is stored as a text setting, parsed here with any number style and "0" when it
        // is missing.
        Assert.Equal(2500m, decimal.Parse(Program.Database.GetSetting("opening_float", "0"), System.Globalization.NumberStyles.Any));
        // The server's record for register 25 must show it open with the same float.
        var server = Ui.Await(Program.Api.FetchRegisterAsync(25));
        Assert.Equal("OPEN", server.Status);
        Assert.Equal(2500m, server.Balance);
        Assert.Equal(2500m, Program.Database.GetRegisterState().CashBalance);
        Assert.True(pos.Visible);
    });

    [Fact]
    public void F5PrintsAnXReportAndKeepsTheRegisterOpen() => Ui.Run(() =>
    {
        var pos = Sale(Book);
        Settle(pos, () => Ui.Click(pos, "QUICK CASH"));
        Ui.On<CloseShiftForm>(f =>
        {
            // The X-report needs manager approval before it prints; the register is then kept
            // open.
            Ui.Click(f, "X-Report");                               // manager approval, then the print
            Ui.Click(f, "Keep Register Open");
        });
        Ui.On<ManagerAuthForm>(f => Ui.Authorise(f));
        Ui.OnMessage("X-Report Printed", "OK");

        var paper = Printed(() => Ui.Key(pos, Keys.F5), "X - REPORT");

        Assert.True(Program.Database.IsRegisterOpen());
        Assert.True(pos.Visible);
        Assert.Contains("CASH", paper);
    });

    [Fact]
    public void F5ZReportCountsTheTendersPrintsAndClosesTheShift() => Ui.Run(() =>
    {
        var pos = Sale(Milk);
        Settle(pos, () => Ui.Click(pos, "QUICK CASH"));
        // The Z sequence before the close, to show it rises by one.
        int z = int.Parse(Program.Database.GetSetting("z_report_sequence", "0"));
        // The count entered equals the expected cash balance.
        decimal counted = Program.Database.GetRegisterState().CashBalance;
        List<string> tenders = new();

        Ui.On<CloseShiftForm>(f =>
        {
            Ui.All<TextBox>(f).Single().Text = counted.ToString("0.00");
            Ui.Click(f, "Close Shift");
        });
        Ui.On<ZReportCountingForm>(f =>
        {
            // The tender labels shown on the counting form are kept to check that CASH is among
            // them.
            tenders = Ui.All<Label>(f).Select(l => l.Text).ToList();
            Ui.Click(f, "Print Z-Report");
        });
        Ui.OnMessage("Confirm Z-Report & Close", "Yes");
        Ui.OnMessage("Shift Closed", "OK");
        var paper = Printed(() =>
        {
            Ui.Key(pos, Keys.F5);
            // Closing the shift also closes or disposes the POS screen.
            Ui.Until(() => !pos.Visible || pos.IsDisposed, "the screen to close with the shift");
        }, "Z - REPORT");

        Assert.Contains("CASH", tenders);
        Assert.False(Program.Database.IsRegisterOpen());
        Assert.Equal(z + 1, int.Parse(Program.Database.GetSetting("z_report_sequence", "0")));
        Assert.Null(Program.Auth.CurrentUser);                     // logged out
        // The close logged the user out, so a new login is needed to ask the server.
        Ui.Await(Program.Auth.LoginAsync("cashier", "Demo123"));   // the server's view of the register
        Assert.Equal("CLOSED", Ui.Await(Program.Api.FetchRegisterAsync(25)).Status);
        // The counted cash prints with thousands separators and two decimals.
        Assert.Contains(counted.ToString("N2"), paper);
    });

    [Fact]
    public void EndOfDaySyncKeepsTheReportAndTheCloseSeesWhatIsStillPending() => Ui.Run(() =>
    {
        Ui.Login();
        // Saved straight to the local database as PENDING, so the end-of-day screen has one sale
        // to push.
        Program.Database.SaveTransaction(new Transaction               // a sale the server has not had yet
        {
            OfflineId = "POS-TEST-EOD-1", TransactionNumber = "TXN-TEST-EOD-1", BranchId = 10, LocationId = 31,
            RegisterId = 25, CashierId = 7, TransactionDate = DateTime.Now, TotalAmount = 60m, TaxTotal = 8.28m, Subtotal = 51.72m,
            TenderType = "CASH", AmountTendered = 60m, Status = "COMPLETED", SyncStatus = "PENDING", CreatedOffline = true,
            Items = new List<TransactionItem> { new() { ProductId = 105, ProductName = "Exercise Book A5 96pg", Sku = "BOOK-A5",
                LocationId = 31, Quantity = 1, UnitPrice = 60m, TaxRate = 16, TaxAmount = 8.28m, EtimsTaxCode = "B", LineTotal = 60m } }
        });
        using var eod = new EndOfDayForm();
        eod.Show();
        // The single label whose text includes the pending count; the same label is read again
        // after the sync.
        var info = Ui.All<Label>(eod).Single(l => l.Text.Contains("Pending Sync:"));
        Assert.Contains("Pending Sync: 1 transaction(s)", info.Text);

        Ui.OnMessage("Sync Result", "OK");
        Ui.Click(eod, "Sync Now");
        // The button shows its idle caption again once the sync has finished.
        Ui.Until(() => Ui.All<Button>(eod).Any(b => b.Text == "🔄 Sync Now"), "the sync to finish");

        Assert.Contains("Branch: SolroVia ERP DEMO HQ", info.Text);
        Assert.Contains("Cash Balance: KES", info.Text);
        Assert.Contains("Pending Sync: 0 transaction(s)", info.Text);
        Ui.Click(eod, "Close Register");                         // nothing is pending now, so no warning
        // With nothing pending, Close Register ends the form with OK.
        Assert.Equal(DialogResult.OK, eod.DialogResult);
    });

    // ── helpers ──────────────────────────────────────────────────────────────

    /// <summary>Logs in and scans the items at the Shop Floor location.</summary>
    private static MainPOSForm Sale(params string[] barcodes)
    {
        var pos = Ui.Login();
        // Every scan goes to the MAIN location's stock.
        Ui.PickLocation(pos, "MAIN");
        foreach (var b in barcodes) Ui.Scan(pos, b);
        return pos;
    }

    /// <summary>The till before a sale, with the 20-second status refresh held: that refresh copies the server's
    /// register balance over the local one, which is not what these tests are about.</summary>
    private static decimal Till(MainPOSForm pos)
    {
        Ui.Field<System.Windows.Forms.Timer>(pos, "tmrStatus").Stop();
        return Program.Database.GetRegisterState().CashBalance;
    }

    /// <summary>
    /// Looks up the product's SKU, searches the local stock at that location and picks the exact
    /// id; Single throws if the product is not found there.
    /// </summary>
    private static decimal Stock(int productId, int locationId) =>
        Program.Database.SearchProducts(Program.Database.GetProductById(productId)!.Sku, locationId, 10).Single(p => p.Id == productId).StockQty;

    /// <summary>
    /// The server may list several rows for one product and location, so their quantities are
    /// summed.
    /// </summary>
    private static decimal ServerStock(int productId, int locationId) =>
        Ui.Await(Program.Api.FetchInventoryAsync()).Where(r => r.productId == productId && r.locationId == locationId).Sum(r => r.qty);

    private static int Points(int customerId) => Ui.Await(Program.Api.GetCustomerLoyaltyAsync(customerId));

    private static void Tender(SplitPaymentForm f, params (string Code, decimal Amount)[] rows)
    {
        // The two arrays run in parallel: the box for a tender code sits at that code's index.
        var codes = Ui.Field<string[]>(f, "_tenderCodes");
        var boxes = Ui.Field<TextBox[]>(f, "_amountBoxes");
        // Amounts are typed with two decimals, e.g. 1000m as "1000.00".
        foreach (var (code, amount) in rows) boxes[Array.IndexOf(codes, code)].Text = amount.ToString("0.00");
        Ui.Field<Button>(f, "btnOK").PerformClick();
    }

    /// <summary>F12 → SplitPaymentForm → the finaliser; no KRA PIN for a walk-in and no loyalty card unless a test answers.</summary>
    private static Transaction Pay(MainPOSForm pos, Action<SplitPaymentForm> tender) =>
        Settle(pos, () => { Ui.On<SplitPaymentForm>(tender); Ui.Key(pos, Keys.F12); });

    private static Transaction Settle(MainPOSForm pos, Action start)
    {
        // The offline ids already saved, so the new sale can be told apart.
        var before = Program.Database.GetAllTransactions(1000).Select(t => t.OfflineId).ToHashSet();
        // Both answers are optional: they decline the points and PIN prompts if these appear and
        // do not fail the test if they do not.
        Ui.On<LoyaltyPointsForm>(f => Ui.Click(f, "Skip"), optional: true);
        Ui.OnMessage("Customer KRA PIN", "No", optional: true);
        start();
        // Waits up to 90 seconds for the cart to empty.
        Ui.Until(() => Ui.Cart(pos).Count == 0, "the sale to complete", 90);
        // Exactly one new transaction must have been saved.
        return Program.Database.GetAllTransactions(1000).Single(t => !before.Contains(t.OfflineId));
    }

    /// <summary>Saved, pushed (the server's number), fiscalised, and its receipt on the receipt printer.</summary>
    private static void Completed(Transaction tx, params string[] onPaper)
    {
        // Status, sync and eTIMS state must all show a completed, synced and fiscalised sale.
        Assert.Equal(("COMPLETED", "SYNCED", "FISCALIZED"), (tx.Status, tx.SyncStatus, tx.EtimsStatus));
        // The server's number for register 25 replaces the offline one once the sale is pushed.
        Assert.StartsWith("TXN-25-", tx.TransactionNumber);
        Assert.False(string.IsNullOrEmpty(tx.EtimsInvoiceNo));
        // Any job written in the last minute counts, and it must carry the transaction number.
        var paper = WaitForPaper(tx.TransactionNumber, DateTime.Now.AddSeconds(-60));
        Assert.Contains(tx.EtimsInvoiceNo!, paper);
        foreach (var s in onPaper) Assert.Contains(s, paper);
    }

    private static string PrintDir => Environment.GetEnvironmentVariable("TELSABEX_PRINT_DIR") ?? Path.Combine(Path.GetTempPath(), "telsabex-prints");

    /// <summary>Runs act and returns the text of the print job it produced that contains marker.</summary>
    private static string Printed(Action act, string marker)
    {
        // Reaches back one second, so a job written in the same second the action starts still
        // counts; an earlier job with the same marker in that second would count too.
        var since = DateTime.Now.AddSeconds(-1);
        act();
        return WaitForPaper(marker, since);
    }

    private static string WaitForPaper(string marker, DateTime since)
    {
        string found = "";
        Ui.Until(() =>
        {
            // Every file in the folder is searched, whatever queue it came from; a missing folder
            // is treated as empty.
            foreach (var f in Directory.Exists(PrintDir) ? Directory.GetFiles(PrintDir) : Array.Empty<string>())
            {
                if (File.GetLastWriteTime(f) < since) continue;
                // Read as code page 437 and searched for the marker; the first matching file in
                // listing order wins.
                var text = Encoding.GetEncoding(437).GetString(File.ReadAllBytes(f));
                if (text.Contains(marker)) { found = text; return true; }
            }
            return false;
        }, $"a print job with '{marker}' in {PrintDir}", 45);
        return found;
    }

    /// <summary>F8, the sale, "Reprint Credit Note": the stored credit note prints with its own KRA invoice and CU numbers.</summary>
    private static void ReprintedWithItsFiscalData(MainPOSForm pos, string txNo, Transaction rtn)
    {
        Ui.On<ManagerPasswordForm>(f => { Ui.Field<TextBox>(f, "_txtPwd").Text = Ui.ManagerPassword; Ui.Click(f, "Authorize"); });
        Ui.On<ReturnForm>(f => { PickSale(f, txNo); Ui.Click(f, "Reprint Credit Note"); f.Close(); });
        Ui.On<PrinterPickerForm>(f => Ui.Click(f, "Print"));
        Ui.OnMessage("Reprinted", "OK");
        Ui.Pump(1100);                                            // past the first print's second, so only the reprint is read
        var paper = Printed(() => Ui.Key(pos, Keys.F8), "CREDIT NOTE");

        // The reprint must carry the SCU id and the credit note's own eTIMS invoice number, not
        // the sale's.
        Assert.Contains($"Invoice No.: {Program.Database.LoadSettings().EtimsScuId}/{rtn.EtimsInvoiceNo}", paper);
        Assert.NotEmpty(rtn.EtimsCuNo);
        Assert.Contains(rtn.EtimsCuNo, paper);
        Assert.Equal("FISCALIZED", rtn.EtimsStatus);
    }

    private static void PickSale(ReturnForm f, string txNo)
    {
        // The sales grid is the one with a colTxNo column.
        var grid = Ui.All<DataGridView>(f).First(g => g.Columns.Contains("colTxNo"));
        // First throws if the sale is not listed, failing the test there.
        Ui.Select(grid, grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["colTxNo"].Value == txNo).Index);
        Ui.Pump(200);
    }

    private static void Stub(string path, string json)
    {
        using var http = new HttpClient();
        // Posts the JSON to the server at the settings' CloudUrl plus the given path.
        var resp = Ui.Await(http.PostAsync(Program.Database.LoadSettings().CloudUrl + path, new StringContent(json, Encoding.UTF8, "application/json")));
        // On failure the response body becomes the assertion message.
        Assert.True(resp.IsSuccessStatusCode, Ui.Await(resp.Content.ReadAsStringAsync()));
    }
}
