/*
 * Draws a list of status rows by hand and turns clicks on a row's action button into ActionClicked
 * events. Rows hold plain data. SetRows and RowHeight recompute the scroll extent, while edits
 * made to rows in place only show after InvalidateAll. Painting and hit testing share one
 * geometry: row i starts at i times the row height plus AutoScrollPosition.Y, which is zero or
 * negative once scrolled. ActionBounds places the button the same way for both, so a click lands
 * where the button was drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NetRescue.Network;

namespace NetRescue.Controls;

/// <summary>
/// One row of a CheckListView. Pages change rows in place and then call InvalidateAll.
/// </summary>
internal sealed class CheckRowModel
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public CheckStatus Status { get; set; }
    public string? StatusText { get; set; }
    public object? Tag { get; set; }

    /// <summary>
    /// The row's button shows only when this is set; a click counts only when ActionEnabled.
    /// </summary>
    public string? ActionText { get; set; }
    public bool ActionEnabled { get; set; }
}

internal sealed class CheckRowEventArgs : EventArgs
{
    public CheckRowEventArgs(CheckRowModel row) => Row = row;

    public CheckRowModel Row { get; }
}

/// <summary>
/// Owner-drawn list of status rows: glyph, bold title over detail, status text and an optional
/// action button. Scrolls vertically when the rows are taller than the view.
/// </summary>
internal sealed class CheckListView : ScrollableControl
{
    /// <summary>
    /// ActionWidth and ActionHeight size the button in both OnPaint and ActionBounds. StatusWidth
    /// is the right-aligned status column just left of it.
    /// </summary>
    private const int ActionWidth = 84;
    private const int ActionHeight = 28;
    private const int StatusWidth = 60;
    private readonly Font _titleFont = Theme.UiFont(9.6f, FontStyle.Bold);
    private readonly Font _detailFont = Theme.UiFont(8.4f);
    private readonly Font _statusFont = Theme.UiFont(8.6f, FontStyle.Bold);
    /// <summary>
    /// The default fits the fixed layout: the title at +8 (22 high) and the detail at +30 (20 high)
    /// end at 50 of the 58 pixels.
    /// </summary>
    private int _rowHeight = 58;

    public event EventHandler<CheckRowEventArgs>? ActionClicked;

    public List<CheckRowModel> Rows { get; } = new();

    public int RowHeight
    {
        get => _rowHeight;
        // Clamped to at least 1 so the click index division by _rowHeight never divides by zero. A
        // change also resizes the scroll area.
        set { _rowHeight = Math.Max(1, value); UpdateScrollSize(); }
    }

    public CheckListView()
    {
        // Selectable so that a click gives it focus and the mouse wheel scrolls it.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
        AutoScroll = true;
        BackColor = Theme.Card;
    }

    /// <summary>
    /// Stores the passed row objects themselves, so later edits to them appear after InvalidateAll.
    /// Adding to Rows directly instead leaves the scroll extent stale until SetRows or RowHeight
    /// runs.
    /// </summary>
    public void SetRows(IEnumerable<CheckRowModel> rows)
    {
        Rows.Clear();
        Rows.AddRange(rows);
        UpdateScrollSize();
    }

    public void InvalidateAll() => Invalidate();

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Converts the click to content coordinates: AutoScrollPosition.Y is negative when
        // scrolled, so subtracting it adds the offset. Example: with a row height of 58, scrolled
        // by 100, a click at y 20 gives (20 + 100) / 58 = 2, the third row. Clicks below the last
        // row give an index of Count or more and are ignored.
        var index = (e.Y - AutoScrollPosition.Y) / _rowHeight;
        if (index < 0 || index >= Rows.Count)
            return;
        var row = Rows[index];
        // A row with no action text or a disabled action ignores the click. The bounds test keeps
        // clicks elsewhere on the row from firing.
        if (row.ActionText != null && row.ActionEnabled && ActionBounds(index).Contains(e.Location))
            ActionClicked?.Invoke(this, new CheckRowEventArgs(row));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var divider = new Pen(Theme.Divider, 1f);

        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            // Rows lying wholly outside the clip rectangle are skipped, so a partial repaint draws
            // only the rows it touches.
            var top = i * _rowHeight + AutoScrollPosition.Y;
            if (top + _rowHeight < e.ClipRectangle.Top || top > e.ClipRectangle.Bottom)
                continue;

            // A 22-pixel glyph centred vertically: at height 58 its top is (58 - 22) / 2 = 18
            // below the row top.
            StatusPainter.Draw(g, new RectangleF(20, top + (_rowHeight - 22) / 2f, 22, 22), row.Status);

            // The status text sits left of the action button, or at the right edge without one.
            var right = ClientSize.Width - 20 - (row.ActionText != null ? ActionWidth + 12 : 0);
            // Title and detail run from x 56 to 8 pixels before the status column. Clamping at 0
            // gives a narrow control an empty rectangle instead of a negative width. Example:
            // width 600 with a button gives right = 600 - 20 - 96 = 484 and textWidth = 484 - 60 -
            // 8 - 56 = 360.
            var textWidth = Math.Max(0, right - StatusWidth - 8 - 56);
            TextRenderer.DrawText(g, row.Title, _titleFont, new Rectangle(56, top + 8, textWidth, 22), Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, row.Detail ?? string.Empty, _detailFont, new Rectangle(56, top + 30, textWidth, 20), Theme.TextSecondary,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            // The status column spans the whole row height and is right-aligned against right, in
            // the status colour.
            TextRenderer.DrawText(g, row.StatusText ?? string.Empty, _statusFont, new Rectangle(right - StatusWidth, top, StatusWidth, _rowHeight), StatusPainter.ColorFor(row.Status),
                TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

            if (row.ActionText != null)
                DrawAction(g, ActionBounds(i), row.ActionText, row.ActionEnabled);

            // The divider sits on the last pixel line of each row except the final one.
            if (i < Rows.Count - 1)
                g.DrawLine(divider, 20, top + _rowHeight - 1, ClientSize.Width - 20, top + _rowHeight - 1);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The fonts from the field initialisers are released only on an explicit dispose, not from
        // a finaliser.
        if (disposing)
        {
            _titleFont.Dispose();
            _detailFont.Dispose();
            _statusFont.Dispose();
        }
        base.Dispose(disposing);
    }

    private void DrawAction(Graphics g, Rectangle bounds, string text, bool enabled)
    {
        // A disabled action draws its outline and text with Primary blended halfway towards the
        // card colour. The fill is the same in both states.
        var color = enabled ? Theme.Primary : Theme.Blend(Theme.Primary, Theme.Card, 0.5f);
        // Inset by half a pixel and shrunk by one so the 1-pixel outline stays inside the bounds.
        using var path = Theme.RoundedRectangle(new RectangleF(bounds.X + 0.5f, bounds.Y + 0.5f, bounds.Width - 1, bounds.Height - 1), 7f);
        using var fill = new SolidBrush(Theme.InfoSoft);
        using var pen = new Pen(color, 1f);
        g.FillPath(fill, path);
        g.DrawPath(pen, path);
        TextRenderer.DrawText(g, text, _detailFont, bounds, color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// The button sits 20 pixels from the right edge, centred in row index, with the scroll offset
    /// applied. Example: height 58, index 1, unscrolled gives y = 58 + (58 - 28) / 2 = 73.
    /// </summary>
    private Rectangle ActionBounds(int index) =>
        new(ClientSize.Width - 20 - ActionWidth, index * _rowHeight + AutoScrollPosition.Y + (_rowHeight - ActionHeight) / 2, ActionWidth, ActionHeight);

    private void UpdateScrollSize()
    {
        // Only a height is set. The width of 0 means content never adds a horizontal scrollbar.
        AutoScrollMinSize = new Size(0, Rows.Count * _rowHeight);
        Invalidate();
    }
}
