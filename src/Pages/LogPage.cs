/*
 * Shows log entries in a read-only rich text box inside one card, with each line's timestamp in a
 * muted colour and its message coloured by level. The three header buttons only raise
 * SaveRequested, ClearRequested and OpenFolderRequested; the page does no saving or clearing on
 * its own. ShowAll replays a whole list, AppendEntry adds one entry, and both leave the view
 * scrolled to the newest line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NetRescue.Controls;
using NetRescue.Services;

namespace NetRescue.Pages
{
    /// <summary>Log workspace: detailed timeline with save / clear / open-folder actions.</summary>
    internal sealed class LogPage : UserControl
    {
        private readonly CardPanel _card = new CardPanel();
        private readonly RichTextBox _text = new RichTextBox();
        private readonly ModernButton _saveButton = new ModernButton();
        private readonly ModernButton _clearButton = new ModernButton();
        private readonly ModernButton _folderButton = new ModernButton();

        public LogPage()
        {
            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            Padding = new Padding(16, 14, 16, 12);

            BuildLayout();
        }

        public event EventHandler SaveRequested;
        public event EventHandler ClearRequested;
        public event EventHandler OpenFolderRequested;

        /// <summary>
        /// Rebuilds the view from scratch by replaying every entry through AppendEntry, then
        /// scrolls once more after layout resumes.
        /// </summary>
        public void ShowAll(IEnumerable<LogEntry> entries)
        {
            _text.SuspendLayout();
            _text.Clear();
            foreach (LogEntry entry in entries)
                AppendEntry(entry);
            _text.ResumeLayout();
            ScrollToEnd();
        }

        public void AppendEntry(LogEntry entry)
        {
            // Once the text passes 400000 characters it is wiped entirely before the new entry is
            // written, so the view keeps only entries that came after the wipe.
            if (_text.TextLength > 400000)
                _text.Clear();

            // Moving the caret to the end first makes the SelectionColor set next apply to the
            // text appended after it.
            _text.SelectionStart = _text.TextLength;
            _text.SelectionLength = 0;
            _text.SelectionColor = Theme.TextMuted;
            _text.AppendText(string.Format("{0:HH:mm:ss}  ", entry.Time));

            // Success, Warning and Error get their own colours; any other level uses the normal
            // text colour.
            _text.SelectionColor = entry.Level == LogLevel.Success ? Theme.Success :
                                   entry.Level == LogLevel.Warning ? Theme.WarningText :
                                   entry.Level == LogLevel.Error ? Theme.Danger : Theme.Text;
            _text.AppendText(entry.Message + Environment.NewLine);
            ScrollToEnd();
        }

        /// <summary>
        /// Only empties the box; it keeps no entry list of its own, so the entries come back only
        /// when ShowAll is called again.
        /// </summary>
        public void ClearDisplay()
        {
            _text.Clear();
        }

        private void ScrollToEnd()
        {
            _text.SelectionStart = _text.TextLength;
            _text.SelectionLength = 0;
            _text.ScrollToCaret();
        }

        private void BuildLayout()
        {
            _card.Dock = DockStyle.Fill;
            _card.Margin = Padding.Empty;

            var title = new Label
            {
                Text = "修复日志",
                Font = Theme.UiFont(13f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = Color.White,
                AutoSize = true,
                Location = new Point(24, 18)
            };

            var helper = new Label
            {
                Text = "记录每一次检测与修复的详细过程，可保存为文本或随时查看。",
                Font = Theme.UiFont(8.7f, FontStyle.Regular),
                ForeColor = Theme.TextSecondary,
                BackColor = Color.White,
                AutoSize = true,
                Location = new Point(24, 50)
            };

            _saveButton.Text = "保存日志";
            _saveButton.Kind = ButtonKind.Secondary;
            _saveButton.Font = Theme.UiFont(8.8f, FontStyle.Bold);

            _clearButton.Text = "清空显示";
            _clearButton.Kind = ButtonKind.Secondary;
            _clearButton.Font = Theme.UiFont(8.8f, FontStyle.Bold);

            _folderButton.Text = "打开目录";
            _folderButton.Kind = ButtonKind.Secondary;
            _folderButton.Font = Theme.UiFont(8.8f, FontStyle.Bold);

            _text.Multiline = true;
            _text.ReadOnly = true;
            _text.BorderStyle = BorderStyle.None;
            _text.BackColor = Color.White;
            _text.ForeColor = Theme.Text;
            _text.Font = Theme.UiFont(9f, FontStyle.Regular);
            _text.ScrollBars = RichTextBoxScrollBars.Vertical;
            _text.DetectUrls = false;
            _text.WordWrap = true;

            _card.Controls.Add(title);
            _card.Controls.Add(helper);
            _card.Controls.Add(_saveButton);
            _card.Controls.Add(_clearButton);
            _card.Controls.Add(_folderButton);
            _card.Controls.Add(_text);

            _card.Resize += (_, _) => LayoutCard();
            _saveButton.Click += (_, _) => SaveRequested?.Invoke(this, EventArgs.Empty);
            _clearButton.Click += (_, _) => ClearRequested?.Invoke(this, EventArgs.Empty);
            _folderButton.Click += (_, _) => OpenFolderRequested?.Invoke(this, EventArgs.Empty);

            Controls.Add(_card);
        }

        /// <summary>
        /// Buttons are right-aligned, 88 px wide with 8 px gaps and a 24 px right margin. With a
        /// width of 800 the folder, clear and save buttons start at x 688, 592 and 496. The log
        /// text fills the area below y 76, and Math.Max stops its size going negative.
        /// </summary>
        private void LayoutCard()
        {
            int width = _card.ClientSize.Width;
            int height = _card.ClientSize.Height;
            if (width <= 0 || height <= 0) return;
            _folderButton.SetBounds(width - 24 - 88, 20, 88, 30);
            _clearButton.SetBounds(width - 24 - 88 - 8 - 88, 20, 88, 30);
            _saveButton.SetBounds(width - 24 - 88 - 8 - 88 - 8 - 88, 20, 88, 30);
            _text.SetBounds(18, 76, Math.Max(0, width - 36), Math.Max(0, height - 88));
        }
    }
}
