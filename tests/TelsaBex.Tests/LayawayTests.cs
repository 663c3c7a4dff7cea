/*
 * Drives the two layaway forms on a UI thread through the Ui helpers, logging in online as the
 * cashier before each run of a form. Results are then checked back through the API. Create fills
 * and submits the create dialog, then finds the new layaway among the active ones by its unique
 * customer name. OnListed opens the list, waits for that layaway's row, and hands the form and a
 * row finder to the test. Each test creates its own layaway, so none depends on another test's
 * state or order.
 */
using TelsaBex.Forms;
using TelsaBex.Models;

namespace TelsaBex.Tests;

// Layaway (⇧F11, issue 10): CreateLayawayForm and LayawayForm worked through their buttons, as Program creates
// them, against the stand-in server. One test per step: create with a deposit, list, pay, collect.
// A print failure would show a "Print Warning" box, which Ui.Run fails on.
[Collection("App")]
public class LayawayTests
{
    public LayawayTests(AppFixture app) { }

    // Logged in online as the login screen does (Ui.Run logs out when it ends), then the call.
    private static T Online<T>(Func<Task<T>> call) => Task.Run(async () =>
    {
        Assert.True(await Program.Api.CheckOnlineAsync(), "stand-in server not reachable");
        Assert.True((await Program.Auth.LoginAsync("cashier", "Demo123")).Success);
        return await call();
    }).Result;

    private static void Login() => Online(() => Task.FromResult(true));

    /// <summary>
    /// Two oils at 350 and one flour at 210 make 700 + 210 = 910. The created layaway's total stays
    /// 910, so the oil's 16 tax rate adds nothing on top.
    /// </summary>
    private static List<CartItem> Cart() => new()
    {
        new CartItem { ProductId = 104, Sku = "OIL-1L",   Name = "Cooking Oil 1L",  Quantity = 2, UnitPrice = 350, TaxRate = 16 },
        new CartItem { ProductId = 103, Sku = "UNGA-2KG", Name = "Maize Flour 2kg", Quantity = 1, UnitPrice = 210 },
    }; // total 910

    // Through the create form as MainPOSForm.OpenLayawayForm opens it.
    private static LayawayRecord Create(decimal deposit)
    {
        // Six GUID hex digits make the name unique, so Single below picks this run's layaway among
        // earlier ones.
        string name = "Wanjiru " + Guid.NewGuid().ToString("N").Substring(0, 6);
        Login();
        DialogResult result = DialogResult.None;
        Ui.Run(() =>
        {
            // The handler is registered before ShowDialog, which blocks until the form closes; it
            // fills the fields and clicks Create Layaway.
            Ui.On<CreateLayawayForm>(f =>
            {
                Ui.Field<TextBox>(f, "txtName").Text    = name;
                Ui.Field<TextBox>(f, "txtPhone").Text   = "0712345678";
                Ui.Field<TextBox>(f, "txtDeposit").Text = deposit.ToString();
                Ui.Click(f, "Create Layaway");
            });
            using var form = new CreateLayawayForm(Cart());
            result = form.ShowDialog();
        });
        Assert.Equal(DialogResult.OK, result);
        // Online logs in again here because Ui.Run ended by logging out.
        return Online(() => Program.Api.GetLayawaysAsync("ACTIVE")).Single(l => l.CustomerName == name);
    }

