/*
 * Shows a small, always-on-top, centered window whose one label fills the window and holds a
 * status message, meant to stay visible while other work runs; UpdateStatus replaces the message
 * from any thread.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TelsaBex.Forms
{
    public class LoadingForm : Form
    {
        private Label lblStatus;
        public LoadingForm(string message)
        {
            Text = "Please wait...";
            Size = new Size(350, 130);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            BackColor = Color.FromArgb(44, 62, 80);
            TopMost = true;

            lblStatus = new Label
            {
                Text = message,
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lblStatus);
        }

        public void UpdateStatus(string message)
        {
            if (InvokeRequired)
            {
                Invoke(() => lblStatus.Text = message);
            }
            else
            {
                lblStatus.Text = message;
            }
            // Pumps pending window messages so the new text repaints even when the caller is
            // keeping the UI thread busy with its own work.
            Application.DoEvents();
        }
    }
}
