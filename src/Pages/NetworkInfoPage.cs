/*
 * Builds a two-card page: an owner-drawn adapter list on the left and a read-only details box on
 * the right. The host calls SetLoading, which the constructor also calls, and later ShowSnapshot;
 * choosing an adapter re-renders the details from the stored snapshot through ReportFormatter.
 * Refresh, copy and export clicks only raise events, and the host reads Snapshot and DetailsText
 * to act on them. Card children are positioned by hand whenever a card resizes. AdapterList draws
 * AdapterInfo items as two-line rows and any other item as one muted line.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NetRescue.Controls;
using NetRescue.Network;

namespace NetRescue.Pages
{
    internal sealed class NetworkInfoPage : UserControl
    {
        private readonly CardPanel _adapterCard = new CardPanel();
        private readonly CardPanel _detailCard = new CardPanel();
        private readonly AdapterList _adapterList = new AdapterList();
        private readonly RichTextBox _details = new RichTextBox();
        private readonly ModernButton _refreshButton = new ModernButton();
        private readonly ModernButton _copyButton = new ModernButton();
        private readonly ModernButton _exportButton = new ModernButton();
        /// <summary>
        /// Stays null until the first ShowSnapshot call, and RenderDetails does nothing while it is
        /// null.
        /// </summary>
        private NetworkSnapshot _snapshot;

        public NetworkInfoPage()
        {
            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            Padding = new Padding(16, 14, 16, 12);
            BuildLayout();
            SetLoading();
        }

        public event EventHandler RefreshRequested;
        public event EventHandler CopyRequested;
        public event EventHandler ExportRequested;
        /// <summary>
        /// Copy and export handlers read these. DetailsText holds the text for whichever adapter
        /// was selected when the details were last rendered.
        /// </summary>
        public NetworkSnapshot Snapshot { get { return _snapshot; } }
        public string DetailsText { get { return _details.Text; } }

        /// <summary>
        /// Shows a plain string instead of an AdapterInfo, so AdapterList draws it as muted text.
        /// It does not clear _snapshot, so Snapshot still returns any earlier snapshot.
        /// </summary>
        public void SetLoading()
        {
            _adapterList.Items.Clear();
            _adapterList.Items.Add("正在读取网络信息…");
            _details.Text = "正在读取本机网络配置，请稍候…";
            _copyButton.Enabled = false;
            _exportButton.Enabled = false;
        }

        public void ShowSnapshot(NetworkSnapshot snapshot)
        {
            // Stored before the list is rebuilt, because changing the selection below raises
            // SelectedIndexChanged, and RenderDetails needs the new snapshot at that point.
            _snapshot = snapshot;
            // Suspends repainting while the list is cleared and refilled, then repaints once at
            // EndUpdate.
            _adapterList.BeginUpdate();
            _adapterList.Items.Clear();
            foreach (var adapter in snapshot.Adapters)
                _adapterList.Items.Add(adapter);
            // With no adapters a placeholder string keeps the list non-empty, so SelectedIndex = 0
            // stays in range. RenderDetails then receives a null adapter because the string is not
            // an AdapterInfo.
            if (_adapterList.Items.Count == 0)
                _adapterList.Items.Add("未检测到网卡");
            _adapterList.EndUpdate();
            // Clear reset the selection to -1, so this raises SelectedIndexChanged and renders the
            // details once. The explicit call below renders them again with the same input.
            _adapterList.SelectedIndex = 0;
            _copyButton.Enabled = true;
            _exportButton.Enabled = true;
            RenderDetails();
        }

        private void RenderDetails()
        {
            if (_snapshot == null) return;
            // Null when nothing is selected or when the selected item is a placeholder string.
            var selected = _adapterList.SelectedItem as AdapterInfo;
            _details.Text = ReportFormatter.BuildSnapshot(_snapshot, selected, true);
            // Puts the caret at the start with no selection, so the box shows the top of the new
            // text.
            _details.Select(0, 0);
        }

        private void BuildLayout()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Background,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // A fixed 380-px adapter column, an empty 12-px column that acts as the gap between
            // cards, and a details column that takes all remaining width.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 12));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _adapterCard.Dock = DockStyle.Fill;
            _adapterCard.Margin = Padding.Empty;
            _detailCard.Dock = DockStyle.Fill;
            _detailCard.Margin = Padding.Empty;

            // The labels have fixed positions at y 14 and 38. LayoutAdapterCard places the list at
            // y 56, below both labels.
            var adapterTitle = new Label { Text = "网络适配器", Font = Theme.UiFont(10.5f, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Color.White, AutoSize = true, Location = new Point(20, 14) };
            var adapterMeta = new Label { Text = "选择适配器查看详细配置", Font = Theme.UiFont(8.2f), ForeColor = Theme.TextMuted, BackColor = Color.White, AutoSize = true, Location = new Point(20, 38) };
            _refreshButton.Text = "刷新";
            _refreshButton.Kind = ButtonKind.Secondary;
            _refreshButton.Font = Theme.UiFont(8.8f, FontStyle.Bold);

            _adapterList.DrawMode = DrawMode.OwnerDrawFixed;
            // The 70-px rows match the offsets in AdapterList.OnDrawItem. A 3-px inset at top and
            // bottom leaves a 64-px row for two text lines and the status column.
            _adapterList.ItemHeight = 70;
            _adapterList.BorderStyle = BorderStyle.None;
            _adapterList.BackColor = Color.White;
            _adapterList.Font = Theme.UiFont(9.2f);
            // Lets the list take exactly the height given by SetBounds instead of shrinking to a
            // whole number of rows.
            _adapterList.IntegralHeight = false;
            _adapterList.SelectedIndexChanged += (_, _) => RenderDetails();

            _adapterCard.Controls.Add(adapterTitle);
            _adapterCard.Controls.Add(adapterMeta);
            _adapterCard.Controls.Add(_refreshButton);
            _adapterCard.Controls.Add(_adapterList);

            var detailTitle = new Label { Text = "详细信息", Font = Theme.UiFont(10.5f, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Color.White, AutoSize = true, Location = new Point(20, 14) };
            _copyButton.Text = "复制信息";
            _copyButton.Kind = ButtonKind.Secondary;
            _copyButton.Font = Theme.UiFont(8.8f, FontStyle.Bold);
            // Copy and export stay disabled until ShowSnapshot enables them.
            _copyButton.Enabled = false;
            _exportButton.Text = "导出";
            _exportButton.Kind = ButtonKind.Secondary;
            _exportButton.Font = Theme.UiFont(8.8f, FontStyle.Bold);
            _exportButton.Enabled = false;

            _details.Multiline = true;
            _details.ReadOnly = true;
            _details.BorderStyle = BorderStyle.None;
            _details.BackColor = Color.White;
            _details.ForeColor = Theme.Text;
            _details.Font = Theme.UiFont(9f);
            _details.ScrollBars = RichTextBoxScrollBars.Vertical;
            // Keeps URL-like text in the report as plain text rather than links.
            _details.DetectUrls = false;
            _details.WordWrap = true;

            _detailCard.Controls.Add(detailTitle);
            _detailCard.Controls.Add(_copyButton);
            _detailCard.Controls.Add(_exportButton);
            _detailCard.Controls.Add(_details);

            // Children are laid out from each card's client size on every resize, not by docking
            // or anchors.
            _adapterCard.Resize += (_, _) => LayoutAdapterCard();
            _detailCard.Resize += (_, _) => LayoutDetailCard();
            root.Controls.Add(_adapterCard, 0, 0);
            root.Controls.Add(_detailCard, 2, 0);
            Controls.Add(root);

            // If no handler is subscribed, a click does nothing.
            _refreshButton.Click += (_, _) => RefreshRequested?.Invoke(this, EventArgs.Empty);
            _copyButton.Click += (_, _) => CopyRequested?.Invoke(this, EventArgs.Empty);
            _exportButton.Click += (_, _) => ExportRequested?.Invoke(this, EventArgs.Empty);
        }

        private void LayoutAdapterCard()
        {
            var width = _adapterCard.ClientSize.Width;
            var height = _adapterCard.ClientSize.Height;
            // Skips layout while the card has no area, such as before its first sizing, so no
            // negative bounds are computed.
            if (width <= 0 || height <= 0) return;
            // Right-aligned with a 20-px margin; on a 400-px card the button starts at x = 306.
            // The list leaves 8 px at each side and at the bottom.
            _refreshButton.SetBounds(width - 20 - 74, 12, 74, 30);
            _adapterList.SetBounds(8, 56, Math.Max(0, width - 16), Math.Max(0, height - 64));
        }

        private void LayoutDetailCard()
        {
            var width = _detailCard.ClientSize.Width;
            var height = _detailCard.ClientSize.Height;
            if (width <= 0 || height <= 0) return;
            _exportButton.SetBounds(width - 20 - 64, 12, 64, 30);
            // Copy sits 8 px left of export; on a 600-px card, export spans 516–580 and copy spans
            // 420–508.
            _copyButton.SetBounds(width - 20 - 64 - 8 - 88, 12, 88, 30);
            // Leaves 18 px at each side and 8 px below the details text.
            _details.SetBounds(18, 56, Math.Max(0, width - 36), Math.Max(0, height - 64));
        }
    }

    /// <summary>
    /// Renders adapters as rows with a status dot, name, speed and address, plus right-aligned
    /// status and DHCP/static labels. The control creates its three fonts once and disposes them
    /// itself.
    /// </summary>
    internal sealed class AdapterList : ListBox
    {
        private readonly Font _nameFont = Theme.UiFont(9.6f, FontStyle.Bold);
        private readonly Font _detailFont = Theme.UiFont(8.4f);
        private readonly Font _statusFont = Theme.UiFont(8.2f, FontStyle.Bold);

        public AdapterList()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            BorderStyle = BorderStyle.None;
            BackColor = Color.White;
            // Draws into an off-screen buffer to reduce flicker when many rows are redrawn.
            DoubleBuffered = true;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Index is -1 when the list has no items, and can be past the end right after the
            // list is cleared or shrunk.
            if (e.Index < 0 || e.Index >= Items.Count) return;
            var g = e.Graphics;
            // Antialiasing smooths the rounded highlight and the status dot.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The background is filled on every draw, so a row that loses selection also loses its
            // highlight.
            using (var background = new SolidBrush(BackColor))
                g.FillRectangle(background, e.Bounds);

            // Insets each row 4 px horizontally and 3 px vertically so that highlights of
            // neighbouring rows do not touch.
            var row = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 3, e.Bounds.Width - 8, e.Bounds.Height - 6);
            if ((e.State & DrawItemState.Selected) != 0)
                using (var path = Theme.RoundedRectangle(row, 8))
                using (var brush = new SolidBrush(Theme.InfoSoft))
                    g.FillPath(brush, path);

            // Non-adapter items, such as the loading or no-adapter strings, get one muted line and
            // no dot or status.
            if (!(Items[e.Index] is AdapterInfo adapter))
            {
                TextRenderer.DrawText(g, Items[e.Index]?.ToString() ?? string.Empty, _detailFont, row, Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                return;
            }

            // Success colour for connected adapters, Danger colour otherwise; the status text
            // below uses the same rule.
            using (var dot = new SolidBrush(adapter.Connected ? Theme.Success : Theme.Danger))
                g.FillEllipse(dot, row.X + 12, row.Y + 16, 8, 8);
            // The text column starts at x + 28, past the 8-px dot at x + 12. It is 110 px narrower
            // than the row so it ends before the right-hand column, and long text gets an
            // ellipsis.
            TextRenderer.DrawText(g, adapter.Title, _nameFont, new Rectangle(row.X + 28, row.Y + 7, row.Width - 110, 20), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, adapter.SpeedText + " · " + adapter.ShortAddress, _detailFont, new Rectangle(row.X + 28, row.Y + 29, row.Width - 110, 18), Theme.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // The right column starts 80 px from the row's right edge and is 70 px wide, leaving
            // 10 px of padding on the right.
            TextRenderer.DrawText(g, adapter.StatusText, _statusFont, new Rectangle(row.Right - 80, row.Y + 10, 70, 18), adapter.Connected ? Theme.Success : Theme.Danger, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, adapter.Dhcp ? "DHCP" : "静态", _detailFont, new Rectangle(row.Right - 80, row.Y + 30, 70, 18), Theme.TextMuted, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// The fonts are freed only on explicit disposal; the finalizer path leaves managed objects
        /// alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _nameFont.Dispose();
                _detailFont.Dispose();
                _statusFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
