/*
 * Renders a CheckStatus as a filled colored circle with a white mark inside it. StatusGlyph is a
 * small control that repaints only when its status actually changes. Its drawing is delegated to
 * StatusPainter, so other code can draw the same icon onto any Graphics. ColorFor picks the circle
 * color for each status. Draw fits a centered square into the given bounds and scales every stroke
 * and point from that square's size, so the icon looks the same at any size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NetRescue.Network;

namespace NetRescue.Controls;

internal sealed class StatusGlyph : Control
{
    /// <summary>
    /// Starts as Pending, the enum's zero value, so a new glyph draws the gray dot.
    /// </summary>
    private CheckStatus _status;

    public CheckStatus Status
    {
        get => _status;
        set
        {
            if (_status == value)
                return;
            _status = value;
            Invalidate();
        }
    }

    public StatusGlyph()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(22, 22);
        BackColor = Color.Transparent;
        TabStop = false;
        AccessibleRole = AccessibleRole.Graphic;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The background is filled with the parent's color, so the area outside the circle matches
        // the surface it sits on.
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Card);
        // The 2 px inset keeps the antialiased circle edge inside the control. At the default 22 x
        // 22, the circle is 18 px across.
        StatusPainter.Draw(e.Graphics, new RectangleF(2, 2, Width - 4, Height - 4), Status);
    }
}

internal static class StatusPainter
{
    /// <summary>
    /// The default arm covers Pending and any value not listed.
    /// </summary>
    public static Color ColorFor(CheckStatus status) => status switch
    {
        CheckStatus.Ok => Theme.Success,
        CheckStatus.Warning => Theme.Warning,
        CheckStatus.Error => Theme.Danger,
        CheckStatus.Running => Theme.Primary,
        CheckStatus.Skipped => Color.FromArgb(190, 200, 214),
        _ => Color.FromArgb(183, 195, 212)
    };

    public static void Draw(Graphics graphics, RectangleF bounds, CheckStatus status)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The glyph is always square, centered along the longer side. For example, bounds of 30 x
        // 18 give an 18 px circle offset 6 px horizontally.
        var size = Math.Min(bounds.Width, bounds.Height);
        var rect = new RectangleF(bounds.X + (bounds.Width - size) / 2, bounds.Y + (bounds.Height - size) / 2, size, size);

        using var fill = new SolidBrush(ColorFor(status));
        graphics.FillEllipse(fill, rect);

        // The stroke scales with the icon but has a floor: an 18 px icon gets max(1.6, 1.8) = 1.8,
        // and a 10 px icon gets 1.6.
        using var pen = new Pen(Color.White, Math.Max(1.6f, size * 0.10f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };

        var cx = rect.X + size / 2;
        var cy = rect.Y + size / 2;

        switch (status)
        {
            case CheckStatus.Ok:
                // A check mark made of three points: it dips down-left of center, then rises to
                // the upper right.
                graphics.DrawLines(pen, new[]
                {
                    new PointF(cx - size * 0.22f, cy + size * 0.02f),
                    new PointF(cx - size * 0.05f, cy + size * 0.18f),
                    new PointF(cx + size * 0.23f, cy - size * 0.16f)
                });
                break;

            case CheckStatus.Error:
                graphics.DrawLine(pen, cx - size * 0.18f, cy - size * 0.18f, cx + size * 0.18f, cy + size * 0.18f);
                graphics.DrawLine(pen, cx + size * 0.18f, cy - size * 0.18f, cx - size * 0.18f, cy + size * 0.18f);
                break;

            case CheckStatus.Warning:
                // The exclamation mark is a vertical stroke above a small filled dot, drawn in the
                // separate block below.
                graphics.DrawLine(pen, cx, cy - size * 0.24f, cx, cy + size * 0.05f);
                {
                    using var pointBrush = new SolidBrush(Color.White);
                    graphics.FillEllipse(pointBrush, cx - size * 0.055f, cy + size * 0.14f, size * 0.11f, size * 0.11f);
                }
                break;

            case CheckStatus.Running:
                // This arc uses its own slightly thinner pen. It starts at the top (-90 degrees)
                // and sweeps 250 degrees, leaving a gap to suggest a spinner.
                using (var arc = new Pen(Color.White, Math.Max(1.6f, size * 0.09f)))
                {
                    arc.StartCap = LineCap.Round;
                    arc.EndCap = LineCap.Round;
                    var arcRect = new RectangleF(cx - size * 0.22f, cy - size * 0.22f, size * 0.44f, size * 0.44f);
                    graphics.DrawArc(arc, arcRect, -90, 250);
                }
                break;

            case CheckStatus.Skipped:
                graphics.DrawLine(pen, cx - size * 0.20f, cy, cx + size * 0.20f, cy);
                break;

            default:
                // A small white center dot marks Pending or any unlisted status.
                using (var centerBrush = new SolidBrush(Color.White))
                    graphics.FillEllipse(centerBrush, cx - size * 0.08f, cy - size * 0.08f, size * 0.16f, size * 0.16f);
                break;
        }
    }
}
