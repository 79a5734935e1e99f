/*
 * Wraps a borderless TextBox inside a custom-painted rounded frame, so the visible border and the
 * editing surface are separate controls. The inner box's TextChanged and KeyDown are re-raised as
 * ValueChanged and InputKeyDown, with this control as sender. Its focus changes toggle _focused,
 * which picks the border pen. Value and Text both read and write the inner box, mapping null to
 * empty. Each resize recenters the inner box, and a click anywhere on the frame moves focus into
 * it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NetRescue.Controls;

internal sealed class RoundedTextBox : Control
{
    /// <summary>
    /// This is the editing surface. It is exposed through InnerTextBox, and its font and colors are
    /// set here rather than inherited from the frame.
    /// </summary>
    private readonly TextBox _textBox;
    /// <summary>
    /// Tracks focus of the inner box, not of this control, because keyboard focus always lands on
    /// the child.
    /// </summary>
    private bool _focused;

    public event EventHandler? ValueChanged;
    public event KeyEventHandler? InputKeyDown;

    public string Value
    {
        get => _textBox.Text;
        set => _textBox.Text = value ?? string.Empty;
    }

    public TextBox InnerTextBox => _textBox;

    public RoundedTextBox()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = 36;
        Width = 240;
        BackColor = Color.White;
        Cursor = Cursors.IBeam;

        _textBox = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = Theme.UiFont(10.5f, FontStyle.Regular),
            ForeColor = Theme.Text,
            BackColor = Color.White,
            AutoSize = false,
            ShortcutsEnabled = true,
            TabIndex = 0
        };

        // Invalidate here repaints the frame after each edit.
        _textBox.TextChanged += (_, _) =>
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        };
        _textBox.GotFocus += (_, _) =>
        {
            _focused = true;
            Invalidate();
        };
        _textBox.LostFocus += (_, _) =>
        {
            _focused = false;
            Invalidate();
        };
        // Forwarded with this control as sender, so handlers never need to know about the inner
        // TextBox.
        _textBox.KeyDown += (_, e) => InputKeyDown?.Invoke(this, e);

        Controls.Add(_textBox);
        LayoutTextBox();
    }

    /// <summary>
    /// Text is redirected to the inner box so that designers and data binding that use Text see the
    /// edited value.
    /// </summary>
    public override string Text
    {
        get => Value;
        set => Value = value ?? string.Empty;
    }

    public void FocusInput() => _textBox.Focus();

    public void SelectAllText()
    {
        _textBox.Focus();
        _textBox.SelectAll();
    }

    public void SetReadOnly(bool readOnly)
    {
        _textBox.ReadOnly = readOnly;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutTextBox();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        _textBox.Focus();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // The inner box's colors are set here too, so its surface matches the frame fill chosen in
        // OnPaint.
        _textBox.BackColor = Enabled ? Color.White : Theme.SurfaceAlt;
        _textBox.ForeColor = Enabled ? Theme.Text : Theme.TextMuted;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Card);

        using var path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 8f);
        using var fill = new SolidBrush(Enabled ? Color.White : Theme.SurfaceAlt);
        // Focus is shown by both color and width: 1.5 px Primary when focused, 1 px BorderStrong
        // otherwise.
        using var border = new Pen(_focused ? Theme.Primary : Theme.BorderStrong, _focused ? 1.5f : 1f);

        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(border, path);
    }

    private void LayoutTextBox()
    {
        // Setting Height in the constructor fires OnResize before _textBox is assigned, so this
        // runs once with null; the constructor lays the box out again once it is added.
        if (_textBox == null)
            return;

        // The inner height is capped at PreferredHeight + 3, but it is never below 18. With the
        // default height 36 and a PreferredHeight of 20, this gives min(max(18, 26), 23) = 23.
        // Then y = max(3, 13 / 2) = 6, and the width is 240 - 24 = 216, leaving 12 px on each
        // side.
        var requestedHeight = Math.Min(Math.Max(18, Height - 10), _textBox.PreferredHeight + 3);
        var y = Math.Max(3, (Height - requestedHeight) / 2);
        _textBox.SetBounds(12, y, Math.Max(10, Width - 24), requestedHeight);
    }
}
