/*
 * Top-docked strip that reports the trial days left on the given license and offers the activation
 * dialog. It turns red at two days or fewer, zero and negative counts included, and orange
 * otherwise. The text uses the singular form only for exactly one day. Activate Now opens
 * LicenseActivationForm with the same license and, if that returns OK, detaches the banner from
 * its parent.
 */
using System.Drawing;
using System.Windows.Forms;
using SolroVia.Licensing;

namespace TelsaBex
{
    /// <summary>
    /// Thin banner shown at the top of trial version showing days remaining.
    /// </summary>
    public class TrialBannerPanel : Panel
    {
        public TrialBannerPanel(LicenseInfo lic)
        {
            Dock      = DockStyle.Top;
            Height    = 34;
            BackColor = lic.DaysRemaining <= 2
                        ? Color.FromArgb(231, 76, 60)
                        : Color.FromArgb(230, 126, 34);

            string daysMsg = lic.DaysRemaining == 1 ? "1 day remaining"
                                                    : $"{lic.DaysRemaining} days remaining";

            var lbl = new Label
            {
                Text      = $"⚠  TRIAL LICENSE — {daysMsg}. Contact us to activate the full version.",
                Font      = new Font("Segoe UI", 8, FontStyle.Bold),
                ForeColor = Color.White,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(10, 0, 0, 0)
            };

            var btnActivate = new Button
            {
                Text      = "Activate Now",
                Dock      = DockStyle.Right,
                Width     = 110,
                Font      = new Font("Segoe UI", 8, FontStyle.Bold),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(44, 62, 80),
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand,
                Margin    = new Padding(0, 4, 6, 4)
            };
            btnActivate.FlatAppearance.BorderSize = 0;
            btnActivate.Click += (s, e) =>
            {
                var form = new LicenseActivationForm(lic);
                // The null-conditional skips removal if the banner has no parent at the moment
                // activation succeeds.
                if (form.ShowDialog() == DialogResult.OK)
                    this.Parent?.Controls.Remove(this); // Remove banner after activation
            };

            Controls.Add(lbl);
            // The button is added after the fill label, so it is docked first on the right and the
            // label takes the remaining width.
            Controls.Add(btnActivate);
        }
    }
}
