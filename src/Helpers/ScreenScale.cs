using System.Drawing;
using System.Windows.Forms;

namespace TelsaBex.Helpers;

// Responsive scaling helper.
// Automatically adjusts form size, controls, and fonts
// based on the actual screen resolution so the POS looks
// consistent on 1366x768, 1920x1080, and 4K monitors.
public static class ScreenScale
{
    private static float _scaleX = 1f;
    private static float _scaleY = 1f;
    private static bool  _initialized = false;

    // Reference design size — all layouts were designed at 1920x1080
    private const float REF_W = 1920f;
    private const float REF_H = 1080f;

    // Call once at startup to calculate scale factors
    public static void Initialize(Form form)
    {
        // The first form's screen fixes the factors for the whole process. Forms later opened on
        // another monitor keep them.
        if (_initialized) return;
        var screen = Screen.FromControl(form);
        float rawX = screen.Bounds.Width  / REF_W;
        float rawY = screen.Bounds.Height / REF_H;
        // Factors are clamped to 0.6–2.0. For example, 1366x768 gives 0.711 on both axes,
        // 3840x2160 gives exactly 2.0, and 1024x600 gives 0.533 for X, raised to 0.6.
        _scaleX    = Math.Max(0.6f, Math.Min(2.0f, rawX));
        _scaleY    = Math.Max(0.6f, Math.Min(2.0f, rawY));
        _initialized = true;
    }

    // Scale an integer value (use for control sizes).
    // Uses the SMALLER factor to guarantee all UI elements fit on screen.
    // Applied to: label widths, heights, button sizes, panel dimensions.
    public static int Scaled(int value)
        => (int)(value * Math.Min(_scaleX, _scaleY));

    // Scale horizontally only (width, x position)
    public static int ScaledX(int value)
        => (int)(value * _scaleX);

    // Scale vertically only (height, y position)
    public static int ScaledY(int value)
        => (int)(value * _scaleY);

    // Scale a Size
    public static Size ScaledSize(int w, int h)
        => new Size(ScaledX(w), ScaledY(h));

    // Scale a Point
    public static Point ScaledPoint(int x, int y)
        => new Point(ScaledX(x), ScaledY(y));

    // Scale a font size (uses minimum scale so fonts don't overflow)
    public static float ScaledFont(float size)
        => size * Math.Min(_scaleX, _scaleY);

    // Resize the form to its scaled design size, capped at the screen working area, and center it
    public static void SetFormSize(Form form, int designWidth, int designHeight)
    {
        Initialize(form);
        var screen = Screen.FromControl(form);
        int maxW   = (int)(designWidth  * _scaleX);
        int maxH   = (int)(designHeight * _scaleY);
        // Don't exceed actual screen working area
        int w = Math.Min(maxW, screen.WorkingArea.Width  - 40);
        int h = Math.Min(maxH, screen.WorkingArea.Height - 40);
        form.Size = new Size(w, h);
        form.Location = new Point(
            screen.WorkingArea.Left + (screen.WorkingArea.Width  - w) / 2,
            screen.WorkingArea.Top  + (screen.WorkingArea.Height - h) / 2);
    }

    /// <summary>
    /// These read 1 until Initialize has run.
    /// </summary>
    public static float ScaleX => _scaleX;
    public static float ScaleY => _scaleY;
    public static float Scale  => Math.Min(_scaleX, _scaleY);
}
