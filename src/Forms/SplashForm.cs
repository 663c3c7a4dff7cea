/*
 * Borderless, always-on-top splash window that shows the logo image, or a painted two-colour brand
 * name when no logo is available, above an animated loading label. Two WinForms timers drive it:
 * one cycles the trailing dots every 400 ms, and the other fires once after showMs, stops both
 * timers and closes the form. OnFormClosed then disposes both timers. Closing depends only on that
 * timer, not on any outside work.
 */
using System.Drawing;
using System.Windows.Forms;
using TelsaBex.Helpers;

namespace TelsaBex.Forms;

/// <summary>
/// Professional startup splash screen — app name + logo + loading animation.
/// Auto-closes after fixed duration, independent of sync.
/// </summary>
public class SplashForm : Form
{
    /// <summary>
    /// Number of dots shown after "Loading", cycling 0, 1, 2, 3 and back to 0.
    /// </summary>
    private int _dotCount;
    private readonly System.Windows.Forms.Timer _dotsTimer = new();
    private readonly System.Windows.Forms.Timer _closeTimer = new();
    private readonly Label _loading = new();

    /// <summary>
    /// showMs becomes the close timer's Interval, so it must be at least 1; WinForms timers reject
    /// smaller intervals with an ArgumentOutOfRangeException.
    /// </summary>
    public SplashForm(int showMs = 2500)
    {
        ScreenScale.SetFormSize(this, 600, 380);

        FormBorderStyle = FormBorderStyle.None;
        StartPosition   = FormStartPosition.CenterScreen;
        Size            = new Size(560, 340);
        BackColor       = Color.FromArgb(26, 35, 47);
        ShowInTaskbar   = false;
        TopMost         = true;

        if (AppResources.AppIcon is Icon ico) Icon = ico;

        Paint += (s, e) =>
        {
            using var border = new Pen(Color.FromArgb(45, 58, 74), 2);
            // Drawing from (1,1) with Width - 3 and Height - 3 keeps the 2 px pen inside the
            // client area.
            e.Graphics.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
        };

        // LOGO — fixed size, perfectly centered, no cropping
        var logo = AppResources.Logo;
        if (logo is not null)
        {
            var pic = new PictureBox
            {
                Image     = logo,
                SizeMode  = PictureBoxSizeMode.Zoom,   // Zoom = keeps aspect ratio, no crop
                Size      = new Size(420, 120),
                Location  = new Point(70, 80),
                BackColor = Color.Transparent
            };
            Controls.Add(pic);
        }
        else
        {
            // Fallback — large styled app name if no logo file
            var pnlBrand = new Panel { Size = new Size(440, 90), Location = new Point(60, 90), BackColor = Color.Transparent };
            pnlBrand.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                using var font = new Font("Segoe UI", 40, FontStyle.Bold);
                float wRMS = g.MeasureString("RMS", font).Width;
                float wPlus = g.MeasureString("PLUS", font).Width;
                // The two words overlap by 16 px so they read as one word; e.g. widths 100 and 120
                // give total 204 and x = (440 - 204) / 2 = 118, with PLUS drawn at 118 + 100 - 16
                // = 202.
                float total = wRMS + wPlus - 16;
                float x = (pnlBrand.Width - total) / 2f;
                g.DrawString("RMS", font, Brushes.White, x, 0);
                using var brush = new SolidBrush(Color.FromArgb(231, 76, 60));
                g.DrawString("PLUS", font, brush, x + wRMS - 16, 0);
            };
            Controls.Add(pnlBrand);
        }

        // Loading — bottom above middle
        _loading.Text = "Loading";
        _loading.Font = new Font("Segoe UI", 10);
        _loading.ForeColor = Color.FromArgb(120, 140, 160);
        _loading.AutoSize = false;
        _loading.TextAlign = ContentAlignment.MiddleCenter;
        _loading.Size = new Size(560, 24);
        _loading.Location = new Point(0, 250);
        _loading.BackColor = Color.Transparent;
        Controls.Add(_loading);

        // Animate "Loading..."
        _dotsTimer.Interval = 400;
        _dotsTimer.Tick += (s, e) =>
        {
            // Modulo 4 wraps the count, so the label runs Loading, Loading., Loading.., Loading...
            // and repeats.
            _dotCount = (_dotCount + 1) % 4;
            _loading.Text = "Loading" + new string('.', _dotCount);
        };
        _dotsTimer.Start();

        // Auto-close after showMs — unaffected by sync
        _closeTimer.Interval = showMs;
        _closeTimer.Tick += (s, e) =>
        {
            // Stopping both timers before Close keeps any further Tick from touching the form
            // after it has closed.
            _closeTimer.Stop();
            _dotsTimer.Stop();
            Close();
        };
        _closeTimer.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Both timers are created in field initializers and owned by this form, so they are
        // disposed here once the window has closed.
        _dotsTimer.Dispose();
        _closeTimer.Dispose();
        base.OnFormClosed(e);
    }
}