    // Opens the list and works the given layaway's detail.
    private static void OnListed(string number, Action<LayawayForm, Func<DataGridViewRow?>> act)
    {
        Login();
        Ui.Run(() =>
        {
            var form = new LayawayForm();
            form.Show();
            var grid = Ui.Field<DataGridView>(form, "dgv");
            // The row is looked up afresh on each call because the grid's rows change when the
            // list reloads; a row matches by the LayawayRecord in its Tag.
            DataGridViewRow? Row() => grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (r.Tag as LayawayRecord)?.LayawayNumber == number);
            // The row may not be there yet when the form first shows, so the test waits before
            // selecting it.
            Ui.Until(() => Row() != null, "the layaway in the list");
            Ui.Select(grid, Row()!.Index);
            act(form, Row);
        });
    }

    private static LayawayRecord Get(string number) => Online(() => Program.Api.GetLayawayAsync(number))!;

    [Fact]
    public void CartBecomesALayawayWithADepositAndPrints()
    {
        var lw = Create(300);

        Assert.Equal(910m, lw.TotalAmount);
        Assert.Equal(300m, lw.AmountPaid);
        // This is the 910 total less the 300 deposit.
        Assert.Equal(610m, lw.Balance);
        Assert.Equal(new[] { "Cooking Oil 1L", "Maize Flour 2kg" }, lw.Items.Select(i => i.ProductName));
    }

    [Fact]
    public void ListShowsItWithItsBalance()
    {
        var lw = Create(100);
        OnListed(lw.LayawayNumber, (form, row) =>
        {
            // Column 2 holds the balance as N2 text: 910 - 100 = 810.
            Assert.Equal(810m.ToString("N2"), row()!.Cells[2].Value);
            Assert.Contains("Balance " + 810m.ToString("N2"), Ui.Field<Label>(form, "lblAmounts").Text);
        });
    }

    [Fact]
    public void PaymentLowersTheBalanceAndPrints()
    {
        var lw = Create(100);
        OnListed(lw.LayawayNumber, (form, row) =>
        {
            Ui.Field<TextBox>(form, "txtAmount").Text = "500";
            Ui.Click(form, "Take Payment");
            // The 810 balance less the 500 paid leaves 310.
            Ui.Until(() => Ui.Field<Label>(form, "lblAmounts").Text.Contains("Balance " + 310m.ToString("N2")), "the lower balance");
        });
        Assert.Equal(310m, Get(lw.LayawayNumber).Balance);
    }

    [Fact]
    public void CollectedAtZeroBalance()
    {
        var lw = Create(100);
        OnListed(lw.LayawayNumber, (form, row) =>
        {
            Assert.False(Ui.Field<Button>(form, "btnCollect").Enabled);
            Ui.Click(form, "Take Payment");   // the amount box holds the balance
            // Paying the full 810 brings the balance to zero, which enables Collect and disables
            // Take Payment.
            Ui.Until(() => Ui.Field<Button>(form, "btnCollect").Enabled, "Collect to be enabled at zero balance");
            Assert.False(Ui.Field<Button>(form, "btnPay").Enabled);

            // The answer to the confirmation box is registered before the click that raises it.
            Ui.OnMessage("Collect Layaway", "Yes");
            Ui.Click(form, "Collect");
            // A collected layaway leaves the active list, and afterwards its status reads
            // COLLECTED.
            Ui.Until(() => row() == null, "the layaway to leave the list");
        });
        Assert.Equal("COLLECTED", Get(lw.LayawayNumber).Status);
    }

    [Fact]
    public void OfflineTheFormsSaySo()
    {
        Program.Api.SetBaseUrl("http://127.0.0.1:9");   // nothing listens there
        try
        {
            Ui.Run(() =>
            {
                // The forms are built after the URL change, so their online check fails; the
                // finally puts the saved URL back for later tests.
                var create = new CreateLayawayForm(Cart());
                create.Show();
                Ui.Until(() => !Ui.Field<Button>(create, "btnSave").Enabled, "Create to be disabled");
                Assert.True(Ui.Field<Label>(create, "lblOffline").Visible);

                var list = new LayawayForm();
                list.Show();
                Ui.Until(() => Ui.Field<Label>(list, "lblNone").Text.Contains("Offline"), "the list to say offline");
            });
        }
        finally { Program.Api.SetBaseUrl(Program.Database.LoadSettings().CloudUrl); }
    }
}
