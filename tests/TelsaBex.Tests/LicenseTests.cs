/*
 * Checks the licence that the fixture's trial activation left on disk. It then checks that bad
 * keys are refused, both by Activate and when Check reads them from the key file. The good key is
 * put back afterwards.
 */
using SolroVia.Licensing;

namespace TelsaBex.Tests;

[Collection("App")]
public class LicenseTests
{
    private readonly string _keyFile;

    public LicenseTests(AppFixture app) => _keyFile = Path.Combine(app.DataDir, "TelsaBex", "license.key");

    private static string TrialKey(string machineId, DateTime expiry) =>
        LicenseManager.GenerateKey("Trial User", machineId, LicenseType.Trial, expiry);

    private static string Flip(string key)
    {
        // Changes the third-to-last character to B if it is A, and to A otherwise, so the result
        // always differs from the key; ABCDE becomes ABADE.
        int i = key.Length - 3;
        return key.Substring(0, i) + (key[i] == 'A' ? 'B' : 'A') + key.Substring(i + 1);
    }

    [Fact]
    public void TrialStartedAtTheGate_PassesTheNextStart_AndTheBannerShowsTheDaysLeft()
    {
        var lic = LicenseManager.Check();

        Assert.Equal(LicenseStatus.Valid, lic.Status);
        Assert.Equal(LicenseType.Trial, lic.Type);
        // This equals TRIAL_DAYS even though the fixture's key expires one day later than that.
        Assert.Equal(LicenseManager.TRIAL_DAYS, lic.DaysRemaining);
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", LicenseManager.GetMachineId());
        using var banner = new TrialBannerPanel(lic);
        Assert.Contains(banner.Controls.OfType<Label>(), l => l.Text.Contains($"{LicenseManager.TRIAL_DAYS} days remaining"));
    }

    [Fact]
    public void BadKeys_AreRefused_AndAKeyFileHoldingThemBringsTheDialogBack()
    {
        string good = File.ReadAllText(_keyFile);
        string id = LicenseManager.GetMachineId();
        // The cases are a malformed string, an altered genuine key, a key for another machine id
        // and a key that expired yesterday, each paired with the status Check should give.
        var cases = new (string Key, LicenseStatus Status)[]
        {
            ("RMSP-TRIAL-NOT-A-KEY", LicenseStatus.Invalid),
            (Flip(TrialKey(id, DateTime.Today.AddDays(5))), LicenseStatus.Tampered),
            (TrialKey("0000-0000-0000-0000", DateTime.Today.AddDays(5)), LicenseStatus.Invalid),
            (TrialKey(id, DateTime.Today.AddDays(-1)), LicenseStatus.Expired),
        };
        try
        {
            foreach (var (key, status) in cases)
            {
                var (ok, _) = LicenseManager.Activate(key);
                Assert.False(ok);
                // A refused activation leaves the key file unchanged.
                Assert.Equal(good, File.ReadAllText(_keyFile));

                File.WriteAllText(_keyFile, key);
                var lic = LicenseManager.Check();
                Assert.Equal(status, lic.Status);
                Assert.False(lic.IsValid);
                // The good key is restored before the next case, so that case's comparison sees it
                // again.
                File.WriteAllText(_keyFile, good);
            }
            // With no key file at all, Check reports NotFound; the finally then rewrites the good
            // key for the tests that follow, even after a failed assertion.
            File.Delete(_keyFile);
            Assert.Equal(LicenseStatus.NotFound, LicenseManager.Check().Status);
        }
        finally { File.WriteAllText(_keyFile, good); }
    }
}
