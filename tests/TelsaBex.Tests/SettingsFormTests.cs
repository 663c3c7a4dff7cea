/*
 * Drives the settings dialog like a user: the Shown handler fills its controls, clicks save and
 * closes it, and then ShowDialog returns. The test checks that LoadSettings returns exactly the
 * entered values while fields without controls keep their earlier values. The finally block
 * restores the previous settings whether or not an assertion fails.
 */
using TelsaBex.Forms;

namespace TelsaBex.Tests;

/// <summary>
/// xUnit runs tests sharing this collection one at a time, so they share the one AppFixture and
/// database without racing.
/// </summary>
[Collection("App")]
public class SettingsFormTests
{
    private readonly AppFixture _app;
    public SettingsFormTests(AppFixture app) => _app = app;

    /// <summary>
    /// Searches nested containers too; Single throws if a control name is missing or appears twice.
    /// </summary>
    private static T Find<T>(Form form, string name) where T : Control =>
        (T)form.Controls.Find(name, true).Single();

    [Fact]
    public void SaveThroughTheForm_IsWhatLoadSettingsReturns()
    {
        var before = Program.Database.LoadSettings();
        try
        {
            DialogResult result;
            using (var form = new SettingsForm())
            {
                form.Shown += (s, e) =>
                {
                    Find<TextBox>(form, "txtCloudUrl").Text = _app.CloudUrl + "/";
                    Find<NumericUpDown>(form, "numRegisterId").Value = 26;
                    Find<TextBox>(form, "txtRegisterName").Text = "Register 2";
                    Find<TextBox>(form, "txtPrinter").Text = "POS80";
                    Find<ComboBox>(form, "cboReceiptType").SelectedItem = "a4";
                    Find<NumericUpDown>(form, "numSyncInterval").Value = 45;
                    Find<TextBox>(form, "txtKraPin").Text = "P051234567X";
                    Find<CheckBox>(form, "chkLoyalty").Checked = true;
                    Find<Button>(form, "btnSave").PerformClick();
                    if (form.Visible) form.Close();   // save did not close it: fail instead of hanging
                };
                result = form.ShowDialog();
            }

            Assert.Equal(DialogResult.OK, result);
            var s = Program.Database.LoadSettings();
            Assert.Equal(_app.CloudUrl, s.CloudUrl);
            Assert.Equal(26, s.RegisterId);
            Assert.Equal("Register 2", s.RegisterName);
            Assert.Equal("POS80", s.PrinterName);
            Assert.Equal("a4", s.ReceiptType);
            Assert.Equal(45, s.SyncIntervalSeconds);
            Assert.Equal("P051234567X", s.BusinessKraPin);
            Assert.True(s.LoyaltyEnabled);
            Assert.Equal(before.BranchId, s.BranchId);              // untouched fields keep their values
            Assert.Equal(before.BusinessName, s.BusinessName);
            Assert.Equal(before.MpesaSharedSecret, s.MpesaSharedSecret);
        }
        finally
        {
            // Puts back both the database row and the API base URL, so later tests see the state
            // from before this one.
            Program.Database.SaveSettings(before);
            Program.Api.SetBaseUrl(before.CloudUrl);
        }
    }
}
