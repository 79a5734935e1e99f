/*
 * Shows the network check list with summary count pills and buttons to start a check and export a
 * report; the page runs no checks itself and only raises events for its host. The constructor
 * builds the controls and fills the list with pending rows from DiagnosticsEngine.CreateItems.
 * During a run the host can call SetBusy and SetChecking, push single results through UpdateItem,
 * and finally pass the whole result to ShowReport. Whether a report has been shown is kept in
 * _hasReport, and SetBusy reads it to decide whether export is allowed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NetRescue.Controls;
using NetRescue.Network;

namespace NetRescue.Pages
{
    internal sealed class DiagnosePage : UserControl
    {
        /// <summary>
        /// These three events are raised only from control events wired in BuildLayout, and
        /// handling them is left to the host.
        /// </summary>
        public event EventHandler DiagnoseRequested;
        public event EventHandler ExportRequested;
        public event EventHandler<CheckRowEventArgs> FixRequested;

        private readonly CardPanel _card = new CardPanel();
        private readonly CheckListView _list = new CheckListView();
        private readonly ModernButton _checkButton = new ModernButton();
        private readonly ModernButton _exportButton = new ModernButton();
        private readonly Pill _okPill = new Pill();
        private readonly Pill _errorPill = new Pill();
        private readonly Pill _warnPill = new Pill();
        private readonly Label _lastLabel = new Label();
        /// <summary>
        /// ShowReport sets this and ShowPending clears it; only SetBusy reads it, so the export
        /// button changes state only when SetBusy is next called.
        /// </summary>
        private bool _hasReport;

        public DiagnosePage()
        {
            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            Padding = new Padding(16, 14, 16, 12);
            BuildLayout();
            // Filling rows here gives UpdateItem rows to match against before any report exists.
            ShowPending();
        }

        public void ShowPending()
        {
            // Pending rows use each item's Hint as detail text and never offer an action.
            var items = DiagnosticsEngine.CreateItems().Select(item => new CheckRowModel
            {
                Id = item.Id,
                Title = item.Title,
                Detail = item.Hint,
                Status = CheckStatus.Pending,
                StatusText = "待检测",
                Tag = item,
                ActionText = null,
                ActionEnabled = false
            }).ToList();
            _list.SetRows(items);
            _hasReport = false;
            UpdateSummary(0, 0, 0);
            _lastLabel.Text = "尚未检测";
        }

        public void ShowReport(DiagnosticReport report)
        {
            _hasReport = true;
            // ActionEnabled depends only on status, but ActionText also needs HasFix, so a Warning
            // item with no fix gets an enabled action with null text.
            var items = report.Items.Select(item => new CheckRowModel
            {
                Id = item.Id,
                Title = item.Title,
                Detail = item.Detail,
                Status = item.Status,
                StatusText = StatusLabel(item.Status),
                ActionText = item.HasFix && (item.Status == CheckStatus.Error || item.Status == CheckStatus.Warning) ? item.FixText : null,
                ActionEnabled = item.Status == CheckStatus.Error || item.Status == CheckStatus.Warning,
                Tag = item
            }).ToList();
            _list.SetRows(items);
            UpdateSummary(report.OkCount, report.ErrorCount, report.WarningCount);
            // CheckedAt is shown as a 24-hour time only, with no date.
            _lastLabel.Text = "最后检测 " + report.CheckedAt.ToString("HH:mm:ss");
        }

        public void SetBusy(bool busy)
        {
            _checkButton.Enabled = !busy;
            _checkButton.Text = busy ? "检测中…" : "开始检测";
            // Export can be clicked only when idle and after ShowReport has run at least once
            // since the last ShowPending.
            _exportButton.Enabled = !busy && _hasReport;
        }

        public void SetChecking()
        {
            _lastLabel.Text = "正在检测…";
            // Rows are changed in place rather than rebuilt, so their order and Ids stay as they
            // were for later UpdateItem calls.
            foreach (var row in _list.Rows)
            {
                row.Status = CheckStatus.Pending;
                row.Detail = "等待检测…";
                row.StatusText = "待检测";
                row.ActionEnabled = false;
                // Action text is cleared only for rows whose Tag is a DiagnosticItem, so rows
                // tagged with anything else keep their text.
                if (row.Tag is DiagnosticItem)
                    row.ActionText = null;
            }
            // Rows were changed directly, so the list must be told to repaint.
            _list.InvalidateAll();
        }

        public void UpdateItem(DiagnosticItem item)
        {
            // Rows are matched by Id, and an item whose Id is not in the list is ignored without
            // error.
            var row = _list.Rows.FirstOrDefault(r => r.Id == item.Id);
            if (row == null)
                return;
            row.Status = item.Status;
            row.Detail = item.Detail;
            row.StatusText = StatusLabel(item.Status);
            row.ActionEnabled = item.Status == CheckStatus.Error || item.Status == CheckStatus.Warning;
            // This line must follow the ActionEnabled assignment because it reads the value just
            // set.
            row.ActionText = item.HasFix && row.ActionEnabled ? item.FixText : null;
            _list.InvalidateAll();
        }

        public void FocusRepair(DiagnosticItem item)
        {
        }

        private void BuildLayout()
        {
            _card.Dock = DockStyle.Fill;
            _card.Margin = Padding.Empty;

            var title = new Label
            {
                Text = "网络诊断",
                Font = Theme.UiFont(13.0f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = Color.White,
                AutoSize = true,
                Location = new Point(24, 18)
            };
            var subtitle = new Label
            {
                Text = "逐项检查网卡、IP、DNS 与外网访问，发现异常可直接修复。",
                Font = Theme.UiFont(8.7f, FontStyle.Regular),
                ForeColor = Theme.TextSecondary,
                BackColor = Color.White,
                AutoSize = true,
                Location = new Point(24, 50)
            };

            _checkButton.Text = "开始检测";
            _checkButton.Kind = ButtonKind.Primary;
            _checkButton.Font = Theme.UiFont(9.2f, FontStyle.Bold);
            // These starting bounds hold only until LayoutCard runs on the first resize.
            _checkButton.SetBounds(560, 22, 110, 36);

            _exportButton.Text = "导出报告";
            _exportButton.Kind = ButtonKind.Secondary;
            _exportButton.Font = Theme.UiFont(9.2f, FontStyle.Bold);
            _exportButton.Enabled = false;
            _exportButton.SetBounds(440, 22, 110, 36);

            _okPill.Apply("正常 0", Theme.SuccessSoft, Theme.Success);
            _errorPill.Apply("异常 0", Theme.DangerSoft, Theme.Danger);
            _warnPill.Apply("提示 0", Theme.WarningSoft, Theme.WarningText);

            _lastLabel.Font = Theme.UiFont(8.4f, FontStyle.Regular);
            _lastLabel.ForeColor = Theme.TextMuted;
            _lastLabel.BackColor = Color.White;
            _lastLabel.AutoSize = false;
            _lastLabel.TextAlign = ContentAlignment.MiddleRight;

            _list.BackColor = Color.White;
            _list.RowHeight = 58;

            _card.Controls.Add(title);
            _card.Controls.Add(subtitle);
            _card.Controls.Add(_checkButton);
            _card.Controls.Add(_exportButton);
            _card.Controls.Add(_okPill);
            _card.Controls.Add(_errorPill);
            _card.Controls.Add(_warnPill);
            _card.Controls.Add(_lastLabel);
            _card.Controls.Add(_list);

            // Every size change of the card places the buttons, pills, label and list again.
            _card.Resize += (_, _) => LayoutCard();
            _checkButton.Click += (_, _) => DiagnoseRequested?.Invoke(this, EventArgs.Empty);
            _exportButton.Click += (_, _) => ExportRequested?.Invoke(this, EventArgs.Empty);
            // The list's event args are forwarded unchanged, but the sender becomes this page.
            _list.ActionClicked += (_, e) => FixRequested?.Invoke(this, e);

            Controls.Add(_card);
        }

        private void LayoutCard()
        {
            int w = _card.ClientSize.Width;
            int h = _card.ClientSize.Height;
            // A card with zero size, such as one not yet laid out, is skipped so no control gets
            // negative bounds.
            if (w <= 0 || h <= 0)
                return;
            const int actionW = 110;
            const int actionH = 36;
            const int pad = 24;
            _checkButton.SetBounds(w - pad - actionW, 22, actionW, actionH);
            // Buttons are right-aligned with a 10 px gap; for w = 800 the check button sits at x =
            // 666 and the export button at x = 546.
            _exportButton.SetBounds(w - pad - actionW - 10 - actionW, 22, actionW, actionH);
            _okPill.Location = new Point(pad, 84);
            _errorPill.Location = new Point(pad + _okPill.Width + 8, 84);
            // Pills run left to right with 8 px gaps, placed from the widths the pills have at
            // this moment.
            _warnPill.Location = new Point(pad + _okPill.Width + 8 + _errorPill.Width + 8, 84);
            _lastLabel.SetBounds(w - pad - 220, 82, 220, 22);
            // The list fills the area below y = 120, leaving a 6 px bottom margin, and Math.Max
            // keeps its height at 0 when the card is shorter than 126 px.
            _list.SetBounds(0, 120, w, Math.Max(0, h - 120 - 6));
        }

        private void UpdateSummary(int ok, int error, int warn)
        {
            _okPill.Apply("正常 " + ok, Theme.SuccessSoft, Theme.Success);
            _errorPill.Apply("异常 " + error, Theme.DangerSoft, Theme.Danger);
            _warnPill.Apply("提示 " + warn, Theme.WarningSoft, Theme.WarningText);
            // Layout runs again so pill positions follow whatever widths the new text gives them.
            LayoutCard();
        }

        private static string StatusLabel(CheckStatus status)
        {
            // Pending and any unlisted status fall through to the default label.
            switch (status)
            {
                case CheckStatus.Ok: return "正常";
                case CheckStatus.Error: return "异常";
                case CheckStatus.Warning: return "注意";
                case CheckStatus.Skipped: return "跳过";
                case CheckStatus.Running: return "检测中";
                default: return "待检测";
            }
        }
    }
}
