/*
 * Draws a rounded, filled badge with centered text and sizes its own width to fit that text.
 * Setting Text measures the string with the current Font and adds HorizontalPadding on each side.
 * Font and HorizontalPadding should therefore be set before Text, because changing them later does
 * not resize the badge. Apply sets both colors first and the text last. Painting clears to the
 * parent's background, fills a rounded path with FillColor, and draws the text in TextColor.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NetRescue.Controls;

internal sealed class Pill : Control
{
    private string _text = string.Empty;
    private Color _fill = Theme.InfoSoft;
    private Color _fore = Theme.Primary;

    public int CornerRadius { get; set; } = 10;
    public int HorizontalPadding { get; set; } = 9;

    public Color FillColor
    {
        get => _fill;
        set { _fill = value; Invalidate(); }
    }

    public Color TextColor
    {
        get => _fore;
        set { _fore = value; Invalidate(); }
    }

    public Pill()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Font = Theme.UiFont(8.2f, FontStyle.Bold);
        Height = 22;
        TabStop = false;
        BackColor = Theme.Card;
    }

    public override string Text
    {
        get => _text;
        set
        {
            _text = value ?? string.Empty;
            // The width fits the text. For example, text measuring 40 px gives 40 + 9 * 2 = 58.
            // The height is left unchanged.
            Width = TextRenderer.MeasureText(_text, Font, Size.Empty, TextFormatFlags.NoPadding).Width + HorizontalPadding * 2;
            Invalidate();
        }
    }

    /// <summary>
    /// The text goes last because its setter resizes the control and triggers the final repaint.
    /// </summary>
    public void Apply(string text, Color fill, Color fore)
    {
        FillColor = fill;
        TextColor = fore;
        Text = text;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The corners outside the rounded path show the parent's color, so the badge looks
        // free-standing on any card.
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Card);

        // The half-pixel offset and the one-pixel reduction keep the antialiased edge inside the
        // client area instead of clipping it.
        using var path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), CornerRadius);
        using var brush = new SolidBrush(_fill);
        e.Graphics.FillPath(brush, path);

        TextRenderer.DrawText(
            e.Graphics,
            _text,
            Font,
            ClientRectangle,
            _fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
    }
}
