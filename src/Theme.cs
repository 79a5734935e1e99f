/*
 * Holds the look of the interface: font factories, a rounded-rectangle path builder, a linear
 * colour blend and the fixed palette. Each font call creates a new Font and RoundedRectangle
 * returns a new GraphicsPath. The caller owns these objects and should dispose of them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace NetRescue;

internal static class Theme
{
    public static Font UiFont(float size, FontStyle style = FontStyle.Regular)
    {
        return new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Point);
    }

    public static Font NumberFont(float size, FontStyle style = FontStyle.Bold)
    {
        return new Font("Segoe UI", size, style, GraphicsUnit.Point);
    }

    public static GraphicsPath RoundedRectangle(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        // A rectangle with zero or negative size gives an empty path rather than throwing.
        if (bounds.Width <= 0 || bounds.Height <= 0) return path;
        // The radius is clamped to half the shorter side so that the corners never overlap. For
        // example, bounds of 100 by 40 with radius 30 end up with radius 20, and the top and
        // bottom arcs meet.
        radius = Math.Max(0, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2));
        // Radii near zero fall back to a plain rectangle, which avoids arcs with a degenerate
        // bounding box.
        if (radius <= 0.1f)
        {
            path.AddRectangle(bounds);
            return path;
        }

        var diameter = radius * 2;
        var arc = new RectangleF(bounds.X, bounds.Y, diameter, diameter);
        // Corners go clockwise from the top-left, and the single arc box is moved into each corner
        // in turn. GraphicsPath joins consecutive arcs with straight edges, and CloseFigure adds
        // the final left edge.
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.X;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }

    public static Color Blend(Color first, Color second, float amount)
    {
        // Amount is clamped to 0..1, and each channel, alpha included, is interpolated and then
        // truncated. For example, blending (0,0,0) into (255,255,255) at 0.5 gives 127 per
        // channel.
        amount = Math.Max(0f, Math.Min(1f, amount));
        return Color.FromArgb(
            (int)(first.A + (second.A - first.A) * amount),
            (int)(first.R + (second.R - first.R) * amount),
            (int)(first.G + (second.G - first.G) * amount),
            (int)(first.B + (second.B - first.B) * amount));
    }

    public static readonly Color Background = Color.FromArgb(244, 246, 250);
    public static readonly Color Card = Color.White;
    public static readonly Color Border = Color.FromArgb(226, 231, 240);
    public static readonly Color BorderStrong = Color.FromArgb(209, 218, 231);
    public static readonly Color Text = Color.FromArgb(31, 42, 58);
    public static readonly Color TextSecondary = Color.FromArgb(103, 116, 136);
    public static readonly Color TextMuted = Color.FromArgb(145, 156, 172);
    public static readonly Color Primary = Color.FromArgb(37, 99, 235);
    public static readonly Color PrimaryHover = Color.FromArgb(29, 78, 216);
    public static readonly Color PrimaryPressed = Color.FromArgb(30, 64, 175);
    public static readonly Color Success = Color.FromArgb(40, 166, 112);
    public static readonly Color SuccessHover = Color.FromArgb(31, 145, 96);
    public static readonly Color Danger = Color.FromArgb(220, 84, 84);
    public static readonly Color DangerHover = Color.FromArgb(201, 68, 68);
    public static readonly Color Warning = Color.FromArgb(235, 171, 61);
    public static readonly Color WarningText = Color.FromArgb(178, 118, 15);
    public static readonly Color SuccessSoft = Color.FromArgb(235, 248, 242);
    public static readonly Color DangerSoft = Color.FromArgb(253, 240, 240);
    public static readonly Color WarningSoft = Color.FromArgb(255, 248, 232);
    public static readonly Color InfoSoft = Color.FromArgb(238, 244, 255);
    public static readonly Color SurfaceAlt = Color.FromArgb(248, 250, 253);
    public static readonly Color Divider = Color.FromArgb(238, 242, 248);
    public static readonly Color Pending = Color.FromArgb(116, 157, 211);
    public static readonly Color PendingBorder = Color.FromArgb(94, 137, 194);
    public static readonly Color Local = Color.FromArgb(245, 184, 65);
}
