/*
 * Paints a rounded button whose colours follow its Kind and its hover, pressed and enabled state.
 * The mouse and state overrides only update two flags or react to a property, then call
 * Invalidate. OnPaint reads those flags to choose the fill, edge and text colours, so every visual
 * change goes through a repaint. Click events still come from the base Control unchanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NetRescue.Controls;

/// <summary>
/// Rounded owner-drawn button; Primary is filled blue, Secondary white with a grey edge.
/// </summary>
internal sealed class ModernButton : Control
{
    private ButtonKind _kind = ButtonKind.Primary;
    private bool _hover;
    /// <summary>
    /// Set only by a left press and cleared on release or when the pointer leaves, so a press
    /// dragged out and back shows the unpressed look.
    /// </summary>
    private bool _pressed;

    public ButtonKind Kind
    {
        get => _kind;
        // Invalidates at once, so the navigation column's highlight switches as soon as Kind
        // changes.
        set { _kind = value; Invalidate(); }
    }

    public ModernButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(110, 36);
        Font = Theme.UiFont(9f, FontStyle.Bold);
        BackColor = Theme.Card;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        _pressed = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A right or middle press clears the pressed look instead of keeping it.
        _pressed = e.Button == MouseButtons.Left;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _pressed = false;
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Clears with the parent's background so the corners outside the rounded path match what
        // sits behind the button.
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Card);

        var primary = _kind == ButtonKind.Primary;
        // Pressed wins over hover. Example: a Primary button held down while hovered uses
        // PrimaryPressed.
        var fill = primary
            ? (_pressed ? Theme.PrimaryPressed : _hover ? Theme.PrimaryHover : Theme.Primary)
            : (_pressed ? Theme.Divider : _hover ? Theme.SurfaceAlt : Theme.Card);
        // A Primary button draws its edge in the fill colour, so only Secondary shows a visible
        // border.
        var edge = primary ? fill : Theme.BorderStrong;
        var fore = primary ? Color.White : Theme.Text;
        if (!Enabled)
        {
            // Disabled buttons fade halfway towards the card colour.
            fill = Theme.Blend(fill, Theme.Card, 0.5f);
            edge = Theme.Blend(edge, Theme.Card, 0.5f);
            // Primary text stays white when disabled; only the faded fill marks it.
            fore = primary ? Color.White : Theme.TextMuted;
        }

        using var path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 8f);
        using var brush = new SolidBrush(fill);
        using var pen = new Pen(edge, 1f);
        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(pen, path);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
