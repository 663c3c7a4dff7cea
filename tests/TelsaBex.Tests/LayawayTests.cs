using TelsaBex.Forms;
using TelsaBex.Models;

namespace TelsaBex.Tests;

// Layaway (⇧F11): the calls CreateLayawayForm and LayawayForm make, through Program's services,
// against the stand-in server. One test per step: create with a deposit, list, pay, collect.
[Collection("App")]
public class LayawayTests : IAsyncLifetime
{
    public LayawayTests(AppFixture app) { }

    public async Task InitializeAsync()
    {
        Assert.True(await Program.Api.CheckOnlineAsync(), "stand-in server not reachable");
        if (Program.Auth.CurrentUser == null)
            Assert.True((await Program.Auth.LoginAsync("cashier", "Demo123")).Success);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    private static readonly List<CartItem> Cart = new()
    {
        new CartItem { ProductId = 104, Sku = "OIL-1L",   Name = "Cooking Oil 1L",  Quantity = 2, UnitPrice = 350, TaxRate = 16 },
        new CartItem { ProductId = 103, Sku = "UNGA-2KG", Name = "Maize Flour 2kg", Quantity = 1, UnitPrice = 210 },
    }; // total 910

    // The body CreateLayawayForm.SaveAsync sends.
    private static async Task<LayawayRecord> CreateAsync(decimal deposit)
    {
        var settings = Program.Database.LoadSettings();
        var (ok, number, error) = await Program.Api.CreateLayawayAsync(new
        {
            customer_name = "Wanjiru Kamau", customer_phone = "0712345678",
            total_amount = Cart.Sum(i => i.LineTotal), deposit_amount = deposit, tender_type = "CASH", reference = "",
            due_date = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), notes = "test",
            branch_id = settings.BranchId, register_id = settings.RegisterId,
            cashier_id = Program.Auth.CurrentUser!.Id, cashier_name = Program.Auth.CurrentUser.FullName,
            items = Cart.Select(i => new { product_id = i.ProductId, product_name = i.Name, sku = i.Sku,
                quantity = i.Quantity, unit_price = i.UnitPrice, line_total = i.LineTotal }).ToList()
        });
        Assert.True(ok, error);
        return (await Program.Api.GetLayawayAsync(number))!;
    }

    private static void Print(LayawayRecord lw) =>
        Program.Receipt.PrintLayawayReceipt(lw, Program.Database.LoadSettings(), Program.Auth.CurrentUser!.FullName);

    [Fact]
    public async Task Cart_becomes_a_layaway_with_a_deposit_and_prints()
    {
        using (var form = new CreateLayawayForm(Cart)) form.CreateControl();

        var lw = await CreateAsync(300);

        Assert.NotEqual("", lw.LayawayNumber);
        Assert.Equal("ACTIVE", lw.Status);
        Assert.Equal(910m, lw.TotalAmount);
        Assert.Equal(300m, lw.AmountPaid);
        Assert.Equal(610m, lw.Balance);
        Assert.Equal(2, lw.Items.Count);
        Print(lw);
    }

    [Fact]
    public async Task Active_list_shows_it_with_its_balance()
    {
        using (var form = new LayawayForm()) form.CreateControl();
        var lw = await CreateAsync(100);

        var listed = (await Program.Api.GetLayawaysAsync("ACTIVE")).Single(l => l.LayawayNumber == lw.LayawayNumber);

        Assert.Equal(810m, listed.Balance);
        Assert.Equal("Wanjiru Kamau", listed.CustomerName);
    }

    [Fact]
    public async Task Payment_lowers_the_balance_and_prints()
    {
        var lw = await CreateAsync(100);

        var (ok, error, updated) = await Program.Api.AddLayawayPaymentAsync(lw.Id, 500, "MPESA", "QK12AB34CD");

        Assert.True(ok, error);
        Assert.Equal(310m, updated.Balance);
        Assert.Equal(600m, updated.AmountPaid);
        Assert.Contains(updated.Payments, p => p.Amount == 500 && p.TenderType == "MPESA");
        Print(updated);
    }

    [Fact]
    public async Task Collected_at_zero_balance()
    {
        var lw = await CreateAsync(100);
        var (paid, error, updated) = await Program.Api.AddLayawayPaymentAsync(lw.Id, lw.Balance, "CASH", "");
        Assert.True(paid, error);
        Assert.Equal(0m, updated.Balance);
        Assert.Contains(await Program.Api.GetLayawaysAsync("ACTIVE"), l => l.LayawayNumber == lw.LayawayNumber);

        var (ok, err) = await Program.Api.MarkLayawayCollectedAsync(lw.Id);

        Assert.True(ok, err);
        Assert.DoesNotContain(await Program.Api.GetLayawaysAsync("ACTIVE"), l => l.LayawayNumber == lw.LayawayNumber);
        Assert.Equal("COLLECTED", (await Program.Api.GetLayawayAsync(lw.LayawayNumber))!.Status);
        Print(updated);
    }
}
