/*
 * Borderless, draggable dialog that reports a sync run as a scrolling list of colour-coded rows.
 * Callers feed text lines to AddLine, which classifies each line by its prefix, tallies successes,
 * warnings and errors, and appends a styled row. FinishSync then turns those tallies into the
 * footer summary and the header title, stops the marquee progress strip and reveals the Re-Sync
 * button. Each public method re-invokes itself on the UI thread when called from another thread,
 * so a background sync can drive the dialog directly. OnResize keeps the footer controls pinned to
 * the right edge.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelsaBex.Forms;

public class SyncStatusForm : Form
{
    // ── Colors ────────────────────────────────────────────────────────────────
    private static readonly Color C_BG     = Color.FromArgb(15,  20,  30);
    private static readonly Color C_HEADER = Color.FromArgb(20,  27,  40);
    private static readonly Color C_BODY   = Color.FromArgb(22,  30,  44);
    private static readonly Color C_CARD   = Color.FromArgb(30,  40,  58);
    private static readonly Color C_BORDER = Color.FromArgb(40,  54,  74);
    private static readonly Color C_RED    = Color.FromArgb(231, 76,  60);
    private static readonly Color C_GREEN  = Color.FromArgb(39,  174, 96);
    private static readonly Color C_AMBER  = Color.FromArgb(243, 156, 18);
    private static readonly Color C_BLUE   = Color.FromArgb(52,  152, 219);
    private static readonly Color C_TEXT   = Color.FromArgb(220, 230, 245);
    private static readonly Color C_DIM    = Color.FromArgb(100, 120, 150);

    // ── UI Elements ───────────────────────────────────────────────────────────
    private readonly Panel           _header;
    private readonly Label           _lblTitle;
    private readonly Label           _lblSubtitle;
    private readonly Panel           _body;
    private readonly FlowLayoutPanel _logPanel;
    private readonly Panel           _footer;
    private readonly Button          _btnClose;
    private readonly Button          _btnResync;
    private readonly Label           _lblSummary;
    private readonly ProgressBar     _progress;
    /// <summary>
    /// Running tallies, bumped by AddLine for each classified line and read by FinishSync.
    /// </summary>
    private int _successCount;
    private int _warningCount;
    private int _errorCount;

    public SyncStatusForm()
    {
        Text            = "RMS Plus — Sync Status";
        Size            = new Size(560, 620);
        MinimumSize     = new Size(480, 480);
        StartPosition   = FormStartPosition.CenterScreen;
        BackColor       = C_BG;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar   = false;

        Paint += (s, e) =>
        {
            using var pen = new Pen(C_BORDER, 1);
            // Width - 1 and Height - 1 keep the 1 px outline inside the form.
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };

        // ── Header ──
        _header = new Panel
        {
            Dock      = DockStyle.Top,
            Width     = Width,   // the dialog's, so the Right-anchored buttons keep their places
            Height    = 72,
            BackColor = C_HEADER,
            Padding   = new Padding(20, 0, 16, 0)
        };
        // Paints a red 3 px strip across the top edge of the header.
        _header.Paint += (s, e) =>
        {
            using var brush = new SolidBrush(C_RED);
            e.Graphics.FillRectangle(brush, 0, 0, _header.Width, 3);
        };

        var icoLbl = new Label
        {
            Text      = "⟳",
            Font      = new Font("Segoe UI", 22, FontStyle.Bold),
            ForeColor = C_RED,
            Size      = new Size(48, 60),
            Location  = new Point(20, 8),
            TextAlign = ContentAlignment.MiddleCenter
        };

        _lblTitle = new Label
        {
            Text      = "Sync Status",
            Font      = new Font("Segoe UI", 13, FontStyle.Bold),
            ForeColor = C_TEXT,
            Location  = new Point(72, 12),
            Size      = new Size(380, 24),
            BackColor = Color.Transparent
        };

        _lblSubtitle = new Label
        {
            Text      = "Connecting to server...",
            Font      = new Font("Segoe UI", 8.5f),
            ForeColor = C_DIM,
            Location  = new Point(73, 38),
            Size      = new Size(380, 20),
            BackColor = Color.Transparent
        };

        // Width - 48 places the close glyph 48 px from the right of the 560 px dialog, and the
        // Right anchor keeps it there as the form is resized.
        var btnX = new Button
        {
            Text      = "✕",
            Font      = new Font("Segoe UI", 10),
            ForeColor = C_DIM,
            BackColor = Color.Transparent,
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(32, 32),
            Location  = new Point(Width - 48, 20),
            Cursor    = Cursors.Hand,
            Anchor    = AnchorStyles.Right | AnchorStyles.Top
        };
        btnX.FlatAppearance.BorderSize = 0;
        btnX.Click += (s, e) => Close();

        _header.Controls.AddRange(new Control[] { icoLbl, _lblTitle, _lblSubtitle, btnX });

        // ── Progress bar ──
        _progress = new ProgressBar
        {
            Dock                = DockStyle.Top,
            Height              = 4,
            Style               = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 25,
            BackColor           = C_CARD
        };

        // ── Log area ──
        _body = new Panel
        {
            Dock      = DockStyle.Fill,
            BackColor = C_BODY,
            Padding   = new Padding(16, 12, 16, 8),
            AutoScroll = true
        };

        _logPanel = new FlowLayoutPanel
        {
            Dock           = DockStyle.Fill,
            FlowDirection  = FlowDirection.TopDown,
            WrapContents   = false,
            AutoScroll     = true,
            BackColor      = Color.Transparent,
            Padding        = new Padding(0, 4, 0, 4)
        };
        _body.Controls.Add(_logPanel);

        // ── Footer ──
        _footer = new Panel
        {
            Dock      = DockStyle.Bottom,
            Width     = Width,   // the dialog's, so the Right-anchored buttons keep their places
            Height    = 68,
            BackColor = C_HEADER,
            Padding   = new Padding(16, 10, 16, 10)
        };
        _footer.Paint += (s, e) =>
        {
            using var brush = new SolidBrush(C_BORDER);
            e.Graphics.FillRectangle(brush, 0, 0, _footer.Width, 1);
        };

        _lblSummary = new Label
        {
            Text      = "Running...",
            Font      = new Font("Segoe UI", 8.5f),
            ForeColor = C_DIM,
            Location  = new Point(16, 12),
            Size      = new Size(280, 44),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        };

        // Both footer buttons are placed from the dialog width (560 gives x 314 for Re-Sync and
        // 428 for Close), and OnResize recomputes those positions.
        _btnResync = new Button
        {
            Text      = "↺  Re-Sync",
            Font      = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = C_AMBER,
            BackColor = Color.FromArgb(40, 243, 156, 18),
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(100, 36),
            Location  = new Point(Width - 246, 16),
            Cursor    = Cursors.Hand,
            Anchor    = AnchorStyles.Right | AnchorStyles.Top,
            Visible   = false
        };
        _btnResync.FlatAppearance.BorderColor = C_AMBER;
        _btnResync.FlatAppearance.BorderSize  = 1;

        _btnClose = new Button
        {
            Text      = "Close",
            Font      = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = C_RED,
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(100, 36),
            Location  = new Point(Width - 132, 16),
            Cursor    = Cursors.Hand,
            Anchor    = AnchorStyles.Right | AnchorStyles.Top,
            DialogResult = DialogResult.OK
        };
        _btnClose.FlatAppearance.BorderSize = 0;
        _btnClose.Click += (s, e) => Close();
        // CancelButton makes Esc close the dialog, and DialogResult OK is what ShowDialog returns
        // when this button is used.
        CancelButton = _btnClose;

        _footer.Controls.AddRange(new Control[] { _lblSummary, _btnResync, _btnClose });

        // ── Add to form ──
        Controls.Add(_body);
        // Order matters here. WinForms docks from the last-added control backward, so the footer
        // takes the bottom and the header the top. The 4 px progress strip goes just beneath the
        // header, and the body, added first, fills what remains.
        Controls.Add(_progress);
        Controls.Add(_header);
        Controls.Add(_footer);

        // Drag support
        bool dragging = false; Point dragStart = Point.Empty;
        // dragStart is the grab point inside the header. Because the docked header sits at the
        // form's client origin, subtracting it from the screen position moves the form so that
        // point stays under the cursor.
        _header.MouseDown += (s, e) => { dragging = true; dragStart = e.Location; };
        _header.MouseMove += (s, e) =>
        {
            if (!dragging) return;
            var p = PointToScreen(e.Location);
            Location = new Point(p.X - dragStart.X, p.Y - dragStart.Y);
        };
        _header.MouseUp += (s, e) => dragging = false;
    }

    /// <summary>
    /// Hidden until SetSummary runs; this class attaches no Click handler to it, so callers wire up
    /// the resync action.
    /// </summary>
    public Button ResyncButton => _btnResync;

    // ── Public API ────────────────────────────────────────────────────────────

    public void SetTitle(string title, string subtitle = "")
    {
        // Invoke runs the same call on the UI thread and blocks until it finishes; the off-thread
        // call then returns without touching any control.
        if (InvokeRequired) { Invoke(() => SetTitle(title, subtitle)); return; }
        _lblTitle.Text    = title;
        _lblSubtitle.Text = subtitle;
    }

    public void SetProgress(bool running)
    {
        if (InvokeRequired) { Invoke(() => SetProgress(running)); return; }
        _progress.Style = running ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        // Continuous with Value 100 shows a full bar at the default Maximum of 100, while Marquee
        // ignores Value.
        if (!running) _progress.Value = 100;
    }

    /// <summary>Add a log line with optional color coding</summary>
    public void AddLine(string message)
    {
        if (InvokeRequired) { Invoke(() => AddLine(message)); return; }

        // At most one of isOk, isWarn and isError can be true, since their prefixes differ in the
        // first character. Header and sub lines start with '=' or a space, so they fall outside
        // those three. A plain line that matches nothing gets the blue accent and the default text
        // colour.
        bool isOk    = message.StartsWith("✅", StringComparison.Ordinal) || message.StartsWith("☑", StringComparison.Ordinal);
        bool isWarn  = message.StartsWith("⚠\uFE0F", StringComparison.Ordinal) || message.StartsWith("WARNING", StringComparison.Ordinal);
        bool isError = message.StartsWith("❌", StringComparison.Ordinal) || message.StartsWith("✘", StringComparison.Ordinal) || message.StartsWith("FATAL", StringComparison.Ordinal);
        bool isHdr   = message.StartsWith("===");
        bool isSub   = message.StartsWith("  ");

        // Counts add up across all AddLine calls on this form and are what FinishSync reports.
        if (isOk)    _successCount++;
        if (isWarn)  _warningCount++;
        if (isError) _errorCount++;

        // Width is fixed from the log panel when the row is added, so existing rows don't follow
        // later resizes. Headers get 28 px and an 8 px top gap to separate groups, indented sub
        // lines get 22 px, and other lines get 34 px.
        var row = new Panel
        {
            Width     = _logPanel.Width - 20,
            Height    = isHdr ? 28 : (isSub ? 22 : 34),
            BackColor = isError ? Color.FromArgb(40, 231, 76, 60)
                      : isWarn  ? Color.FromArgb(30, 243, 156, 18)
                      : isOk    ? Color.FromArgb(25, 39, 174, 96)
                      : isHdr   ? Color.FromArgb(30, 52, 152, 219)
                      : Color.Transparent,
            Margin    = new Padding(0, isHdr ? 8 : 1, 0, 1),
            Padding   = new Padding(12, 0, 8, 0)
        };

        if (!isHdr && !isSub)
        {
            // Left accent bar
            row.Paint += (s, e) =>
            {
                // Only OK, warning, error and plain lines reach here, and plain ones use blue. The
                // bar is 3 px wide, with 6 px trimmed at top and bottom.
                var c = isError ? C_RED : isWarn ? C_AMBER : isOk ? C_GREEN : C_BLUE;
                using var brush = new SolidBrush(c);
                e.Graphics.FillRectangle(brush, 0, 6, 3, row.Height - 12);
            };
        }

        // Icon
        string icon = isOk ? "✓" : isError ? "✗" : isWarn ? "!" : isHdr ? "●" : "";
        Color iconColor = isOk ? C_GREEN : isError ? C_RED : isWarn ? C_AMBER : C_BLUE;

        // Header rows get no icon label and plain lines have an empty icon, so both put their text
        // at x 14 instead of 32.
        if (!string.IsNullOrEmpty(icon) && !isHdr)
        {
            var iconLbl = new Label
            {
                Text      = icon,
                Font      = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = iconColor,
                Location  = new Point(14, 0),
                Size      = new Size(16, row.Height),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            };
            row.Controls.Add(iconLbl);
        }

        // Sub lines only lose their leading spaces. Other lines lose leading marker glyphs and
        // spaces, then U+FE0F at either end; e.g. "✅ Products synced" shows as "Products synced".
        // Lines marked by WARNING or FATAL keep that word.
        var txt = new Label
        {
            Text      = isSub ? message.TrimStart() : message.TrimStart('✅','☑','⚠','❌','✘',' ').Trim('\uFE0F'),
            Font      = isHdr ? new Font("Segoe UI", 7.5f, FontStyle.Bold)
                      : isSub ? new Font("Segoe UI", 7.5f)
                      : new Font("Segoe UI", 8.5f),
            ForeColor = isHdr ? C_BLUE
                      : isSub ? C_DIM
                      : isError ? Color.FromArgb(255, 130, 120)
                      : isWarn  ? Color.FromArgb(255, 210, 120)
                      : isOk    ? Color.FromArgb(130, 220, 160)
                      : C_TEXT,
            Location  = new Point(string.IsNullOrEmpty(icon) || isHdr ? 14 : 32, 0),
            Size      = new Size(row.Width - 50, row.Height),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
            AutoEllipsis = true
        };
        row.Controls.Add(txt);

        _logPanel.Controls.Add(row);
        // Scrolls so the newest row is visible. DoEvents then pumps pending messages so the row
        // paints even when AddLine is called on the UI thread inside a long loop.
        _logPanel.ScrollControlIntoView(row);
        Application.DoEvents();
    }

    /// <summary>Show final summary with color-coded counts</summary>
    public void SetSummary(int success, int warnings, int errors)
    {
        if (InvokeRequired) { Invoke(() => SetSummary(success, warnings, errors)); return; }

        _lblSummary.Text = $"✓ {success} OK   " +
                           $"! {warnings} warnings   " +
                           $"✗ {errors} errors";

        // Errors outrank warnings: 3 OK, 1 warning and 0 errors shows amber, while any error makes
        // the summary red.
        _lblSummary.ForeColor = errors > 0 ? C_RED : warnings > 0 ? C_AMBER : C_GREEN;
        _btnResync.Visible = true;
        // Already on the UI thread here, so SetProgress runs directly.
        SetProgress(false);
    }

    /// <summary>Call this when sync finishes to update title</summary>
    public void FinishSync()
    {
        // Needs no thread check of its own because SetSummary and SetTitle each marshal
        // themselves. With 0 errors and 2 warnings, the subtitle reads "Completed with 2
        // warnings".
        SetSummary(_successCount, _warningCount, _errorCount);
        SetTitle(
            "Sync Complete",
            _errorCount > 0
                ? $"{_errorCount} items failed — check details above"
                : _warningCount > 0
                    ? $"Completed with {_warningCount} warnings"
                    : "All data synced successfully"
        );
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // OnResize fires while the constructor sets Size, before the buttons exist, hence the null
        // check. At width 600, Close moves to x 468, Re-Sync moves to x 354 and the summary label
        // becomes 330 wide.
        if (_btnClose != null)
        {
            _btnClose.Location  = new Point(Width - 132, 16);
            _btnResync.Location = new Point(Width - 246, 16);
            _lblSummary.Width   = Width - 270;
        }
    }
}
