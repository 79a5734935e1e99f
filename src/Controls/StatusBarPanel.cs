/*
 * Panel that fills with its BackColor and draws a one-pixel Border line along its top edge.
 */
using System.Drawing;
using System.Windows.Forms;

namespace NetRescue.Controls;

internal sealed class StatusBarPanel : Panel
{
    public StatusBarPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Divider;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        using var top = new Pen(Theme.Border, 1f);
        // This line runs along the top edge only, separating the panel from the content above it.
        e.Graphics.DrawLine(top, 0, 0, Width, 0);
    }
}
