using System.Windows.Forms;
using SolroVia.Licensing;

namespace TelsaBex
{
    /// <summary>
    /// Checks license at startup. Call LicenseCheck.RunCheck() in Program.cs
    /// before showing LoginForm. Returns false if app should close.
    /// </summary>
    public static class LicenseCheck
    {
        /// <summary>
        /// OK is true only when the license is valid, either at once or after a re-check that
        /// follows activation. When OK is false the app should close.
        /// </summary>
        public static (bool OK, LicenseInfo License) RunCheck()
        {
            var lic = LicenseManager.Check();

            switch (lic.Status)
            {
                case LicenseStatus.Valid:
                    return (true, lic);

                // Every status that is not valid opens the activation form, which adapts its
                // banner to the status passed in.
                case LicenseStatus.NotFound:
                case LicenseStatus.Tampered:
                case LicenseStatus.Invalid:
                case LicenseStatus.Expired:
                    var form = new LicenseActivationForm(lic);
                    var result = form.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        // Re-check after activation
                        var newLic = LicenseManager.Check();
                        // Re-reading the stored license, instead of trusting the dialog result,
                        // makes IsValid rest on what Check reads back.
                        return (newLic.IsValid, newLic);
                    }
                    return (false, lic);
            }

            // Any status not covered by the switch is treated as unlicensed.
            return (false, lic);
        }
    }
}
