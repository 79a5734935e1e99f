using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NetRescue.Controls;

/// <summary>
/// White rounded card that pages lay their labels and lists on.
/// </summary>
internal sealed class CardPanel : Panel
{
    public CardPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The corners outside the card take the parent's colour.
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Background);

        using var path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 12f);
        using var fill = new SolidBrush(Theme.Card);
        using var border = new Pen(Theme.Border, 1f);
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(border, path);
    }
}
