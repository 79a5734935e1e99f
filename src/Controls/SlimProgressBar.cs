/*
 * Draws a thin capsule-shaped progress bar: a fixed-color track with a ProgressColor fill whose
 * length is Value divided by Maximum. Maximum is kept at 1 or more, so the division never sees
 * zero. Value stays within 0 through Maximum, and lowering Maximum pulls Value down with it.
 * SetProgress writes both fields at once, so a new pair is clamped against the new maximum, not
 * the old one.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NetRescue.Controls;

internal sealed class SlimProgressBar : Control
{
    private int _value;
    private int _maximum = 1;

    public int Value
    {
        get => _value;
        set
        {
            // Clamped against the current maximum. If Value is set before Maximum, a larger value
            // is cut down, so SetProgress is the way to change both.
            var clamped = Math.Max(0, Math.Min(value, Math.Max(1, _maximum)));
            // Skips the repaint when nothing changed, which matters for frequent progress updates.
            if (_value == clamped)
                return;
            _value = clamped;
            Invalidate();
        }
    }

    public int Maximum
    {
        get => _maximum;
        set
        {
            _maximum = Math.Max(1, value);
            if (_value > _maximum)
                _value = _maximum;
            Invalidate();
        }
    }

    public Color ProgressColor { get; set; } = Theme.Primary;

    public SlimProgressBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = 8;
        Width = 160;
        BackColor = Theme.Divider;
    }

    public void SetProgress(int value, int maximum)
    {
        // Writes the fields directly and always repaints, so both values take effect together with
        // one repaint.
        _maximum = Math.Max(1, maximum);
        _value = Math.Max(0, Math.Min(value, _maximum));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Background);

        var rect = new RectangleF(0, 0, Width, Height);
        // A radius of half the height makes the ends fully round.
        var radius = Height / 2f;

        using var track = Theme.RoundedRectangle(rect, radius);
        // The track color is fixed here and does not follow BackColor.
        using var trackBrush = new SolidBrush(Color.FromArgb(220, 227, 238));
        e.Graphics.FillPath(trackBrush, track);

        // Zero progress shows only the empty track.
        if (_value <= 0)
            return;

        var fraction = Math.Min(1f, _value / (float)_maximum);
        // A short fill is widened to at least one height, so it still draws as a round dot. For
        // example, at 1 of 100 on a 160 x 8 bar, 160 * 0.01 = 1.6 becomes 8.
        var width = Math.Max(Height, Width * fraction);
        using var progress = Theme.RoundedRectangle(new RectangleF(0, 0, Math.Min(Width, width), Height), radius);
        using var progressBrush = new SolidBrush(ProgressColor);
        e.Graphics.FillPath(progressBrush, progress);
    }
}
